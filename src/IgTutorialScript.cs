/*
 * Runs scripted tutorial missions. It places guide prefabs such as fingers and arrows under chosen
 * UI parents and records them so they can be rebuilt after a save is loaded. Most coroutines wait
 * for one player action: moving or selecting a unit, ending a turn, opening or leaving unit info,
 * or tapping an element. While they wait they narrow the UI input filter or clear IgTutorialHacks
 * flags, and they put back the earlier values once the action happens. TutorialPrefab records what
 * it creates, and DestroyTutorialPrefab removes both the object and its record. Helpers also show
 * timed skill and item popups, wire up a skip button, spawn units and move units along paths.
 */
using I2;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Evaluation;
using LORROTEC.FendeTia.Ai.Units.Controllers;
 
[SaveGameCoroutineSerialize]
public abstract class IgTutorialScript : IgMissionScript
{
	/// <summary>
	/// Shorthand for the IgAi singleton instance.
	/// </summary>
	protected static IgAi ai { get { return IgSingletonMonoBehaviour<IgAi>.i; } }

	[SaveGameSerialize]
	public class IntantiatedPrefab
	{
		/// <summary>
		/// Chooses the parent in CreateTutorialPrefab; None leaves the new object where
		/// IgUtils.InstantiatePrefab put it.
		/// </summary>
		public enum Parent
		{
			None,
			LeftUI,
			RightUI,
			MainUI,
			UnitInfoUI,
			UnitInfoUIDescription
		}

		[Serialize]
		public string name;
		[Serialize]
		public Parent parent;
		[Serialize]
		public string animation;
		[Serialize]
		public Vector3? position;
		[Serialize]
		public float? angle;
		[Serialize]
		public Vector3? worldPosition;
		[DoNotSerialize]
		public GameObject gameObject;
	}

	[DoNotSerialize]
	protected const float actionButtonPointerZOffset = 5;

	[Serialize]
	bool enabledSkipButton;

	[Serialize]
	readonly List<IntantiatedPrefab> instantiatedPrefabs = new List<IntantiatedPrefab>();

	/// <summary>
	/// Identity token this script hands to the task panel and notification UI to register its own
	/// disable request.
	/// </summary>
	protected object tutorialDisabler = new object();

	/// <summary>
	/// Builds a guide object without recording it. It loads "Prefabs/Tutorial/" + name and returns
	/// null if that fails. It then parents the object, places and rotates it, and either slides it
	/// in or starts its animation.
	/// </summary>
	protected GameObject CreateTutorialPrefab (string name, IntantiatedPrefab.Parent parent, string animationName, Vector3? position, float? angle = null, Vector3? worldPosition = null, Vector3? moveFromPosition = null)
	{
		var go = IgUtils.InstantiatePrefab("Prefabs/Tutorial/" + name, name);
		if (go == null)
			return null;

		GameObject parentObject = null;
		switch (parent) {
			case IntantiatedPrefab.Parent.None:
				break;
			case IntantiatedPrefab.Parent.LeftUI:
				parentObject = IgCombatUI.i.TutorialLeft;
				break;
			case IntantiatedPrefab.Parent.RightUI:
				parentObject = IgCombatUI.i.TutorialRight;
				break;
			case IntantiatedPrefab.Parent.MainUI:
				parentObject = IgCombatUI.i.gameObject;
				break;
			case IntantiatedPrefab.Parent.UnitInfoUI:
				parentObject = IgUnitInfoScene.i.tutorialParent;
				break;
			case IntantiatedPrefab.Parent.UnitInfoUIDescription:
				parentObject = IgUnitInfoScene.i.ShopInfo.arrowdesc_place;
				break;
		}

		// Parenting happens before positioning so that localPosition below is relative to the
		// chosen UI parent.
		if (parentObject != null) {
			go.SetParent (parentObject);
		}

		// With no position the object stays where it was instantiated. With a worldPosition,
		// position becomes an offset added to that point's UI-space projection, and a coroutine
		// keeps re-projecting it every frame.
		if (position != null) {
			if (worldPosition == null) {
				go.transform.localPosition = position.Value;
			} else {
				go.transform.localPosition = IgCombatUI.i.WorldToUISpace (worldPosition.Value) + position.Value;
				StartCoroutine (UpdatePrefabWorldPosition (go, worldPosition.Value, position.Value));
			}
		}


		

		// Only the z Euler angle is replaced. For example, 180 turns the end-turn finger upside
		// down while x and y keep the prefab's values.
		if (angle != null) {
			Vector3 angles = go.transform.localEulerAngles;
			angles.z = angle.Value;
			go.transform.localEulerAngles = angles;
		}

		// With moveFromPosition the object starts there, and MoveToPosition slides it to the
		// computed spot over one second. The animation starts only after the slide; otherwise it
		// starts at once.
		if (moveFromPosition != null) {
			Vector3 savePos = go.transform.localPosition;

			// hack: || .enabled = true
			go.transform.localPosition = moveFromPosition.Value;

			// Plays the named clip at time 0, samples it, then stops it. This shows the clip's
			// first-frame pose during the slide instead of the prefab's rest pose.
			if (go.animation != null) {
				go.animation.Stop ();
				if (!string.IsNullOrEmpty (animationName) && animationName != "-") {
					var animState = go.animation [animationName];
					if (animState != null) {
						animState.time = 0;
						animState.enabled = true;
						go.animation.Play (animationName);
						go.animation.Sample ();
						animState.enabled = false;
						go.animation.Stop ();
					}
				}
			}

			StartCoroutine (MoveToPosition (go, savePos, animationName));
		}
		else
			StartPrefabAnimation (go, animationName);

		return go;
	}

