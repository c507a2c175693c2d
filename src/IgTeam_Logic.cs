/*
 * Drives the team-selection screen: a carousel of three unit models that the player fills by
 * dragging or clicking icons from an icon list, backed by the player profile's team array.
 * ShowTeam and HideTeam bracket each visit to the screen. ShowTeam loads the team from the profile
 * or from a fixed mission's team list, and the info arc's menu state (NONE for team view,
 * otherwise info or shop) switches the screen through ChangeMenuState. All slot math works modulo
 * 3 around currentCharModel, the model in the center, so drop target i shows model (i +
 * currentCharModel) % 3. Edits are checked by CheckTeam and written back by TeamSave, and the GO
 * button loads the mission once the team passes; outside team view, a drag-and-ease path spins the
 * centered unit.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class IgTeam_Logic : MonoBehaviour
{
	/// <summary>
	/// Result of CheckTeam, named in the order the checks run; every value but ALL_RIGHT disables
	/// the GO button and picks a localized message through GetGoMissionTag.
	/// </summary>
	public enum GoMissionTeamException
	{
		EMPTY_TEAM,
		DEAD_TEAM,
		NO_BUY_TEAM,
		NOT_FULL_TEAM,
		ALL_RIGHT
	}
	public IgTeamCarousel carousel;
	public Camera charCam;
	public Shader deadUnitsShader;
	public Shader replaceUnitsShader;

	/// <summary>
	/// Index into unitModels of the model in the center of the carousel; drop-target positions and
	/// rotation directions are all computed relative to it modulo 3. Starts at 0.
	/// </summary>
	private int currentCharModel;

	/// <summary>
	/// Holder object created by PreloadUnits and destroyed in OnDestroy.
	/// </summary>
	GameObject preloadedUnits;

	/// <summary>
	/// One carousel position: the unit shown there plus the bookkeeping for whether it is occupied
	/// (isActive), currently drawn (hidden), which unit it held before (oldId) and, in fixed-team
	/// missions, which unit the mission assigns to it (fixCommandId).
	/// </summary>
	[System.Serializable]
	public class UnitModel
	{
		public IgUnit unit;
		/// <summary>
		/// Replacement model shown instead of the body when the profile marks the unit dead;
		/// created by SetupModel and destroyed by HideUnit or once the unit is alive again.
		/// </summary>
		private GameObject dead_unit;
		/// <summary>
		/// Id the slot held before the last SetUnit that changed it; ChangeMenuState falls back to
		/// it when the current id can no longer be placed. Cleared when the slot is emptied.
		/// </summary>
		[HideInInspector]
		public string oldId = string.Empty;
		
		public bool hidden { get; private set; }
		
		/// <summary>
		/// In fixed-team mode, the mission's unit for this slot; filled by GetTeamFromProfile and
		/// swapped between slots in IconDrop.
		/// </summary>
		[HideInInspector]
		public string fixCommandId = string.Empty;
		
		/// <summary>
		/// Whether the slot counts as occupied; a slot can be occupied but hidden, as while the
		/// info view shows only the center model.
		/// </summary>
		[HideInInspector]
		public bool isActive;

		/// <summary>
		/// Takes the model off screen; act decides whether the slot stays occupied, so
		/// HideUnit(true) only hides while HideUnit(false) empties the slot and drops oldId. The
		/// body is switched off and any dead model destroyed either way.
		/// </summary>
		public void HideUnit(bool act)
		{
			isActive = act;
			if (!isActive)
				oldId = string.Empty;
			if (unit.body != null)
				Util.SetActiveRecursivelySafe(unit.body, false);
			
			DestroyObject(dead_unit);
			dead_unit = null;
			hidden = true;
		}		
		
		/// <summary>
		/// Puts unit id into the slot. If the slot was occupied by another id, that id is kept in
		/// oldId and infoArc.RestoreUnitAmmunition is called on the outgoing unit before the new
		/// description loads; an empty slot clears oldId, and passing the current id reloads it
		/// without touching oldId. The steps then strip ammunition, clone the profile's description
		/// for id, recompute params, reset the unit, reapply ammunition and build the visible
		/// model.
		/// </summary>
		public void SetUnit(string id, IgTeam_Logic logic)
		{
			if (isActive)
			{
				if (id != unit.statId)
				{
					oldId = unit.statId;
					logic.infoArc.RestoreUnitAmmunition(unit, true);
				}
			}
			else
				oldId = string.Empty;
			
			hidden = false;
			isActive = true;
			
			unit.RemoveAmmunition();
			unit.SetDesc(IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(id).desc.Clone());
			unit.UpdateParams();
			unit.OnDefaultStart();
			unit.ApplyAmmunition();
			
			SetupModel(logic);
		}

		/// <summary>
		/// Refreshes only an occupied slot that is currently drawn, so hidden slots stay hidden;
		/// used after a resurrection event.
		/// </summary>
		public void UpdateModel(IgTeam_Logic logic)
		{
			if (isActive && !hidden)
				SetupModel(logic);
		}

		/// <summary>
		/// Applies the fixed-mission character state (null outside fixed mode), then shows either
		/// the live unit or a dead model depending on the profile. For a dead unit the body is
		/// switched off and the dead model is rebuilt only when none exists or oldId differs from
		/// the current statId, so repeated refreshes of the same dead unit reuse it.
		/// </summary>
		void SetupModel(IgTeam_Logic logic)
		{
			unit.SetMissionCharacterState(logic.GetTeamCharacterState(unit.statId));
			if (!IgSingletonClassic<IgPlayerProfile>.i.IsUnitDead(unit.statId))
			{
				unit.InitComponents(true);
				DestroyObject(dead_unit);
				dead_unit = null;
			}
			else
			{
				if (unit.body != null)
					Util.SetActiveRecursivelySafe(unit.body, false);
				
				if (dead_unit == null || oldId != unit.statId)
				{
					DestroyObject(dead_unit);
					dead_unit = IgUnitResources.CreateDeadModel(unit, unit.gameObject.layer, logic.replaceUnitsShader, logic.deadUnitsShader);
				}
			}
		}
	}
	
	/// <summary>
	/// Carousel positions; the index math throughout works modulo 3, lining these up with the three
	/// drop targets.
	/// </summary>
	public UnitModel[] unitModels;
	public IgTeamIconList iconList;
	/// <summary>
	/// Drop targets fixed on screen; element 0 is the center, and element i shows model (i +
	/// currentCharModel) % 3.
	/// </summary>
	public IgSlideHereElement[] slideHereElements;
	public UIPanel[] arcs;
	
	public RalreVoInputHelper goButton;
	public UIPanel goPanel;
	
	public IgInfoArc infoArc;
	public UIPanel[] statelabels;
	
	private bool isShow;
	
	/// <summary>
	/// wasGettedTeam records whether the slots were filled in this session; OnChangeProfile, the
	/// hint dialog and a new fixed mission clear it so ShowTeam reloads. lastFixedMissionGettedTeam
	/// holds the ident of the fixed mission last loaded, to detect a different one.
	/// </summary>
	private bool wasGettedTeam;
	private string lastFixedMissionGettedTeam;

	public UIPanel messagePanel;
	public SpriteText messageText;

	/// <summary>
	/// Fills the slots from the profile team or the fixed mission's teamList, then refreshes the
	/// message, highlight and draggable icons and animates the units in.
	/// </summary>
	void GetTeamFromProfile()
	{
		string[] team = null;

		if (!IsFixedTeamMode())
		{
			if (IgSingletonClassic<IgPlayerProfile>.instance.IsTeamEmpty())
			{
				// An empty profile team gets this default three-unit team before loading.
				IgSingletonClassic<IgPlayerProfile>.instance.team = new string[] { "CHA_Assault_1", "CHA_Sniper_1", "CHA_Grenade_1" };
			}
			team = IgSingletonClassic<IgPlayerProfile>.instance.team;
		}
		else if (IgMissionLoader.ParametersExists && IgMissionLoader.Parameters.mission != null)
		{
			// Fixed mode puts model 0 in the center; each step turns the carousel right and moves
			// the index by +2 mod 3, so a center of 2 goes 2, 1, 0 in two steps.
			while (currentCharModel != 0)
			{
				currentCharModel = (currentCharModel + 2) % 3;
				carousel.ImmediateRotateRight();
			}

			team = IgMissionLoader.Parameters.mission.teamList;
		}
			
		// j counts filled slots; ids that are null, empty or not bought are skipped, so a team of
		// {"A", "", "B"} with both bought fills slots 0 and 1 and empties slot 2. Ids past the
		// last slot are dropped.
		int j = 0;
		if (team != null)
		{
			for (int i = 0; i < team.Length; i++)
			{
				if (team[i] != null && !string.IsNullOrEmpty(team[i]) && IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(team[i]))
				{
					if (j >= unitModels.Length)
						break;

					unitModels[j].unit.SetStatId(team[i]);
					unitModels[j].isActive = true;
					unitModels[j].fixCommandId = team[i];
					j++;
				}
			}
		}
		
		// Remaining slots are emptied and their fixCommandId cleared.
		for (; j < unitModels.Length; j++)
		{
			unitModels[j].HideUnit(false);
			unitModels[j].fixCommandId = string.Empty;
		}
		
		UpdateMessagePanel();
		iconList.SetTapIcon(unitModels[currentCharModel].unit.statId);
		SetIconsDraggable();
		// While the carousel hint is unseen (and outside fixed mode) the guide dialog runs first;
		// otherwise icons fly in at once and DialogCarouselFixed runs after the center unit lands,
		// showing something only in fixed mode.
		if (NeedShowCarouselHintDialog())
			DialogCarousel();
		else
			FlyIcons(DialogCarouselFixed);
	}
	
	/// <summary>
	/// Animates each occupied slot's icon from the list to its drop target, and loads that slot's
	/// model only when its icon arrives. onFinish runs once, when the center slot's icon lands,
	/// after its info arc is shown; with an empty center slot it never runs.
	/// </summary>
	private void FlyIcons(System.Action onFinish)
	{	
		for (int i = 0; i < unitModels.Length; i++)
		{
			if (unitModels[i].isActive)
			{
				// Copy of the loop index for the callback, which runs after the loop has moved on.
				int j = i;
				iconList.FlyIconTo(unitModels[i].unit.statId, slideHereElements[i].emptyBtn.gameObject.transform.position, delegate(){
					iconList.scrollList.ClipItems();
					unitModels[j].SetUnit(unitModels[j].unit.statId, this);
					if (j == currentCharModel)
					{
						ShowInfoArc();
						if (onFinish != null)
							onFinish();
					}
				});
			}
		}
	}

	/// <summary>
	/// Delegate the info arc calls on leaving; isIdle reports whether one is set, and OnGOClick
	/// clears it.
	/// </summary>
	public IgInfoArc.BackFromArcDelegate backFromTeam
	{
		get { return infoArc.BackFromArc; }
		set { infoArc.BackFromArc = value; }
	}
	
	private bool wasStarted;
	void Awake()
	{
	}
	/// <summary>
	/// Unity's Start hides everything; ShowTeam and HideTeam call Start(false) instead when they
	/// run first, and the wasStarted guard limits setup to one run.
	/// </summary>
	void Start()
	{
		Start(true);
	}

	/// <summary>
	/// Rebuilds the icon list and hooks its drop and click callbacks to IconDrop and IconClick;
	/// with hide true the list panel is dismissed at once.
	/// </summary>
	void SetIconTeamList(bool hide)
	{
		IgSingletonClassic<IgPlayerProfile>.i.UpdateUnitBuyForMissionProgress();
		iconList.Restart();
		iconList.SetIconDropDelegate(IconDrop);
		iconList.SetIconClickDelegate(IconClick);
		IgSliderClickHelper sliderClickHelper = RalreVoManager.GetComponent<IgSliderClickHelper>(iconList.gameObject);
		if (sliderClickHelper != null)
			sliderClickHelper.enableVisible = false;
		
		iconList.ArrowsEnabled = true;
		
		if (hide)
			iconList.parentPanel.DismissImmediate();
	}

	void Start(bool hide)
	{
		if (wasStarted)
			return;
		wasStarted = true;

		SetIconTeamList(hide);
		
		// Menu state changes of the info arc drive ChangeMenuState.
		infoArc.ChangeState += ChangeMenuState;
		infoArc.updateTeamList = UpdateTeamModificators;
		messagePanel.DismissImmediate();
		
		for (int i = 0; i < slideHereElements.Length; i++)
		{
			slideHereElements[i].index = i;
			slideHereElements[i].ClickCallBack = ClickToUnitPlace;
			slideHereElements[i].DragCallBack = DragUnitPlace;
		}		

		// Only the center drop target takes drags that spin the centered unit.
		slideHereElements[0].emptyBtn.AddInputDelegate(CenterUnitRotateDrag);

		// Initial hidden state: models are hidden but keep isActive, arcs, labels and drop targets
		// are off, and the model camera is disabled.
		if (hide)
		{
			isShow = false;
			
			for (int i = 0; i < unitModels.Length; i++)
				unitModels[i].HideUnit(unitModels[i].isActive);
			
			
			infoArc.Hide(true);		
			
			RalreVoManager.SetStatePanels(statelabels, false, true);
			RalreVoManager.SetStatePanels(arcs, false, true);			
			for (int i = 0; i < slideHereElements.Length; i++)
				slideHereElements[i].CurrentState = IgSlideHereElement.State.DISABLED;
			
			charCam.enabled = false;
		}

		// The manager queries IsUnitEasing through this callback.
		IgSingletonMonoBehaviour<RalreVoManager>.instance.AddScroll(IsUnitEasing);
	}
	
	/// <summary>
	/// Runs each time the team screen opens. It decides whether the slots must be reloaded,
	/// rebuilds the icon list, registers game events and the GO action, and then either loads the
	/// team through GetTeamFromProfile or re-applies the current menu state to the existing slots
	/// and checks for new units.
	/// </summary>
	public void ShowTeam()
	{
		if (!wasStarted)
		{
			Start(false);
		}
		
		iconList.fixedTeamMode = IsFixedTeamMode();
		infoArc.fixedTeamMode = IsFixedTeamMode();
		
		if (NeedShowCarouselHintDialog())
			wasGettedTeam = false;

		// A fixed mission other than the last one forces a reload, since its team list differs;
		// leaving fixed mode forgets the last ident, so returning to the same mission reloads too.
		if (IsFixedTeamMode() &&
		    lastFixedMissionGettedTeam != IgMissionLoader.Parameters.mission.ident)
		{
			lastFixedMissionGettedTeam = IgMissionLoader.Parameters.mission.ident;
			wasGettedTeam = false;
		}
		
		if (!IsFixedTeamMode())
			lastFixedMissionGettedTeam = null;

		SetIconTeamList(false);

		goButton.SetClickedAction(OnGOClick);
		infoArc.SetBack();
		
		IgGameEvent.AddHandler(OnGameEvent);
		
		isShow = true;

		if (IgSingletonMonoBehaviour<IgChallengePanel>.isInstantiated &&
			IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState == IgChallengePanel.StateOther.HIDE)
		{
			iconList.rotatePanel.gameObject.transform.localRotation = Quaternion.identity;
		}

		iconList.parentPanel.BringIn();
		iconList.SetListTeamUnits();
		
		SelectCurrentUnit();
		iconList.RevertAllDragIconsToBasePosition();
		
		// ChangeMenuState runs after GetTeamFromProfile so it sees the freshly filled slots;
		// wasGettedTeam is set only afterwards, so that first pass skips its SetUnit reload of the
		// slots.
		if (!wasGettedTeam)
		{
			GetTeamFromProfile();
			ChangeMenuState(infoArc.CurrentState, true);
			wasGettedTeam = true;			
		}
		else
		{
			ChangeMenuState(infoArc.CurrentState, true);
			ShowInfoArc();			
			CheckNewUnits();
		}
		
		UpdateTeamModificators();

		charCam.enabled = true;
		
		ChallengeClickOver();
	}
	
	/// <summary>
	/// Highlights the center unit's icon, or clears the highlight when the center slot is empty.
	/// </summary>
	void SelectCurrentUnit()
	{
		if (currentCharModel != -1 && unitModels[currentCharModel].isActive)
			iconList.SetTapIcon(unitModels[currentCharModel].unit.statId);
		else
			iconList.SetTapIcon(string.Empty);
	}
	
	private void ShowInfoArc()
	{
		if (unitModels[currentCharModel].isActive)
			infoArc.Show(unitModels[currentCharModel].unit, false, IgInfoArc.GUImenu.NONE);
	}
	
	private void HideInfoArc()
	{
		infoArc.Hide(false);
	}

	/// <summary>
	/// Click on drop target index. With currentCharModel 2, target 1 maps to model (1 + 2) % 3 = 0.
	/// The center target toggles the info arc; another target turns the carousel to its slot, only
	/// in team view and only when that slot is occupied.
	/// </summary>
	private void ClickToUnitPlace(int index)
	{
		if (carousel.IsRotating)
			return;

		int j = (index + currentCharModel) % 3;
		
		if (j == currentCharModel)
		{
			if (unitModels[j].isActive)
				infoArc.OnUnitButtonClick();
			return;
		}
		
		if (!IsTeam())
			return;
		
		if (unitModels[j].isActive)
		{
			int curr = j;
			// These handlers hide the info arc, update drop targets for the new center and reshow
			// the arc. currentCharModel changes right after the rotation starts, so ShowInfoArc at
			// the end sees the new center.
			carousel.onBegin += HideInfoArc;
			carousel.onBegin += delegate { SetSlideHere(curr); };
			carousel.onEnd += ShowInfoArc;
			
			// Turns left when j is one step ahead of the center. With currentCharModel 0, j = 1
			// gives (6 + 1 - 1 - 0) % 3 = 0, left; j = 2 gives 7 % 3 = 1, right. The 6 keeps the
			// sum positive before the modulo.
			if ((6 + j - 1 - currentCharModel) % 3 == 0)
				carousel.RotateLeft();
			else
				carousel.RotateRight();
			
			currentCharModel = j;			
			
			iconList.RevertAllDragIconsToBasePosition();
			iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
			SetIconsDraggable();
		}
	}

	/// <summary>
	/// Empties an occupied slot and animates its icon back to the list, then refreshes drop
	/// targets, highlight and draggable icons.
	/// </summary>
	private void ReturnUnitToList(int modelIndex)
	{
		if (!unitModels[modelIndex].isActive)
			return;
		
		unitModels[modelIndex].HideUnit(false);
		
		if (IsTeam())
			UpdateMessagePanel();
		
		if (modelIndex == currentCharModel)
			HideInfoArc();
		
		iconList.ShowBackIconAnimation(unitModels[modelIndex].unit.statId);

		SetSlideHere(currentCharModel);
		iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
		SetIconsDraggable();
	}
	
	/// <summary>
	/// Swipe on a drop target: UP sends that slot's unit back to the list (not in fixed mode), and
	/// LEFT or RIGHT turns the carousel so the center becomes model +1 or +2 mod 3. Ignored while
	/// rotating, for index -1, or outside team view.
	/// </summary>
	private void DragUnitPlace(IgSlideHereElement.Line line, int index)
	{
		if (carousel.IsRotating || index == -1)
			return;
		
		if (!IsTeam())
		{
			return;
		}
		
		int modelIndex = (index + currentCharModel) % 3;

		switch (line)
		{
		case IgSlideHereElement.Line.UP:
		{
			if (IsFixedTeamMode())
				return;
			
			ReturnUnitToList(modelIndex);
			break;
		}
		case IgSlideHereElement.Line.LEFT:
		case IgSlideHereElement.Line.RIGHT:

			int cur;
			if (line == IgSlideHereElement.Line.LEFT)
				cur = (currentCharModel + 1) % 3;
			else
				cur = (currentCharModel + 2) % 3;			
			
			// In fixed mode the carousel cannot turn onto an empty slot.
			if (IsFixedTeamMode() && !unitModels[cur].isActive)
				return;

			currentCharModel = cur;
			int curr = currentCharModel;
			carousel.onBegin += HideInfoArc;
			carousel.onBegin += delegate { SetSlideHere(curr); };
			carousel.onEnd += ShowInfoArc;
			
			if (line == IgSlideHereElement.Line.LEFT)
				carousel.RotateLeft();
			else
				carousel.RotateRight();

			iconList.RevertAllDragIconsToBasePosition();
			iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
			SetIconsDraggable();
			break;
		}
	}

	/// <summary>
	/// Handles an icon dropped at pos or clicked (IconClick passes current true). With current
	/// false the target slot comes from raycasting pos against the drop targets; with current true
	/// the center slot, or the slot already holding id, is used. The team is saved only at the end,
	/// so early returns save nothing, and re-dropping the center's own unit does nothing.
	/// </summary>
	private void IconDrop(string id, Vector3 pos, bool current, int index)
	{
		if (carousel.IsRotating)
			return;
		
		if (unitModels[currentCharModel].unit.statId == id && unitModels[currentCharModel].isActive)
			return;
		
		int place = IsVisibleUnit(id);
		// Preview case: in fixed mode a clicked unit that is on no slot, otherwise a unit the
		// player has not bought. It goes on the center slot and the info view opens.
		if (IsFixedTeamMode() ? current && place < 0 : !IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(id))
		{
			unitModels[currentCharModel].SetUnit(id, this);
			infoArc.Show(unitModels[currentCharModel].unit, false, IgInfoArc.GUImenu.NONE);
			if (infoArc.CurrentState != IgInfoArc.GUImenu.INFO)
				infoArc.OnUnitButtonClick();
			
			SetSlideHere(currentCharModel);
			iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
			SetIconsDraggable();
			return;
		}
		
		if (current)
		{
			if (place == currentCharModel)
			{
				infoArc.OnUnitButtonClick();
				return;
			}

			// Outside team view, or when id is on no slot, id replaces the center unit. If id was
			// on another slot, that slot takes the center's previous unit (or the swapped
			// fixCommandId in fixed mode) and stays hidden but occupied; when the center's unit
			// was not bought that slot is emptied instead.
			if (!IsTeam() || place == -1)
			{
				if (place != -1)
				{
					if (!IsFixedTeamMode())
					{
						bool setDeadModel = IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(unitModels[currentCharModel].unit.statId);
						if (setDeadModel)
							unitModels[place].SetUnit(unitModels[currentCharModel].unit.statId, this);
						unitModels[place].HideUnit(setDeadModel);
					}
					else
					{
						IgUtils.Swap<string>(ref unitModels[place].fixCommandId, ref unitModels[currentCharModel].fixCommandId);
						unitModels[place].SetUnit(unitModels[place].fixCommandId, this);
						unitModels[place].HideUnit(true);
					}
				}

				unitModels[currentCharModel].SetUnit(id, this);
				
				ShowInfoArc();
				iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
				SetIconsDraggable();		
				
				if (infoArc.CurrentState == IgInfoArc.GUImenu.BODY || infoArc.CurrentState == IgInfoArc.GUImenu.WEAPON)
					infoArc.OnUnitButtonClick();
				
				if (IsTeam())
				{
					UpdateMessagePanel();
					SetSlideHere(currentCharModel);
				}
			}
			else
			{
				int curr = place;
				carousel.onBegin += HideInfoArc;
				carousel.onBegin += delegate { SetSlideHere(curr); };
				carousel.onEnd += ShowInfoArc;
				
				// Team view with id already on another slot: the carousel turns to that slot, by
				// the same direction rule as ClickToUnitPlace.
				if ((6 + place - 1 - currentCharModel) % 3 == 0)
					carousel.RotateLeft();
				else
					carousel.RotateRight();

				iconList.RevertAllDragIconsToBasePosition();
				currentCharModel = place;

				iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
				SetIconsDraggable();
				UpdateMessagePanel();
			}
		}
		else
		{	
			if (!IsTeam())
				return;

			// drop in empty place
			int place1 = -1;
			// Finds the first drop target whose collider is hit by a ray through the screen point
			// and converts it to a model index.
			for (int i = 0; i < slideHereElements.Length; i++)
			{
				
				Ray ray = slideHereElements[i].emptyBtn.renderCamera.ScreenPointToRay(pos);
				RaycastHit rayHit;
				float maxDistance = float.PositiveInfinity;
				
				if (slideHereElements[i].emptyBtn.collider.Raycast(ray, out rayHit, maxDistance))
				{
					place1 = (i + currentCharModel) % 3;
					break;
				}
			}
			
			if (place1 == -1)
			{
				iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
				SetIconsDraggable();
			}
			else
			{
				unitModels[place1].SetUnit(id, this);
				if (IsTeam())
					UpdateMessagePanel();
				
				if (place1 == currentCharModel)
					ShowInfoArc();
				iconList.SetTapIcon(unitModels[currentCharModel].isActive ? unitModels[currentCharModel].unit.statId : string.Empty);
				SetIconsDraggable();
				SetSlideHere(currentCharModel);
			}
		}

		// Writes the profile only when CheckTeam passes outside fixed mode; the result is ignored
		// here.
		TeamSave(false);
	}

	/// <summary>
	/// Returns the index of an occupied slot holding id, or -1.
	/// </summary>
	private int IsVisibleUnit(string id)
	{
		for (int i = 0; i < unitModels.Length; i++)
		{
			if (unitModels[i].isActive && unitModels[i].unit.statId == id)
				return i;
		}
		
		return -1;
	}

	private void IconClick(string id, int index)
	{
		IconDrop(id, Vector3.zero, true, index);
	}
	
	/// <summary>
	/// In fixed mode or outside team view no icon can be dragged; in team view every icon except
	/// those already on a slot is draggable. activeId lists occupied slots' ids and stays empty in
	/// fixed mode.
	/// </summary>
	private void SetIconsDraggable()
	{
		List<string> activeId = new List<string>();

		if (IsFixedTeamMode())
		{
			iconList.SetDraggable(false, false);
			iconList.SetTriangles(activeId);
			return;
		}
			
		for (int i = 0; i < unitModels.Length; i++)
		{
			if (unitModels[i].isActive)
				activeId.Add(unitModels[i].unit.statId);
		}
		
		if (!IsTeam())
		{
			iconList.SetDraggable(false, false);
			iconList.SetTriangles(activeId);
		}
		else
		{
			iconList.SetDraggableFalse(activeId, true);
		}
	}
	
	/// <summary>
	/// Arc 0 stays on in every menu state; the others only in team view.
	/// </summary>
	private void ChangeArcs(bool immediate)
	{
		for (int i = 0; i < arcs.Length; i++)
			RalreVoManager.SetStatePanel(arcs[i], i == 0 || IsTeam(), immediate);
	}
	
	private void HideArcs(bool immediate)
	{
		RalreVoManager.SetStatePanels(arcs, false, immediate);
	}

	/// <summary>
	/// Sets each drop target's look for center model cur. In team view occupied slots show
	/// HIDE_ACTIVE and empty ones VISIBLE, or HIDE in fixed mode; in other states only the center
	/// is HIDE_ACTIVE and the rest DISABLED.
	/// </summary>
	private void SetSlideHere(int cur)
	{
		bool hideActive = IsTeam();

		for (int i = 0; i < unitModels.Length; i++)
		{
			IgSlideHereElement.State state = IgSlideHereElement.State.HIDE_ACTIVE;
			if (hideActive && !unitModels[i].isActive)
				state = IsFixedTeamMode() ? IgSlideHereElement.State.HIDE : IgSlideHereElement.State.VISIBLE;
			if (!hideActive && i == cur)
				state = IgSlideHereElement.State.HIDE_ACTIVE;
			if (!hideActive && i != cur)
				state = IgSlideHereElement.State.DISABLED;
			
			// Model i sits at target (3 + i - cur) % 3, the inverse of (target + cur) % 3; cur 1
			// puts model 1 at target 0, model 2 at target 1 and model 0 at target 2.
			slideHereElements[(3 + i - cur) % 3].CurrentState = state;
		}
	}

	/// <summary>
	/// Team view: the screen is shown and the info arc is closed (state NONE); most edits require
	/// it.
	/// </summary>
	private bool IsTeam()
	{
		return isShow && infoArc.CurrentState == IgInfoArc.GUImenu.NONE;
	}
	
	/// <summary>
	/// True only when mission parameters exist, hold a mission, and that mission reports fixed team
	/// mode.
	/// </summary>
	public static bool IsFixedTeamMode()
	{
		if (!IgMissionLoader.ParametersExists)
			return false;

		IgMissionParameters current = IgMissionLoader.Parameters;
		if (current.mission == null)
			return false;
		
		return current.mission.FixedTeamMode();
	}


	IgDatabase.Mission.CharacterState GetTeamCharacterState(string stateId)
	{
		if (!IsFixedTeamMode())
			return null;
		
		return IgMissionLoader.Parameters.mission.GetTeamCharacterState(stateId);
	}
	
	/// <summary>
	/// Checks occupied slots in order and returns at the first dead or unbought unit, so a dead
	/// unit in slot 0 wins over an unbought one in slot 1. Then comes an empty team, then fewer
	/// occupied slots than the mission's min_team, checked only when mission parameters with a
	/// mission exist.
	/// </summary>
	private GoMissionTeamException CheckTeam()
	{
		int c = 0;
		foreach (var um in unitModels)
		{
			if (um.isActive)
			{
				++c;
				IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(um.unit.statId);
				if (info.isDead)
					return GoMissionTeamException.DEAD_TEAM;
				if (!info.isbuy)
					return GoMissionTeamException.NO_BUY_TEAM;
			}
		}
		if (c == 0)
			return GoMissionTeamException.EMPTY_TEAM;
		if (
			IgMissionLoader.ParametersExists &&
			IgMissionLoader.Parameters.mission != null &&
			c < IgMissionLoader.Parameters.mission.min_team
			)
			return GoMissionTeamException.NOT_FULL_TEAM;
		return GoMissionTeamException.ALL_RIGHT;
	}
	
	/// <summary>
	/// Writes slot ids to the profile team by slot index, with an empty string for an empty slot,
	/// and marks the profile modified. Nothing is written when the check fails or in fixed mode;
	/// the check result is returned either way.
	/// </summary>
	private GoMissionTeamException TeamSave(bool shake)
	{
		GoMissionTeamException exc = CheckTeam();
		if (exc != GoMissionTeamException.ALL_RIGHT || IsFixedTeamMode())
			return exc;
		
		for (int i = 0; i < unitModels.Length; i++)
		{
			if (unitModels[i].isActive)
				IgSingletonClassic<IgPlayerProfile>.instance.team[i] = unitModels[i].unit.statId;
			else
				IgSingletonClassic<IgPlayerProfile>.instance.team[i] = string.Empty;
		}

		// With shake, entries 0 to 2 are reordered at random: destIdx picks the first and shift1
		// which of the others follows. destIdx 1 with shift1 1 gives team[1], team[0], team[2];
		// destIdx 2 with shift1 0 gives team[2], team[0], team[1].
		if (shake)
		{
			int destIdx = UnityEngine.Random.Range(0, 3);
			int shift1 = UnityEngine.Random.Range(0, 2);
			int shift2 = 1 - shift1;
			
			string save1 = IgSingletonClassic<IgPlayerProfile>.instance.team[destIdx];
			string save2 = IgSingletonClassic<IgPlayerProfile>.instance.team[(destIdx + 1 + shift1) % 3];
			string save3 = IgSingletonClassic<IgPlayerProfile>.instance.team[(destIdx + 1 + shift2) % 3];
			
			IgSingletonClassic<IgPlayerProfile>.instance.team[0] = save1;
			IgSingletonClassic<IgPlayerProfile>.instance.team[1] = save2;
			IgSingletonClassic<IgPlayerProfile>.instance.team[2] = save3;
		}
		
		IgSingletonClassic<IgPlayerProfile>.instance.Modified();
		
		return exc;
	}

	/// <summary>
	/// Tutorial check: true when every id in mis.team is on an occupied slot; objs collects the
	/// borders of list icons whose ids are still missing.
	/// </summary>
	private bool ComandComplete(IgDatabase.Mission mis, out List<string> nonus, out List<GameObject> objs)
	{
		nonus = new List<string>(mis.team);
		for (int i = 0; i < unitModels.Length; i++)
		{
			if (unitModels[i].isActive && IgUtils.ArrayContains<string>(mis.team, unitModels[i].unit.statId))
				nonus.Remove(unitModels[i].unit.statId);
		}
		objs = new List<GameObject>();
		for (int i = 0; i < iconList.teamIconButtons.Length; i++)
		{
			if (nonus.Contains(iconList.teamIconButtons[i].stringId))
				objs.Add(iconList.teamIconButtons[i].border.gameObject);
		}
		bool result = (nonus.Count == 0);
		nonus = new List<string>(mis.team);
		return result;
	}

	/// <summary>
	/// GO button: tutorial missions need their whole team placed, then the team is saved with
	/// shake, and energy missions need the energy panel's approval; any failure returns silently.
	/// Only then are the back delegate and button disabled and the mission loaded.
	/// </summary>
	private void OnGOClick()
	{
		List<string> noInTeam;
		List<GameObject> objects;
		if (IgMissionLoader.ParametersExists &&
		    IgMissionLoader.Parameters.mission != null &&
		    IgMissionLoader.Parameters.mission.pack.ident == IgDatabase.MissionPack.Ident.TUTOR &&
		    !ComandComplete(IgMissionLoader.Parameters.mission, out noInTeam, out objects)
		    )
		{
			return;
		}


		GoMissionTeamException exc = TeamSave(true);
		if (exc != GoMissionTeamException.ALL_RIGHT)
			return;

		if (IgMissionLoader.ParametersExists && 
			IgMissionLoader.Parameters.mission.energy &&
			IgSingletonMonoBehaviour<IgEnergyPanel>.isInstantiated &&
			!IgSingletonMonoBehaviour<IgEnergyPanel>.i.OnStartMission(IgMissionLoader.Parameters.mission))
			return;

		IgStatistics.EventEnd("GUI Team");
		backFromTeam = null;
		goButton.Clicked = null;
		goButton.Control.controlIsEnabled = false;

		if (IgMissionLoader.ParametersExists)
		{	
			IgMissionLoader.Parameters.SetupTeam();
			IgMissionLoader.LoadMissionWithDefaultParameters();
		}
		else
		{
			// Without mission parameters a default run is built: the first mission of the MEX pack
			// on EASY.
			IgMissionParameters mp = new IgMissionParameters();
			mp.difficulty = IgMissionDifficulty.EASY;
			mp.mission = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX).missions[0];
			mp.SetupTeam();
			IgMissionLoader.LoadMission(mp);
		}
	}

	/// <summary>
	/// Outside fixed mode any bought unit may take a slot; in fixed mode only the unit the mission
	/// assigns to that slot.
	/// </summary>
	private bool CanAddToTeam(string statId, int placeId)
	{
		if (!IsFixedTeamMode())
			return IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(statId);
		else
			return unitModels[placeId].fixCommandId == statId;
	}

	/// <summary>
	/// Applies an info arc menu state. For INFO, WEAPON or BODY only the center model stays
	/// visible, the others are hidden but keep isActive, and GO and the message panel are
	/// dismissed. For NONE (team view) slots are reloaded and checked against CanAddToTeam. The
	/// state label whose object name matches the state's tag is shown.
	/// </summary>
	private void ChangeMenuState(IgInfoArc.GUImenu state, bool curr)
	{
		iconList.RevertAllDragIconsToBasePosition();
		ChangeArcs(false);

		if (state != IgInfoArc.GUImenu.NONE)
		{
			for (int i = 1; i < slideHereElements.Length; i++)
				slideHereElements[i].CurrentState = IgSlideHereElement.State.DISABLED;
			
			slideHereElements[0].CurrentState = IgSlideHereElement.State.HIDE_ACTIVE;
			for (int i = 0; i < unitModels.Length; i++)
			{
				if (i != currentCharModel)
					unitModels[i].HideUnit(true && unitModels[i].isActive);
				else if (unitModels[i].hidden && wasGettedTeam)
					unitModels[i].SetUnit(unitModels[i].unit.statId, this);
			}

			SetIconsDraggable();
			
			goPanel.Dismiss();
			
			messagePanel.Dismiss();

			// prevState holds the previous menu state, so leaving team view ends the statistics
			// event once.
			if (prevState == IgInfoArc.GUImenu.NONE)
				IgStatistics.EventEnd("GUI Team");
		}
		else
		{
			// The center slot is reloaded only when curr is set; all reloads wait until the team
			// has been filled once.
			for (int i = 0; i < unitModels.Length; i++)
			{
				if (i != currentCharModel || curr)
				{
					if (unitModels[i].isActive && wasGettedTeam)
						unitModels[i].SetUnit(unitModels[i].unit.statId, this);
				}
			}
			
			// A slot whose id the profile does not know is emptied. A slot whose unit may no
			// longer stand there falls back to oldId (fixCommandId in fixed mode) when that id may
			// stand there, is on no other slot and, in fixed mode, is not empty; otherwise the
			// slot is emptied.
			for (int i = 0; i < unitModels.Length; i++)
			{
				IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(unitModels[i].unit.statId);
				if (info == null)
				{
					unitModels[i].HideUnit(false);
					if (i == currentCharModel)
						HideInfoArc();
					continue;
				}
				
				if (!CanAddToTeam(info.id, i))
				{
					string oldId = IsFixedTeamMode() ? unitModels[i].fixCommandId : unitModels[i].oldId;
					int place = IsVisibleUnit(oldId);
					
					if (!CanAddToTeam(oldId, i) || place != -1 || (IsFixedTeamMode() && string.IsNullOrEmpty(oldId)))
					{
						unitModels[i].HideUnit(false);
						if (i == currentCharModel)
							HideInfoArc();
					}
					else
					{
						iconList.SetTapIcon(oldId);
						unitModels[i].SetUnit(oldId, this);
					}
				}
			}
			
		
			SetSlideHere(currentCharModel);
	
			SetIconsDraggable();
			
			UpdateMessagePanel();
			
			StartRotateEasingToEnd();
			goPanel.BringIn();

			IgStatistics.EventBgn("GUI Team");
		}
		prevState = state;
		
		// Label tag by state; WEAPON and BODY share the shop label.
		string tag = string.Empty;
		switch (state)
		{
		case IgInfoArc.GUImenu.NONE:
			tag = "GUI_TEAM";
			break;
		case IgInfoArc.GUImenu.INFO:
			tag = "GUI_INFO";
			break;
		case IgInfoArc.GUImenu.WEAPON:
			tag = "GUI_SHOP";
			break;
		case IgInfoArc.GUImenu.BODY:
			tag = "GUI_SHOP";
			break;
		}
		
		for (int i = 0; i < statelabels.Length; i++)
		{
			if (statelabels[i].gameObject.name == tag)
				statelabels[i].BringIn();
			else
				statelabels[i].Dismiss();
		}
		
		SelectCurrentUnit();
	}

	/// <summary>
	/// Enables GO only when CheckTeam passes; otherwise disables it and shows the localized reason.
	/// </summary>
	private void UpdateMessagePanel()
	{
		GoMissionTeamException exc = CheckTeam();
		switch (exc)
		{
		case GoMissionTeamException.ALL_RIGHT:
			messagePanel.Dismiss();
			goButton.BState = UIButton.CONTROL_STATE.NORMAL;
			break;
		default:
			messageText.Text = IgSingletonClassic<IgLocalization>.instance.GetString(GetGoMissionTag(exc));
			goButton.BState = UIButton.CONTROL_STATE.DISABLED;
			messagePanel.BringIn();
			break;
		}
	}
	
	/// <summary>
	/// The tag name is "GOMISS_EXC_" plus the enum name, so DEAD_TEAM gives "GOMISS_EXC_DEAD_TEAM".
	/// </summary>
	static IgLocalizationTag GetGoMissionTag(GoMissionTeamException exc)
	{
		return new IgLocalizationTag("GOMISS_EXC_" + exc.ToString().ToUpper());
	}
	
	/// <summary>
	/// Enumerates localization tags paired with messageText for the LocalizationTag attribute.
	/// </summary>
	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		yield return new IgLocalizationTagInfo(GetGoMissionTag(GoMissionTeamException.DEAD_TEAM), messageText);
		yield return new IgLocalizationTagInfo(GetGoMissionTag(GoMissionTeamException.EMPTY_TEAM), messageText);
		yield return new IgLocalizationTagInfo(GetGoMissionTag(GoMissionTeamException.NO_BUY_TEAM), messageText);
	}
	
	/// <summary>
	/// Closes the team screen: saves and persists the team, stops game events, hides models but
	/// keeps isActive so ShowTeam can restore them, and turns off panels, drop targets and the
	/// model camera. Once setup has run, a screen already hidden is left as is.
	/// </summary>
	public void HideTeam()
	{
		if (!wasStarted)
		{
			Start(false);
		}

		if (!isShow)
			return;
		
		IgStatistics.EventEnd("GUI Team");
		isShow = false;
		iconList.RevertAllDragIconsToBasePosition();
		TeamSave(false);
		IgSingletonClassic<IgPlayerProfile>.instance.Save();
		
		IgGameEvent.RmHandler(OnGameEvent);

		for (int i = 0; i < unitModels.Length; i++)
			unitModels[i].HideUnit(unitModels[i].isActive);
		
		infoArc.Hide(false);

		if (IgSingletonMonoBehaviour<IgChallengePanel>.isInstantiated &&
			IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState == IgChallengePanel.StateOther.SHOW)
		{
			iconList.rotatePanel.BringInImmediate();
			iconList.parentPanel.DismissImmediate();
		}
		else
		{
			iconList.parentPanel.Dismiss();
		}

		messagePanel.Dismiss();

		for (int i = 0; i < statelabels.Length; i++)
			statelabels[i].Dismiss();
		
		HideArcs(false);
		
		for (int i = 0; i < slideHereElements.Length; i++)
			slideHereElements[i].CurrentState = IgSlideHereElement.State.DISABLED;
		
		charCam.enabled = false;
	}
	
	void UpdateTeamModificators()
	{
		iconList.UpdateModificator();
	}

	/// <summary>
	/// Animated response to the challenge panel state; ChallengeClickOver is the immediate form
	/// used when the team screen opens.
	/// </summary>
	public void ChallengeClick()
	{
		iconList.RevertAllDragIconsToBasePosition();
		switch (IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState)
		{
			case IgChallengePanel.StateOther.HIDE:
				iconList.parentPanel.BringInImmediate();
				iconList.rotatePanel.BringIn();
				break;
			
			case IgChallengePanel.StateOther.SHOW:
				iconList.rotatePanel.Dismiss();
				break;
		}
	}
	
	void ChallengeClickOver()
	{
		iconList.RevertAllDragIconsToBasePosition();
		switch (IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState)
		{
		case IgChallengePanel.StateOther.HIDE:
			iconList.parentPanel.BringInImmediate();
			iconList.rotatePanel.BringInImmediate();
			break;
		
		case IgChallengePanel.StateOther.SHOW:
			iconList.rotatePanel.DismissImmediate();
			iconList.parentPanel.DismissImmediate();
			break;
		}
	}

	public bool IsUnitEasing()
	{
		return isEasing;
	}

	/// <summary>
	/// Eases the center unit back to the default pose (0, 90, 270) over rotateCenterUnitEasing
	/// through LateUpdate; an empty center snaps to it.
	/// </summary>
	void StartRotateEasingToEnd()
	{
		if (!unitModels[currentCharModel].isActive)
		{
			unitModels[currentCharModel].unit.transform.localRotation = Quaternion.Euler(new Vector3(0, 90, 270));
			isUnitRotate = false;
			return;
		}
		startEasingRotation = unitModels[currentCharModel].unit.transform.localRotation;
		endEasingRotation = Quaternion.Euler(new Vector3(0, 90, 270));
		nowEasingTime = 0;
		useAutoRotation = false;
		isEasing = true;
		isUnitRotate = true;
	}

	/// <summary>
	/// Starts a spin-out after a drag release: the target is the current rotation turned by
	/// -rotateDeltaEasingAngle * d about -Vector3.back. This component's own transform is used to
	/// compute it, so its rotation is overwritten. In team view or with an empty center the unit
	/// snaps to the default pose instead.
	/// </summary>
	void StartRotateEasing(float d)
	{
		if (!unitModels[currentCharModel].isActive || IsTeam())
		{
			unitModels[currentCharModel].unit.transform.localRotation = Quaternion.Euler(new Vector3(0, 90, 270));
			isUnitRotate = false;
			return;
		}

		startEasingRotation = unitModels[currentCharModel].unit.transform.localRotation;
		// CenterUnitRotateDrag passes 5 times the x of the last large drag delta, so the total
		// turn is -25 times x; x = 4 gives -100.
		gameObject.transform.rotation = startEasingRotation;
		gameObject.transform.RotateAround(-Vector3.back, -rotateDeltaEasingAngle * d);
		endEasingRotation = gameObject.transform.rotation;
		nowEasingTime = 0;
		useAutoRotation = false;
		isEasing = true;
		isUnitRotate = true;
	}
	
	/// <summary>
	/// True while a back callback is set; OnGOClick clears it when the mission starts.
	/// </summary>
	public bool isIdle
	{
		get
		{
			return backFromTeam != null;
		}
	}

	/// <summary>
	/// Makes the next ShowTeam reload the slots from the new profile.
	/// </summary>
	public void OnChangeProfile()
	{
		wasGettedTeam = false;
	}

	/// <summary>
	/// On a resurrection the models, modificators and, in team view, the GO message are refreshed
	/// so a dead model gives way to the live unit.
	/// </summary>
	public void OnGameEvent(IgGameEvent evnt)
	{
		if (evnt is IgGameEvent.UnitResurrected)
		{
			UpdateTeamModificators();

			foreach (var unit in unitModels)
				unit.UpdateModel(this);
			
			if (infoArc.CurrentState == IgInfoArc.GUImenu.NONE)
				UpdateMessagePanel();

			ShowInfoArc();
		}
		
	}

	/// <summary>
	/// Moves the center unit from startEasingRotation to endEasingRotation over
	/// rotateCenterUnitEasing, stepping time with IgUtils.RealTimeStep; 0.15 into a 0.3 ease gives
	/// the halfway Lerp. An empty center snaps to the default pose and stops.
	/// </summary>
	void LateUpdate()
	{
		if (!isEasing)
			return;
		if (!unitModels[currentCharModel].isActive)
		{
			unitModels[currentCharModel].unit.transform.localRotation = Quaternion.Euler(new Vector3(0, 90, 270));
			isEasing = false;
			isUnitRotate = false;
			return;
		}
		nowEasingTime += IgUtils.RealTimeStep();
		if (nowEasingTime >= rotateCenterUnitEasing)
		{
			unitModels[currentCharModel].unit.transform.localRotation = endEasingRotation;
			isEasing = false;
			isUnitRotate = false;
			return;
		}
		unitModels[currentCharModel].unit.transform.localRotation = Quaternion.Lerp(startEasingRotation, endEasingRotation, nowEasingTime / rotateCenterUnitEasing);
	}
	
	/// <summary>
	/// Drag on the center target outside team view: each drag event turns the unit rotateDeltaAngle
	/// in the direction of the horizontal delta. A drag that interrupts an ease does not spin out
	/// on release; otherwise release starts StartRotateEasing from oldDelta, which is zero when the
	/// last delta was within 1, giving no extra turn.
	/// </summary>
	void CenterUnitRotateDrag(ref POINTER_INFO ptr)
	{
		if (IsTeam() || carousel.IsRotating || !unitModels[currentCharModel].isActive)
			return;
		
		// Events shadowed by another control are ignored.
		if ((ptr.evt & POINTER_INFO.INPUT_EVENT.SHADOWED_BY_ANOTHER) != 0)
			return;
		
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.DRAG :
			isUnitRotate = true;
			if (isEasing)
			{
				isEasing = false;
				useAutoRotation = false;
			}
			else useAutoRotation = true;
			rotateCourse = ptr.inputDelta.x > 0 ? 1 : -1;
			if (Mathf.Abs(ptr.inputDelta.x) > 1)
				oldDelta = ptr.inputDelta;
			else
				oldDelta = Vector3.zero;
			unitModels[currentCharModel].unit.transform.RotateAroundLocal(-Vector3.back, rotateCourse * rotateDeltaAngle);
			break;
		case POINTER_INFO.INPUT_EVENT.RELEASE :
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF :
			if (useAutoRotation && !isEasing)
				StartRotateEasing(rotateDeltaEasingAngle * oldDelta.x);
			if (!useAutoRotation)
				isUnitRotate = false;
			break;
		}
	}

	float rotateCenterUnitEasing = 0.3f;
	float rotateDeltaEasingAngle = 5.0f;
	float rotateDeltaAngle = 0.2f;
	int rotateCourse = 1;
	
	/// <summary>
	/// Easing state shared by the drag handler, both StartRotateEasing methods and LateUpdate;
	/// isEasing gates LateUpdate and is what IsUnitEasing reports.
	/// </summary>
	bool isEasing;
	float nowEasingTime;
	[HideInInspector]
	public bool isUnitRotate;
	bool useAutoRotation;
	Quaternion startEasingRotation;
	Quaternion endEasingRotation;
	Vector3 oldDelta;

	IgInfoArc.GUImenu prevState;
	/// <summary>
	/// Creates a holder under this object, preloads resources for every ally unit in the database
	/// into it and deactivates it; repeated calls do nothing while it exists.
	/// </summary>
	void PreloadUnits()
	{
		if (preloadedUnits != null)
			return;
		
		preloadedUnits = new GameObject("preloaded units");
		preloadedUnits.transform.parent = gameObject.transform;
		
		foreach (var s in IgSingletonClassic<IgDatabase>.i.Stats())
		{
			if (!IgDatabase.IsUnitAlly(s.id))
				continue;
			IgUnitResources.PreloadUnitResources(s.id, preloadedUnits);
		}

		Util.SetActiveRecursivelySafe(preloadedUnits, false);
	}
	
	void DestroyPreloadedUnits()
	{
		IgUtils.SafeDestroyImmediate(ref preloadedUnits);
	}

	public void OnDestroy()
	{
		IgGameEvent.RmHandler(OnGameEvent);
		DestroyPreloadedUnits();
	}

	/// <summary>
	/// The carousel hint shows only outside fixed mode and until the profile has that hint flag.
	/// </summary>
	bool NeedShowCarouselHintDialog()
	{
		return !IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.TEAM_CAROUSEL) && !IsFixedTeamMode();
	}

	/// <summary>
	/// Highlights the list icons of the profile team and opens the carousel guide with FlyIcons and
	/// a callback that returns every slot's unit to the list.
	/// </summary>
	void DialogCarousel()
	{
		GameObject[] objArrray = null;
		string[] team = IgSingletonClassic<IgPlayerProfile>.instance.team;
		for (int i = 0; i < iconList.teamIconButtons.Length; i++)
		{
			if (IgUtils.ArrayContains(team, iconList.teamIconButtons[i].stringId))
				IgUtils.ArrayAppend(ref objArrray, iconList.teamIconButtons[i].border.gameObject);
		}
		IgGuideDialog.ShowCarouselAbout(objArrray, FlyIcons, delegate() {
			for (int i = 0; i < unitModels.Length; i++)
				ReturnUnitToList(i);
		});
	}

	/// <summary>
	/// Shows the fixed-team guide with an empty slot's target, the occupied targets, the arc icon
	/// panels and a blocked-unit sign; outside fixed mode nothing happens.
	/// </summary>
	void DialogCarouselFixed()
	{
		if (IsFixedTeamMode())
			IgGuideDialog.ShowCarouselFixedAbout(GetLockedPlace(), GetUnitPlaces(), infoArc.secondaryIconsPanel.gameObject, infoArc.generalIconsPanel.gameObject, infoArc, GetBlockedSign());
	}

	/// <summary>
	/// Modificator object of the first list icon blocked by missions, or null.
	/// </summary>
	GameObject GetBlockedSign()
	{
		foreach (var item in iconList.teamIconButtons)
		{
			if (IgSingletonClassic<IgPlayerProfile>.i.IsUnitBlockedByMissions(item.stringId))
				return item.GetModificator().gameObject;
		}
		return null;
	}

	/// <summary>
	/// First drop target whose model is empty, by the (target + center) % 3 mapping; null when all
	/// are occupied.
	/// </summary>
	GameObject GetLockedPlace()
	{
		for (int i = 0; i < slideHereElements.Length; i++)
		{
			if (!unitModels[(i + currentCharModel) % 3].isActive)
				return slideHereElements[i].emptyBtn.gameObject;
		}
		return null;
	}

	List<GameObject> GetUnitPlaces()
	{
		var result = new List<GameObject>();
		for (int i = 0; i < slideHereElements.Length; i++)
		{
			if (unitModels[(i + currentCharModel) % 3].isActive)
				result.Add(slideHereElements[i].emptyBtn.gameObject);
		}
		return result;
	}

	/// <summary>
	/// Turns the carousel to the slot holding charId and returns the carousel's rotation time, or 0
	/// when it is on no slot or already centered. Here currentCharModel changes only in the onEnd
	/// handler, after the turn.
	/// </summary>
	float RotateCarouselToUnit(string charId)
	{
		int index = -1;
		for (int i = 0; i < unitModels.Length; i++)
		{
			if (unitModels[i].isActive && unitModels[i].unit.statId == charId)
			{
				index = i;
				break;
			}
		}
		if (index == -1 || index == currentCharModel)
		   return 0;

		carousel.onBegin += HideInfoArc;
		carousel.onEnd += delegate() {
			currentCharModel = index;
			iconList.SetTapIcon(unitModels[currentCharModel].unit.statId);
			SetIconsDraggable();
			ShowInfoArc();
		};

		if ((6 + index - 1 - currentCharModel) % 3 == 0)
			carousel.RotateLeft();
		else
			carousel.RotateRight();
		
		iconList.RevertAllDragIconsToBasePosition();

		return carousel.rotation_time;
	}

	/// <summary>
	/// Marks every new unit in the list as seen and, if any were new, shows the new-character
	/// dialog with their icon indices.
	/// </summary>
	void CheckNewUnits()
	{
		var icons = iconList.teamIconButtons;
		if (icons == null || icons.Length == 0)
			return;

		int[] mask = null;
		for (int i = 0; i < icons.Length; i++)
		{
			if (IgSingletonClassic<IgPlayerProfile>.instance.UnitIsNew(icons[i].stringId))
			{
				IgUtils.ArrayAppend(ref mask, i);
				IgSingletonClassic<IgPlayerProfile>.instance.ToOldUnit(icons[i].stringId);
			}
		}
		if (mask == null)
			return;
		
		IgGuideDialog.ShowNewCharacterDialog(iconList.scrollList, icons, mask);
	}
}
