/*
 * Drives a scripted, resumable tutorial mission that runs as one long coroutine. OnMissionStart
 * spawns nothing itself: OnMissionInit spawns the two protagonists, then OnMissionStart plays the
 * stages Stage0 through Stage3D in a fixed order and grants the victory reward. Each stage yields
 * until a player action or game condition is met, or, when its skip flag is true, jumps straight
 * to that stage's end state. Shared fields such as the spawned enemy units, the loot counters and
 * the checkpoint string link the stages to the death and turn event handlers. Those handlers
 * assign per-kill loot and restart or reload the mission when the protagonists fall.
 */
#define EXEC_WATCHER

using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityDebug = UnityEngine.Debug;
using System;
using LocTag=IgLocTag;

[SaveGameCoroutineSerialize]
public class MEX_Tutorial_2 : IgTutorialScript {

	/// <summary>
	/// Number of leading stages to fast-forward; each stage call in OnMissionStart evaluates
	/// skip--&gt;0, so the value is consumed one stage at a time.
	/// </summary>
	public int skip;

	[SerializeField]
	private IgSpawn spawn_sunny;

	[SerializeField]
	private IgSpawn spawn_rose;

	/// <summary>
	/// Count of enemy deaths covered by the fixed loot schedule in OnGameEvent(Death); kills beyond
	/// it drop random money instead.
	/// </summary>
	[SerializeField]
	private int victims = 11;


	[SerializeField]
	private IgWaypoint waypoint_1_a;

	[SerializeField]
	private Transform waypoint_1_b;

	[SerializeField]
	private IgWaypoint waypoint_1_c;

	[SerializeField]
	private Transform waypoint3a;
	[SerializeField]
	private Transform waypoint3b;
	[SerializeField]
	private Transform waypoint3c;

	[SerializeField]
	private IgWaypoint waypoint3f;
	[SerializeField]
	private IgWaypoint waypoint3g;

	[SerializeField]
	private Transform campoint_1;

	[SerializeField]
	private Transform campoint_2;

	[SerializeField]
	private IgSpawn spawn_a_assault_1;
	[SerializeField]
	private IgSpawn spawn_a_assault_2;
	[SerializeField]
	private IgSpawn spawn_a_shotgun_1;
	[SerializeField]
	private IgSpawn spawn_a_shotgun_2;

	[SerializeField]
	private IgDoor stage2Door;

	/// <summary>
	/// spawnsB, waypointsB and movepointsB are read by the same index, so waypointsB and
	/// movepointsB need at least as many entries as spawnsB.
	/// </summary>
	[SerializeField]
	private IgSpawn[] spawnsB;
	[SerializeField]
	private Transform[] waypointsB;
	[SerializeField]
	private Transform[] movepointsB;

	[SerializeField]
	private IgSpawn[] spawnsC;
	[SerializeField]
	private Transform[] waypointsC;

	// Protagonists
	[Serialize]
	private IgUnit sunny;
	[Serialize]
	private IgUnit rose;
	[SerializeField]
	private string itemForSunny = "i_stimulator";
	[SerializeField]
	private string itemForRose = "i_adrenaline";

	// Arrow points stage i == 1
	[SerializeField]
	private Transform waypoint_a_assault_1;
	[SerializeField]
	private Transform waypoint_a_assault_2;
	[SerializeField]
	private Transform waypoint_a_shotgun_1;
	[SerializeField]
	private Transform waypoint_a_shotgun_2;

	// Units stage i == 1
	[Serialize]
	private IgUnit a_assault_1;
	[Serialize]
	private IgUnit a_assault_2;
	[Serialize]
	private IgUnit a_shotgun_1;
	[Serialize]
	private IgUnit a_shotgun_2;

	// Units stage i == 2
	[Serialize]
	private IgUnit[] unitsB;
	// Units stage i == 3
	[Serialize]
	private IgUnit[] unitsC;

	/// <summary>
	/// Enemy deaths so far, counted in OnGameEvent(Death) to choose each victim's loot.
	/// </summary>
	[Serialize]
	private int victimsCount;

	/// <summary>
	/// Sum of the random money dropped by kills past the fixed schedule; it is added to lootMoney
	/// in the victory reward.
	/// </summary>
	[Serialize]
	private int addLootMoney;

	/// <summary>
	/// Save-game string captured by SaveCheckpoint; when it is non-empty, FailMission reloads from
	/// it instead of restarting.
	/// </summary>
	[Serialize]
	private string checkpointData;

	[SerializeField]
	private int startMoney = 52000;
	[SerializeField]
	private int lootMoney = 9000;
	[SerializeField]
	private int lootMoneyPerVictim = 1000;
	/// <summary>
	/// Chest reward for the last scheduled kill; OnMissionInit sets it to null if this mission was
	/// already completed, which also shifts the money drop onto the final victim.
	/// </summary>
	[Serialize]
	[SerializeField]
	private string lootChest = "chest_brown";

	/// <summary>
	/// Reset by Stage3A before it advances the turn and set by OnTurnStart for Team1, so Stage3A
	/// can wait for the player's next turn.
	/// </summary>
	[DoNotSerialize]
	private bool turnIsStarted;

	/// <summary>
	/// Arrow held by ShowSkillArrow and HideSkillArrow; the null check in ShowSkillArrow keeps it
	/// to one instance.
	/// </summary>
	[DoNotSerialize]
	private IntantiatedPrefab skillArrow;

	[DoNotSerialize] [SerializeField]
	private IgZone zone2;

	[DoNotSerialize] [SerializeField]
	private GameObject arrowPrefab;

	[SerializeField]
	private AudioSource alarm;

	/// <summary>
	/// Token passed to every Hide/Show and Disable/Enable call on the combat UI, so the later calls
	/// refer to the same key as the earlier ones.
	/// </summary>
	private object disabler = new object();

	[Serialize]
	private IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

	public MEX_Tutorial_2 () {
	}