	/// <summary>
	/// Follows a world point in UI space until the object is destroyed; Unity's null check on a
	/// destroyed object ends the loop.
	/// </summary>
	IEnumerator UpdatePrefabWorldPosition (GameObject go, Vector3 worldPosition, Vector3 position)
	{
		while (go != null) {
			go.transform.localPosition = IgCombatUI.i.WorldToUISpace (worldPosition) + position;
			yield return null;
		}	
	}

	/// <summary>
	/// Moves linearly over one second of frame time. For example, after 0.25 s the object is a
	/// quarter of the way there. Once t reaches the period it snaps to the destination and starts
	/// the animation. It quits silently if the object is destroyed partway.
	/// </summary>
	IEnumerator MoveToPosition (GameObject go, Vector3 destinationPosition, string animationName)
	{
		float t = 0;
		const float period = 1;
		if (go == null)
			yield break;
		var initialPosition = go.transform.localPosition;
		while (true) {
			if (go == null) 
				yield break;
			t += Time.deltaTime;
			if (t >= period) 
				break;
			go.transform.localPosition = Vector3.Lerp (initialPosition, destinationPosition, t / period);
			yield return null;
		}
		go.transform.localPosition = destinationPosition;

		StartPrefabAnimation (go, animationName);
	}

	/// <summary>
	/// animationName rules used across this class: null or empty plays every clip in turn, "-"
	/// stops animation, and any other value plays that one clip. Objects without an Animation
	/// component are left alone.
	/// </summary>
	void StartPrefabAnimation (GameObject go, string animationName)
	{
		if (go.animation != null) {
			if (string.IsNullOrEmpty (animationName)) {
				// play all
				StartCoroutine (AnimationSequence (go));
			} else if (animationName != "-") {
				// play one
				go.animation.Play (animationName);
			} else {
				// stop
				go.animation.Stop ();
			}
		}
	}

	/// <summary>
	/// Walks the component's clip states in order, waiting each time until nothing is playing
	/// before starting the next. It stops early if the object is destroyed.
	/// </summary>
	IEnumerator AnimationSequence (GameObject go) {
		foreach (AnimationState state in go.animation) {
			while (go != null && go.animation.isPlaying)
				yield return null;

			if (go == null)
				break;

			go.animation.Play (state.name);
		}
	}

	/// <summary>
	/// Empty animation name, so every clip plays in sequence; no position, angle or slide is
	/// applied.
	/// </summary>
	protected IntantiatedPrefab TutorialPrefab (string name, IntantiatedPrefab.Parent parent)
	{
		return TutorialPrefab (name, parent, string.Empty, null, null, null, null);
	}

	/// <summary>
	/// Stores the creation arguments, except the slide-in start, for rebuilding after a load. It
	/// returns null without recording anything if the prefab could not be created.
	/// </summary>
	protected IntantiatedPrefab TutorialPrefab (string name, IntantiatedPrefab.Parent parent, string animationName, Vector3? position, float? angle = null, Vector3? worldPosition = null, Vector3? moveFromPosition = null)
	{
		var prefab = new IntantiatedPrefab ();

		prefab.name = name;
		prefab.parent = parent;
		prefab.animation = animationName;
		prefab.position = position;
		prefab.angle = angle;
		prefab.worldPosition = worldPosition;
		prefab.gameObject = CreateTutorialPrefab (name, parent, animationName, position, angle, worldPosition, moveFromPosition);

		if (prefab.gameObject == null)
			return null;

		instantiatedPrefabs.Add (prefab);

		return prefab;
	}

	/// <summary>
	/// Accepts null, so waits whose finger or arrow was optional can call it unconditionally.
	/// </summary>
	protected void DestroyTutorialPrefab (IntantiatedPrefab prefab)
	{
		if (prefab == null)
			return;
		if (prefab.gameObject != null)
			DestroyObject (prefab.gameObject);
		instantiatedPrefabs.Remove (prefab);
	}

	/// <summary>
	/// Wraps Dialog so mission saving is locked for its whole length, from lockSaveMission += this
	/// to -= this. If a filter was active, taps on the dialog UI are also let through. The main
	/// panel is hidden during the dialog. Afterwards the exact earlier filter, possibly null, is
	/// put back.
	/// </summary>
	protected IEnumerator TutorialDialog (string character, [LocalizationTag ("DialogPhrase")] IgLocalizationTag msgId)
	{
		IgNovell.instance.UpdateTalkersForGame ();

		IgGame.i.lockSaveMission += this;

		var backupFilter = UIManager.instance.GetInputFilter();
		if (backupFilter != null)
		{
			// cache dialog button taps
			UIManager.instance.SetInputFilter(
				(p) => CheckUIRayDialog(p) || backupFilter(p)
			);
		}

		IgCombatUI.i.HideMainPanel (this);
		yield return Dialog (character, msgId);
		IgCombatUI.i.ShowMainPanel (this);		

		UIManager.instance.SetInputFilter(backupFilter);

		IgGame.i.lockSaveMission -= this;
	}

