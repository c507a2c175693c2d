/*
 * Builds and drives a scrollable list of weapons or bodies that fit the current unit, picking
 * entries from the database and the player profile. StandartShow stores the unit and calls
 * UpdateInfo, which rebuilds rows through UpdateList and ResizeAmmunition, shows the panels and
 * selects an entry through ClickButton; ClickButton then reports the choice to TapCallBack and
 * DropToUnit. Each row is an AmmunitionButton that wraps a prefab instance; its clicks go back to
 * ClickButton, and its drops go to DropButton, which raycasts against the registered sprites.
 * Purchase-like game events queue item ids, and LateUpdate takes at most one of them per call to
 * refresh the list and play that row's buy effect. Most entry points call Start first, so setup
 * runs once whatever the call order.
 */
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;

using UnityEngine;


public class IgAmmunitionListPanel : MonoBehaviour
{
	public delegate void ClickShopItemDelegate(string id, bool byUser);
	public delegate bool DropShopItemDelegate(string id, POINTER_INFO ptr);
	public delegate void DropToUnitDelegate(string id);
	/// <summary>
	/// freeList is the result of IsFreeList, which is true when the list is missing or has no rows.
	/// </summary>
	public delegate void TapShopItemDelegate(string id, bool byUser, bool freeList, ShopListState _state);
	/// <summary>
	/// UpdateList filters on bodies only for BODIES_ALL; any other value, NONE included, lists
	/// weapons. UpdateInfo auto-selects nothing for NONE.
	/// </summary>
	public enum ShopListState
	{
		NONE,
		WEAPONS_ALL,
		BODIES_ALL,
	}
	/// <summary>
	/// selected is an index into blist, or -1 for no selection; SetListItemTapState resets it and
	/// then sets it again by id.
	/// </summary>
	[System.Serializable]
	public class ListState
	{
		public UIPanel panel;
		public UIScrollList slist;
		
		public GameObject noItemsObject;
		
		[HideInInspector]
		public List<ShopItemButton> blist;
		[HideInInspector]
		public int selected = -1;
	}

	public GameObject prefabWeaponItem;
	public GameObject prefabBodyItem;

	public UIPanel[] panels;
	private IgGuideDialog.ScrollArrows scrollArrowsShop;
	private IgGuideDialog.ScrollArrows scrollArrowsInventory;
	
	public ListState listState = new ListState();
	
	public ShopListState currentState = ShopListState.WEAPONS_ALL;
	
	public DropToUnitDelegate DropToUnit;
	public TapShopItemDelegate TapCallBack;
	
	/// <summary>
	/// Guards Start against running twice; public entry points call Start themselves when it has
	/// not run yet.
	/// </summary>
	private bool wasStarted = false;
	
	/// <summary>
	/// UpdateInfo returns early while this is false. Start sets it to true only around its first
	/// build so that the build can run.
	/// </summary>
	private bool isShow = false;

	/// <summary>
	/// Name of the collider object that DropButton treats as the drop target.
	/// </summary>
	private string slideHere = "empt_btn_slide_here_element_0";
	/// <summary>
	/// Assigned only in StandartShow. While it is null, UpdateList builds nothing, so the build
	/// made during the first Start call produces no rows.
	/// </summary>
	private IgUnit unit;

	[HideInInspector]
	private List<SpriteRoot> objectsToShopRay;

	/// <summary>
	/// Wraps one row GameObject and finds its parts by child name through
	/// RalreVoManager.GetComponent.
	/// </summary>
	public class ShopItemButton
	{
		public string id;

		protected SpriteText count;
		protected SpriteText count_plus;

		protected int _count = 0;
		
		protected RalreVoInputHelper button;

		private SimpleSprite icon;
		
		protected IgAutoSetupIcon bubble;

		private Vector2 iconSize;
		
		private RalreVoInputHelper yellow;

		private UIStateToggleBtn yellow_btn;

		public ClickShopItemDelegate clickCallBack;
		public DropShopItemDelegate dropCallBack;