	/// <summary>
	/// Runs before OnMissionStart and returns null, so it does all its work synchronously and
	/// yields no steps.
	/// </summary>
	public override IEnumerator OnMissionInit ()
	{
		IgSingletonMonoBehaviour<IgGame>.i.blockStatistics += this;

		// Choose lootChest
		if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident))
		{
			// With no chest, OnGameEvent(Death) treats the last scheduled kill as the money drop.
			lootChest = null;
		}
		IgSingletonClassic<IgPlayerProfile>.i.SwitchToTutorial();
		IgSingletonClassic<IgPlayerProfile>.i.AddViewShopItem(itemForRose, false, true, false);
		IgSingletonClassic<IgPlayerProfile>.i.AddShopItem(itemForSunny);
		rose = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_rose);
		sunny = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_sunny);

		// Both protagonists exist from here on; every stage and event handler dereferences rose
		// and sunny without a null check.
		return null;
	}

	/// <summary>
	/// Master sequence. It locks most UI and input, then starts combat and runs each stage
	/// coroutine in turn. After the final stage it builds the reward and stops combat with VICTORY.
	/// Every stage call receives skip--&gt;0. For example, with skip = 3, Stage0, Stage1A and
	/// Stage1B run skipped and Stage1C onward play normally.
	/// </summary>
	public override IEnumerator OnMissionStart ()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		IgSingletonMonoBehaviour<IgAi>.i.enableAi = false;
		IgSingletonMonoBehaviour<IgGame>.i.combat.demoMode = false;

		IgTutorialHacks.SetAll();
		IgTutorialHacks.BlockAllCellsInfo(true);
		IgTutorialHacks.blockToolTips = true;
		IgTutorialHacks.blockShop = true;
		IgTutorialHacks.hideButtonUnitSkillB = true;
		// These UI pieces are hidden under the disabler token here and reshown piecewise by later
		// stages (Stage0, Stage1A).
		IgSingletonMonoBehaviour<IgCombatUI>.i.TaskPanel.autoPullInDisabled += disabler;
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitHUD(disabler);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideMainPanel(disabler);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Disable(disabler);

		// start of fight
		StartCombat ();
		// Two empty frames let StartCombat's setup run before Stage0 begins issuing camera and
		// spawn commands.
		yield return null;
		yield return null;

	    IEnumerator co;

		// Start

		co = Stage0(skip-->0);
		yield return co;

        co = Stage1A(skip-->0);
		yield return co;

        co = Stage1B(skip-->0);
		yield return co;

        co = Stage1C(skip-->0);
		yield return co;

		co = Stage1D(skip-->0);
		yield return co;

		// Stage1D ends by advancing turns, so this waits until control is back on the player's
		// side before Stage2A hands the player Rose's skill.
		while (IgSingletonMonoBehaviour<IgCombat>.i.side != IgUnit.Side.Team1) {
			yield return null;
		}

		co = Stage2A(skip-->0);
		yield return co;

        co = Stage2B(skip-->0);
		yield return co;

        co = Stage2C(skip-->0);
		yield return co;

		co = Stage2WaitForSquadDeath(skip-->0);
		yield return co;

		co = Stage3A(skip-->0);
		yield return co;

		co = Stage3C(skip-->0);
		yield return co;

		co = Stage3D(skip-->0);
		yield return co;

		// Victory
		IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();
		// The reward combines the fixed lootMoney with the random extra kills gathered in
		// addLootMoney. For example, 9000 + 2 extra kills of 500 each gives 10000.
		IgSingletonMonoBehaviour<IgGame>.i.reward = new IgGame.Reward();
		IgSingletonMonoBehaviour<IgGame>.i.reward.lootMoney = lootMoney + addLootMoney;
		IgSingletonMonoBehaviour<IgGame>.i.reward.lootChest = lootChest;
		IgSingletonMonoBehaviour<IgGame>.i.reward.place = -1;
		yield return StopCombat (IgGameState.VICTORY);

		// Re-enables notifications under the same disabler token used to disable them at mission
		// start.
		IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Enable(disabler);
		StopMission ();
	}

	/// <summary>
	/// Unlocks and opens the door, then yields every frame until isOpen turns true, so callers can
	/// spawn units behind it knowing the passage is open.
	/// </summary>
	private IEnumerator OpenDoorUnlock(IgDoor door)
	{
		door.Unlock ();
		door.Open ();
		while (door.isOpen == false)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Intro. It plays the alarm, pans the camera, opens the door and brings in the four first-wave
	/// enemies in two pairs, then closes the door and reveals the main UI. When skipped, the units
	/// are placed directly at their waypoints and the camera jumps without animation.
	/// </summary>
	private IEnumerator Stage0(bool _skip)
	{
		IgTutorialHacks.SetAll();
		if (!_skip) {
			yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_0);
			alarm.Play ();
			yield return IgMissionScript.Wait (1.5f);
		}


		if (!_skip) {
			IgMissionScript.CameraEx (
				new IgCameraLookAt (campoint_1, 3f) &
				new IgCameraZoom (0.2f, 3f)
			);
			yield return IgMissionScript.Wait (1.5f);
		} else {
			IgMissionScript.CameraEx (
				new IgCameraLookAt (campoint_1)
			);
		}

		// The door must be open before the enemies are spawned, because they walk in through it.
		yield return OpenDoorUnlock (stage2Door);

		a_assault_1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit (spawn_a_assault_1);
		a_shotgun_1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit (spawn_a_shotgun_1);
		// In the played path the units walk to grid coords taken from the waypoint positions; in
		// the skipped path they are snapped there at once.
		if (!_skip) {
			IgMissionScript.UnitWalk (a_assault_1, IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoint_a_assault_1.position));
			IgMissionScript.UnitWalk (a_shotgun_1, IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoint_a_shotgun_1.position));
			yield return IgMissionScript.Wait (1.0f);
		} else {
			a_assault_1.SetupPositionAligned (waypoint_a_assault_1.position);
			a_shotgun_1.SetupPositionAligned (waypoint_a_shotgun_1.position);
		}

		a_assault_2 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit (spawn_a_assault_2);
		a_shotgun_2 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit (spawn_a_shotgun_2);
		if (!_skip) {
			IgMissionScript.UnitWalk (a_assault_2, IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoint_a_assault_2.position));
			IgMissionScript.UnitWalk (a_shotgun_2, IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoint_a_shotgun_2.position));
			// Waits for all four walks to finish before turning the enemies toward Rose; turning
			// them earlier would be overridden by their movement.
			yield return IgMissionScript.WaitForIdle();
			a_assault_1.FaceTarget(rose.position);
			a_assault_2.FaceTarget(rose.position);
			a_shotgun_1.FaceTarget(rose.position);
			a_shotgun_2.FaceTarget(rose.position);
		} else {
			a_assault_2.SetupPositionAligned (waypoint_a_assault_2.position);
			a_shotgun_2.SetupPositionAligned (waypoint_a_shotgun_2.position);
		}

		// Closed only after all four units are in place, so the door stays open for both pairs.
		stage2Door.Close ();

		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowMainPanel(disabler);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitEffectSigns(disabler);

		if (!_skip) {
			yield return TutorialDialogWithContinue (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_2);
		}
	}

	/// <summary>
	/// Introduces enemy selection and Rose's SecondaryA skill. It previews both shotgun enemies,
	/// points at the skill button, activates the first move waypoint and posts the task. The skip
	/// path only activates waypoint_1_a, because Stage1C's skip path deactivates it again.
	/// </summary>
	private IEnumerator Stage1A(bool _skip)
	{
		IgTutorialHacks.SetAll();
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitStates(disabler);
		IgTutorialHacks.blockEnemySelector = false;

		// The current zoom is saved so the camera can return to it after the close-up inspection
		// of the enemies.
		float normZoom = IgSingletonMonoBehaviour<IgCamera>.i.state.zoom;
		float closeZoom = 1.0f;
		if (!_skip) {
			// preselect
			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy (a_shotgun_2);
			yield return IgMissionScript.CameraEx (
				new IgCameraLookAt (a_shotgun_2, 1f) &
				new IgCameraZoom (closeZoom, 1f)
			);
			yield return IgMissionScript.Wait (1f);

			// preselect
			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy (a_shotgun_1);
			yield return IgMissionScript.CameraEx (
				new IgCameraLookAt (a_shotgun_1, 1f)
			);
			yield return IgMissionScript.Wait (1f);

			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy (null);



			yield return TutorialDialogWithContinue (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_3);
			IgMissionScript.CameraEx (
				new IgCameraLookAt (rose) &
				new IgCameraZoom (normZoom)
			);

			// The arrow lives until the skill info and the next dialog are done, then
			// DestroyTutorialPrefab removes it.
			var pref1 = TutorialPrefab("Tutorial_Arrow_Right", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, IgSkill.Type.SecondaryA));
			yield return ShowSkillInfo (false, IgSkill.Type.SecondaryA);

			yield return TutorialDialogWithContinue (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_4);
			yield return IgMissionScript.Wait (0.5f);
			DestroyTutorialPrefab(pref1);

			waypoint_1_a.Activate();
			IgMissionScript.CameraEx (
				new IgCameraLookAt (waypoint_1_a)
			);
			yield return TutorialDialogWithContinue (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_5);
			yield return IgMissionScript.Wait (0.5f);

			IgMissionScript.CameraEx (
				new IgCameraLookAt (waypoint_1_b)
			);
			yield return TutorialDialog (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_5_2);

			ShowTask (LocTag.TASK_TUTORIAL2_1);
			yield return IgMissionScript.Wait (0.5f);
		} else {
			waypoint_1_a.Activate();
		}

		// These three flags are cleared whether or not the stage was skipped, so the path and
		// range displays stay available to later stages either way.
		IgTutorialHacks.blockAllyPathInfo = false;
		IgTutorialHacks.blockCellsInfo = false;
		IgTutorialHacks.blockAttackRange = false;
	}


	/// <summary>
	/// Idempotent per-frame toggle: it creates the arrow only when it is missing and should show,
	/// and destroys it only when it exists and should hide. Stage2A and Stage2B can therefore call
	/// it every frame without making duplicates.
	/// </summary>
	void UpdateSkillArrow(bool show, ref GameObject pref)
	{
		if (pref!=null && !show) {
			IgUtils.SafeDestroy(ref pref);
		} else if (pref==null && show) {
			pref = CreateTutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));
		}
	}

	/// <summary>
	/// Explains the action-point button and selects Rose. It then zooms out and centres the camera
	/// three quarters of the way from campoint_2 toward waypoint_1_a before returning camera
	/// control to the user.
	/// </summary>
	private IEnumerator Stage1B(bool _skip)
	{
		float closeZoom = 1.0f;
		if (!_skip) {
			yield return IgMissionScript.Wait (1f);

			yield return IgMissionScript.CameraEx(
				new IgCameraLookAt(campoint_2, 1f) &
				new IgCameraZoom (closeZoom, 1f)
			);

			var pref0 = TutorialPrefab ("Tutorial2_01_1", IntantiatedPrefab.Parent.MainUI);
			var pref1 = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", IgSingletonMonoBehaviour<IgCombatUI>.i.UnitActions.allyButton.ap.transform.position + new Vector3(0,0,-0.1f));
			yield return TutorialDialog (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_6);
			DestroyTutorialPrefab(pref0);
			DestroyTutorialPrefab(pref1);

			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(rose);

			yield return IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraZoom (0f, 1f));
			// Lerp with 0.75 weights toward the waypoint. For example, campoint_2 at x = 0 and
			// waypoint_1_a at x = 8 gives a look-at point at x = 6.
			yield return IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraLookAt(Vector3.Lerp(campoint_2.position, waypoint_1_a.transform.position, 0.75f), 1f));
			// Stores the zoom reached by the animation as userZoom, so the user-controlled camera
			// starts from it rather than jumping.
			IgSingletonMonoBehaviour<IgCamera>.instance.common.userZoom = IgSingletonMonoBehaviour<IgCamera>.instance.state.zoom;
			IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraUserControl());

		} else {
			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(rose);
		}
	}

	/// <summary>
	/// True only while both protagonists are alive; the stage 2 and 3 wait loops require it before
	/// they finish.
	/// </summary>
	private bool IsCommandAlive()
	{
		return rose.alive && sunny.alive;
	}



	/// <summary>
	/// Rose moves to waypoint_1_a, targets the one allowed cell at waypoint_1_b and uses SecondaryA
	/// until both shotgun enemies have zero armour. The skip path reproduces that outcome by
	/// setting stateArmor to 0 on both.
	/// </summary>
	private IEnumerator Stage1C(bool _skip)
	{
		if (!_skip) {
			ShowTaskIfNeed (LocTag.TASK_TUTORIAL2_1);
			yield return WaitUserMoveToPoint(rose, waypoint_1_a, false, false);


			GameObject arr = CreateArrowObject (waypoint_1_b.position);
			IgCoord cell = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoint_1_b.position);

			// Only the cell at waypoint_1_b is left selectable, so the loop below can end only
			// when that exact cell becomes the combat target.
			IgTutorialHacks.blockCellSelect = false;
			IgTutorialHacks.selectableCell = cell;

			yield return IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraLookAt(waypoint_1_b, 1f));
			IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraUserControl());

			while (IgSingletonMonoBehaviour<IgCombat>.i.targetCell != cell) {
				yield return null;
			}

			// SetAll is applied before SecondaryA is unblocked, so during the wait the skill is
			// the only input this stage opens.
			IgTutorialHacks.SetAll ();
			IgTutorialHacks.blockUnitSkillA = false;


			ShowSkillArrow ();
			// Both conditions must hold: the game is idle and unpaused (CanProcessStage), and both
			// shotguns' actualArmor is 0. This stops the step from completing mid-animation.
			while (!CanProcessStage() || a_shotgun_1.actualArmor != 0 || a_shotgun_2.actualArmor != 0) {
				yield return null;
			}
			IgTutorialHacks.SetAll ();
			HideSkillArrow ();

			IgUtils.SafeDestroy(ref arr);
			TaskComplete ();
		}
		else {
			waypoint_1_a.Deactivate();
			rose.SetupPositionAligned (waypoint_1_a.transform.position);
			a_shotgun_1.stateArmor = 0;
			a_shotgun_2.stateArmor = 0;
		}
	}

	/// <summary>
	/// True when the game reports idle and is not paused; the stage loops use it so they never
	/// advance during an animation or pause.
	/// </summary>
	private static bool CanProcessStage()
	{
		return IgSingletonMonoBehaviour<IgGame>.i.IsIdle() && !IgSingletonMonoBehaviour<IgGame>.i.isPaused;
	}

	/// <summary>
	/// Guarded so that repeated calls while the arrow exists do not create a second one.
	/// </summary>
	void ShowSkillArrow()
	{
		if (skillArrow != null) {
			return;
		}
		skillArrow = TutorialPrefab("Tutorial_Arrow_Right", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, IgSkill.Type.SecondaryA));
	}

	/// <summary>
	/// Clears the field after destroying, so a later ShowSkillArrow will create a fresh arrow.
	/// </summary>
	void HideSkillArrow()
	{
		DestroyTutorialPrefab (skillArrow);
		skillArrow = null;
	}

	/// <summary>
	/// Opens only SecondaryB, unit selection, the camera and the ally swipe button. Other blocks
	/// stay as the last SetAll left them.
	/// </summary>
	private static void FreeUserSkillB()
	{
		IgTutorialHacks.blockUnitSkillB = false;
		IgTutorialHacks.blockUnitSelect = false;
		IgTutorialHacks.blockCameraMove = false;
		IgTutorialHacks.blockCameraZoom = false;
		IgTutorialHacks.blockAllyUnitsSwipeButton = false;
	}

	/// <summary>
	/// Opens movement, selection, camera and tap input, but not attacks or skills; FreeUserAction
	/// builds on it.
	/// </summary>
	private static void FreeUserMove()
	{
		IgTutorialHacks.blockUnitSelect = false;
		IgTutorialHacks.blockCameraMove = false;
		IgTutorialHacks.blockCameraZoom = false;
		IgTutorialHacks.blockUnitMove = false;
		IgTutorialHacks.blockCellSelect = false;
		IgTutorialHacks.blockAllyUnitsSwipeButton = false;
		IgTutorialHacks.blockAllyUnitTapButton = false;
		IgTutorialHacks.blockAllyUnitDoubleTapButton = false;
		IgTutorialHacks.blockEnemyUnitTapButton = false;
		IgTutorialHacks.blockEnemyUnitDoubleTapButton = false;
		IgTutorialHacks.blockInterruptFollow = false;
		IgTutorialHacks.blockMoveByButtons = false;
	}

	/// <summary>
	/// FreeUserMove plus attacks, both skills, return fire and automatic ally selection, which
	/// gives the player full control for the free fight.
	/// </summary>
	private static void FreeUserAction()
	{
		FreeUserMove ();
		IgTutorialHacks.blockUnitAttack = false;
		IgTutorialHacks.blockUnitSkillA = false;
		IgTutorialHacks.blockUnitSkillB = false;
		IgTutorialHacks.blockReturnFire = false;
		IgTutorialHacks.blockAutoSelectAlly = false;
	}

	/// <summary>
	/// Sunny targets the same cell with SecondaryA until all four first-wave enemies are dead. Then
	/// the second wave is spawned and the turn passes. The skip path kills the four enemies
	/// outright, spawns the wave unanimated and advances the turn twice, matching the player's end
	/// turn and the following auto turn.
	/// </summary>
	private IEnumerator Stage1D(bool _skip)
	{
		if (!_skip) {
			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit (sunny);

			waypoint_1_c.Activate();
			IgMissionScript.CameraEx (
				new IgCameraLookAt (waypoint_1_c)
			);

			var pref0 = TutorialPrefab("Tutorial_Arrow_Right", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, IgSkill.Type.SecondaryA));
			yield return ShowSkillInfo (false, IgSkill.Type.SecondaryA);
			yield return TutorialDialogWithContinue (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_9);
			yield return IgMissionScript.Wait (0.5f);
			DestroyTutorialPrefab(pref0);

			IgMissionScript.CameraEx (
				new IgCameraLookAt (waypoint_1_b)
			);
			yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_9_2);

			ShowTask (LocTag.TASK_TUTORIAL2_3);
			yield return IgMissionScript.Wait (0.5f);

			yield return IgMissionScript.CameraEx (
				new IgCameraLookAt (sunny)
			);
			yield return WaitUserMoveToPoint(sunny, waypoint_1_c, false, false);

			GameObject arr = CreateArrowObject (waypoint_1_b.position);
			IgCoord cell = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoint_1_b.position);
			IgTutorialHacks.blockCellSelect = false;
			IgTutorialHacks.selectableCell = cell;
			// Same single-cell restriction as in Stage1C, now for Sunny.
			while (IgSingletonMonoBehaviour<IgCombat>.i.targetCell != cell) {
				yield return null;
			}
			IgTutorialHacks.SetAll ();
			IgTutorialHacks.blockUnitSkillA = false;

			ShowSkillArrow ();
			// The loop ends only when the game is idle and unpaused and none of the four
			// first-wave units is alive.
			while (!CanProcessStage() || a_shotgun_1.alive || a_shotgun_2.alive || a_assault_1.alive || a_assault_2.alive) {
				yield return null;
			}
			IgTutorialHacks.SetAll ();
			HideSkillArrow ();
			IgUtils.SafeDestroy(ref arr);
			TaskComplete ();
		}


		if (!_skip) {
			yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_11);
			yield return SpawnStage2Enemies (_skip);

			yield return WaitUserEndTurn(true, false);

			yield return AutoNextTurn ();
		} else {
			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit (sunny);
			sunny.SetupPositionAligned (waypoint_1_c.transform.position);
			a_shotgun_1.Kill (IgUnit.DieReason.Skip, false);
			a_shotgun_2.Kill (IgUnit.DieReason.Skip, false);
			a_assault_1.Kill (IgUnit.DieReason.Skip, false);
			a_assault_2.Kill (IgUnit.DieReason.Skip, false);

			yield return SpawnStage2Enemies (_skip);
			yield return AutoNextTurn ();
			yield return AutoNextTurn ();
		}
	}

	/// <summary>
	/// Spawns one unit per spawn into units[i] and walks it to waypoints[i], or places it there
	/// when skipped. units and waypoints must be at least spawns.Length long. In the played path it
	/// waits 1 s after each odd index, so units enter in pairs. For example, with 5 spawns the
	/// waits come after units 1 and 3, and the fifth unit walks in without a pause before
	/// WaitForIdle.
	/// </summary>
	private IEnumerator SpawnEnemies(bool _skip, IgSpawn[] spawns, Transform[] waypoints, IgUnit[] units)
	{
		for (int i = 0; i < spawns.Length; i++) {
			units [i] = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit (spawns [i]);
			if (!_skip) {
				IgMissionScript.UnitWalk (units [i], IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypoints [i].position));
				if (i > 0 && (i & 1)==1) {
					yield return IgMissionScript.Wait (1.0f);
				}
			} else {
				units [i].SetupPositionAligned (waypoints [i].position);
			}
		}

		// Callers rely on every unit having reached its waypoint before they close the door.
		if (!_skip) {
			yield return IgMissionScript.WaitForIdle();
		}
	}

	/// <summary>
	/// Clears dead bodies, opens the door, spawns and positions the second wave into a fresh unitsB
	/// array, then closes the door and zeroes the wave's action points.
	/// </summary>
	private IEnumerator SpawnStage2Enemies(bool _skip)
	{
		IgSingletonMonoBehaviour<IgGame>.i.BuryAllDeadBodies ();
		if (!_skip) {
			yield return IgMissionScript.WaitForIdle();
			yield return IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraLookAt(waypoint_1_b, 1f));
		}

		yield return OpenDoorUnlock (stage2Door);

		// Allocated here because every later stage-2 method iterates over unitsB.
		unitsB = new IgUnit[spawnsB.Length];
		yield return SpawnEnemies (_skip, spawnsB, waypointsB, unitsB);

		stage2Door.Close ();
		// Zeroed action points keep the new wave from acting before the scripted moves in Stage2C.
		ClearAPStage2 ();
	}

	/// <summary>
	/// Teaches Rose's SecondaryB. The loop runs until the visibility node under Rose's coord
	/// reports locked. Each frame it shows and unblocks the skill button, and shows the arrow, only
	/// while Rose is the active ally. The skip path uses the skill directly on Rose's coord.
	/// </summary>
	private IEnumerator Stage2A (bool _skip)
	{
		IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(rose);
        IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraUserControl());
		if (!_skip) {
			yield return TutorialDialog(IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_13);
			FreeUserSkillB();
			IgTutorialHacks.hideButtonUnitSkillB = false;
			var pref = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));
			yield return ShowSkillInfo (true, IgSkill.Type.SecondaryB);

			yield return TutorialDialog (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_12B);
			yield return IgMissionScript.Wait (0.5f);
			DestroyTutorialPrefab(pref);

			ShowTask(LocTag.TASK_TUTORIAL2_4);
			GameObject pref2 = null;
			// The node index is taken once from Rose's position at this moment, so the check stays
			// tied to that spot even if she later moves.
			int nodeId = IgSingletonMonoBehaviour<IgGame>.i.visibility.FindNodeIndexAt(rose.coord);
			while (!IgSingletonMonoBehaviour<IgGame>.i.visibility.IsNodeLocked(nodeId)) {
				bool allyActive = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly == rose;
				IgTutorialHacks.blockUnitSkillB = !allyActive;
				IgTutorialHacks.hideButtonUnitSkillB = !allyActive;
				UpdateSkillArrow (allyActive, ref pref2);
				yield return null;
			}
			TaskComplete();
			IgUtils.SafeDestroy(ref pref2);
			IgTutorialHacks.SetAll ();
			yield return IgMissionScript.Wait (1.5f);
		} else {
			IgSingletonMonoBehaviour<IgCombat>.i.TryUseSkill(rose.parms.secondaryB, rose, rose.coord);
		}
		// Runs in both paths, so the SecondaryB button is visible for the remaining stages.
		IgTutorialHacks.hideButtonUnitSkillB = false;
	}

	/// <summary>
	/// Teaches Sunny's SecondaryB and waits until Sunny has spent every action point, toggling the
	/// skill button and arrow each frame so they are active only while Sunny is the active ally.
	/// </summary>
	private IEnumerator Stage2B(bool _skip)
	{
		IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(sunny);
		if (!_skip) {

			FreeUserSkillB();
			var pref0 = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));
			yield return ShowSkillInfo (true, IgSkill.Type.SecondaryB);
			yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_13_2);
			yield return IgMissionScript.Wait (0.5f);
			DestroyTutorialPrefab (pref0);


			ShowTask (LocTag.TASK_TUTORIAL2_9);
			GameObject pref1 = null;
			while (sunny.ap!=0) {
				bool allyActive = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly == sunny;
				IgTutorialHacks.blockUnitSkillB = !allyActive;
				UpdateSkillArrow (allyActive, ref pref1);
				yield return null;
			}
			TaskComplete ();
			IgUtils.SafeDestroy (ref pref1);

			IgTutorialHacks.SetAll ();

			yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_14H);
		} else {
			IgSingletonMonoBehaviour<IgCombat> .i.TryUseSkill(sunny.parms.secondaryB, rose, rose.coord);
		}
	}

	/// <summary>
	/// After the player ends the turn, it walks the second wave to movepointsB, keeps their action
	/// points at zero across one automatic turn, then turns the AI on and finishes Rose's
	/// SecondaryB effect if one is still running.
	/// </summary>
	private IEnumerator Stage2C(bool _skip)
	{
		if (!_skip) {
			yield return WaitUserEndTurn(true, false);
		} else {
			yield return AutoNextTurn ();
		}
		// movepointsB is indexed in parallel with unitsB, so it must be at least as long.
		for (int i = 0; i < unitsB.Length; i++) {
			if (!_skip) {
				IgMissionScript.UnitWalk (unitsB [i], IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (movepointsB [i].position));
			} else {
				unitsB [i].SetupPositionAligned (movepointsB [i].position);
			}
		}

		if (!_skip) {
			yield return IgMissionScript.WaitForIdle ();
		}

		// Action points are zeroed both before and after AutoNextTurn so that the enemies cannot
		// act during that turn.
		ClearAPStage2();

		yield return AutoNextTurn ();
		ClearAPStage2();
		
		IgSingletonMonoBehaviour<IgAi>.i.enableAi = true;
		IgCombat.SkillEffect effect = IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffect(rose.parms.secondaryB);
		if (effect != null) {
			IgSingletonMonoBehaviour<IgCombat>.i.FinishSkillEffect(effect);
		}
	}

	/// <summary>
	/// Sets every second-wave unit's action points to 0; unitsB must already be filled by
	/// SpawnStage2Enemies.
	/// </summary>
	private void ClearAPStage2()
	{
		foreach (var alien in unitsB) {
			alien.SetupActionPoints (0);
		}
	}

	/// <summary>
	/// True when no second-wave unit is visualAlive; an empty unitsB counts as all dead.
	/// </summary>
	private bool Stage2AllEnemiesDead ()
	{
		foreach (var alien in unitsB) {
			if (alien.visualAlive) {
				return false;
			}
		}
		return true;
	}


	/// <summary>
	/// Saves a checkpoint, then gives the player full control until the second wave is gone with
	/// both protagonists alive. The follow-up dialogs play, the AI is turned off and the player
	/// ends the turn. The skip path kills the wave and advances one turn.
	/// </summary>
	private IEnumerator Stage2WaitForSquadDeath(bool _skip)
	{
		// The checkpoint is stored before the free fight, so a failure from here on reloads this
		// point through FailMission.
		yield return SaveCheckpoint ();
		IgTutorialHacks.blockToolTips = false;
		if (!_skip) {
			ShowTask(LocTag.TASK_TUTORIAL2_2);
			FreeUserAction();

			IgTutorialHacks.blockNextTurn = false;
			// The loop ends only when both hold: every second-wave unit is dead and IsCommandAlive
			// is true.
			while (!Stage2AllEnemiesDead() || !IsCommandAlive()) {
				yield return null;
			}
			TaskComplete();

			yield return TutorialDialog(IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_15);
			yield return TutorialDialog(IgMissionScript.bucketDlg, LocTag.DLG_TUTORIAL2_17);
			yield return TutorialDialog(IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_18);

			// The AI is disabled before the turn ends, so the enemy phase that follows does not
			// move Team2 units.
			IgSingletonMonoBehaviour<IgAi>.i.enableAi = false;
			yield return WaitUserEndTurn(true, false);
		} else {
			foreach (var unit in unitsB) {
				unit.Kill (IgUnit.DieReason.Skip, false);
			}
			IgSingletonMonoBehaviour<IgAi>.i.enableAi = false;
			yield return AutoNextTurn ();
		}
	}

	/// <summary>
	/// Tests whether two integer ranges overlap, after ordering each pair's ends. Ranges that only
	/// share an endpoint do not count. For example, (2,5) and (5,8) gives false, while (6,2) and
	/// (5,8) becomes (2,6) and (5,8) and gives true.
	/// </summary>
	private static bool CheckCrossIntervals(int a1, int a2, int b1, int b2)
	{
		if (a1 > a2) {
			IgUtils.Swap (ref a1, ref a2);
		}
		if (b1 > b2) {
			IgUtils.Swap (ref b1, ref b2);
		}
		if (a2 <= b1) {
			return false;
		}
		if (b2 <= a1) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Assigns the two target coords to Sunny and Rose. The direct pairing (Sunny to pos1, Rose to
	/// pos2) is kept when its total column distance is no larger than the swapped one and the two
	/// column paths do not overlap; otherwise the swapped pairing is used.
	/// </summary>
	private void SelectsBestRows(IgCoord pos1, IgCoord pos2, out IgCoord sunnyPosFinal, out IgCoord rosePosFinal)
	{
		// Example: Sunny at column 1, Rose at 4, pos1 at 2, pos2 at 6. The direct cost is 1 + 2 =
		// 3 and the swapped cost is 5 + 2 = 7. Ranges (1,2) and (4,6) do not overlap, so Sunny
		// takes pos1.
		if (Mathf.Abs(sunny.coord.col-pos1.col) + Mathf.Abs(rose.coord.col-pos2.col) <= Mathf.Abs(sunny.coord.col-pos2.col) + Mathf.Abs(rose.coord.col-pos1.col)) {
			if (!CheckCrossIntervals (sunny.coord.col, pos1.col, rose.coord.col, pos2.col)) {
				sunnyPosFinal = pos1;
				rosePosFinal = pos2;
				return;
			}
		}
		// Reached when the direct pairing costs more or its column ranges overlap.
		sunnyPosFinal = pos2;
		rosePosFinal = pos1;
	}

#region Stage 3
	// stage3
	private IEnumerator Stage3A(bool _skip)
	{
		// Third stage opening. It spawns the third wave and walks it to waypointsC, or places it
		// when skipped. It advances one turn and opens the door, waits for the player's turn, then
		// moves both protagonists to the two stage-3 positions chosen by SelectsBestRows.
		IgTutorialHacks.SetAll ();
		// unitsC is sized from spawnsC, so waypointsC must have at least as many entries.
		unitsC = new IgUnit[spawnsC.Length];
		for (int i = 0; i < spawnsC.Length; i++) {
			unitsC [i] = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit (spawnsC [i]);
			if (_skip) {
				unitsC [i].SetupPositionAligned (waypointsC [i].position);
			}
		}
		yield return IgMissionScript.CameraEx (
			new IgCameraLookAt(waypoint3c.position, 2f) &
			new IgCameraZoom(0f, 2f)
		);
		if (!_skip) {
			for (int i = 0; i < spawnsC.Length; i++) {
				IgMissionScript.UnitWalk (unitsC [i], IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (waypointsC [i].position));
			}
			yield return IgMissionScript.WaitForIdle ();
		}

		yield return null;
		// Cleared before AutoNextTurn so that only a Team1 turn start arriving after it can end
		// the wait below.
		turnIsStarted = false;

		yield return AutoNextTurn ();
		yield return OpenDoorUnlock (stage2Door);

		while (turnIsStarted == false) {
			yield return null;
		}
		// Targets are the grid coords of waypoint3a and waypoint3b, split between the two units by
		// SelectsBestRows.
		IgCoord sunnyPosFinal, rosePosFinal;
		SelectsBestRows(
				IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(waypoint3a.position),
				IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(waypoint3b.position),
				out sunnyPosFinal, out rosePosFinal
		);
		if (!_skip) {
			// Each unit first walks along its current row to the target column and only then to
			// the final cell. Both stay put if already in that column.
			IgCoord sunnyPos = sunny.coord;
			IgCoord rosePos = rose.coord;
			sunnyPos.col = sunnyPosFinal.col;
			rosePos.col = rosePosFinal.col;
			IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraLookAt(sunny, 2f, true));
			if (rose.coord != rosePos)
				IgMissionScript.UnitWalk (rose, rosePos);
			if (sunny.coord != sunnyPos)
				IgMissionScript.UnitWalk (sunny, sunnyPos);
			// Both row walks must finish before the second legs start.
			while (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle ())
				yield return null;

			IgMissionScript.UnitWalk (rose, rosePosFinal);
			IgMissionScript.UnitWalk (sunny, sunnyPosFinal);

			while (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle ())
				yield return null;
		} else {
			// The skip path snaps both units to their coords and rebuilds the movement graph,
			// since no walk updated it.
			rose.SetupPositionCoord (rosePosFinal);
			sunny.SetupPositionCoord (sunnyPosFinal);
			IgSingletonMonoBehaviour<IgGame>.i.UpdateMovementGraph ();
		}

	}

	/// <summary>
	/// Run alongside Stage3C through Exec. It polls until the unit info panel opens and then
	/// credits startMoney once, so the money appears while the player is viewing the shop.
	/// </summary>
	private IEnumerator Stage3CAddMoney()
	{
		while (!IgSingletonMonoBehaviour<IgCombatUI>.i.IsUnitInfoOpen()) {
			yield return null;
		}
		IgSingletonClassic<IgPlayerProfile>.i.AddMoney(startMoney);
	}

	/// <summary>
	/// Callback given to WaitUserEnterUnitInfo; it plays a Sunny dialog line.
	/// </summary>
	private IEnumerator SunnyUnitInfoOtherClick()
	{
        yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_28_A);
	}

	/// <summary>
	/// Runs only if both protagonists are alive. The played path walks through the unit info and
	/// shop steps and then requires the stimulator to be used. The skip path just selects Sunny and
	/// frames the camera on Sunny.
	/// </summary>
	private IEnumerator Stage3C(bool _skip)
	{
		if (IsCommandAlive()) {
			IgTutorialHacks.SetAll ();
			yield return IgMissionScript.CameraEx (
				new IgCameraLookAt(sunny, !_skip ? 1f : 0f)
			);
			if (!_skip) {
				yield return TutorialDialog (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_23);
				yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_24);
				yield return TutorialDialog (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_25);
				IgSingletonMonoBehaviour<IgCombatUI>.i.CreateUnitActionPointsAt(rose.position + Vector3.up*2, startMoney.ToString(), IgSingletonMonoBehaviour<IgCombatUI>.i.MoneyPointsColor, false);

				yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_28);

				// Saving and hints stay blocked for the whole unit-info walkthrough and are
				// released once the player leaves the panel.
				IgTutorialHacks.blockMissionSave = true;
				IgTutorialHacks.blockHints = true;
				ShowTask (LocTag.TASK_TUTORIAL2_11);
				yield return WaitUserSelectUnitSimple(sunny);
				// Exec starts Stage3CAddMoney without waiting, so it keeps polling while
				// WaitUserEnterUnitInfo runs.
				Exec(Stage3CAddMoney());
				yield return WaitUserEnterUnitInfo(true, false, SunnyUnitInfoOtherClick);
				IgTutorialHacks.blockShop = false;

				// Each filter installed here admits only pointer input that CheckUIRayDialog
				// accepts, limiting clicks while the shop dialogs play.
				UIManager.instance.SetInputFilter(p => CheckUIRayDialog(p) );
                yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_29);
                yield return IgMissionScript.Wait(0.75f);
				yield return IgMissionScript.Wait(0.75f);
				UIManager.instance.SetInputFilter(p => CheckUIRayDialog(p) );
				yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_30);
                yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_30A);

                yield return IgMissionScript.Wait(0.75f);
				UIManager.instance.SetInputFilter(p => CheckUIRayDialog(p) );
				yield return IgMissionScript.Wait(0.75f);

                yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_31);
                yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_31A);


                UIManager.instance.SetInputFilter(p => CheckUIRayDialog(p) );
                IgTutorialHacks.blockShop = true;
                yield return TutorialDialog(IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_32);				
				// The shop is blocked again before the user may leave the unit info, and SetAll
				// then resets the hacks before the stimulator task.
				yield return WaitUserExitFromUnitInfo(false, false, false);
				IgTutorialHacks.SetAll ();

				IgTutorialHacks.blockMissionSave = false;
				IgTutorialHacks.blockHints = false;

				ShowTask (LocTag.TASK_TUTORIAL2_7);
                // Completes only when the stimulator's skill effect is active on Sunny.
                yield return WaitUseStimulator();
				TaskComplete();

				yield return IgMissionScript.WaitUnitIdle(sunny);
				yield return IgMissionScript.Wait(0.5f);
				IgMissionScript.CameraEx (
					new IgCameraRestoreZoom ()
				);
			}
			else {
				// The skipped path snaps the camera in two steps and selects Sunny between them.
				IgMissionScript.CameraEx (
					new IgCameraLookAt (sunny, 0f)
				);
				yield return null;
				IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(sunny);
				IgMissionScript.CameraEx (
					new IgCameraFocusOnUnit (sunny, 0f)
				);
				yield return IgMissionScript.Wait (1f);
			}
		}
	}

	/// <summary>
	/// Final stage. It saves a checkpoint, turns the AI on and marks two target waypoints. Each
	/// frame it passes enemy turns automatically if the AI is off, and ends once both protagonists
	/// stand inside zone2 on the player's turn. The skip path places them on the waypoints.
	/// </summary>
	private IEnumerator Stage3D(bool _skip)
	{
		IgTutorialHacks.SetAll ();

		// The second checkpoint replaces the first, so failures during this stage reload here.
		yield return SaveCheckpoint ();
		if (!_skip) {
			IgSingletonMonoBehaviour<IgAi>.i.enableAi = true;
			var pref0 = TutorialPrefab ("Tutorial2_03_1", IntantiatedPrefab.Parent.MainUI);

			yield return TutorialDialog (IgMissionScript.roseDlg, LocTag.DLG_TUTORIAL2_34);


			waypoint3f.Activate ();
			waypoint3g.Activate ();
			yield return IgMissionScript.CameraEx (
				new IgCameraLookAt (waypoint3f.transform.position, 1f) &
				new IgCameraZoom (0f, 0.5f)
			);
			yield return IgMissionScript.Wait (1f);
			yield return IgMissionScript.CameraEx (
				new IgCameraLookAt (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, 1f)
			);

			IgTutorialHacks.blockNextTurn = false;
			IgTutorialHacks.blockUnitAttack = false;
			IgTutorialHacks.blockReturnFire = false;
			FreeUserMove ();

			ShowTask (LocTag.TASK_TUTORIAL2_6);
			// Exits only through the break below. A waypoint marker turns off as soon as either
			// protagonist reaches its coord.
			while (true) {
				if (CanProcessStage()) {
					// On the enemy side with the AI disabled nothing else would end the turn, so
					// it is advanced here.
					if (IgSingletonMonoBehaviour<IgCombat>.i.side != IgUnit.Side.Team1) {
						if (!IgSingletonMonoBehaviour<IgAi>.i.enableAi) {
							yield return AutoNextTurn();
						}
					} else if (zone2.Check(rose.coord) && zone2.Check(sunny.coord) && IsCommandAlive()) {
						break;
					}
				}

				// Either protagonist reaching a waypoint clears that marker, whichever unit gets
				// there.
				if (rose.coord == waypoint3g.Coord || sunny.coord == waypoint3g.Coord) {
					waypoint3g.Deactivate();
				}
				if (rose.coord == waypoint3f.Coord || sunny.coord == waypoint3f.Coord) {
					waypoint3f.Deactivate();
				}

				// The hint prefab is removed, and activeAIMode is switched on for each alive Team2
				// unit whose perceptionState is not None. The check runs only while pref0 is still
				// non-null.
				if (pref0!=null) {
					foreach (IgUnit enemy in IgUnit.FindAliveUnits(IgUnit.Side.Team2)) {
						if (enemy!=null && enemy.perceptionState != IgUnit.PerceptionState.None) {
							DestroyTutorialPrefab (pref0);
							enemy.activeAIMode = true;
						}
					}
				}

				yield return null;
			}
			// Called again after the loop to remove the hint prefab in case no enemy triggered its
			// removal inside the loop.
			DestroyTutorialPrefab (pref0);
			waypoint3g.Deactivate ();
			waypoint3f.Deactivate ();

			TaskComplete ();
			yield return IgMissionScript.Wait (1f);
		} else {
			// Sunny goes to waypoint3g and Rose to waypoint3f, which together meet the zone2 exit
			// condition of the played path.
			sunny.SetupPositionAligned (waypoint3g.transform.position);
			rose.SetupPositionAligned (waypoint3f.transform.position);
			IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(rose);
		}
	}