	/// <summary>
	/// Unlike TutorialDialog, it leaves the input filter and save lock untouched and does not show
	/// the main panel again afterwards.
	/// </summary>
	protected IEnumerator TutorialDialogWithContinue(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
	{
		IgNovell.instance.UpdateTalkersForGame();

		IgCombatUI.i.HideMainPanel(this);
		yield return DialogWithContinue(character, msgId);
	}

	protected IEnumerator WaitUserMoveToPoint (IgUnit _unit, IgWaypoint point)
	{
		yield return WaitUserMoveToPoint(_unit, point, true, true);
	}

	/// <summary>
	/// Optionally shows a double-tap finger that tracks the waypoint's world position. It either
	/// fully activates the point or only restricts the selectable cell to it, then allows walking.
	/// It waits for the unit to start moving, removes the finger, and waits until the unit stands
	/// on the point's cell. Finally it interrupts path following and resets the hacks and the
	/// point.
	/// </summary>
	protected IEnumerator WaitUserMoveToPoint (IgUnit _unit, IgWaypoint point, bool finger, bool activatePoint)
	{
		IntantiatedPrefab pref = null;

		if (finger)
		{
			pref = TutorialPrefab("GuideFinger", IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_double",
				new Vector3(0, 0, 11), null, point.transform.position, null);
		}

		if (activatePoint)
		{
			ActivatePoint(_unit, point);
		}
		else
		{
			IgTutorialHacks.selectableCell = IgGrid.i.RemapToCoord(point.transform.position);
		}

		IgTutorialHacks.AllowWalk();

		// wait moving start
		while (_unit.isIdle)
			yield return null;

		// The finger goes away as soon as movement starts; pref is null when finger was false.
		DestroyTutorialPrefab(pref);

		// wait moving finish
		yield return WaitReach(point, _unit);

		// continue core iteration algorithms
		_unit.InterruptFollowPath();

		IgTutorialHacks.SetAll();

		DeactivatePoint(point);
	}

	/// <summary>
	/// Completes only when the unit's coord equals the grid cell containing the point, checked once
	/// per frame.
	/// </summary>
	static IEnumerator WaitReach (Component point, IgUnit unit)
	{
		// move to point
		while (IgGrid.i.RemapToCoord(point.transform.position) != unit.coord) // wait until near
			yield return null;
	}

	/// <summary>
	/// Besides activating the waypoint and restricting selection to its cell, it aims the camera at
	/// the midpoint between the unit and the point.
	/// </summary>
	protected void ActivatePoint (IgUnit _unit, IgWaypoint point)
	{
		point.Activate();
		IgTutorialHacks.selectableCell = IgGrid.i.RemapToCoord(point.transform.position);
		CameraEx(new IgCameraLookAt(IgUtils.Middle(_unit, point)));
	}

	/// <summary>
	/// Clearing selectableCell removes the single-cell restriction set by ActivatePoint or
	/// WaitUserMoveToPoint.
	/// </summary>
	protected void DeactivatePoint (IgWaypoint point)
	{
		point.Deactivate();
		IgTutorialHacks.selectableCell = null;
	}

	/// <summary>
	/// The finger is placed once at the unit's projected UI position with z 11 and does not follow
	/// the unit afterwards.
	/// </summary>
	protected IEnumerator WaitUserSelectUnit (IgUnit _unit)
	{
		IntantiatedPrefab pref1 = TutorialPrefab("GuideFinger", IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single",
			                          IgCombatUI.i.WorldToUISpace(_unit.position, 11f), null, null, null);

		yield return WaitUserSelectUnitSimple(_unit);

		DestroyTutorialPrefab (pref1);
	}

	/// <summary>
	/// Saves three hack flags, lets input through for this unit only, and waits until it becomes
	/// the active ally (player-controlled) or the target enemy, then restores those three. The ally
	/// path-info or enemy-selector block it clears is not restored.
	/// </summary>
	protected IEnumerator WaitUserSelectUnitSimple(IgUnit _unit)
	{
		bool blockInput = IgTutorialHacks.blockInput;
		IgUnit selectableUnit = IgTutorialHacks.selectableUnit;
		bool blockAllyUnitsSwipeButton = IgTutorialHacks.blockAllyUnitsSwipeButton;
		IgTutorialHacks.blockAllyUnitsSwipeButton = false;
		IgTutorialHacks.blockInput = false;
		IgTutorialHacks.selectableUnit = _unit;
		if (IgCombat.i.IsControledByPlayer(_unit))
		{
			IgTutorialHacks.blockAllyPathInfo = false;
			while (IgCombat.i.activeAlly != _unit)
				yield return null;
		}
		else
		{
			IgTutorialHacks.blockEnemySelector = false;
			while (IgCombat.i.targetEnemy != _unit)
				yield return null;
		}
		IgTutorialHacks.blockInput = blockInput;
		IgTutorialHacks.selectableUnit = selectableUnit;
		IgTutorialHacks.blockAllyUnitsSwipeButton = blockAllyUnitsSwipeButton;
	}

	protected IEnumerator WaitUserEndTurn ()
	{
		yield return WaitUserEndTurn(true, true);
	}

	/// <summary>
	/// Double-tap finger beside the end-turn button, rotated 180 degrees, sliding in from (0,0,11);
	/// it is recorded for save and load.
	/// </summary>
	protected IntantiatedPrefab CreateEndTurnFinger()
	{
		return TutorialPrefab("GuideFinger", IntantiatedPrefab.Parent.RightUI, "Tutorial_Finger_Tap_double",
			new Vector3(465, -320, 0.1f), 180, null, new Vector3(0, 0, 11));
	}

	/// <summary>
	/// Same finger as CreateEndTurnFinger but unrecorded, so it is not rebuilt after a load and the
	/// caller must destroy it.
	/// </summary>
	protected GameObject CreateEndTurnFingerObject()
	{
		return CreateTutorialPrefab("GuideFinger", IntantiatedPrefab.Parent.RightUI, "Tutorial_Finger_Tap_double",
			new Vector3(465, -320, 0.1f), 180, null, new Vector3(0, 0, 11));
	}

	/// <summary>
	/// Allows ending the turn and waits until the active side is no longer Team1. It then resets
	/// hacks, marks the task complete and removes the finger. The task shown before is brought back
	/// afterwards.
	/// </summary>
	protected IEnumerator WaitUserEndTurn (bool showTask, bool showFinger)
	{
		IntantiatedPrefab pref2 = null;
		if (showFinger)
			pref2 = CreateEndTurnFinger();

		// If the end-turn task is already current, the previous task counts as empty so it is not
		// shown again after completion.
		var prev_task = CurrentTask() == IgLocTag.GUI_TUTORIAL_TASK_END_TURN ? IgLocalizationTag.empty : CurrentTask();
		if (showTask)
			ShowTask(IgLocTag.GUI_TUTORIAL_TASK_END_TURN);

		IgTutorialHacks.blockNextTurn = false;
		while (IgCombat.i.side == IgUnit.Side.Team1)
			yield return null;
		IgTutorialHacks.SetAll();

		if (showTask)
			TaskComplete();

		DestroyTutorialPrefab(pref2);

		if (!prev_task.IsEmpty() && showTask)
			ShowTask(prev_task);
	}

	/// <summary>
	/// Ally and enemy buttons get mirrored finger animations ("_45" versus "_45ccw"). The finger
	/// sits slightly in front of the button at z -0.1 and slides in from (0,0,11).
	/// </summary>
	IntantiatedPrefab CreateEnterUnitInfoFinger(bool _ally, MonoBehaviour button)
	{
		return TutorialPrefab("GuideFinger", IntantiatedPrefab.Parent.MainUI, _ally ? "Tutorial_Finger_Tap_double_45" : "Tutorial_Finger_Tap_double_45ccw",
			button.transform.position + new Vector3(0, 0, -0.1f), null, null, new Vector3(0, 0, 11));
	}

	/// <summary>
	/// Unblocks the double-tap button for the chosen side and waits until unit info opens. When a
	/// dialog callback is given, presses outside the target button and the in-game menu button
	/// trigger that dialog once per stray press. On exit it blocks all input, restores the button
	/// flag and waits one second, leaving the blocking filter in place.
	/// </summary>
	protected IEnumerator WaitUserEnterUnitInfo (bool _ally, bool finger, Func<IEnumerator> otherClickDialog)
	{
		bool blockUnitDoubleTapButton = _ally ? IgTutorialHacks.blockAllyUnitDoubleTapButton : IgTutorialHacks.blockEnemyUnitDoubleTapButton;
		if (_ally)
			IgTutorialHacks.blockAllyUnitDoubleTapButton = false;
		else
			IgTutorialHacks.blockEnemyUnitDoubleTapButton = false;

		IntantiatedPrefab pref = null;

		IgUnitActionButton button = _ally ? IgCombatUI.i.UnitActions.allyButton : IgCombatUI.i.UnitActions.enemyButton;
		if (finger)
		{
			pref = CreateEnterUnitInfoFinger(_ally, button);
		}

		bool clickOther = false;
		// Observes presses only; it returns true for every event, so input is never blocked by it.
		UIManager.InputFilter otherClickFilter = p =>
		{
			if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS)
			{
				if (!CheckUIRay(p, button) &&
					!CheckUIRay(p, IgCombatUI.i.IngameMenuButton))
					clickOther = true;
			}
			return true;
		};

		if (otherClickDialog != null)
		{
			UIManager.instance.SetInputFilter(otherClickFilter);
		}

		while (!IgCombatUI.i.IsUnitInfoOpen())
		{
			if (clickOther)
			{
				// open dialog window
				UIManager.instance.SetInputFilter(
					p =>
						CheckUIRayDialog(p)
				);

				// The finger is rebuilt before the dialog so that it slides in again from its
				// start point.
				DestroyTutorialPrefab(pref);
				pref = CreateEnterUnitInfoFinger(_ally, button);
				yield return otherClickDialog();
				DestroyTutorialPrefab(pref);

				// close dialog window
				UIManager.instance.SetInputFilter(otherClickFilter);
				
				clickOther = false;
			}

			yield return null;
		}
		DestroyTutorialPrefab(pref);

		// Every event is rejected from here on until a later step installs another filter.
		UIManager.instance.SetInputFilter (p => false);

		if (_ally)
			IgTutorialHacks.blockAllyUnitDoubleTapButton = blockUnitDoubleTapButton;
		else
			IgTutorialHacks.blockEnemyUnitDoubleTapButton = blockUnitDoubleTapButton;

		yield return Wait(1);
	}

