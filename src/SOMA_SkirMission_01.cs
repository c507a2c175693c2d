/*
 * Runs a skirmish-round mission driven by an IgSpawnList. Each turn start advances the list for
 * that side. On Team2 turns the mission pauses while units spawn into the regular places and then
 * into the forced places. Every death checks round completion, and the reported round count is the
 * list's current wave.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class SOMA_SkirMission_01 : IgSOMASkirMission01Base
{
	[SerializeField]
	IgSpawnList.SpawnPlace[] forceSpawnPlaces = new IgSpawnList.SpawnPlace[0];

	public override IEnumerator OnMissionInit()
	{
		Initialize(false);

		IgSpawnList.CheckSpawnPlaces(forceSpawnPlaces);
		// An entry is accepted only if spawnPlaces has a matching place for it.
		spawnList = new IgSpawnList(spawnListAsset, new IgSpawnList.SpawnInfo(), 
									s => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);
		IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish(1);
		yield break;
	}

	public void OnGameEvent(IgGameEvent.Switch e)
	{
		CheckContainerSwitch(e);
		CheckMineFieldSwitch(e);
	}

	public override IEnumerator OnMissionStart()
	{
		MissionStartInitialize();
		// Advances the list once for Team1 before combat starts.
		DoTurn(0, IgUnit.Side.Team1);
		StartCombat();
		yield break;
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		CheckFinalSkirmishRounds(spawnList);
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		DoTurn(turn, side);
		IgMissionScript.StartTurn();
		yield break;
	}

	void DoTurn(int turn, IgUnit.Side side)
	{
		spawnList.DoTurn(side);
		if(side == IgUnit.Side.Team2)
		{
			IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
			Exec(SpawnFromList());
		}
	}

	IEnumerator SpawnFromList()
	{
		yield return spawnList.SpawnFromList(spawnPlaces, this);
		yield return spawnList.ForceSpawnFromList(forceSpawnPlaces, this);
		IgSingletonMonoBehaviour<IgGame>.i.pauseByMission -= this;
	}

	public override int GetSkirmishRounds()
	{
		return spawnList.GetCurrentWave();
	}

	public override IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.SkirmishRound;
	}
}
