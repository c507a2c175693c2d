/*
 * Runs an assault skirmish. Enemies already on the map when the mission starts are recorded as
 * startEnemies and shown in an opening cutscene. Each Team2 turn then spawns endlessly from the
 * list, passing maxEnemyUnits, with the round number from AssaultRoundNumber(startEnemies). Team2
 * turn starts fence closed doors and fire turrets first, and deaths defer to
 * CheckFinalSkirmishAssault.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_SkirMission_02_1 : IgMissionScript {
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgZone mineZone = null;
	[UnityEngine.SerializeField, DoNotSerialize]
	private string spawnListAsset = null;
	[UnityEngine.SerializeField, DoNotSerialize]
	private GameObject enemiesPoint = null;

	/// <summary>
	/// Captured at mission start from every alive Team2 unit; units spawned later are not in it.
	/// </summary>
	[Serialize]
	private IgUnit[] startEnemies;

	[UnityEngine.SerializeField, DoNotSerialize]
	private IgDoorControl[] doors = new IgDoorControl[0];
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgTurret[] turretes = new IgTurret[0];
	/// <summary>
	/// Passed to the endless spawner each Team2 turn.
	/// </summary>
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
		yield break;
	}

	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		IgDoorControl.OnGameEvent(e, doors, this);
	}

	public void OnGameEvent(IgGameEvent.Switch e)
	{
		IgDoorControl.OnGameEvent(e, doors, this);
	}

	public override IEnumerator OnMissionStart() 
	{
		SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_1);
		ShowChallengesPanel();
		// Taken before the cutscene and before combat, so only pre-placed enemies count.
		startEnemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
		using (new Cutscene(false))
			yield return ShowStartEnemies(enemiesPoint);
		StartCombat();
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		CheckFinalSkirmishAssault(spawnList);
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
		// Fence changes are applied for both sides, including the clear above.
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
			// The lambda is handed to the spawner, which reads the assault round number from
			// startEnemies through it.
			Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, () => spawnList.AssaultRoundNumber(startEnemies)) );
		}
	}

	protected override void OnDeserialized()
	{
		OnDeserializeSkirmish(spawnList);
	}

	/// <summary>
	/// Reports 2 challenges for this mission.
	/// </summary>
	public override int NumberEnabledChallenges()
	{
		return 2;
	}

	public override bool CanResurrectByPhoenixAnyAlly()
	{
		return false;
	}

	public override IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.SkirmishOther;
	}
}