	/// <summary>
	/// Points at the back button with a blinking arrow or a 90-degree finger, optionally sliding in
	/// from the origin. Only non-drag events on the back button, and the money shop panel when
	/// allowed, pass the filter. After unit info closes, input stays blocked for one second and
	/// then the filter is removed.
	/// </summary>
	protected IEnumerator WaitUserExitFromUnitInfo (bool arrow, bool enterToMoneyShop, bool movingPointer)
	{
		IntantiatedPrefab pref = null;

		Vector3? movingFrom = null;
		if (movingPointer)
			movingFrom = Vector3.zero;

		if (arrow)
			pref = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.UnitInfoUI, "Tutorial_arrow_blinks",
				IgUnitInfoScene.i.backButton.transform.position + new Vector3(40, 0, -150), null, null, movingFrom);
		else
			pref = TutorialPrefab("GuideFinger", IntantiatedPrefab.Parent.UnitInfoUI, "Tutorial_Finger_Tap_single_45",
				IgUnitInfoScene.i.backButton.transform.position + new Vector3(0, 0, -150), 90, null, movingFrom);

		UIManager.instance.SetInputFilter (p => {
			if (p.evt != POINTER_INFO.INPUT_EVENT.DRAG &&
				CheckUIRay(p, IgUnitInfoScene.i.backButton))
				return true;

			if (enterToMoneyShop && CheckUIRayMoneyShop(p))
				return true;

			return false;
		});
		while(IgCombatUI.i.IsUnitInfoOpen())
			yield return null;
		DestroyTutorialPrefab(pref);

