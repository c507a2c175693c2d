/*
 * Runs a wave skirmish in which Team2 turns spawn enemies from a list built out of an asset at
 * mission init. While spawning runs, the mission holds a game pause that it releases after both
 * spawn passes. spawnAfterAITurn chooses whether turn handling waits for spawning or runs it as a
 * separate coroutine. The wave counter panel follows the spawn list's current wave.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class IgStandartRoundSkirmission : IgMissionScript
{
	[SerializeField, DoNotSerialize] private string spawnListAsset;
	[SerializeField, DoNotSerialize] private bool aiActionAfterSpawn;
	[SerializeField, DoNotSerialize] private bool spawnAfterAITurn = false;

	[SerializeField, Serialize] private IgDoor openForAI;

	[Serialize] private IgSpawnList spawnList = new IgSpawnList();
	[SerializeField] private IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];

	public override IEnumerator OnMissionInit()
	{
		IgSpawnList.CheckSpawnPlaces(spawnPlaces);
		var defaultSpawn = new IgSpawnList.SpawnInfo();
		defaultSpawn.aiAction = aiActionAfterSpawn;
		// The predicate is true for a spawn name only when spawnPlaces holds a matching place.
		spawnList = new IgSpawnList(spawnListAsset, defaultSpawn, s => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);
		
		IgCombatUI.i.ShowCounterPanelSkirmish(this);
		// The counter starts at wave 1.
		IgCombatUI.i.SetCounterPanelSkirmish(1);
		yield break;
	}
	
	public override IEnumerator OnMissionStart()
	{
		ShowChallengesPanel();
		if (spawnAfterAITurn)
			yield return DoTurnAfter(1, IgUnit.Side.Team1);
		else
			DoTurnBefore(1, IgUnit.Side.Team1);

		StartCombat();
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		CheckFinalSkirmishRounds(spawnList);
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		// The door is unlocked only while it changes: open on Team2 turns, closed on other turns,
		// then locked again.
		if (openForAI != null)
		{
			openForAI.Unlock();
			if (side == IgUnit.Side.Team2)
				openForAI.Open(true);
			else
				openForAI.Close(true);
			openForAI.Lock();
		}

		if (spawnAfterAITurn)
			yield return DoTurnAfter(turn, side);
		else
			DoTurnBefore(turn, side);

		// Checks once per frame until the game is idle, and only then starts the turn.
		while (!IgGame.i.IsIdle())
			yield return null;

		StartTurn();
	}

	void DoTurnBefore(int turn, IgUnit.Side side)
	{
		spawnList.DoTurn(side);
		if (side == IgUnit.Side.Team2)
		{
			// This pause is removed at the end of SpawnFromList, so it covers both spawn passes.
			IgGame.i.pauseByMission += this;
			Exec(SpawnFromList());
		}
	}
	
	IEnumerator DoTurnAfter(int turn, IgUnit.Side side)
	{
		spawnList.DoTurn(side);
		if (side == IgUnit.Side.Team2)
		{
			IgGame.i.pauseByMission += this;
			yield return SpawnFromList();
		}
	}
	
	IEnumerator SpawnFromList()
	{
		yield return spawnList.SpawnFromList(spawnPlaces, this);
		// The forced spawn pass runs after the regular one has finished.
		yield return spawnList.ForceSpawnFromList(spawnPlaces, this);
		IgGame.i.pauseByMission -= this;
	}
	
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		IgCombatUI.i.ShowCounterPanelSkirmish(this);
		// The counter is restored from the wave held by the loaded spawn list.
		IgCombatUI.i.SetCounterPanelSkirmish(spawnList.GetCurrentWave());
		ShowChallengesPanel();
	}
	
	public override int GetSkirmishRounds()
	{
		return spawnList.GetCurrentWave();
	}

	public override IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.SkirmishRound;
	}
	
	public override bool CanResurrectByPhoenixAnyAlly()
	{
		return false;
	}
}