		protected GameObject go;
		public GameObject obj { get { return go; } }

		private int position = 0;
		public int Position { get { return position; } }
		
		/// <summary>
		/// Both the main button and the drag button report clicks with byUser true. When reposition
		/// is true, the x positions of the button, drag button and count texts are mirrored, the
		/// button width is negated, and selection inversion is set to ONX.
		/// </summary>
		public virtual void Initial(GameObject obj, UIScrollList _list, bool reposition)
		{
			go = obj;

			button = RalreVoManager.GetComponent<RalreVoInputHelper>(obj, "btn");
			yellow = RalreVoManager.GetComponent<RalreVoInputHelper>(obj, "drag_btn");

			button.Clicked += delegate {
				if (clickCallBack != null)
					clickCallBack(id, true);
			};
			
			yellow.Clicked += delegate {
				if (clickCallBack != null)
					clickCallBack(id, true);
			};

			yellow_btn = (yellow.Control as UIStateToggleBtn);
			
			icon = RalreVoManager.GetComponent<SimpleSprite>(obj, "icon");
			
			// The original box size is captured before any SetSize call, so each later SetInfo
			// fits the icon into that same box.
			iconSize = new Vector2(icon.width, icon.height);
			
			bubble = RalreVoManager.GetComponent<IgAutoSetupIcon>(obj, "modificator");
			
			count = RalreVoManager.GetComponent<SpriteText>(obj, "_count");
			count_plus = RalreVoManager.GetComponent<SpriteText>(obj, "_count_plus");
			
			if (reposition) {
				UIStateToggleBtn otherStyle = (button.Control as UIStateToggleBtn);

				otherStyle.gameObject.transform.localPosition = new Vector3(-otherStyle.gameObject.transform.localPosition.x, otherStyle.gameObject.transform.localPosition.y, otherStyle.gameObject.transform.localPosition.z);
				otherStyle.SetSize(-otherStyle.width, otherStyle.height);

				yellow.gameObject.transform.localPosition = new Vector3(-yellow.gameObject.transform.localPosition.x, yellow.gameObject.transform.localPosition.y, yellow.gameObject.transform.localPosition.z);

				count.gameObject.transform.localPosition = new Vector3(-count.gameObject.transform.localPosition.x, count.gameObject.transform.localPosition.y, count.gameObject.transform.localPosition.z);
				count_plus.gameObject.transform.localPosition = new Vector3(-count_plus.gameObject.transform.localPosition.x, count_plus.gameObject.transform.localPosition.y, count_plus.gameObject.transform.localPosition.z);

			}
			if (reposition)
				button.selectionInverse = RalreVoSelection.SelectionInversion.ONX;
			else
				button.selectionInverse = RalreVoSelection.SelectionInversion.NONE;
		}
		
		/// <summary>
		/// The icon is reloaded only when the id changes, so binding the same id again keeps the
		/// current sprite. The position and UpdateInfo are always refreshed.
		/// </summary>
		public void SetInfo(string _id, int p, IgUnit unit)
		{
			if (_id != id) {
				id = _id;

				IgDatabase.Ammunition ammo = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id);
				string icon = id;
				if (ammo != null && !string.IsNullOrEmpty(ammo.icon))
					icon = ammo.icon;
				IgIconDesc iconDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(icon);
				IgIconsTools.SetupIcon(this.icon, iconDesc);
				
				// Aspect fit: for a 100x50 box (ratio 2) and a uv rect of 0.2x0.2 (ratio 1),
				// iconRatio is below the box ratio, so the size becomes 50x50. A zero uv height is
				// treated as ratio 1.
				float uvWidth = iconDesc.uv.width, uvHeight = iconDesc.uv.height,
					iconRatio = uvHeight > 0 ? uvWidth / uvHeight : 1f,
						itemIconRatio = iconSize.x / iconSize.y;
				if (iconRatio >= itemIconRatio)
					this.icon.SetSize(iconSize.x, iconSize.y * itemIconRatio / iconRatio);
				else
					this.icon.SetSize(iconSize.x * iconRatio / itemIconRatio, iconSize.y);
			}
			
