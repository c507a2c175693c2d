using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// The battle screen (HUD): the main panel, the unit HUD (action bar, selection arrows, unit
/// states, effect signs), the items panel, the task and counter panels, the defeat box, dialogs,
/// notifications, balloons and point pop-ups over units.
///
/// Parts of the screen are hidden with Hide...(disabler) and shown again with Show...(disabler):
/// a part stays hidden while any disabler holds it, so each caller releases only its own hold.
/// GetDisablerState gives the parts a disabler holds as bits (see Part) and SetDisablerState
/// restores them, e.g. after loading a saved game. The panels and objects a prefab would hold are
/// fields set by the scene.
/// </summary>
public class IgCombatUI : IgSingletonMonoBehaviour<IgCombatUI>
{
	/// <summary>
	/// The parts that disablers hide; the bit of a part in a disabler state is 1 &lt;&lt; part.
	/// </summary>
	enum Part
	{
		MainPanel,
		UnitActions,
		UnitArrows,
		UnitStates,
		UnitEffectSigns,
		/// <summary>
		/// The items panel, hidden whatever happens.
		/// </summary>
		ItemsPanel,
		/// <summary>
		/// The items panel, hidden unless the defeat box needs it (for the phoenix).
		/// </summary>
		ItemsPanelBesideDefeat,
		TaskPanel,
		CounterPanel,
		SceneActions,
		SceneGUI,
		DebugOptions,
		Count
	}

	class Hold
	{
		public readonly IgLocker locker = new IgLocker();
		public readonly List<object> holders = new List<object>();
	}

	/// <summary>
	/// A glow over every corpse that can still be brought back, while nothing covers its cell.
	/// Update is called whenever corpses, cells or covers change.
	/// </summary>
	public class DeadBodyEffects
	{
		readonly IgCombatUI owner;
		readonly Dictionary<IgUnit, GameObject> effects = new Dictionary<IgUnit, GameObject>();

		public DeadBodyEffects(IgCombatUI owner)
		{
			this.owner = owner;
		}

		public void Update()
		{
			var wanted = new List<IgUnit>();
			if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.isInstantiated)
			{
				IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
				IgGame game = IgSingletonMonoBehaviour<IgGame>.i;
				IgCombat.DropObject[] dropObjects = combat.GetDropObjects() ?? new IgCombat.DropObject[0];

				foreach (IgUnit u in IgUnit.units)
				{
					if (u == null || u.alive || !u.canResurrectNow || u.isBuried)
						continue;

					IgCoord cell = u.coord;
					if (combat.IsFadeDeadBodiesCell(cell) || game.FindUnitInCell(cell) != null)
						continue;
					if (Array.Exists(dropObjects, o => o != null && o.OccupyCell(cell) && !o.skill.dropObject.notHideCorpse))
						continue;

					wanted.Add(u);
				}
			}

			foreach (IgUnit u in new List<IgUnit>(effects.Keys))
			{
				if (wanted.Contains(u))
					continue;
				if (effects[u] != null)
					Destroy(effects[u]);
				effects.Remove(u);
			}

			if (owner.deadBodyFxPrefab == null)
				return;

