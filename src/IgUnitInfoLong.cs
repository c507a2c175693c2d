/*
 * Shows a skill tooltip: a speech balloon around a scroll list of text rows built from a unit's
 * skill. Show fills the list, measures its height, places the parent and balloon beside or above
 * the given point, brings both in and may install a UIManager input filter so that a press hides
 * it. StandartHide reverses this, and LateUpdate hides it once the owner is gone or dead or an
 * IgUnitInfoScene is active. A coroutine yields localization tags for the same kinds of rows
 * against the prefab text fields.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


public class IgUnitInfoLong : IgSingletonMonoBehaviour<IgUnitInfoLong>  
{
	public 	GameObject 			parent;
	public	IgSpeechBalloon 	ballon;
	
	public	UIPanel				panelScroll;
	public	UIScrollList		scroll;
	
	public	GameObject	prLogo				   ;
	public	GameObject	prDesc				   ;
	public	GameObject	prDescSmall		   ;
	public	GameObject	prButton			   ;
	
	private float 			width;
	private float 			height;
	private bool 			isShow;

	private IgSkill			skill;
	private bool			filteredInput;
	
	public bool				showWithDialog;
	
	private bool bottomAnchor;
	
	private bool wasStarted;
	
	public bool IsShow
	{
		get { return isShow; }
	}
	
	/// <summary>
	/// Sets bottomAnchor before Show, so the list sits above the point with the balloon anchored
	/// bottom-centre, and the item level row is added.
	/// </summary>
	public void ShowBottomAnchored( Vector3 position, IgSkill sk, bool blocked = false )
	{
		bottomAnchor = true;		
		Show( position, sk, blocked, true);
	}

	/// <summary>
	/// Side placement with no item level row.
	/// </summary>
	public void StandartShow( Vector3 position, IgSkill sk, bool blocked ) 
	{
		bottomAnchor = false;		
		Show( position, sk, blocked, false );		
	}
	
	private void Show( Vector3 position, IgSkill sk, bool blocked, bool item ) 
	{
		// A skill with no owner, or a dead owner, is rejected before any state changes, so nothing
		// appears.
		if ( sk == null || sk.owner == null || sk.owner.dead )
		{
			return;
		}
		
		// Show can run before Unity calls Start; Start then dismisses the balloon and panel
		// immediately, and its wasStarted guard makes the later engine call do nothing.
		if ( !wasStarted )
		{
			Start();
		}
		
		// A Show while already visible is ignored, so a caller must hide first to switch skills.
		if ( isShow )
		{
			return;
		}
		
		skill 	= sk;
		isShow	= true;
		
		
		ClearList();
		
		// Width is fixed by the viewable area; height is reset here and measured only after all
		// rows are added.
		width 	= scroll.viewableArea.x;
		height	= 0f;
	
		if (  NeedSkillInfo( skill ) )
		{
			AddSkillInfo( skill );
		}
		
		if ( item )
		{
			if ( skill.raw.item_character_level > 0 )
			{
				// The row shows the raw level plus one, e.g. item_character_level 4 displays "5";
				// zero or less adds no row.
				AddItemLevel( skill, skill.raw.item_character_level + 1 );
			}
		}
		
		AddSkillDescription( skill );		
		AddSkillTitle( skill );
		
		
		// Items are laid out now so ActualListSize includes the new rows before it is read as
		// height.
		scroll.RepositionItemsImmediate();
		
		
		height = scroll.ActualListSize;
		
		Reposition( position.x, position.y,	position.z,	bottomAnchor );
		
		// The balloon holds only a space; its size comes from the parameters set in Reposition.
		ballon.SetText( " " );
		
		ballon.BringIn();		
		
		panelScroll.BringIn();
		
		// With blocked set no filter is installed; filteredInput records that one was, so hide and
		// destroy remove only that filter.
		if ( UIManager.IsInstantiated && !blocked )
		{
			filteredInput = true;
			UIManager.instance.SetInputFilter( UimanagerInput );
		}
	}	
	
	private void Reposition( float posX, float posY, float posZ, bool down = false )
	{
		if ( !down )
		{
			if ( posX >= 0f )
			{
				// Side mode shifts the point toward the centre by half the view width plus 130,
				// e.g. view width 200 and posX 50 give -180; the shifted value then picks the
				// balloon side below.
				posX -= ( scroll.viewableArea.x / 2f ) + 130f;
			}
			else
			{
				posX += ( scroll.viewableArea.x / 2f ) + 130f;
			}
		}
		
		posY += scroll.viewableArea.y / 2f;
		
		// Side mode lowers the list by half its height so it is centred on the point; down mode
		// keeps its bottom there.
		parent.transform.position = new Vector3( posX ,  posY - ( down ? 0 : height / 2f ) , posZ - 2f );
		
		IgSpeechBalloon.Parameters p;
		
		// The balloon is 16 larger than the content on each side; equal min and max widths fix its
		// width.
		p.ballonMinHeight		= height + 32f;
		p.ballonMinWidth		= width + 32f;
		p.ballonMaxWidth		= width + 32f;
		p.ballonMaxNumberLines	= 0;

        if ( down )
		{
			p.localPos = new Vector2( 0 , -scroll.viewableArea.y / 2f - 16f );
			p.method = IgSpeechBalloon.AnhcorMethod.BOTTOM_CENTER;
			
			// With at least two rows, the second-last row's text is centred and moved to its local
			// origin.
			if ( scroll.Count >= 2 )
			{				
				SpriteText text = RalreVoManager.GetComponent<SpriteText>( scroll.GetItem( scroll.Count - 2 ).gameObject );
				SpriteText icon = scroll.GetItem( 1 ).gameObject.GetComponentInChildren<SpriteText>();
				
				if ( text != null )
				{
					text.SetAnchor(SpriteText.Anchor_Pos.Middle_Center);				
					text.gameObject.transform.localPosition = Vector3.zero;
				}
			}
		}
		else
		{
			if ( posX <= 0f )
			{
				// A point left of centre anchors the balloon middle-left, its local position
				// placed left of the list and level with its middle.
				p.localPos = new Vector2( -width / 2f - 16f, -scroll.viewableArea.y / 2f + height / 2f );
				p.method = IgSpeechBalloon.AnhcorMethod.MIDDLE_LEFT;
			}
			else
			{
				p.localPos = new Vector2( width / 2f + 16f, -scroll.viewableArea.y / 2f + height / 2f );
				p.method = IgSpeechBalloon.AnhcorMethod.MIDDLE_RIGHT;
			}
		}
		
		ballon.parameters = p;
	}
	
	/// <summary>
	/// Both Show and SkillLocalizationTags use this test, so the info rows and their tags are
	/// produced for the same skills.
	/// </summary>
	private static bool NeedSkillInfo( IgSkill sk )
	{
		return 
			sk.type ==  IgSkill.Type.Primary  ||
			sk.type ==  IgSkill.Type.SecondaryA ||
			sk.type ==  IgSkill.Type.SecondaryB || 
			sk.type ==  IgSkill.Type.Mortal || 
			sk.isResurrect;
	}
	
	private void AddSkillInfo( IgSkill skill )
	{
		if ( skill == null || skill.owner == null )
		{
			return;
		}
		
		IgUnitInfo.InfoSkillMirror mirror = new IgUnitInfo.InfoSkillMirror();
		mirror.Create( null, null, skill.owner, new IgUnitUpgradeHelper( skill.owner.parms.raw, skill.owner.GetUpgrades() ), skill, true, true );
					
		List<IgUnitInfo.InfoSkillMirror.MirrorElement> explainers = mirror.GetElements();
		if ( explainers == null || explainers.Count == 0 )
		{
			return;
		}
			
		// Elements are walked last to first; each can add a child skill description (only if the
		// child is found), a small description when it has no count, and always a button row.
		for ( int i = explainers.Count - 1; i >= 0; --i )
		{
			IgUnitInfo.InfoSkillMirror.MirrorElement elem = explainers[i];
			
			if ( elem.type == IgUnitInfo.InfoButtonSkill.S_CHILDSKILL )
			{
				IgSkill childSkill = IgUnitInfo.FindChildSkillById( skill.owner, elem.id );
				if ( childSkill != null )
				{
					AddElement( prDescSmall, IgSkillDescription.GetSkillDescString( childSkill ), string.Empty );
				}
			}
			
			if ( elem.type != IgUnitInfo.InfoButtonSkill.S_CHILDSKILL && elem.count == null )
			{
				AddElement( prDescSmall, IgSingletonClassic<IgLocalization>.i.GetString( IgUnitInfo.GetButtonDescTag( elem.id ) ), string.Empty );
			}
			
			// Text
			string count = string.Empty;							
			// A null or zero count shows empty text; 3 shows "3".
			if ( elem.count != null && elem.count != 0 )
			{
				count = elem.count.ToString();
			}
			
			AddElement( prButton, IgSingletonClassic<IgLocalization>.i.GetString(elem.tag), count );
		}
	}
	
	private void AddSkillDescription( IgSkill skill )
	{
		AddElement( prDesc, IgSkillDescription.GetSkillDescString( skill ), string.Empty );
	}
	
	private void AddSkillTitle( IgSkill skill )
	{
		AddElement( prLogo	, IgSkillDescription.GetSkillNameString( skill ), string.Empty );
	}
	
	private void AddItemLevel( IgSkill skill, int itemLevel )
	{
		AddElement( prButton, IgSingletonClassic<IgLocalization>.i.GetString( IgLocTag.GUI_REQUIRESLEVEL_ITEM ), itemLevel.ToString() );
	}
	
	/// <summary>
	/// Instantiates the prefab under this object and fills its children named "text" and "count"
	/// when present; without an instance or a UIListItemContainer nothing is added to the list.
	/// </summary>
	private void AddElement( GameObject prefab, string _text, string _count )
	{
		GameObject go = Radical.AddChild( gameObject, prefab.transform);
		
		if ( go == null )
		{
			return;
		}
		
		UIListItemContainer container = go.GetComponentIfExist<UIListItemContainer>();
		if ( container == null )
		{
			return;
		}
		
		SpriteText		text			= RalreVoManager.GetComponent<SpriteText>( go, "text" );
		SpriteText		count			= RalreVoManager.GetComponent<SpriteText>( go, "count" );
		
		if ( text != null )
		{
			text.Text = _text;
		}

		if ( count != null )
		{
			count.Text = _count;
		}
		
		scroll.AddItem( container );				
	}
	
	[LocalizationTag]
	private IEnumerator LocalizationTags()
	{
		TextFields textFields = new TextFields();
		
		textFields.prDesc				= prDesc.transform.GetComponentInChildren<SpriteText>();
		textFields.prDescSmall		= prDescSmall.transform.GetComponentInChildren<SpriteText>();
		textFields.prLogo				= prLogo.transform.GetComponentInChildren<SpriteText>();
		textFields.prButton			= prButton.transform.GetComponentInChildren<SpriteText>();
		
		yield return StartCoroutine( SkillLocalizationTags( skill , textFields ) );
	}

	private class 	TextFields
	{
		public Component prDescSmall;
		public Component prButton;
		public Component prDesc;
		public Component prLogo;
	}
	
	/// <summary>
	/// Returns null for a null object, else the SpriteText of the child named "text".
	/// </summary>
	private static SpriteText GetElementText( GameObject go )
	{
		if ( go == null ) 
		{
			return null;
		}
		
		return RalreVoManager.GetComponent<SpriteText>( go, "text");
	}
	
	/// <summary>
	/// Yields tags for info rows in the same element order and conditions as AddSkillInfo, then the
	/// description and name tags; a null skill yields nothing.
	/// </summary>
	private static IEnumerator SkillLocalizationTags( IgSkill skill, TextFields fields )
	{
		if ( skill == null )
		{
			yield break;
		}
		
		if ( NeedSkillInfo( skill ) && skill.owner != null )
		{
			IgUnitInfo.InfoSkillMirror mirror = new IgUnitInfo.InfoSkillMirror();
			mirror.Create( null, null, skill.owner, new IgUnitUpgradeHelper( skill.owner.parms.raw, skill.owner.GetUpgrades() ), skill, true, true );
						
			List<IgUnitInfo.InfoSkillMirror.MirrorElement> explainers = mirror.GetElements();
			if ( explainers != null )
			{
				for ( int i = explainers.Count - 1; i >= 0; --i )
				{
					IgUnitInfo.InfoSkillMirror.MirrorElement elem = explainers[i];
					
					if ( elem.type == IgUnitInfo.InfoButtonSkill.S_CHILDSKILL )
					{
						IgSkill childSkill = IgUnitInfo.FindChildSkillById( skill.owner, elem.id );
						yield return IgSkillDescription.GetSkillLocalizationTag( childSkill, fields.prDescSmall );
					}
					
					if ( elem.type != IgUnitInfo.InfoButtonSkill.S_CHILDSKILL && elem.count == null )
					{
						
						yield return new IgLocalizationTagInfo( IgUnitInfo.GetButtonDescTag( elem.id ), fields.prDescSmall );
					}
					
					yield return new IgLocalizationTagInfo( elem.tag, fields.prButton );
					
				}
			}
		}
		
		yield return IgSkillDescription.GetSkillLocalizationTag( skill, fields.prDesc );
		yield return new IgLocalizationTagInfo( IgSkillDescription.GetSkillNameTag( skill ), fields.prLogo );
	}

	/// <summary>
	/// With RalreVoManager present, items are removed back to front and destroyed through it;
	/// otherwise the list clears itself.
	/// </summary>
	private void ClearList()
	{
		if ( RalreVoManager.isInstantiated )
		{			
			for( int i = scroll.Count - 1; i >= 0; --i)
			{
				IUIListObject item = scroll.GetItem( i );
				scroll.RemoveItem(i, false);
				RalreVoManager.instance.DestroyGameObject( item.gameObject );
			}
		}
		else
		{
			scroll.ClearList( true );
		}
	}

	/// <summary>
	/// Does nothing unless shown; dismisses balloon and panel with their normal transitions.
	/// </summary>
	public void StandartHide() 
	{
		if ( !isShow )
		{
			return;
		}

		isShow = false;
		ballon.Dismiss();	
		
		panelScroll.Dismiss();
		
		// The filter is removed only when filteredInput is set. The flag is cleared here, so
		// a later blocked show does not remove a filter on hide.
		if ( UIManager.IsInstantiated && filteredInput )
		{
			UIManager.instance.RemoveInputFilter();
		}
		filteredInput = false;
	}
	
	void Start()
	{
		if ( wasStarted )
		{
			return;
		}
		
		wasStarted = true;
		isShow = false;
		ballon.DismissImmediate();
		
		panelScroll.DismissImmediate();
	}
	
	/// <summary>
	/// Any press while shown hides the tooltip; the method returns true in every case.
	/// </summary>
	private bool UimanagerInput(POINTER_INFO ptr)
	{
		if ( ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS && isShow )
		{
			StandartHide();
		}
		
		return true;
	}
	
	/// <summary>
	/// Removes the filter if one installed by Show is still active when the object is destroyed.
	/// </summary>
	public override void OnDestroy ()
	{
		if ( UIManager.IsInstantiated && filteredInput )
		{
			UIManager.instance.RemoveInputFilter();
		}
			
		base.OnDestroy ();
	}
	
	/// <summary>
	/// Checked each frame: a lost skill or owner, a dead owner, or an active IgUnitInfoScene hides
	/// the tooltip.
	/// </summary>
	void LateUpdate()
	{
		if ( isShow )
		{
			if ( skill == null || skill.owner == null || skill.owner.dead || ( IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated &&  IgUnitInfoScene.i.isActive ) ) 
			{
				StandartHide();
			}
		}
	}
}