#endregion

	/// <summary>
	/// Gives each Team2 victim its loot in order. For the other sides, if both protagonists are
	/// dead the mission is failed, otherwise a death dialog runs.
	/// </summary>
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		if (e.victim.side == IgUnit.Side.Team2) {
			victimsCount += 1;

			// Example with lootMoney 20000, lootMoneyPerVictim 1000, victims 11 and a chest: kills
			// 1 to 9 drop 1000 each, kill 10 drops 20000 - 1000*9 = 11000, kill 11 drops the
			// chest, and kill 12 onward drops random money. Without a chest, kill 11 takes the
			// money drop.
			bool extra = !string.IsNullOrEmpty (lootChest);

			IgLoot loot = null;
			// Last victim in squad loot money
			if ((extra && victimsCount == victims - 1) || (!extra && victimsCount == victims)) {
				loot = new IgLootMoney (lootMoney - lootMoneyPerVictim * (victimsCount - 1));
			} else if (extra && victimsCount == victims) {
				loot = new IgLootChest (IgSingletonClassic<IgDatabase> .i.GetLootByIndex (lootChest));
			} else if (victimsCount <= victims) {
				loot = new IgLootMoney (lootMoneyPerVictim);
			} else {
				// Random money from victory config
				int rand = IgSingletonMonoBehaviour<IgGame>.i.LootRandomValue (e.victim.parms.lootBase);
				loot = new IgLootMoney (rand);
				// Random drops are also accumulated here so that the victory reward includes them.
				addLootMoney += rand;
			}
			e.victim.loot = loot;

		} else if (sunny.dead && rose.dead) {
			// FailMission runs as a separate coroutine, so the event handler returns at once.
			Exec (FailMission ());
		} else {
			Exec (OnDeath ());
		}
	}

	/// <summary>
	/// Any start of a turn while either protagonist is completely dead fails the mission.
	/// </summary>
	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (sunny.completelyDead || rose.completelyDead) {
			Exec (FailMission ());
		}
	}


	/// <summary>
	/// Inside a cutscene, a randomly chosen living protagonist speaks a death line. The camera
	/// holds on that unit until the dialog finishes, and nothing happens if no protagonist is
	/// alive.
	/// </summary>
	private IEnumerator OnDeath ()
	{
		using (new IgMissionScript.Cutscene(false)) {
			IgUnit dialogUnit = RandomAlivePlayerUnit();
			if (dialogUnit != null) {
				bool finishedDialog = false;
				// The wait condition reads the captured local, so the camera sequence ends when it
				// is set to true after the dialog.
				IgMissionScript.CameraEx (
					new IgCameraLookAt(dialogUnit, 1f),
					new IgCameraWaitEvent(() => finishedDialog)
				);
				yield return TutorialDialog(dialogUnit.statId, LocTag.DLG_TUTORIAL2_D);
				finishedDialog = true;
			}
		}
	}

	/// <summary>
	/// With a checkpoint, it blocks further saving and writes the checkpoint into the save slot. If
	/// the game can continue and the load starts, it exits; otherwise, or with no checkpoint, it
	/// restarts the mission.
	/// </summary>
	private IEnumerator FailMission ()
	{
		using (new IgMissionScript.Cutscene(false)) {
			IgSingletonMonoBehaviour<IgAi>.i.enableAi = false;
			if (!string.IsNullOrEmpty (checkpointData)) {
				IgTutorialHacks.blockMissionSave = true;
				// Saving is blocked first so that no new save overwrites the checkpoint just
				// written to "_SAVE_GAME_".
				IgPrefs.SetString ("_SAVE_GAME_", checkpointData);
				if (IgGame.CheckCanContinueGame ()) {
					yield return null;
					// The single yielded frame separates the check from the load; a successful
					// load ends here without reaching RestartMission.
					if (IgGame.ContinueGameLoadWithUI()) {
						yield break;
					}
				}
			}
			IgSingletonMonoBehaviour<IgGame>.i.RestartMission ();
		}
	}

	/// <summary>
	/// Returns null when no arrow prefab is assigned. Otherwise it adds a child copy at pos and
	/// starts each Animation in it, using the "activate" clip where one exists.
	/// </summary>
	private GameObject CreateArrowObject(Vector3 pos)
	{
		if (arrowPrefab == null) {
			return null;
		}

		var arrow = Radical.AddChild (gameObject, arrowPrefab.transform);
		arrow.transform.position = pos;
		var anims = arrow.GetComponentsInChildren<Animation> (true);
		foreach (var anim in anims) {
			if (anim ["activate"] != null) {
				anim.Play ("activate");
			} else {
				anim.Play ();
			}
		}

		return arrow;
	}

    /// <summary>
    /// Unblocks item use, points at the item button and waits until the stimulator's effect is on
    /// Sunny. Each blocked attempt at another action replays one hint dialog.
    /// </summary>
    private IEnumerator WaitUseStimulator()
	{
		IgTutorialHacks.blockUnitItem = false;
		bool tryOtherAction = false;
		// The flag is set by the blocked-action event and cleared after the hint, so each attempt
		// yields one dialog and not one per frame.
		Action otherAction = () => { tryOtherAction = true; };
		IgTutorialHacks.OnTryBlocked += otherAction;
		var keyArrow = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, 1, new Vector3(40f,0,0)));
		yield return ShowSkillInfo (true, 1);
		IgMissionScript.CameraEx (
            new IgCameraLookAt(sunny, 1f) &
            new IgCameraZoom (1f, 1f)
        );
		while (!IgSingletonMonoBehaviour<IgCombat>.i.CheckSkillEffect (sunny, itemForSunny)) {
			if (tryOtherAction) {
				yield return TutorialDialog (IgMissionScript.sunnyDlg, LocTag.DLG_TUTORIAL2_5C);
				tryOtherAction = false;
			}
			yield return null;
		}
		// The handler is removed before returning, so later blocked actions no longer set this
		// method's flag.
		IgTutorialHacks.OnTryBlocked -= otherAction;
		DestroyTutorialPrefab (keyArrow);
	}

	/// <summary>
	/// Returns null, so turn start adds no yielded steps. On the player's side it returns the
	/// camera to user control and raises turnIsStarted for Stage3A.
	/// </summary>
	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		IgMissionScript.StartTurn ();
		if (side == IgUnit.Side.Team1) {
			IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraUserControl());
			turnIsStarted = true;
		}
		return null;
	}


	/// <summary>
	/// Requests a mission save, yields until needSaveMission clears, then copies the saved string
	/// into checkpointData. An empty string there leaves FailMission without a checkpoint.
	/// </summary>
	private IEnumerator SaveCheckpoint()
	{
		IgGame.NeedSaveMission();
		while (IgSingletonMonoBehaviour<IgGame> .i.needSaveMission)
		{
			yield return null;
		}
		checkpointData = IgPrefs.GetString ("_SAVE_GAME_", string.Empty);
	}
}