			foreach (IgUnit u in wanted)
			{
				GameObject fx;
				if (effects.TryGetValue(u, out fx) && fx != null)
				{
					fx.transform.position = u.position;
					continue;
				}

				fx = Instantiate(owner.deadBodyFxPrefab, u.position, Quaternion.identity) as GameObject;
				effects[u] = fx;
			}
		}
	}

	class UnitBalloon
	{
		public IgUnit unit;
		public IgSpeechBalloon balloon;
		public float hideTime;
	}

	public IgNotificationUI Notification;
	public IgPullOutPanel TaskPanel;
	public IgPullOutPanel CounterPanel;
	public IgItemGamePlay ItemsPanel;
	public IgDefeatBox DefeatBox;
	public IgDialogUI Dialog;
	public IgUnitActionsUI UnitActions;
	public IgNextTurnButton NextTurnButton;
	public IgDebugOptions DebugOptions;

	public GameObject TutorialLeft;
	public GameObject TutorialRight;
	public GameObject IngameMenuButton;

	public UIPanel mainPanel;
	public UIPanel unitArrowsPanel;
	public UIPanel unitStatesPanel;
	public UIPanel unitEffectSignsPanel;

	/// <summary>
	/// The rows of the task panel: row 0 is the mission task, the challenges follow.
	/// </summary>
	public SpriteText[] taskRows = new SpriteText[0];
	public GameObject[] taskCompleteMarks = new GameObject[0];
	public GameObject[] taskFailedMarks = new GameObject[0];
	public RalreVoInputHelper taskTapButton;

	/// <summary>
	/// Icon of the counter panel in skirmishes (the wave counter).
	/// </summary>
	public string skirmishCounterIcon;

	public UIPanel missionEndPanel;
	public IgMissionEndMenu missionEndMenu;

	public GameObject specialRewardPrefab;
	public GameObject deadBodyFxPrefab;

	public GameObject unitActionPointsPrefab;
	public float majorPointsScale = 1.5f;
	public Color MoneyPointsColor = new Color(1f, 0.85f, 0.2f, 1f);
	public Color healthUpColor = Color.green;
	public Color healthDownColor = Color.red;
	public Color actionPointsColor = new Color(0.3f, 0.6f, 1f, 1f);
	public Color armorColor = Color.gray;

	public GameObject unitBalloonPrefab;
	public float unitBalloonTime = 3f;
	public float unitBalloonHeight = 2.2f;
	public float unitTooltipHeight = 2.2f;

	[NonSerialized]
	public DeadBodyEffects DeadBodyFX;

	readonly Hold[] holds = CreateHolds();
	readonly List<UnitBalloon> balloons = new List<UnitBalloon>();

	IgUnit unitInFocus;
	Action taskTapAction;
	bool itemsVisible = true;
	IgItemGamePlay.PanelState itemsStateBeforeHide = IgItemGamePlay.PanelState.OPENED;
	bool handlersSet = false;

	public bool isPaused { get; private set; }

	static Hold[] CreateHolds()
	{
		var result = new Hold[(int)Part.Count];
		for (int i = 0; i < result.Length; ++i)
			result[i] = new Hold();
		return result;
	}

	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		DeadBodyFX = new DeadBodyEffects(this);

		if (taskTapButton != null)
			taskTapButton.Clicked = OnTaskTap;

		return true;
	}

	public override void OnDestroy()
	{
		RemoveHandlers();
		if (isPaused)
			ResumeGame();
		base.OnDestroy();
	}

	#region Handlers

	/// <summary>
	/// Follows the combat: the selected units and cell, and the points units gain or lose. Safe to
	/// call again (after loading a game).
	/// </summary>
	public void InitHandlers()
	{
		RemoveHandlers();
		if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		combat.ChangeActiveAllyEvent += OnChangeActiveTargets;
		combat.ChangeTargetEnemyEvent += OnChangeActiveTargets;
		combat.ChangeActiveCellEvent += OnChangeActiveCell;
		combat.ChangeUnitPointsEvent += OnChangeUnitPoints;
		handlersSet = true;

		OnChangeActiveTargets();
	}

	void RemoveHandlers()
	{
		if (!handlersSet)
			return;
		handlersSet = false;

		if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		combat.ChangeActiveAllyEvent -= OnChangeActiveTargets;
		combat.ChangeTargetEnemyEvent -= OnChangeActiveTargets;
		combat.ChangeActiveCellEvent -= OnChangeActiveCell;
		combat.ChangeUnitPointsEvent -= OnChangeUnitPoints;
	}

	/// <summary>
	/// Brings the action bar and the ground marks up to the selected units.
	/// </summary>
	public void OnChangeActiveTargets()
	{
		if (UnitActions != null)
			UnitActions.UpdateActions();

		if (IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated)
			IgSingletonMonoBehaviour<IgSceneUI>.i.UpdateMesh();
	}

	void OnChangeActiveCell()
	{
		if (IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated)
			IgSingletonMonoBehaviour<IgSceneUI>.i.UpdateMesh();
	}

	/// <summary>
	/// Health, action points and armor that a unit gains or loses pop up over it.
	/// </summary>
	void OnChangeUnitPoints(IgUnit unit, int amount, IgUnit.ChangePoints type)
	{
		if (unit == null || amount == 0)
			return;

		Color color;
		bool major = false;
		switch (type)
		{
			case IgUnit.ChangePoints.MajorHp:
				major = true;
				color = amount > 0 ? healthUpColor : healthDownColor;
				break;
			case IgUnit.ChangePoints.MinorHp:
				color = amount > 0 ? healthUpColor : healthDownColor;
				break;
			case IgUnit.ChangePoints.MajorAp:
				major = true;
				color = actionPointsColor;
				break;
			case IgUnit.ChangePoints.MinorAp:
				color = actionPointsColor;
				break;
			case IgUnit.ChangePoints.Armor:
				color = armorColor;
				break;
			default:
				return;
		}

		string text = amount > 0 ? "+" + amount : amount.ToString();
		CreateUnitActionPointsAt(unit.position + Vector3.up * unitBalloonHeight, text, color, major);
	}

	#endregion

	#region Parts shown and hidden

	bool HidePart(Part part, object disabler)
	{
		Hold h = holds[(int)part];
		if (!h.holders.Contains(disabler))
			h.holders.Add(disabler);
		if (!h.locker.Lock(disabler))
			return false;
		ApplyPart(part);
		return true;
	}

	bool ShowPart(Part part, object disabler)
	{
		Hold h = holds[(int)part];
		h.holders.Remove(disabler);
		if (!h.locker.Unlock(disabler))
			return false;
		ApplyPart(part);
		return true;
	}

	bool IsPartHidden(Part part)
	{
		return holds[(int)part].locker;
	}

	void ApplyPart(Part part)
	{
		bool visible = !IsPartHidden(part);
		switch (part)
		{
			case Part.MainPanel:
				SetPanel(mainPanel, visible);
				break;
			case Part.UnitActions:
				if (UnitActions != null)
					UnitActions.Show(visible);
				break;
			case Part.UnitArrows:
				SetPanel(unitArrowsPanel, visible);
				break;
			case Part.UnitStates:
				SetPanel(unitStatesPanel, visible);
				break;
			case Part.UnitEffectSigns:
				SetPanel(unitEffectSignsPanel, visible);
				break;
			case Part.ItemsPanel:
			case Part.ItemsPanelBesideDefeat:
				UpdateItemsPanel();
				break;
			case Part.TaskPanel:
				if (TaskPanel != null)
					TaskPanel.hidden = !visible;
				break;
			case Part.CounterPanel:
				if (CounterPanel != null)
					CounterPanel.hidden = !visible;
				break;
			case Part.SceneActions:
				break;
			case Part.SceneGUI:
				if (IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated)
					IgUtils.SetRenderableRecursively(IgSingletonMonoBehaviour<IgSceneUI>.i.gameObject, visible);
				break;
			case Part.DebugOptions:
				if (DebugOptions != null)
					DebugOptions.allowed = visible;
				break;
		}
	}

	static void SetPanel(UIPanel panel, bool visible)
	{
		if (panel == null)
			return;

		if (visible)
			panel.BringIn();
		else
			panel.Dismiss();
	}

	/// <summary>
	/// The parts the disabler holds, one bit per part.
	/// </summary>
	public int GetDisablerState(object disabler)
	{
		int state = 0;
		for (int i = 0; i < holds.Length; ++i)
		{
			if (holds[i].holders.Contains(disabler))
				state |= 1 << i;
		}
		return state;
	}

	/// <summary>
	/// Makes the disabler hold exactly the parts of the state.
	/// </summary>
	public void SetDisablerState(int state, object disabler)
	{
		for (int i = 0; i < holds.Length; ++i)
		{
			if ((state & (1 << i)) != 0)
				HidePart((Part)i, disabler);
			else
				ShowPart((Part)i, disabler);
		}
	}

	public void HideMainPanel(object disabler)
	{
		HidePart(Part.MainPanel, disabler);
	}

	public void ShowMainPanel(object disabler)
	{
		ShowPart(Part.MainPanel, disabler);
	}

	/// <summary>
	/// The unit HUD is the action bar, the selection arrows, the unit states and the effect signs.
	/// </summary>
	public void HideUnitHUD(object disabler)
	{
		HidePart(Part.UnitActions, disabler);
		HidePart(Part.UnitArrows, disabler);
		HidePart(Part.UnitStates, disabler);
		HidePart(Part.UnitEffectSigns, disabler);
	}

	public void ShowUnitHUD(object disabler)
	{
		ShowPart(Part.UnitActions, disabler);
		ShowPart(Part.UnitArrows, disabler);
		ShowPart(Part.UnitStates, disabler);
		ShowPart(Part.UnitEffectSigns, disabler);
	}

	public void HideUnitActions(object disabler)
	{
		HidePart(Part.UnitActions, disabler);
	}

	public void ShowUnitActions(object disabler)
	{
		ShowPart(Part.UnitActions, disabler);
	}

	public void HideUnitArrows(object disabler)
	{
		HidePart(Part.UnitArrows, disabler);
	}

	public void HideUnitStates(object disabler)
	{
		HidePart(Part.UnitStates, disabler);
	}

	public void ShowUnitStates(object disabler)
	{
		ShowPart(Part.UnitStates, disabler);
	}

	public void HideUnitEffectSigns(object disabler)
	{
		HidePart(Part.UnitEffectSigns, disabler);
	}

	public void ShowUnitEffectSigns(object disabler)
	{
		ShowPart(Part.UnitEffectSigns, disabler);
	}

	public void HideTaskPanel(object disabler)
	{
		HidePart(Part.TaskPanel, disabler);
	}

	public void ShowTaskPanel(object disabler)
	{
		ShowPart(Part.TaskPanel, disabler);
	}

	public void HideCounterPanel(object disabler)
	{
		HidePart(Part.CounterPanel, disabler);
	}

	public void ShowCounterPanel(object disabler)
	{
		ShowPart(Part.CounterPanel, disabler);
	}

	/// <summary>
	/// Taps on the battle scene (and moving the camera) are off while any disabler holds them.
	/// </summary>
	public void DisableSceneActions(object disabler)
	{
		HidePart(Part.SceneActions, disabler);
	}

	public void EnableSceneActions(object disabler)
	{
		ShowPart(Part.SceneActions, disabler);
	}

	/// <summary>
	/// The marks on the battle ground (IgSceneUI).
	/// </summary>
	public void HideSceneGUI(object disabler)
	{
		HidePart(Part.SceneGUI, disabler);
	}

	public void ShowSceneGUI(object disabler)
	{
		ShowPart(Part.SceneGUI, disabler);
	}

	public void ShowDebugOptions(bool show, object disabler)
	{
		if (show)
			ShowPart(Part.DebugOptions, disabler);
		else
			HidePart(Part.DebugOptions, disabler);
	}

	public bool IsCameraMoveEnabled()
	{
		return !IsPartHidden(Part.SceneActions) && !IsUnitInfoOpen();
	}

	public bool IsUnitInfoOpen()
	{
		return IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated && IgSingletonMonoBehaviour<IgUnitInfoScene>.i.isActive;
	}

	#endregion

	#region Items panel and defeat box

	public void HideItemsPanel(object disabler)
	{
		HideItemsPanel(disabler, false);
	}

	/// <summary>
	/// With checkDefeat the panel stays while the defeat box is shown (the phoenix is used from
	/// it) and goes when the box closes.
	/// </summary>
	public void HideItemsPanel(object disabler, bool checkDefeat)
	{
		HidePart(checkDefeat ? Part.ItemsPanelBesideDefeat : Part.ItemsPanel, disabler);
	}

	public void ShowItemsPanel(object disabler)
	{
		ShowPart(Part.ItemsPanel, disabler);
		ShowPart(Part.ItemsPanelBesideDefeat, disabler);
	}

	/// <summary>
	/// Called as the defeat box closes: a panel that something hides goes now.
	/// </summary>
	public void CheckHideItemsPanel()
	{
		if (!IsPartHidden(Part.ItemsPanel) && !IsPartHidden(Part.ItemsPanelBesideDefeat))
			return;

		itemsVisible = true;
		SetItemsVisible(false);
	}

	void UpdateItemsPanel()
	{
		bool visible = !IsPartHidden(Part.ItemsPanel) && (!IsPartHidden(Part.ItemsPanelBesideDefeat) || IsShownDefeatBox());
		SetItemsVisible(visible);
	}

	void SetItemsVisible(bool visible)
	{
		if (ItemsPanel == null || visible == itemsVisible)
			return;

		itemsVisible = visible;
		if (visible)
		{
			ItemsPanel.StandartShowHide(itemsStateBeforeHide, false);
		}
		else
		{
			IgItemGamePlay.PanelState state = ItemsPanel.GetCurrentShowState();
			if (state != IgItemGamePlay.PanelState.CLOSED)
				itemsStateBeforeHide = state;
			ItemsPanel.StandartShowHide(IgItemGamePlay.PanelState.CLOSED, false);
		}
	}

	public void ShowDefeatBox()
	{
		if (DefeatBox != null)
			DefeatBox.Show();
	}

	public void HideDefeatBox()
	{
		if (DefeatBox != null)
			DefeatBox.Hide();
	}

	public bool IsShownDefeatBox()
	{
		return DefeatBox != null && DefeatBox.IsShow;
	}

	#endregion

	#region Task and counter panels

	/// <summary>
	/// Puts the mission task in row 0 (tapping it runs tapAction) and slides the task panel out.
	/// </summary>
	public void SetNewTask(IgLocalizationTag task, Action tapAction)
	{
		taskTapAction = tapAction;
		SetTaskRow(0, task);
		ShowTaskPanelNews();
	}

	public void SetTaskComplete()
	{
		SetTaskMarks(0, true, false);
		ShowTaskPanelNews();
	}

	/// <summary>
	/// Fills the rows with the task and the challenges (empty tags leave a row empty); tapping the
	/// panel runs tapAction.
	/// </summary>
	public void SetTaskChallenges(IgLocalizationTag[] tasks, Action tapAction)
	{
		taskTapAction = tapAction;
		for (int i = 0; i < taskRows.Length; ++i)
			SetTaskRow(i, tasks != null && i < tasks.Length ? tasks[i] : default(IgLocalizationTag));
		ShowTaskPanelNews();
	}

	/// <summary>
	/// Marks a row done. Without immediate the panel slides out to show it.
	/// </summary>
	public void SetTaskChallengeComplete(int row, bool immediate)
	{
		SetTaskMarks(row, true, false);
		if (!immediate && TaskPanel != null)
			TaskPanel.PullOut();
	}

	public void SetTaskChallengeFailed(int row)
	{
		SetTaskMarks(row, false, true);
		if (TaskPanel != null)
			TaskPanel.PullOut();
	}

	void SetTaskRow(int row, IgLocalizationTag task)
	{
		if (row >= 0 && row < taskRows.Length && taskRows[row] != null)
		{
			bool empty = string.IsNullOrEmpty(task.tag);
			taskRows[row].Text = empty ? string.Empty : IgSingletonClassic<IgLocalization>.i.GetString(task);
		}
		SetTaskMarks(row, false, false);
	}

	void SetTaskMarks(int row, bool complete, bool failed)
	{
		if (row >= 0 && row < taskCompleteMarks.Length)
			Util.SetActiveRecursivelySafe(taskCompleteMarks[row], complete);
		if (row >= 0 && row < taskFailedMarks.Length)
			Util.SetActiveRecursivelySafe(taskFailedMarks[row], failed);
	}

	void ShowTaskPanelNews()
	{
		if (TaskPanel == null)
			return;
		TaskPanel.BringIn();
		TaskPanel.PullOut();
	}

	void OnTaskTap()
	{
		if (taskTapAction != null)
			taskTapAction();
	}

	public void SetNewCounterText(string text)
	{
		if (CounterPanel == null)
			return;

		if (CounterPanel.text != null)
			CounterPanel.text.Text = text;
		CounterPanel.BringIn();
	}

	/// <summary>
	/// Shows the counter panel as the wave counter of a skirmish.
	/// </summary>
	public void ShowCounterPanelSkirmish(object disabler)
	{
		ShowCounterPanel(disabler);
		if (CounterPanel == null)
			return;

		if (CounterPanel.icons != null && !string.IsNullOrEmpty(skirmishCounterIcon))
			CounterPanel.icons.SetupIcon(skirmishCounterIcon);
		CounterPanel.BringIn();
	}

	public void SetCounterPanelSkirmish(int wave)
	{
		SetNewCounterText(wave.ToString());
	}

	#endregion

	#region Units

	/// <summary>
	/// Selects an ally (making it the active one) or targets an enemy.
	/// </summary>
	public void SelectUnit(IgUnit unit)
	{
		if (unit == null || !IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		if (IgSingletonMonoBehaviour<IgCombat>.i.IsAlly(unit))
		{
			IgSingletonMonoBehaviour<IgGame>.i.SelectAlly(unit, false);
			unitInFocus = unit;
		}
		else
		{
			SelectEnemy(unit);
		}
	}

	public void SelectEnemy(IgUnit enemy)
	{
		SelectEnemy(enemy, true);
	}

	/// <summary>
	/// Targets the enemy (null clears the target); with moveCamera the camera frames the active
	/// ally and the enemy.
	/// </summary>
	public void SelectEnemy(IgUnit enemy, bool moveCamera)
	{
		if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		combat.targetEnemy = enemy;
		IgSingletonMonoBehaviour<IgGame>.i.OnNewEnemySelect(enemy);

		if (enemy == null)
			return;

		unitInFocus = enemy;
		if (moveCamera && combat.activeAlly != null && !combat.turboMode)
			IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraFocusOnEnemy(combat.activeAlly, enemy), new IgCameraUserControl());
	}

	/// <summary>
	/// Selects a cell (an index of the grid) as the target of the active ally.
	/// </summary>
	public void SelectCell(int cellIndex)
	{
		if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgSingletonMonoBehaviour<IgCombat>.i.activeCell = cellIndex;
		IgSingletonMonoBehaviour<IgGame>.i.OnNewCellSelect();
	}

	/// <summary>
	/// The unit the screen looks at: the last one selected, or the active ally.
	/// </summary>
	public IgUnit GetUnitInFocus()
	{
		if (unitInFocus != null && unitInFocus.alive)
			return unitInFocus;
		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
		return null;
	}

	public void FocusOnUnit(IgUnit unit, bool moveCamera)
	{
		unitInFocus = unit;
		if (moveCamera && unit != null)
			IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraFocusOnUnit(unit), new IgCameraUserControl());
	}

	/// <summary>
	/// Stops the active ally on its way.
	/// </summary>
	public void InterruptPath()
	{
		if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgUnit ally = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
		if (ally != null)
			ally.InterruptFollowPath();
	}

	/// <summary>
	/// Pops up a text (points, money) over a point of the scene; a major change shows bigger.
	/// </summary>
	public void CreateUnitActionPointsAt(Vector3 position, string text, Color color, bool major)
	{
		if (unitActionPointsPrefab == null)
			return;

		GameObject go = Radical.AddChild(gameObject, unitActionPointsPrefab.transform);
		IgUnitActionPointsUI points = go.GetComponent<IgUnitActionPointsUI>();
		if (points == null)
		{
			Destroy(go);
			return;
		}

		if (major)
			go.transform.localScale = go.transform.localScale * majorPointsScale;
		points.Setup(position, text, color);
	}

	/// <summary>
	/// Shows a speech balloon over the unit for unitBalloonTime seconds; a newer text replaces the
	/// one the unit shows.
	/// </summary>
	public void ShowUnitBalloon(IgUnit unit, IgLocString text)
	{
		if (unit == null || text == null || unitBalloonPrefab == null)
			return;

		UnitBalloon b = balloons.Find(x => x.unit == unit);
		if (b == null)
		{
			GameObject go = Radical.AddChild(gameObject, unitBalloonPrefab.transform);
			IgSpeechBalloon balloon = go.GetComponent<IgSpeechBalloon>();
			if (balloon == null)
			{
				Destroy(go);
				return;
			}

			b = new UnitBalloon { unit = unit, balloon = balloon };
			balloons.Add(b);
		}

		b.balloon.text = text.text;
		b.balloon.BringIn();
		b.hideTime = Time.time + unitBalloonTime;
		PlaceBalloon(b);
	}

	void PlaceBalloon(UnitBalloon b)
	{
		b.balloon.transform.localPosition = WorldToUISpace(b.unit.position + Vector3.up * unitBalloonHeight, b.balloon.transform.localPosition.z);
	}

	void LateUpdate()
	{
		for (int i = balloons.Count - 1; i >= 0; --i)
		{
			UnitBalloon b = balloons[i];
			if (b.balloon == null)
			{
				balloons.RemoveAt(i);
				continue;
			}

			if (b.unit == null || Time.time >= b.hideTime)
			{
				balloons.RemoveAt(i);
				b.balloon.Dismiss();
				Destroy(b.balloon.gameObject, 1f);
				continue;
			}

			PlaceBalloon(b);
		}
	}

	/// <summary>
	/// The killer comments on the kill in a tooltip over it.
	/// </summary>
	public void DeathCommentTooltips(IgUnit unit, IgUnit killer)
	{
		if (unit == null || killer == null || killer == unit || !killer.alive)
			return;
		if (!IgSingletonMonoBehaviour<IgTooltipManager>.isInstantiated || !IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgUnit speaker = killer;
		IgTooltip.AnchorFn anchor = () => speaker != null ? speaker.position + Vector3.up * unitTooltipHeight : Vector3.zero;

		if (killer.side == IgUnit.Side.Team1)
			IgSingletonMonoBehaviour<IgTooltipManager>.i.ShowPlayer(anchor, new IgLocString(new IgLocalizationTag("TLP_ALLY_KILL")));
		else
			IgSingletonMonoBehaviour<IgTooltipManager>.i.ShowEnemy(anchor, new IgLocString(new IgLocalizationTag("TLP_ENEMY_KILL")), killer);
	}

	/// <summary>
	/// The short text shown over a unit that cannot use a skill or an item, or null when nothing
	/// stops it. With several reasons the first in the order of IgCombat.CantUseSkill is named: its
	/// tag is TLP_ and the reason in capitals with underscores (NotEnoughAP gives TLP_NOT_ENOUGH_AP).
	/// </summary>
	public static IgLocString CantUseSkillTooltip(IgCombat.CantUseSkill reason, IgSkill skill)
	{
		if (reason == 0)
			return null;

		foreach (IgCombat.CantUseSkill r in Enum.GetValues(typeof(IgCombat.CantUseSkill)))
		{
			if ((reason & r) == 0)
				continue;

			string name = Regex.Replace(r.ToString(), "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant();
			return new IgLocString(new IgLocalizationTag("TLP_" + name));
		}

		return new IgLocString(new IgLocalizationTag("TLP_" + IgCombat.CantUseSkill.Other.ToString().ToUpperInvariant()));
	}

	#endregion

	#region Game

	/// <summary>
	/// Pauses the battle for a dialog over it (once; ResumeGame lifts it).
	/// </summary>
	public void PauseGame()
	{
		if (isPaused || !IgSingletonMonoBehaviour<IgGame>.isInstantiated)
			return;

		isPaused = true;
		IgSingletonMonoBehaviour<IgGame>.i.pause += this;
	}

	public void ResumeGame()
	{
		if (!isPaused)
			return;

		isPaused = false;
		if (IgSingletonMonoBehaviour<IgGame>.isInstantiated)
			IgSingletonMonoBehaviour<IgGame>.i.pause -= this;
	}

	/// <summary>
	/// The pause button (IngameMenuButton): the battle pauses under the pause menu until it goes
	/// back to play or exits (the menu itself gives the battle up or restarts it).
	/// </summary>
	public void ShowPauseMenu()
	{
		PauseGame();
		IgGamePauseMenu menu = IgSingletonMonoBehaviour<IgGamePauseMenu>.i;
		menu.onBackToPlay = menu.onExitGame = ResumeGame;
		menu.ShowPauseMenu();
	}

	/// <summary>
	/// Replaces the battle screen by the mission end screen.
	/// </summary>
	public void ShowMissionEnd()
	{
		HideMainPanel(this);
		HideUnitHUD(this);
		HideItemsPanel(this);
		HideTaskPanel(this);
		HideCounterPanel(this);
		ShowDebugOptions(false, this);
		if (NextTurnButton != null)
			NextTurnButton.Disable(this);

		if (missionEndPanel != null)
		{
			if (missionEndMenu != null)
				missionEndPanel.onBroughtIn += missionEndMenu.OnBringIn;
			missionEndPanel.BringIn();
		}
		else if (missionEndMenu != null)
		{
			missionEndMenu.OnBringIn();
		}
	}

	/// <summary>
	/// Shows a reward pop-up on the battle screen (see IgSpecialReward.ShowSpecialReward).
	/// </summary>
	public void ShowSpecialReward(string type, int count, Action onShow, bool addImmediate)
	{
		IgSpecialReward.ShowSpecialReward(specialRewardPrefab, type, count, null, onShow, IgSpecialReward.combatpos, addImmediate);
	}

	#endregion

	#region Spaces

	/// <summary>
	/// The point of the screen where a world point is seen, in the local space of the battle screen,
	/// at depth z.
	/// </summary>
	public Vector3 WorldToUISpace(Vector3 world)
	{
		return WorldToUISpace(world, 0f);
	}

	public Vector3 WorldToUISpace(Vector3 world, float z)
	{
		Camera gameCamera = IgCamera.getCamera;
		if (gameCamera == null)
			return new Vector3(0, 0, z);
		return ViewportToUISpace(gameCamera.WorldToViewportPoint(world), z);
	}

	/// <summary>
	/// A viewport point (0..1 across the screen) in the local space of the battle screen, at
	/// depth z.
	/// </summary>
	public Vector3 ViewportToUISpace(Vector3 viewport, float z)
	{
		Camera ui = camera;
		Vector3 local;
		if (ui != null)
		{
			float distance = Vector3.Dot(transform.position - ui.transform.position, ui.transform.forward);
			Vector3 world = ui.ViewportToWorldPoint(new Vector3(viewport.x, viewport.y, distance));
			local = transform.InverseTransformPoint(world);
		}
		else
		{
			local = new Vector3((viewport.x - 0.5f) * Screen.width, (viewport.y - 0.5f) * Screen.height, 0);
		}

		local.z = z;
		return local;
	}

	#endregion
}
