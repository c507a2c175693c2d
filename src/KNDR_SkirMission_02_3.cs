/*
 * Runs a head-hunter skirmish. OnMissionInit spawns one target unit per targetSpawns entry, and
 * the opening cutscene highlights them with contourArrowPrefab. Each Team2 turn spawns endlessly
 * from the list, passing maxEnemyUnits, with the round number from
 * HeadHunterRoundNumber(targetUnits). Deaths call CheckFinalSkirmishHeadHunter with the same
 * targets, and Team2 turn starts fence closed doors and fire turrets before spawning.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_SkirMission_02_3 : IgMissionScript {
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgZone mineZone = null;
	[UnityEngine.SerializeField, DoNotSerialize]
	private string spawnListAsset = null;
	[UnityEngine.SerializeField]
	private IgSpawn[] targetSpawns;
	[UnityEngine.SerializeField]
	private GameObject contourArrowPrefab;

	/// <summary>
	/// Saved and index-aligned with targetSpawns; an empty targetSpawns gives an empty array.
	/// </summary>
	[Serialize]
	private IgUnit[] targetUnits;

	[UnityEngine.SerializeField, DoNotSerialize]
	private IgDoorControl[] doors = new IgDoorControl[0];
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgTurret[] turretes = new IgTurret[0];
	[UnityEngine.SerializeField, DoNotSerialize]
	private int maxEnemyUnits = 15;

	[Serialize]
	private IgSpawnList spawnList = new IgSpawnList();
	[UnityEngine.SerializeField]
	private IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];

	public override IEnumerator OnMissionInit() 
	{
		if (mineZone != null)
			CreateDropObjects(mineZone.cells, "kndr_mine", true);
        IgSpawnList.CheckSpawnPlaces(spawnPlaces);
		spawnList = new IgSpawnList(spawnListAsset, new IgSpawnList.SpawnInfo(), (string s) => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);
		// The wave is set to 1 before play, so the first counter reads 1.
		spawnList.SetCurrentWave(1);
		targetUnits = new IgUnit[targetSpawns.Length];
		for (int i = 0; i < targetSpawns.Length; i++)
			targetUnits[i] = IgCombat.i.SpawnUnit(targetSpawns[i]);
		yield break;
	}

	public override IEnumerator OnMissionStart() 
	{
		// The second argument names ShowAliveTargets below.
		SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_3, "ShowAliveTargets");
		ShowChallengesPanel();
		using (new Cutscene(false))
		{
			yield return Wait(0.5f);
			yield return ShowAliveTargets();
		}
		StartCombat();
	}

	private IEnumerator ShowAliveTargets()
	{
		// Hands the saved targets and prefab to ShowTargetUnits with fixed timing arguments.
		return ShowTargetUnits(targetUnits, contourArrowPrefab, 3f, 1f, 0f);
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		// Every death, not only a target's, runs the check.
		CheckFinalSkirmishHeadHunter(spawnList, targetUnits);
	}

	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		IgDoorControl.OnGameEvent(e, doors, this);
	}

	public void OnGameEvent(IgGameEvent.Switch e)
	{
		IgDoorControl.OnGameEvent(e, doors, this);
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		IgSingletonMonoBehaviour<IgGrid>.i.ClearDoorFences();
		// Team2 turns only: closed doors with an enemy trigger zone are fenced, then turrets
		// attack.
		if (side == IgUnit.Side.Team2)
		{
			foreach (var d in doors)
			{
				if (d.door.isOpen)
					continue;
				if (d.enemyTrigger == null) 
					continue;
				if (d.enemyTrigger.zone == null) 
					continue;
				d.door.AddFencesToGrid(d.enemyTrigger.zone.cells);
			}
			yield return IgTurret.TurretesAttack(turretes);
		}
		IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();
		DoTurn(turn, side);
		StartTurn();
	}

	private void DoTurn(int turn, IgUnit.Side side)
	{
		if (side == IgUnit.Side.Team2)
		{
			// The mission pauses the game while the endless spawn runs.
			IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
			Exec(
				spawnList.SpawnFromListInfinity(
					spawnPlaces, 
					maxEnemyUnits, 
					this,
					() => IgSpawnList.HeadHunterRoundNumber(targetUnits))
				);
		}
	}

	protected override void OnDeserialized()
	{
		// Restores skirmish state from the saved spawn list.
		OnDeserializeSkirmish(spawnList);
	}

	public override int NumberEnabledChallenges()
	{
		// Reports 2 challenges for this mission.
		return 2;
	}

	public override bool CanResurrectByPhoenixAnyAlly()
	{
		// No ally can be resurrected by Phoenix here.
		return false;
	}

	public override IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.SkirmishOther;
	}
}