			position = p;
			
			UpdateInfo(unit);
		}
		
		public virtual void UpdateInfo(IgUnit unit) { }

		public virtual void PlayBuyEffect()
		{
			// Asks for the effect 5 units past the render camera's z position.
			PlayFXEffect(icon, icon.renderCamera.gameObject.transform.position.z + 5f);
		}

		protected virtual void PlayFXEffect(SimpleSprite par, float z) { }
		
		public virtual void UpdateModificator(IgUnit unit)
		{
			
			bubble.SetupIcon("EMPTY");
		}
		
		public bool IsTap { get { return button.Tap; } }
		
		/// <summary>
		/// When a row goes from tapped to untapped while its bubble shows a non-empty tag, the
		/// profile marks the item as seen.
		/// </summary>
		public virtual void SetTapState(bool istap, bool update, IgUnit unit)
		{
			bool wasTap = IsTap;
			
			button.Tap = istap;
			if (update)
				UpdateInfo(unit);
			
			if (wasTap && !istap && !bubble.IsEmpty)
				IgSingletonClassic<IgPlayerProfile>.instance.SeeViewShopItem(id, false);
		}

		/// <summary>
		/// Cancels any drag in progress without the default cancel animation, then releases the UI
		/// target and destroys the row.
		/// </summary>
		public void Destroy()
		{
			if (go != null) {
				this.yellow_btn.UseDefaultCancelDragAnim = false;
				this.yellow_btn.CancelDrag();

				UIManager.instance.Detarget(go);
				IgSingletonMonoBehaviour<RalreVoManager>.instance.DestroyGameObject(go);
			}
		}
	}


	public class AmmunitionButton : ShopItemButton
	{
		private IgAutoSetupIcon[] bonusIcon;
		private SpriteText[] bonusText;

		private IgLocalized locName;
		
		public override void Initial (GameObject obj, UIScrollList _list, bool reposition)
		{
			// Always passes false, so ammunition rows are never mirrored.
			base.Initial(obj, _list, false);
			if (count != null)
				count.Text = string.Empty;
			if (count_plus != null)
				count_plus.Text = string.Empty;
			IgAutoSetupIcon _bonusIcon;
			SpriteText _bonusText;
			bool next = true;
			int n = 0;
			// Probes bonus_icon_0 and bonus_text_0, then _1 and so on, and stops at the first
			// index where either part is missing. The two arrays grow together, so their entries
			// pair by index. If no pair exists, both arrays stay null.
			while (next) {
				_bonusIcon = RalreVoManager.GetComponent<IgAutoSetupIcon>(go, "bonus_icon_"+n);
				_bonusText = RalreVoManager.GetComponent<SpriteText>(go, "bonus_text_"+n);
				if (_bonusIcon != null && _bonusText != null) {
					IgUtils.ArrayAppend(ref bonusIcon, _bonusIcon);
					IgUtils.ArrayAppend(ref bonusText, _bonusText);
					n++;
				} else next = false;
			}

			this.locName = RalreVoManager.GetComponent<IgLocalized>(go, "_name");
		}

		/// <summary>
		/// Unlike the base method, this override always refreshes and never marks the item as seen.
		/// </summary>
		public override void SetTapState (bool istap, bool update, IgUnit unit)
		{
			button.Tap = istap;
			UpdateInfo(unit);
		}
		
		public override void UpdateInfo(IgUnit unit)
		{
			IgDatabase.Ammunition ammo = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id);
			// Ids that are not in the database leave the row's texts and bubble as they were.
			if (ammo == null) return;

			this.locName.Localize(IgDatabase.GetAmmunitionNameTag(ammo.id));
			
			
			IgShopInfo.SetupBonus(ammo, delegate(out IgAutoSetupIcon[] bi, out SpriteText[] bt) {
				bi = bonusIcon;
				bt = bonusText;
			}, true);

			_count = 1;
			
			UpdateModificator(unit);
		}
		
		/// <summary>
		/// Not bought gives NEW_RED, bought and equipped gives CHALLENGE_COMPLETE, and bought but
		/// not equipped gives EMPTY. unit is dereferenced only for bought items.
		/// </summary>
		public override void UpdateModificator(IgUnit unit)
		{
			string icontag = "EMPTY";
			if (IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(id)) {
				if (unit.IsAmmunitionEquipped(id)) 
					icontag = "CHALLENGE_COMPLETE";
			} else
				icontag = "NEW_RED";
			
			bubble.SetupIcon(icontag);
		}

		protected override void PlayFXEffect(SimpleSprite par, float z)
		{
		}
	}
	
	
	public string GetSelectedItem() {
		return GetAnySelectedItem();
	}
	
	/// <summary>
	/// Returns an empty string when there are no rows or when selected is out of range.
	/// </summary>
	public string GetAnySelectedItem()
	{
		ListState sl = listState;
		if (sl == null)
			return string.Empty;
		
		if (sl.blist != null && sl.blist.Count > 0)
			if (sl.selected >= 0 && sl.selected < sl.blist.Count)
				return sl.blist[sl.selected].id;
			else
				return string.Empty;
		else
			return string.Empty;
	}

	private void UpdateShopStatus()
	{
		// Refreshes the profile's shop list for both flag values.
		IgSingletonClassic<IgPlayerProfile>.instance.UpdateShopListForMissionProgress(false);
		IgSingletonClassic<IgPlayerProfile>.instance.UpdateShopListForMissionProgress(true);
	}

	/// <summary>
	/// Runs the first build with isShow forced on, then hides all panels at once and subscribes to
	/// game events.
	/// </summary>
	public void Start()
	{
		if (wasStarted) return;
		wasStarted = true;

		UpdateShopStatus();

		isShow = true;
		UpdateInfo(true, string.Empty, false, true);
		isShow = false;
		
		IgGameEvent.AddHandler(ShowPlusItemEffect);

		RalreVoManager.SetStatePanels(panels, false, true);
		RalreVoManager.SetStatePanel(listState.panel, false, true);
	}
	
	/// <summary>
	/// dontClick skips the auto-selection. With an empty id, the unit's current weapon or body,
	/// depending on the list type, is selected.
	/// </summary>
	private void UpdateInfo(bool def, string id, bool dontClick, bool immediately)
	{
		if (!wasStarted) Start();
		if (!isShow) return;
		
		UpdateList();
		
		RalreVoManager.SetStatePanel(listState.panel, true, immediately);
		RalreVoManager.SetStatePanels(panels, true, immediately);
		
		ListState ls = listState;
		if (ls != null) {
			if (!dontClick) { 
				switch (currentState) {
				case ShopListState.BODIES_ALL:
					// The reset makes an id that is not in the list end with no selection in
					// ClickButton instead of falling back to the previous row.
					ls.selected = -1;
					ClickButton(string.IsNullOrEmpty(id) && unit != null ? unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.BODY) : id, false);
					break;
				case ShopListState.WEAPONS_ALL:
					ls.selected = -1;
					ClickButton(string.IsNullOrEmpty(id) && unit != null ? unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON) : id, false);
					break;
				}
			}
		}
		
		// Refreshes the bubbles after the selection, because they depend on what the unit has
		// equipped.
		UpdateModificators();
	}
	
	/// <summary>
	/// Collects top-level entries of the list type that are not child branches, not internal,
	/// available, visible in the profile and usable by the unit. Each one is followed by its chain
	/// of children (walked through next), but only when the parent is bought and only for children
	/// that fit the unit, are visible and are available.
	/// </summary>
	private void UpdateList()
	{
		if (unit == null) return;
		
		List<IgDatabase.Ammunition> additionalList = new List<IgDatabase.Ammunition>();
		IgDatabase.Ammunition.AmmunitionTypeMask filter = currentState == ShopListState.BODIES_ALL ? 
			IgDatabase.Ammunition.AmmunitionTypeMask.BODY : IgDatabase.Ammunition.AmmunitionTypeMask.WEAPON;
		foreach (IgDatabase.Ammunition amm in IgSingletonClassic<IgDatabase>.instance.ammunitions) {
			if (!amm.CheckType(filter)) continue;
			if (amm.childBranch) continue;
			
			if (amm.internal_use) continue;
			if (!amm.IsAvailable()) continue;
			if (!IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(amm.id, true)) continue;
			if (!amm.IsAmmunitionFor(unit.statId)) continue;
			
			bool wasBuyed = IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(amm.id);
			
			additionalList.Add(amm);
			
			if (!wasBuyed) continue;
			
			IgDatabase.Ammunition ch = amm.child;
			while (ch != null) {
				if (!ch.IsAmmunitionFor(unit.statId)) { ch = ch.next; continue; }
				if (IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(ch.id, true) && ch.IsAvailable())
					additionalList.Add(ch);
				ch = ch.next;
			}
		}
		
		ListState sl = listState;
		string selectedId = GetAnySelectedItem();
		ResizeAmmunition(sl.slist, ref sl.blist, additionalList.Count, filter == IgDatabase.Ammunition.AmmunitionTypeMask.BODY ? prefabBodyItem : prefabWeaponItem);

		// Indexes additionalList by row index, so it needs ResizeAmmunition to have left exactly
		// as many rows as entries.
		for (int i = 0; i < sl.blist.Count; i++) {
			sl.blist[i].SetInfo(additionalList[i].id, i, unit);
		}
		SetListItemTapState(sl, selectedId);
		if (sl.noItemsObject != null)
		IgUtilsExtensions.SetRenderableRecursively(sl.noItemsObject, additionalList.Count == 0);
	}

	/// <summary>
	/// Resolves the id: an empty id uses the current selection; an id found in the list selects
	/// that row; an id not found falls back to the current selection, or to empty. DropToUnit is
	/// called only for ids that exist in the database.
	/// </summary>
	private void ClickButton(string id, bool byUser)
	{
		ListState ls = listState;
		if (ls == null) return;

		int nextPos = -1;
		if (string.IsNullOrEmpty(id)) {
			if (ls.selected >= 0 && ls.selected < ls.blist.Count) {
				id = ls.blist[ls.selected].id;
				nextPos = ls.blist[ls.selected].Position;
			}
			else
			{
				id = string.Empty;
			}
		} else {
			int idx = ls.blist.FindIndex(obj => obj.id == id);
			if (idx != -1) {
				id = ls.blist[idx].id;
				nextPos = ls.blist[idx].Position;
				ls.selected = idx;
			} else {
				if (ls.selected >= 0 && ls.selected < ls.blist.Count) {
					id = ls.blist[ls.selected].id;
					nextPos = ls.blist[ls.selected].Position;
				}
				else
				{
					id = string.Empty;
				}
			}
			
		}
		if (TapCallBack != null)
			TapCallBack(id, byUser, IsFreeList(ls), currentState);
		if (!string.IsNullOrEmpty(id) && DropToUnit != null && IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id) != null)
			DropToUnit(id);
		SetListItemTapState(ls, id);

		if (byUser)
			UpdateModificators();
		
		if (nextPos >= 0) {
			// Scrolls with no duration while the panel is inactive, so the list jumps straight to
			// the row.
			float tim = ls.panel.gameObject.IsActiveSafe() ? ls.slist.positionEaseDuration : 0f;
			// While the panel is animating in, the scroll waits until the panel has been brought
			// in.
			if (ls.panel.IsTransitioning)
				ls.panel.onBroughtIn += () => ls.slist.ScrollToItem(nextPos, tim);
			else
				ls.slist.ScrollToItem(nextPos, tim);
			OnScrollToItem(ls.slist);
		}
	}
	
	private ListState GetCurrentListState()
	{
		ListState ls = listState;
		if (ls == null || ls.blist == null || ls.blist.Count == 0 || ls.slist == null)
			return null;
		return ls;
	}

	/// <summary>
	/// selected ends as the index of the last row whose id matches, or -1 when none match.
	/// </summary>
	private void SetListItemTapState(ListState ls, string id)
	{
		if (ls == null) return;
		ls.selected = -1;
		if (ls.blist == null) return;
		for (int i = 0; i < ls.blist.Count; i++) {
			bool isCurrentTap = id == ls.blist[i].id;
			ls.blist[i].SetTapState(isCurrentTap, false, unit);
			if (isCurrentTap)
				ls.selected = i;
		}
	}
	
	private void UpdateModificators()
	{
		ListState sl = listState;
		if (sl.blist != null && sl.blist.Count > 0) {
			for (int i = 0; i < sl.blist.Count; i++)
				sl.blist[i].UpdateModificator(unit);
		}
	}
	
	private bool IsFreeList(ListState ls) {
		if (ls == null)
			return true;
		
		return ls.blist == null || ls.blist.Count == 0;
	}

	public bool IsShow { get { return isShow; } }
	
	/// <summary>
	/// Start runs first, so its first build and hide happen before the unit is set. The build here
	/// is not immediate, so the panels animate in. The statistics event that begins here ends in
	/// StandartHide.
	/// </summary>
	public void StandartShow(bool def, string id, IgUnit _unit)
	{
		if (!wasStarted) Start();
		
		isShow = true;
		
		UpdateShopStatus();

		this.unit = _unit;
		UpdateInfo(def, id, false, false);
		
		RalreVoManager.SetStatePanels(panels, true, false);
		
		IgStatistics.EventBgn("GUI Shop");
	}
	
	public void StandartShow(IgUnit _unit)
	{
		StandartShow(string.Empty, _unit);
	}
	
	public void StandartShow(string id, IgUnit _unit)
	{
		StandartShow(true, id, _unit);
	}
	
	public void StandartHide()
	{
		if (!wasStarted) Start();

		// The end event is sent only when the panel is shown, so it pairs with the begin event in
		// StandartShow.
		if (isShow)
			IgStatistics.EventEnd("GUI Shop");
		isShow = false;

		StopAllCoroutines();
		
		RalreVoManager.SetStatePanel(listState.panel, false, false);

		RalreVoManager.SetStatePanels(panels, false, false);
		
		// Drops any queued purchase effects so they are not played on the next show.
		effects.Clear();
	}
	
	public void ScrollToItem(string _id)
	{
		int pos = -1;
		ListState sl = listState;
		if (sl == null || sl.blist == null || sl.blist.Count == 0 || sl.slist == null) return;
		
		for (int i = 0; i < sl.blist.Count; i++) {
			if (_id == sl.blist[i].id) {
				pos = i;
				break;
			}
		}
		
		if (pos != -1) {
			if (sl.panel != null && sl.panel.IsTransitioning)
				sl.panel.onBroughtIn += () => sl.slist.ScrollToItem(pos, sl.slist.positionEaseDuration);
			else
				sl.slist.ScrollToItem(pos, sl.slist.positionEaseDuration);
			OnScrollToItem(sl.slist);
		}
	}
	
	private void OnScrollToItem(UIScrollList list)
	{
		
	}
	
	public void ClearObjectsToShopRay()
	{
		objectsToShopRay = null;
	}
	
	/// <summary>
	/// A sprite that is already registered is not added again.
	/// </summary>
	public void AddObjectsToShopRay(SpriteRoot sr)
	{
		if (objectsToShopRay == null) {
			objectsToShopRay = new List<SpriteRoot>();
			objectsToShopRay.Add(sr);
		} else {
			if (objectsToShopRay.Contains(sr)) return;
			objectsToShopRay.Add(sr);
		}
	}
	
	/// <summary>
	/// Raycasts from each registered sprite's camera at the pointer position and uses the first
	/// sprite hit. Only a hit on the drop target counts. For a known ammunition id the list must
	/// have rows, and TapCallBack fires before DropToUnit. Returns true once the drop is handled.
	/// </summary>
	private bool DropButton(string id, POINTER_INFO ptr)
	{
		if (objectsToShopRay == null)
			return false;
		string hitName = string.Empty;
		for (int i = 0; i < objectsToShopRay.Count; i++) {
			Ray ray = objectsToShopRay[i].renderCamera.ScreenPointToRay(ptr.devicePos);
			RaycastHit hit;
			float dist = float.PositiveInfinity;
			if (objectsToShopRay[i].collider != null && objectsToShopRay[i].collider.Raycast(ray, out hit, dist)) {
				hitName = objectsToShopRay[i].gameObject.name;
				break;
			}
		}
		
		if (string.IsNullOrEmpty(hitName))
			return false;
		
		if (hitName == slideHere && DropToUnit != null) {
			bool play_effect = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id) != null;
			if (play_effect) {
				ListState ls = GetCurrentListState();
				if (ls == null)
					return false;
				if (TapCallBack != null) 
					TapCallBack(id, true, IsFreeList(ls), currentState);
			}
			if (DropToUnit != null)
				DropToUnit(id);
			if (play_effect)
				SetListItemTapState(GetCurrentListState(), id);
			UpdateModificators();
			return true;
		}
		
		return false;
		
	}
	
	private void ResizeAmmunition(UIScrollList slist, ref List<ShopItemButton> blist, int n, GameObject prefab)
	{
		if (blist == null)
			blist = new List<ShopItemButton>();
		
		// Rows are removed from the end of the list. For example, with 5 rows and n = 3, two rows
		// are destroyed; with n = 7, two new rows are created and wired to ClickButton and
		// DropButton.
		using (new TemporaryActivate(slist.gameObject)) {
			int blCount = blist.Count;
			if (n < blCount) {
				for (int i = n; i < blCount; ++i) {
					blist[blist.Count - 1].Destroy();
					blist.RemoveAt(blist.Count - 1);
				}
			}
			
			// Rescans so that the count compared below reflects the rows destroyed above.
			slist.ReScan();
			int slCount = slist.Count;
			if (n < slCount) {
				for (int i = n; i < slCount; ++i) {
					GameObject go = slist.GetItem(slist.Count - 1).gameObject;
					slist.RemoveItem(slist.Count - 1, false);
					IgSingletonMonoBehaviour<RalreVoManager>.instance.DestroyGameObject(go);
				}
			}
			
			if (n > slCount) {
				GameObject go = null;
				for (int i = slCount; i < n; ++i) {
					go = Radical.AddChild(this.gameObject, prefab.transform);
					// New rows take this panel's layer so they render with it.
					go.layer = this.gameObject.layer;
					slist.AddItem(go.GetComponent<UIListItemContainer>());
					AmmunitionButton sb = new AmmunitionButton();
					sb.Initial(go, slist, false);
					sb.clickCallBack = ClickButton;
					sb.dropCallBack = DropButton;
					blist.Add(sb);
				}
			} // end if
			
			slist.ReScan();
		} // end using
	} // end ResizeAmmunition
	
	
	/// <summary>
	/// dontChangeSelection is passed to UpdateInfo as dontClick, so the effect refreshes the list
	/// without moving the selection.
	/// </summary>
	private class EffectParameters {
		public string item;
		public bool dontChangeSelection;

		public EffectParameters (string id)
		{
			this.item = id;
		}
	}
	private Queue<EffectParameters> effects = new Queue<EffectParameters>();
	
	/// <summary>
	/// Ignored while the panel is hidden. Item purchases count only when made from the shop;
	/// ammunition purchases always count; chest openings count when they carry an item; used
	/// recipes queue each item output, and their dontChangeSelection follows canNextRecipeByItem.
	/// </summary>
	public void ShowPlusItemEffect(IgGameEvent evt)
	{
		if (!wasStarted) Start();
		if (!IsShow) return;
		IgGameEvent.ItemPurchase itp = evt as IgGameEvent.ItemPurchase;
		if (itp != null) {
			if (itp.from != IgGameEvent.ItemPurchase.From.Shop) return;
			effects.Enqueue(new EffectParameters(itp.item));
			return;
		}
		IgGameEvent.AmmoPurchase amp = evt as IgGameEvent.AmmoPurchase;
		if (amp != null) {
			effects.Enqueue(new EffectParameters(amp.id));
			return;
		}
		IgGameEvent.ChestOpen c = evt as IgGameEvent.ChestOpen;
		if (c != null) {
			if (!string.IsNullOrEmpty(c.item))
				effects.Enqueue(new EffectParameters(c.item));
			return;
		}
		
		IgGameEvent.RecipeUsed ru = evt as IgGameEvent.RecipeUsed;
		if (ru != null) {
			IgDatabase.Recipe.AbstractRecipe[] rt = ru.recipe.RecipeTo;
			if (rt == null || rt.Length == 0)
				return;
			for(int i = 0; i < rt.Length; ++i) {
				IgDatabase.Recipe.ItemRecipe ir = rt[i] as IgDatabase.Recipe.ItemRecipe;
				if (ir == null) continue;
				EffectParameters ep = new EffectParameters(ir.item.id);
				ep.dontChangeSelection = ru.canNextRecipeByItem;
				effects.Enqueue(ep);
			}
		}
		
		
		
	}
	
	void OnDestroy()
	{
		// Unsubscribes the handler added in Start.
		IgGameEvent.RmHandler(ShowPlusItemEffect);
	}

	/// <summary>
	/// Waits while chest storage is shown or input is blocked. An effect that is taken while the
	/// list has no rows is dropped. Otherwise the list is refreshed around the item, and the first
	/// row with that id plays its buy effect.
	/// </summary>
	void LateUpdate()
	{
		if (!wasStarted) return;
		if (!IsShow) return;
		if (effects.Count == 0) return;
		if (IgSingletonMonoBehaviour<IgChestStorageButton>.isInstantiated && IgSingletonMonoBehaviour<IgChestStorageButton>.i.storage.IsShow) return;
		if (UIManager.IsInstantiated && UIManager.instance.blockInput) return;

		// show buy effect
		EffectParameters ep = effects.Dequeue();
		ListState sl = listState;
		if (sl.blist == null || sl.blist.Count == 0)
			return;
		UpdateInfo(false, ep.item, ep.dontChangeSelection, false);

		for (int i = 0; i < sl.blist.Count; ++i) {
			if (sl.blist[i].id == ep.item) {
				sl.blist[i].PlayBuyEffect();
				break;
			}
		}
	}

	
	/// <summary>
	/// Yields one name tag for each available, non-internal ammunition, paired with the name
	/// component of the body or weapon prefab.
	/// </summary>
	[LocalizationTag]
	System.Collections.IEnumerator LocalizationTags()
	{
		IgLocalized bodyLocName = RalreVoManager.GetComponent<IgLocalized>(prefabBodyItem, "_name");
		IgLocalized weaponLocName = RalreVoManager.GetComponent<IgLocalized>(prefabWeaponItem, "_name");
		foreach (IgDatabase.Ammunition amm in IgSingletonClassic<IgDatabase>.i.ammunitions) {
			if (!IgSingletonClassic<IgDatabase>.i.IsAmmunitionAvailable(amm)) continue;
			if (amm.internal_use) continue;
			if (amm.type == IgDatabase.Ammunition.AmmunitionType.BODY) {
				yield return new IgLocalizationTagInfo(IgDatabase.GetAmmunitionNameTag(amm.id), bodyLocName);
			} else {
				yield return new IgLocalizationTagInfo(IgDatabase.GetAmmunitionNameTag(amm.id), weaponLocName);
			}
		}
	}
}
