/*
 * Runs a wave skirmish. An IgSpawnList built from spawnListAsset spawns enemies at spawnPlaces on
 * Team2 turns, and the mission pauses the game until both spawn passes finish. Each Team2 turn
 * start first fences closed doors over their enemy-trigger zones and lets turrets attack, then
 * advances the list. Deaths defer to CheckFinalSkirmishRounds, and the UI counter and
 * GetSkirmishRounds both report the list's current wave.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_SkirMission_02 : IgMissionScript {

	[UnityEngine.SerializeField, DoNotSerialize]
	private IgZone mineZone = null;
	[UnityEngine.SerializeField, DoNotSerialize]
	private string spawnListAsset = null;
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgDoorControl[] doors = new IgDoorControl[0];
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgTurret[] turretes = new IgTurret[0];

	/// <summary>
	/// Saved; it is rebuilt from the asset only in OnMissionInit.
	/// </summary>
	[Serialize]
	private IgSpawnList spawnList = new IgSpawnList();
	[UnityEngine.SerializeField]
	private IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];

	public override IEnumerator OnMissionInit() 
	{
		if (mineZone != null)
			CreateDropObjects(mineZone.cells, "kndr_mine", true);
		IgSpawnList.CheckSpawnPlaces(spawnPlaces);
		// The predicate accepts a place name only when it matches one of spawnPlaces.
		spawnList = new IgSpawnList(spawnListAsset, new IgSpawnList.SpawnInfo(), (string s) => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);
		// The counter shows 1 before any wave has been read.
		IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish(1);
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
		ShowChallengesPanel();
		// The first Team1 turn is run here, because combat starts without going through
		// OnTurnStart for it.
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
		// Fences are cleared every turn, so they only exist during Team2 turns.
		IgSingletonMonoBehaviour<IgGrid>.i.ClearDoorFences();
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
				// Only closed doors that have an enemy trigger with a zone get fenced.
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
		// The list advances for both sides, but only Team2 turns spawn.
		spawnList.DoTurn(side);
		if (side == IgUnit.Side.Team2)
		{
			// Held until SpawnFromList finishes both passes and removes it.
			IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
			Exec(SpawnFromList());
		}
	}

	private System.Collections.IEnumerator SpawnFromList()
	{
		// The regular pass runs first, then the forced pass.
		yield return spawnList.SpawnFromList(spawnPlaces, this);
		yield return spawnList.ForceSpawnFromList(spawnPlaces, this);
		IgSingletonMonoBehaviour<IgGame>.i.pauseByMission -= this;
	}

	protected override void OnDeserialized()
	{
		base.OnDeserialized();
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);
        // The counter is restored from the saved wave instead of 1.
        IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish(spawnList.GetCurrentWave());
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