		UIManager.instance.SetInputFilter (p => false);
		yield return Wait(1);
		UIManager.instance.RemoveInputFilter();
	}

	/// <summary>
	/// An empty _finger selects the blinking arrow; otherwise it names the finger animation.
	/// Non-drag events on the element, and the money shop when allowed, pass. Any other press is
	/// rejected and flagged. The loop runs until _condition is true, showing otherTapMessage after
	/// each stray press unless that message is empty. It ends with all input blocked.
	/// </summary>
	protected IEnumerator WaitUserTapOnUnitInfoElement (GameObject _element, Func<bool> _condition, string _finger, Vector3 offset, float? angle, 
		string otherTapDialogUnit, IgLocalizationTag otherTapMessage, bool enterToMoneyShop)
	{
		IntantiatedPrefab pref = null;
		if (string.IsNullOrEmpty(_finger))
			pref = TutorialPrefab ("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.UnitInfoUI, "Tutorial_arrow_blinks",
				_element.transform.position + new Vector3 (0, 0, -150) + offset, angle, null, null);
		else
			pref = TutorialPrefab ("GuideFinger", IntantiatedPrefab.Parent.UnitInfoUI, _finger,
				_element.transform.position + new Vector3 (0, 0, -150) + offset, angle, null, null);

		bool tapOtherPlace = false;
		UIManager.instance.SetInputFilter (p => {
			if (p.evt != POINTER_INFO.INPUT_EVENT.DRAG &&
				CheckUIRay(p, _element))
				return true;

			if (enterToMoneyShop && CheckUIRayMoneyShop(p))
				return true;

			if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS)
			{
				tapOtherPlace = true;
			}

			return false;
		});

		while (!_condition())
		{
			if (tapOtherPlace && !otherTapMessage.IsEmpty())
			{
				// TutorialDialog wraps the current filter with a dialog hit test, so the dialog
				// itself can be tapped.
				yield return TutorialDialog (otherTapDialogUnit, otherTapMessage);
				tapOtherPlace = false;
			}
			yield return null;
		}

		UIManager.instance.SetInputFilter (p => false);
		DestroyTutorialPrefab(pref);
	}

	protected static bool CheckUIRay (POINTER_INFO p, Component obj)
	{
		return CheckUIRay (p, obj.gameObject);
	}

	/// <summary>
	/// Counts a hit only on trigger colliders under obj, its children included, struck by the
	/// pointer ray within rayDepth, on a layer present in p.layerMask. Shift binds tighter than
	/// &amp;, so a collider on layer 5 needs bit 32 set in the mask.
	/// </summary>
	protected static bool CheckUIRay(POINTER_INFO p, GameObject obj)
	{
		var colliders = obj.GetComponentsInChildren<Collider>();
		RaycastHit rh;
		foreach (var coll in colliders)
		{
			if (coll.isTrigger) 
			{
				if (coll.Raycast(p.ray, out rh, p.rayDepth))
				{
					if ((1 << coll.gameObject.layer & p.layerMask) != 0)
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	protected static bool CheckUIRayDialog(POINTER_INFO p)
	{
		return CheckUIRay(p, IgDialogUI.i);
	}

	protected static bool CheckUIRayMoneyShop(POINTER_INFO p)
	{
		return CheckUIRay(p, IgMainMenu_Logic_MoneyGemsPanel.i);
	}

	/// <summary>
	/// Rebuilds every recorded guide object without the slide-in and reattaches the skip button
	/// before the base class runs. Entries whose prefab fails to load keep a null gameObject, which
	/// ShowTutorialPrefabs skips.
	/// </summary>
	protected override void OnDeserialized ()
	{
		foreach (var p in instantiatedPrefabs) {
			p.gameObject = CreateTutorialPrefab (p.name, p.parent, p.animation, p.position, p.angle, p.worldPosition, null);
		}

		if (enabledSkipButton)
			EnableSkipButton();

		base.OnDeserialized ();
	}

	/// <summary>
	/// Each singleton is checked for existence before it is used, then the base teardown runs.
	/// </summary>
	protected override void OnDestroy ()
	{
		if (IgPlayerProfile.isInstantiated)
			IgPlayerProfile.i.SwitchToMain();

		if (UIManager.IsInstantiated)
			UIManager.instance.RemoveInputFilter();

		base.OnDestroy ();
	}

	/// <summary>
	/// Returns null when no graph node lies at the spawn position or that node is locked; otherwise
	/// it spawns through IgCombat.
	/// </summary>
	protected static IgUnit SafeSpawn (IgSpawn spawn)
	{
		int nodeId = IgGame.i.graph.FindNodeIndexAt (spawn.position);
		if (nodeId < 0)
			return null;
		if (IgGame.i.graph.IsNodeLocked (nodeId))
			return null;
		return IgCombat.i.SpawnUnit (spawn);
	}

	/// <summary>
	/// Toggles renderers only, so the objects and their coroutines keep existing while hidden.
	/// </summary>
	protected void ShowTutorialPrefabs (bool show)
	{
		foreach (var prefab in instantiatedPrefabs) {
			if (prefab.gameObject == null)
				continue;
			prefab.gameObject.SetRenderableRecursively (show);
		}
	}

	/// <summary>
	/// Guide prefabs are hidden while paused and shown again on resume.
	/// </summary>
	public override void OnPause (bool p)
	{
		base.OnPause (p);
		ShowTutorialPrefabs (!p);
	}

	/// <summary>
	/// Both outputs stay null if that side has no button array or id falls outside it.
	/// </summary>
	protected static void ShowSkillInfoParameters (bool left, int id, out IgUnitActionButton button, out IgSkill skill)
	{
		button = null;
		skill = null;

		IgUnitActionButton[] buttons = left ? IgCombatUI.i.UnitActions.leftSkillButtons : IgCombatUI.i.UnitActions.rightSkillButtons;
		if (buttons == null || id < 0 || id >= buttons.Length)
			return;

		button = buttons [id];
		skill = left ? IgCombatUI.i.UnitActions.GetLeftButtonSkill (id) : IgCombatUI.i.UnitActions.GetRightButtonSkill (id);
	}

	/// <summary>
	/// Returns false if the long info panel does not exist, no button on that side has the skill
	/// type, or the button or skill is missing. Otherwise it shows the panel at the button and
	/// returns true.
	/// </summary>
	protected static bool ShowSkillInfoPanel (bool left, IgSkill.Type type)
	{
		if (!IgUnitInfoLong.isInstantiated)
			return false;
		
		int id = FindSkillButton (left, type);
		if (id < 0)
			return false;
		
		IgUnitActionButton button;
		IgSkill skill;
		ShowSkillInfoParameters (left, id, out button, out skill);
		if (button == null || skill == null)
			return false;

		IgUnitInfoLong.instance.StandartShow (button.gameObject.transform.position, skill, true);
		return true;
	}

	/// <summary>
	/// Also clears showWithDialog on the panel.
	/// </summary>
	protected static void HideSkillInfoPanel ()
	{
		if (IgUnitInfoLong.isInstantiated)
		{
            IgUnitInfoLong.instance.StandartHide ();
			IgUnitInfoLong.i.showWithDialog = false;
		}
	}

	/// <summary>
	/// Looks up the button index for the skill type and does nothing if none matches.
	/// </summary>
	public static IEnumerator ShowSkillInfo (bool left, IgSkill.Type type, float delay = 0f)
	{
		int id = FindSkillButton (left, type);
		if (id < 0)
			yield break;
		
		yield return ShowSkillInfo (left, id, delay);
	}

	/// <summary>
	/// Waits one frame, then installs a pass-through filter that notes any press. After the
	/// optional delay it shows the panel for up to four seconds, and a press ends either wait
	/// early. For example, with delay 2 and no taps the panel appears at about 2 s and hides at
	/// about 6 s, while a tap during the delay means it never appears. The earlier filter is
	/// restored at the end.
	/// </summary>
	public static IEnumerator ShowSkillInfo (bool left, int id, float delay = 0f)
	{
		yield return null;

		if (!IgUnitInfoLong.isInstantiated)
			yield break;
		
		IgUnitActionButton button;
		IgSkill skill;
		ShowSkillInfoParameters (left, id, out button, out skill);
		if (button == null || skill == null)
			yield break;
		
		bool needClose = false;
		var backupFilter = UIManager.instance.GetInputFilter();
		UIManager.instance.SetInputFilter (p => {
			if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS)
				needClose = true;
			return true;
		});

		float time = Time.time;

		if (delay > 0)
		{
			while (Time.time < time + delay && !needClose)
				yield return null;
		}

		if (!needClose)
		{
			IgUnitInfoLong.instance.StandartShow (button.gameObject.transform.position, skill, true);

			time = Time.time;

			while (Time.time < time + 4 && !needClose)
				yield return null;

            IgUnitInfoLong.instance.StandartHide ();
		}
		UIManager.instance.SetInputFilter(backupFilter);
	}

	/// <summary>
	/// Same timing pattern as ShowSkillInfo without a delay: it shows the item info for four
	/// seconds or until a press, then restores the earlier filter.
	/// </summary>
	public static IEnumerator ShowItemInfo (IgItemGamePlay.Element e)
	{
		if (e == null)
			yield break;

		yield return null;

		if (!IgUnitInfoLong.isInstantiated)
			yield break;
		
		bool needClose = false;
		var backupFilter = UIManager.instance.GetInputFilter();
		UIManager.instance.SetInputFilter (p => {
			if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS)
				needClose = true;
			return true;
		});

		e.ShowItemInfo(true);

		float time = Time.time;
		while (Time.time < time + 4 && !needClose)
			yield return null;

		e.ShowItemInfo(false);

		UIManager.instance.SetInputFilter(backupFilter);
	}

	/// <summary>
	/// Scans indexes from 0 until the side's skill lookup returns null and gives the first index
	/// whose skill type matches, or -1.
	/// </summary>
	static int FindSkillButton (bool left, IgSkill.Type type)
	{
		int i = 0;
		while (true) {
			IgSkill skill = left ? IgCombatUI.i.UnitActions.GetLeftButtonSkill (i) : IgCombatUI.i.UnitActions.GetRightButtonSkill (i);
			if (skill == null)
				break;
			if (skill.type == type)
				return i;			
			++i;
		}
		return -1;
	}

	/// <summary>
	/// Returns Vector3.zero when that side has no button with this skill type.
	/// </summary>
	protected Vector3 MakeSkillButtonPointerPosition (bool left, IgSkill.Type type, Vector3 offset = default(Vector3))
	{
		int id = FindSkillButton (left, type);
		if (id < 0)
			return Vector3.zero;			
		return MakeSkillButtonPointerPosition (left, id, offset);
	}

	/// <summary>
	/// The id is not range-checked here, and the z of the button position plus offset is always
	/// replaced by actionButtonPointerZOffset.
	/// </summary>
	protected Vector3 MakeSkillButtonPointerPosition (bool left, int id, Vector3 offset = default(Vector3))
	{
		IgUnitActionButton[] buttons = left ? IgCombatUI.i.UnitActions.leftSkillButtons : IgCombatUI.i.UnitActions.rightSkillButtons;
		var pos = buttons [id].transform.position + offset;
		pos.z = actionButtonPointerZOffset;
		return pos;
	}

	/// <summary>
	/// Sets the saved flag so a reload rewires the button, then routes the next-turn button's
	/// balloon action to OnSkipTutorial.
	/// </summary>
	protected void EnableSkipButton ()
	{
		enabledSkipButton = true;
		IgCombatUI.i.NextTurnButton.balloonAction = OnSkipTutorial;
	}

	/// <summary>
	/// Ends the tutorial as a surrender with an empty reward after hiding the confirmation balloon.
	/// </summary>
	void OnSkipTutorial ()
	{
		skipTutorialMode = true;

		IgCombatUI.i.NextTurnButton.HideConfirmation ();
		IgGame.i.reward = new IgGame.Reward ();
		IgGame.i.StopCombat (IgGameState.SURRENDER);
	}

	/// <summary>
	/// Normally it builds a path to the cell, follows it and waits until the unit is no longer
	/// busy. With skip it places the unit on the cell's coord at once, without moving.
	/// </summary>
	protected IEnumerator MoveUnit (IgUnit unit, int cellId, bool skip = false)
	{
		if (!skip) {
			IgCombat.PathDetails path = new IgCombat.PathDetails ();
			IgCombat.i.BuildPath (unit, cellId, path);
			IgCombat.FollowPath (unit, path, false, false);
			yield return WaitUnitBusy (unit);
		} else {
			unit.SetupPositionCoord (IgGrid.i [cellId].coord);
		}
	}

	protected void MiniTutorialInit ()
	{
	}

	/// <summary>
	/// Turns off the AI and demo mode, sets the tutorial hacks and registers this script's token to
	/// stop the task panel pulling in. It blocks tooltips, camera buttons and bonus loot, starts
	/// combat, then waits two frames.
	/// </summary>
	protected IEnumerator MiniTutorialMissionStart ()
	{
		IgCombatUI.instance.HideCounterPanel (this);

		IgAi.i.enableAi = false;
		IgGame.i.combat.demoMode = false;

		IgTutorialHacks.SetAll ();

		IgCombatUI.i.TaskPanel.autoPullInDisabled += tutorialDisabler;
		IgTutorialHacks.blockToolTips = true;
		IgTutorialHacks.blockMoveCameraByButtons = true;
		IgTutorialHacks.blockBonusLoot = true;

		StartCombat();

		yield return null;
		yield return null;
	}

	protected IEnumerator MiniTutorialVictoryFinal (string dialog = null, Transform point = null)
	{
		yield return MiniTutorialVictoryFinal(dialog, point, true);
	}

	/// <summary>
	/// Inside a cutscene it stops combat with VICTORY and aborts if that failed. It then settles
	/// units, buries bodies, stops aiming and optionally pans and zooms to point over two seconds
	/// and plays a dialog. It waits for notifications too. After the cutscene ends it shows the
	/// mission end screen or goes straight to the next mission.
	/// </summary>
	protected IEnumerator MiniTutorialVictoryFinal (string dialog, Transform point, bool withEnd)
	{
		using (new Cutscene (true))
		{
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
				yield break;

			yield return WaitForIdle();
			IgGame.i.BuryAllDeadBodies (true);
			yield return WaitForIdle();

			yield return Wait(1);

			foreach (IgUnit u in alivePlayerUnits)
				u.StopAiming();

			if (point != null)
			{
				yield return Camera (new IgCameraLookAt (point, 2) & new IgCameraZoom (0, 2));
			}

			if (dialog != null)
			{
				yield return RandomSkipableDialog (dialog);
			}

			// запрещаем прятать плашку "New Item"
			IgCombatUI.instance.Notification.Enable(tutorialDisabler);
			yield return WaitNotifications();
		}

		if (withEnd)
			IgCombatUI.i.ShowMissionEnd();
		else
			NextMission();
	}

	/// <summary>
	/// Defeat path: stops combat with DEFEAT, aborts if that failed, waits for idle and
	/// notifications inside a cutscene, then shows the mission end screen.
	/// </summary>
	protected IEnumerator MiniTutorialDefeatFinal ()
	{
		using (new Cutscene (true))
		{
			yield return StopCombat(IgGameState.DEFEAT);
			if (!successStopCombat)
				yield break;

			yield return WaitForIdle();

			// запрещаем прятать плашку "New Item"
			IgCombatUI.instance.Notification.Enable(tutorialDisabler);
			yield return WaitNotifications();
		}
		IgCombatUI.i.ShowMissionEnd();
	}

	/// <summary>
	/// When a Team1 unit dies, Team2 Otello units that prioritised its class switch to the class of
	/// the first surviving Team1 unit. For example, if a class A unit dies and the first survivor
	/// is class B, those A priorities become B. Nothing happens if no Team1 units remain.
	/// </summary>
	protected void SwitchBehaviourToAttack (IgUnit deadUnit)
	{
		if (deadUnit.side != IgUnit.Side.Team1)
			return;

		IgUnit[] units = IgUnit.FindAliveUnits (IgUnit.Side.Team1);
		if (units == null || units.Length == 0)
			return;

		IgUnit[] otello = IgUnit.FindAliveUnits (IgUnit.Side.Team2);
		if (otello == null)
			return;
		foreach (var u in otello)
		{
			if (u.behaviourType == BehaviourType.Otello && u.PriorityAttackClass == deadUnit.parms.clas)
			{
				u.PriorityAttackClass = units [0].parms.clas;
			}
		}
	}

	/// <summary>
	/// Maps the spawn position to a cell and asks FindSpawnPoint for a usable coord, returning null
	/// if it is invalid. It moves the spawn transform to that cell's centre with height before
	/// spawning, and optionally zeroes the new unit's action points.
	/// </summary>
	protected static IgUnit SafePointSpawn (IgSpawn spawn, bool clearAP = false)
	{
		if (spawn == null)
			return null;

		IgCoord coord = FindSpawnPoint(new IgCoord(IgGrid.i.RemapToCellId(spawn.position)));
		if (!coord.isValid)
			return null;

		spawn.transform.position = IgGrid.i.CalcCellCenterWithHeight (coord);

		IgUnit result = IgCombat.i.SpawnUnit (spawn);
		if (result == null)
			return null;
		if (clearAP)
			result.SetupActionPoints (0);
		return result;
	}

	/// <summary>
	/// Builds the path with a temporary node-lock delegate that treats blocked movement nodes and
	/// every non-Team1 unit's nodes as locked, then restores the original delegate. Walking from
	/// step 1, since index 0 is the start, it cuts the path just before the first Team1 unit. It
	/// returns true when such a cut happened. For example, if an ally stands at step 3,
	/// stepsAvailable becomes 2 and the unit walks two cells.
	/// </summary>
	protected bool MoveUnitSmart (IgUnit unit, int cellId, bool dontSpendAP)
	{
		// add custom lock delegate for allies
		var nld = IgGame.i.graph.GetNodeLockDelegate();
		var blockedNodes = IgGame.i.MakeBlockedMovementNodes(false, true);
		foreach (var u in IgUnit.aliveUnits)
			if (u.side != IgUnit.Side.Team1)
				IgGame.i.AddUnitToBlockedNodes(blockedNodes, u);
		IgGame.i.graph.SetNodeLockDelegate(id => blockedNodes.Contains(id));

		// build path
		IgCombat.PathDetails path = new IgCombat.PathDetails();
		IgCombat.i.BuildPath(unit, cellId, path);

		// restore lock delegate
		IgGame.i.graph.SetNodeLockDelegate(nld);

		// check for intersection with other units
		bool ret = false;
		for (int n = 1; n <= path.stepsAvailable; n++)
		{
			IgCoord cell = IgGame.i.graph[path.path[n]].coord;
			IgUnit defender = IgGame.i.FindUnitInCell(cell);
			if (defender != null && defender.side == IgUnit.Side.Team1)
			{
				path.stepsAvailable = n - 1;
				ret = true;
				break;
			}
		}

		// With zero steps left, for instance when an ally blocks the first step, the unit does not
		// move.
		if (path.stepsAvailable > 0)
		{
			IgCombat.FollowPath(unit, path, dontSpendAP, true);
		}

		return ret;
	}

	/// <summary>
	/// Forwards to the overload that also takes an owner object, passing this script's own
	/// GameObject.
	/// </summary>
	protected GameObject CreatePrefabArrowObject (Vector3 pos, bool animate, GameObject prefab)
	{
		return CreatePrefabArrowObject(base.gameObject, pos, animate, prefab);
	}
}
