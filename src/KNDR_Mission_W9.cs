/*
 * Runs a lift mission in which the team clears one floor at a time. OnMissionInit spawns two team
 * units and floor 0's enemies. Clearing floor 0 or 2, or the start of a Team2 turn on floor 1,
 * runs NextFloor. NextFloor closes the lift door, moves every Team1 unit by the offset between
 * consecutive floor doors and replays the arrival animation. currentFloor is the shared state that
 * SetupCamera, SetupLift, FadeFloor and NextFloor index floors with. On floor 3 the fourth Team2
 * death spawns a final squad, and victory is checked once that squad is dead too.
 */
using System;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W9 : IgMissionScript
{
    /// <summary>
    /// Scene references for one floor; its index in floors is the value currentFloor takes while
    /// the team is on it.
    /// </summary>
    [Serializable]
    public class Floor
    {
		public IgDoor door;
        public IgSpawn[] enemySpawns;
        /// <summary>
        /// Sampled at its end by SetupLift and replayed from time 0 by NextFloor.
        /// </summary>
        public Animation liftArrive;
        public Transform liftCabin;
        public GameObject[] fadeObjects;
    }

    /// <summary>
    /// When set, OnMissionStart skips the opening dialog.
    /// </summary>
    [DoNotSerialize, UnityEngine.SerializeField]
    private bool fastMode;
    [DoNotSerialize]
    public IgSpawn spawnSunny, spawnRose;
    [DoNotSerialize]
    public Floor[] floors;
	/// <summary>
	/// Saved floor index; the code reaches floors 0 to 3, and OnDeserialized rebuilds camera, lift
	/// and fades from it.
	/// </summary>
	[Serialize]
    private int currentFloor;
	[Serialize]
	private bool createdFinalSquad;
	/// <summary>
	/// Counts Team2 deaths on floor 3 until the final squad is created at 4.
	/// </summary>
	[Serialize]
	private int Squad3KillCounter;

	[DoNotSerialize]
	public Transform cameraPoint;
	[DoNotSerialize]
	public IgSpawn[] enemySpawns3;

	/// <summary>
	/// Enemies of the current floor, with the final squad appended on floor 3;
	/// AllFloorEnemiesIsDead reads only this array.
	/// </summary>
	[Serialize]
	private IgUnit[] floorEnemies;

    public override IEnumerator OnMissionInit()
    {
		SpawnTeamUnit(spawnSunny);
        // The second team unit becomes the selected ally.
        IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = SpawnTeamUnit(spawnRose);
        currentFloor = 0;
        SetupCamera();
        SetupLift();
        // Returns null rather than an iterator, so all setup here completes synchronously.
        floorEnemies = SpawnEnemiesGroup(floors[currentFloor].enemySpawns, false);
        return null;
    }

    private void SetupLift()
    {
        // Plays the arrival animation, moves each state to its end and samples it, so the lift is
        // posed as already arrived without waiting.
        Floor floor = floors[currentFloor];
        floor.liftArrive.Play();
        foreach (AnimationState s in floor.liftArrive)
            s.time = s.length;
        floor.liftArrive.Sample();
    }

    private void SetupCamera()
	{
        IgTutorialHacks.blockCameraMove = true;
		// cameraPoint is placed for floor 0; adding the current door's offset from floor 0's door
		// shifts it equally, e.g. a door 10 units higher raises the target by 10.
		IgSingletonMonoBehaviour<IgCamera>.i.constantTarget = cameraPoint.position - floors[0].door.transform.position + floors[currentFloor].door.transform.position;
        IgSingletonMonoBehaviour<IgCamera>.i.common.overBounds = 0f;
	}

    public override IEnumerator OnMissionStart()
    {
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(false))
		{
			if (!fastMode)
				yield return RandomSkipableDialog("kndr_w9_dialog1");
			// The door opens before the task is shown and combat starts.
			yield return OpenLiftDoors();
            ShowTask(IgLocTag.TASK_MEX_MISSION_W9_01);
        }
        StartCombat();
    }

    private IEnumerator OpenLiftDoors()
    {
        Floor floor = floors[currentFloor];
        yield return OpenDoor(floor.door);
        // Fading is registered only after the door has finished opening.
        FadeFloor();
    }

    private void FadeFloor()
    {
        Floor floor = floors[currentFloor];
        foreach (GameObject o in floor.fadeObjects)
            IgSingletonMonoBehaviour<IgCamera>.i.AddObjectToFade(o, true);
    }

    private IEnumerator Final()
    {
		using (new Cutscene(true))
		{
			yield return StopCombat(IgGameState.VICTORY);
			// If combat could not be stopped, the task is not completed and the mission keeps
			// running.
			if (!successStopCombat)
				yield break;
			yield return WaitForIdle();
            TaskComplete();
			yield return RandomSkipableDialog("kndr_w9_dialog2");
		}
        StopMission();
    }

	/// <summary>
	/// With autoSwitchTurn, waits until it is Team1's side before the transfer begins.
	/// </summary>
	private IEnumerator NextFloor(bool autoSwitchTurn)
	{
		while (IgSingletonMonoBehaviour<IgCombat>.i.side != IgUnit.Side.Team1 && autoSwitchTurn) yield return null;
		using (new Cutscene(true))
		{
			while (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle()) yield return null;

            // The door is unlocked only so it can close, then locked again once its animation
            // ends, so it stays shut during the move.
            IgDoor door = floors[currentFloor].door;
            door.Unlock();
            door.Close();
            while (door.IsAnimationing) yield return null;
            door.Lock();

			yield return Blackout(true);
			// AI stays off while turns are advanced: twice with autoSwitchTurn, once without.
			IgSingletonMonoBehaviour<IgAi>.i.enableAi = false;
			if (autoSwitchTurn)
				yield return AutoNextTurn();
            yield return AutoNextTurn();
            IgSingletonMonoBehaviour<IgAi>.i.enableAi = true;
            // Everything below indexes the new floor; the unit move uses currentFloor-1 for the
            // old door, e.g. a unit one unit right of the old door ends one unit right of the new
            // one.
            currentFloor++;
            foreach (IgUnit u in IgUnit.units)
            {
                if (u == null) continue;
                if (u.originalSide != IgUnit.Side.Team1) continue;
                u.SetupPosition(u.position - floors[currentFloor-1].door.transform.position + floors[currentFloor].door.transform.position);
            }
			// Replaces floorEnemies, so the kill check now covers only the new floor.
			floorEnemies = SpawnEnemiesGroup(floors[currentFloor].enemySpawns, false);
            SetupCamera();
            SetupLift();
            Floor floor = floors[currentFloor];
            // Read while SetupLift has the cabin sampled at its end pose, so it is the rest height
            // that MoveUnits measures against.
            Vector3 normalPosition = floor.liftCabin.position;
            floor.liftArrive.Play();
            foreach (AnimationState s in floor.liftArrive)
                s.time = 0f;
            // Runs alongside this coroutine, keeping units on the moving cabin while the loop
            // below waits for the animation.
            Exec(MoveUnits(normalPosition, floor.liftCabin, floor.liftArrive));
            yield return Blackout(false);
            while (floor.liftArrive.isPlaying)
                yield return null;
			yield return OpenLiftDoors();
		}
	}

    /// <summary>
    /// Each frame while the animation plays, snaps every Team1 unit to its grid cell and offsets it
    /// by the cabin's height relative to rest; a cabin 3 below rest puts units 3 below their cells.
    /// </summary>
    private IEnumerator MoveUnits(Vector3 normalPosition, Transform cabin, Animation anim)
    {
        while (anim.isPlaying)
        {
            foreach (IgUnit u in IgUnit.units)
            {
                if (u == null) continue;
                if (u.originalSide != IgUnit.Side.Team1) continue;
                int cellId = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(u.coord);
                Vector3 p = IgSingletonMonoBehaviour<IgGame>.i.graph.GetNodePosition(cellId);
                p.y += cabin.position.y - normalPosition.y;
                u.transform.position = p;
            }
            yield return null;
        }
    }

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        // Floor 1 advances here at Team2's turn start rather than on kills; autoSwitchTurn is
        // false because it is already the enemy side's turn.
        if (currentFloor == 1 && side == IgUnit.Side.Team2)
            yield return NextFloor(false);
        StartTurn();
    }

    public void OnGameEvent(IgGameEvent.StartTurn e)
    {
		if (IsCompletelyDead())
            DefeatMissionEnd();
    }

    /// <summary>
    /// A skill can finish the last enemies, so victory is rechecked.
    /// </summary>
    public void OnGameEvent(IgGameEvent.SkillUse e)
    {
		CheckFinal();
    }

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// Only deaths before the final squad exists, on floor 3 and with a Team2 victim are
		// counted.
		if (!createdFinalSquad && currentFloor == 3 && e.victim.side == IgUnit.Side.Team2)
		{
			Squad3KillCounter++;
			if (Squad3KillCounter >= 4)
			{
				createdFinalSquad = true;
				Exec(CreateFinalSquad());
				// The return skips the floor-clear check for the death that triggers the squad.
				return;
			}
		}
		if (e.victim.originalSide == IgUnit.Side.Team2 && AllFloorEnemiesIsDead())
		{
			// Clearing floor 0 or 2 moves up; on floor 1 or 3 CheckFinal decides, and it only
			// passes on floor 3.
			if (currentFloor == 0 || currentFloor == 2)
				Exec(NextFloor(true));
			else
				CheckFinal();
		}
    }

    public void OnGameEvent(IgGameEvent.Move e)
    {
		// Any Team1 move with a positive step count ends the mission in defeat.
		if (e.unit.originalSide == IgUnit.Side.Team1 && e.steps > 0)
            DefeatMissionEnd();
    }

    private IEnumerator CreateFinalSquad()
	{
		using (new Cutscene(true))
		{
			IgUnit[] enemies = SpawnEnemiesGroup(enemySpawns3, false);
			// Appending makes CheckFinal wait for these units as well.
			IgUtils.ArrayAppend(ref floorEnemies, enemies);
			foreach (IgUnit u in enemies)
			{
				// Units walk their routes one after another, and each route is cleared once it is
				// finished.
				yield return MoveUnitRoute(u, false, true);
				u.personalRoute = null;
			}
		}
    }
	
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
        SetupCamera();
        SetupLift();
        FadeFloor();
	}

	private bool AllFloorEnemiesIsDead()
	{
        // Null, before any spawn, counts as all dead.
        if (floorEnemies == null)
            return true;
		return !System.Linq.Enumerable.Any(floorEnemies, (IgUnit u) => u.originalSide == IgUnit.Side.Team2 && u.visualAlive);
	}

	private void CheckFinal()
	{
		if (!combatWasStarted)
			return;
		// Victory needs combat started, every tracked Team2 unit dead, a living team, floor 3 and
		// the final squad already created.
		if (AllFloorEnemiesIsDead() && IsTeamAlive() && currentFloor == 3 && createdFinalSquad)
			Exec(Final());
	}
}
