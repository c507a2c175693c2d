/*
 * Runs a mission in which the player's team must keep enough console units alive while enemies
 * arrive through auto-spawners, some of them behind doors. On start, each console is tied to its
 * door zone and its door is opened. The first wave's spawn parameters are prepared and shown, and
 * combat begins. Each Team1 turn start prepares the next wave, and each Team2 turn start plays it.
 * A spawn through a door may first send the new unit to attack a Team1 unit standing beside the
 * door zone; if that target survives, the spawn is parked in addSpawners and replayed at the next
 * Team2 turn. Each death recounts the living consoles and updates the counter panel. Defeat
 * follows when the count falls below the difficulty limit, and victory follows once spawning is
 * finished and IsLastEnemyDied reports the victim.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Linq;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G8 : IgMissionScript
{
	/// <summary>
	/// When set, OnMissionStart skips the opening dialog.
	/// </summary>
	[SerializeField, DoNotSerialize]
	bool fastMode = false;
	[DoNotSerialize]
	public IgSpawn spawnBucket;
	[DoNotSerialize]
	public IgSpawn spawnValery;
	[DoNotSerialize]
	public IgSpawn spawnKaktus;
	[DoNotSerialize]
	public SpawnElement[] autospawns;
	[DoNotSerialize]
	public Console[] consoles;

	/// <summary>
	/// Minimum number of working consoles for each difficulty. Once consolesLimit picks one,
	/// dropping below it ends the mission in defeat.
	/// </summary>
	[DoNotSerialize]
	public int consolesLimitEasy = 3;
	[DoNotSerialize]
	public int consolesLimitNormal = 4;
	[DoNotSerialize]
	public int consolesLimitHard = 5;
	[DoNotSerialize]
	public float lookAtConsoleZoom = 0.8f;

	[Serialize]
	bool spawnFinished;
	[Serialize]
	bool successSpawnParameter;
	[Serialize]
	int shownConsolesNumber = -1;
	[Serialize]
	AdditionalSpawner[] addSpawners;

	/// <summary>
	/// Returns the end points of the parked spawns in addSpawners order, or null when none are
	/// parked.
	/// </summary>
	IgCoord[] GetExcludeCoords()
	{
		if(addSpawners == null || addSpawners.Length == 0)
			return null;
		return IgUtils.ArraySlice(addSpawners, obj => true, obj2 => obj2.endPoint);
	}

	/// <summary>
	/// EASY picks the easy limit, HARD picks the hard limit, and every other difficulty picks the
	/// normal limit.
	/// </summary>
	int consolesLimit
	{
		get 
		{
			return IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty == IgMissionDifficulty.EASY ? consolesLimitEasy 
																: IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty == IgMissionDifficulty.HARD ? consolesLimitHard 
																: consolesLimitNormal;
		}
	}

	public override void OnGameEvent (IgGameEvent.Death e)
	{
		base.OnGameEvent (e);

		// Both the spawn state and the console count must be refreshed before the victory check
		// below reads them.
		UpdateSpawnFinished();
		CheckWorkConsoles(e.victim);

        if(!spawnFinished)
            return;

		if(IsLastEnemyDied(e.victim))
			Exec(SimpleVictoryFinal("soma_g8_dialog4"));
	}

	/// <summary>
	/// Zooms onto the destroyed console, plays the dialog, sweeps the camera over the remaining
	/// consoles and pulses the counter. The camera state saved at the start is restored afterwards,
	/// but only when a console was given.
	/// </summary>
	IEnumerator OnConsolesDestroyed(string dialog, IgUnit console)
	{
		using(Cutscene sd = new Cutscene(true))
		{
			IgCamera.State prevCamState = IgSingletonMonoBehaviour<IgCamera>.i.state;
			if(console != null)
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraZoom(lookAtConsoleZoom, 2f) & new IgCameraLookAt(console, 2f));
			yield return RandomSkipableDialog(dialog);
			yield return ShowAliveConsoles();
			yield return ChangeShowCounterPanelImpl();
			if(console != null)
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(prevCamState));
		}
	}

	IEnumerator ShowAliveConsoles()
	{
		// If no console is alive, the camera does not move.
		var points = consoles.Where(x => x.unit.alive).Select(x => x.unit.position).ToArray();
		if(points.Length == 0)
			yield break;
		yield return IgCameraUtils.ShowGroupPoints(points, 3, 1, lookAtConsoleZoom);
	}

	public override IEnumerator OnMissionInit()
	{
		SpawnTeamUnit(spawnBucket);
		SpawnTeamUnit(spawnKaktus);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = SpawnTeamUnit(spawnValery);
		yield break;
	}

	public override IEnumerator OnMissionStart ()
	{
		// Starting at the full count makes the first console loss register as a drop from all
		// consoles, which is the case that picks dialog2.
		shownConsolesNumber = consoles.Length;

		for(int i = 0; i < consoles.Length; ++i)
			consoles[i].unit.unitZone = consoles[i].door.zone;

		using(new Cutscene(false))
		{
			if(!fastMode)
				yield return RandomSkipableDialog("soma_g8_dialog1");
		}

		// Prepares the turn 1 wave. On a fresh mission there are no parked spawns, so the
		// exclusion list is null.
		psps = IgAutoSpawn.PrepareSpawnParameters(1, GetExcludeCoords());
		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
		OpenAllConsoles();

		ShowCounterPanel();
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PullOut(fastMode : false);

		ShowTask(IgLocTag.TASK_SOMA3_SAVE_CONSOLES);
		StartCombat();
	}

	public override IEnumerator OnTurnStart (int turn, IgUnit.Side side)
	{
		using(new Cutscene(true))
		{
		// Team2 is paused by the mission while parked spawns and then the prepared wave play. Any
		// other side prepares the wave for turn + 1 and refreshes the indications.
		if(side == IgUnit.Side.Team2)
		{
			IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission += this;
			if(addSpawners != null && addSpawners.Length > 0)
			{
				AdditionalSpawner[] _asp = addSpawners;
				// The field is cleared before the replay, so a spawn that gets parked again during
				// the replay starts a new list instead of extending the one being walked.
				addSpawners = null;
				for(int i = 0; i < _asp.Length; ++i)
					yield return SpawnAnimation(_asp[i].spawn, _asp[i].unit, _asp[i].endPoint);
			}
			yield return IgAutoSpawn.SpawnCoroutine(psps, SpawnAnimation, true);
			IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission -= this;
		}
		else
		{
			psps = IgAutoSpawn.PrepareSpawnParameters(turn + 1, GetExcludeCoords());
			IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
		}
		}
		IgMissionScript.StartTurn();
	}

	/// <summary>
	/// Runs during Team1's turn when a unit enters a cell. The cell is added to the exclusions so
	/// planned spawns move off it. If the cell is a parked spawn's end point, that end point moves
	/// to the nearest node that is neither excluded nor occupied. The index into excl matches
	/// addSpawners because GetExcludeCoords builds excl in the same order.
	/// </summary>
	protected override void OnBlockSpawnCell(IgGameEvent evt)
	{
		if(psps == null || psps.Length == 0)
			return;
		if(IgSingletonMonoBehaviour<IgCombat>.instance.side != IgUnit.Side.Team1)
			return;
		IgGameEvent.UnitInCell uic = evt as IgGameEvent.UnitInCell;
		if(uic == null)
			return;
		IgCoord[] excl = GetExcludeCoords();
		// The clone keeps excl free of the entered cell for the index search below.
		IgCoord[] arr = IgUtils.ArrayClone(excl);
		IgUtils.ArrayAppend(ref arr, uic.newCell);
		if(IgAutoSpawn.UpdateSpawnParameters(ref psps, arr))
			IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);

		if(excl != null && excl.Length > 0)
		{
			int index = Array.FindIndex(excl, obj => obj == uic.newCell);
			if(index != -1)
			{
				IgGraph graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
				IgUtils.ArrayRemoveAt(ref excl, index);
				// Planned spawn end points are also excluded, so the relocated point cannot land
				// on an upcoming spawn.
				IgCoord[] cellsSP = IgUtils.ArraySlice(psps, obj => true, arg => arg.endPoint);
				IgUtils.ArrayAppend(ref excl, cellsSP);
				int nearest = graph.FindNearestAcceptableNode(
					graph.FindNodeIndexAt(uic.newCell), 
					delegate(IgGraph.Node obj) {
						IgCoord cell = obj.coord;
						if(Array.FindIndex(excl, obj2 => obj2 == cell) != -1)
							return false;
						if(IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(cell) != null)
							return false;
						return true;
					},
					(int o) => true, true);
				addSpawners[index].endPoint = graph[nearest].coord;
			}
		}
	}

	/// <summary>
	/// A spawner with no autospawns entry, or with no door, uses the default animation. Otherwise,
	/// if a Team1 unit stands next to the door zone, an attack is tried first. If the attack
	/// succeeds and the target dies, the door opens and the unit walks in. If the attack succeeds
	/// and the target lives, the spawn is parked, unless the spawned unit died. If no attack
	/// happens, the door is unlocked and the unit walks in. After the walk, the door's fences come
	/// back and the door locks again.
	/// </summary>
	private IEnumerator SpawnAnimation(IgAutoSpawn aspawn, IgUnit unit, IgCoord endPoind)
	{
		int index = Array.FindIndex(autospawns, obj => obj.autospawn == aspawn);
		if(index == -1)
		{
			yield return DefaultSpawnAnimation(unit, endPoind);
			yield break;
		}
		IgDoor door = autospawns[index].door;
		if(door == null)
		{
			yield return DefaultSpawnAnimation(unit, endPoind);
			yield break;
		}

		IgUnit target = CheckSpecialCombat(door);
		if(target != null)
		{
			// Reset before the coroutine so a stale true from an earlier spawn cannot leak
			// through.
			successSpawnParameter = false;
			yield return SpecialCombatAction(unit, target, door);
			if(successSpawnParameter)
			{
				if(target == null || target.dead)
				{
					door.Unlock();
					door.SetFencesState(false);
					door.Open();
					while(door.animation.isPlaying)
						yield return null;
				}
				else
				{
					if(unit == null || unit.dead)
						yield break;
					IgAutoSpawn.StopSpawnCoroutine(psps, aspawn);
					AdditionalSpawner asp = new AdditionalSpawner();
					asp.unit = unit;
					asp.spawn = aspawn;
					asp.endPoint = endPoind;
					IgUtils.ArrayAppend(ref addSpawners, asp);
					yield break;
				}
			}
			else
			{
				door.Unlock();
				door.SetFencesState(false);
			}
		}
		else
		{
			door.Unlock();
			door.SetFencesState(false);
		}

		IgCoord point;
		if(door == null)
			point = endPoind;
		else
			point = door.zone.NearestToCenterCell();
		UnitWalkSeriously(unit, endPoind);
		// The camera frames the centre cell of the door zone.
		yield return CameraEx(new IgCameraLookAt(IgSingletonMonoBehaviour<IgGame>.instance.grid.CalcCellCenter(point)) & new IgCameraZoom(0.5f));

		yield return null;
		yield return WaitUnitIdle(unit);
		IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();
		while(door.animation.isPlaying)
			yield return null;
		door.SetFencesState(true);
		door.Lock();
	}

	/// <summary>
	/// Scans the cross neighbours of every door-zone cell and returns the first Team1 unit found on
	/// a valid cell. It returns null when the door, zone or cells are missing, or when no such unit
	/// is found.
	/// </summary>
	private IgUnit CheckSpecialCombat(IgDoor door)
	{
		if(door == null || door.zone == null)	
			return null;
		IgCoord[] cells = door.zone.cells;
		if(cells == null || cells.Length == 0)
			return null;
		for(int i = 0; i < cells.Length; ++i)
		{
			IgCoord[] neighs = cells[i].GetNeigboursCross();
			for(int n = 0; n < neighs.Length; ++n)
			{
				if(!neighs[n].isValid)
					continue;
				IgUnit unit = IgSingletonMonoBehaviour<IgGame>.instance.FindUnitInCell(neighs[n]);
				if(unit == null || unit.side != IgUnit.Side.Team1)
					continue;
				return unit;
			}
		}
		return null;
	}

	/// <summary>
	/// Unlocks the door and plans a path to the target. The first node on that path that lies
	/// inside the door zone, has the primary skill in range and, unless the skill ignores
	/// visibility, can see the target becomes the firing position. The unit walks there, the door
	/// opens, the skill is used until it no longer fires, and then the door closes and relocks. If
	/// no path reaches the target's cell, the door relocks and the flag stays false. If no firing
	/// node is found, the method exits with the flag false and the door unlocked.
	/// </summary>
	private IEnumerator SpecialCombatAction(IgUnit unit, IgUnit target, IgDoor door)
	{
		successSpawnParameter = false;
		door.Unlock();
		door.SetFencesState(false);
		yield return null;

		IgCombat.PathDetails pd = new IgCombat.PathDetails();
		IgGraph.NodeLockDelegate nd = IgSingletonMonoBehaviour<IgGame>.instance.graph.GetNodeLockDelegate();
		// The lock delegate is swapped for one that locks nothing, so occupied cells do not block
		// the planned path. The previous delegate is restored on both branches.
		IgSingletonMonoBehaviour<IgGame>.instance.graph.SetNodeLockDelegate(ind => false);
		int ndx = IgSingletonMonoBehaviour<IgGame>.instance.grid.FindCellIndexById(target.coord.id);
		if(!IgSingletonMonoBehaviour<IgCombat>.instance.BuildPath(unit, ndx, pd) || pd.path.Length == 0 || IgSingletonMonoBehaviour<IgGame>.instance.graph[pd.goalNode].coord != target.coord)
		{
			IgSingletonMonoBehaviour<IgGame>.instance.graph.SetNodeLockDelegate(nd);
			door.SetFencesState(true);
			door.Lock();
			yield break;
		}
		else
		{
		IgSingletonMonoBehaviour<IgGame>.instance.graph.SetNodeLockDelegate(nd);

		IgCoord[] cells = door.zone.cells;
		int step = -1;
		for(int i = 0; i < pd.path.Length; ++i)
		{
			IgCoord perCoord = IgSingletonMonoBehaviour<IgGame>.instance.graph[pd.path[i]].coord;
			if(Array.FindIndex(cells, obj => obj == perCoord) == -1)
				continue;
			if(!IgSingletonMonoBehaviour<IgCombat>.instance.CheckSkillRange(unit.parms.primary, perCoord, target))
				continue;
			if(!unit.parms.primary.ignoreVisibility)
			if(!IgCombat.CheckVisibility(perCoord, target))
				continue;
			step = i;
			break;
		}
		if(step == -1)
			yield break;

		IgCoord firePos = IgSingletonMonoBehaviour<IgGame>.instance.graph[pd.path[step]].coord;
		UnitWalk(unit, firePos);
		yield return CameraEx(new IgCameraLookAt(IgSingletonMonoBehaviour<IgGame>.instance.grid.CalcCellCenter(firePos)) & new IgCameraZoom(0.5f));
		yield return null;
		yield return WaitUnitIdle(unit);
		door.Open();
		while(door.animation.isPlaying)
			yield return null;
		bool tryract = true;
		// Repeats while TryUseSkill reports a use, waiting for both units to go idle between
		// tries.
		while(tryract)
		{
			tryract = IgSingletonMonoBehaviour<IgCombat>.instance.TryUseSkill(unit.parms.primary, target);
			yield return WaitUnitIdle(unit);
			yield return WaitUnitIdle(target);
		}
		successSpawnParameter = true;
		door.Close();
		while(door.animation.isPlaying)
			yield return null;
		door.SetFencesState(true);
		door.Lock();

		yield return null;
		IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();
		}
	}

	void UpdateSpawnFinished()
	{
		// All returns true for an empty array, so with no autospawns spawning counts as finished
		// at once.
		spawnFinished = autospawns.All(x => x.autospawn.isFinishedSpawn);
	}

	/// <summary>
	/// Counts living consoles, and closes and locks the door of any dead console whose door is
	/// still open. On a change, the mission is paused under its own key, and the counter coroutine
	/// runs detached and removes that pause itself.
	/// </summary>
	void CheckWorkConsoles(IgUnit console)
	{
		int worksConsoles = 0;
		for(int i = 0; i < consoles.Length; ++i)
		{
			if(consoles[i].unit.alive)
				++worksConsoles;
			else if(consoles[i].door.isOpen)
			{
				consoles[i].door.Close();
				consoles[i].door.Lock();
			}
		}
		if(shownConsolesNumber != worksConsoles)
		{
            int previous = shownConsolesNumber;
			shownConsolesNumber = worksConsoles;
			// This key is separate from the this key that OnTurnStart adds, so the two pauses are
			// added and removed independently.
			object pauseObject = "pauseCounter";
			IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission += pauseObject;
			RadicalRoutine.Create(ChangeShowCounterPanel(previous, pauseObject, console)).Run();
		}
	}

	/// <summary>
	/// With 7 consoles and a limit of 4: a drop to 3 is a defeat; 5 to 4 plays dialog3; 7 to 6
	/// plays dialog2; any other change only pulses the counter. Because the limit is checked first,
	/// with 5 consoles and a limit of 4, a drop from 5 to 4 plays dialog3 rather than dialog2.
	/// </summary>
	IEnumerator ChangeShowCounterPanel(int prevCounter, object pauseObject, IgUnit console)
	{
		if(shownConsolesNumber < consolesLimit)
		{
			yield return ChangeShowCounterPanelImpl();
			// The pause is released before the defeat, because the method exits here.
			IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission -= pauseObject;

			DefeatMissionEnd();
			yield break;
		}
		else if(shownConsolesNumber == consolesLimit && prevCounter > consolesLimit)
		{
			yield return Exec(OnConsolesDestroyed("soma_g8_dialog3", console));
		}
		else if(shownConsolesNumber == consoles.Length-1 && prevCounter == consoles.Length)
		{
			yield return Exec(OnConsolesDestroyed("soma_g8_dialog2", console));
		}
		else
		{
			yield return ChangeShowCounterPanelImpl();
		}
		IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission -= pauseObject;
	}

	IEnumerator ChangeShowCounterPanelImpl()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PullOut(fastMode : false);
		// Waits until the panel is pulled out, for at most 2 seconds.
		float endTime = Time.time + 2f;
		while(!IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.isPulledOut && Time.time < endTime)
			yield return null;
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled += this;
		yield return Wait(0.5f);
		// The pulse calls SetCounterText to write the new number. The last argument is true while
		// the count is still above the limit.
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PulseText(1f, 1.5f, SetCounterText, shownConsolesNumber > consolesLimit);
		yield return Wait(0.5f);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled -= this;
	}

	void OpenAllConsoles()
	{
		for(int i = 0; i < consoles.Length; ++i)
		{
			consoles[i].door.Unlock();
			consoles[i].door.Open();
		}
	}

	void SetCounterText()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewCounterText(shownConsolesNumber.ToString());
	}

	void ShowCounterPanel()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowCounterPanel(this);
		SetCounterText();
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.icons.SetupIcon("COUNTER_CONSOLES");
	}

	/// <summary>
	/// Serves as the condition for both the perfect result and the maximum reward.
	/// </summary>
	bool IsAllConsolesAlive()
	{
		foreach(Console c in consoles)
			if(!c.unit.alive)
				return false;
		return true;
	}

	public override bool IsMissionPerfect()
	{
		return IsAllConsolesAlive();
	}

	public override bool IsMaxReward()
	{
		return IsAllConsolesAlive();
	}

	public override bool HasSpecialConditions()
	{
		return true;
	}

	void OnEnable()
	{
		// Paired with the removal in OnDestroy.
		IgGameEvent.AddHandler(OnBlockSpawnCell);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		IgGameEvent.RmHandler(OnBlockSpawnCell);
	}

	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideTaskPanel(this);
		// Rebuilds the counter panel from the saved shownConsolesNumber.
		ShowCounterPanel();
	}

	[Serializable]
	public class Console
	{
		public IgUnit unit;
		public IgDoor door;
	}

	[Serializable]
	public class SpawnElement
	{
		public IgAutoSpawn autospawn;
		public IgDoor door;
	}

	/// <summary>
	/// Saved record of a parked spawn: the spawned unit, its spawner, and the cell it should walk
	/// to when replayed.
	/// </summary>
	[SaveGameSerialize]
	class AdditionalSpawner
	{
		[Serialize]
		public IgUnit unit;
		[Serialize]
		public IgAutoSpawn spawn;
		[Serialize]
		public IgCoord endPoint;
	}
}
