/*
 * Runs a mission where two team units must kill every enemy and survive. Each console's unit is
 * kept hidden from the start and again after a saved game loads. Victory is checked on deaths and
 * skill uses, and canFinish lets it start only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G7 : IgMissionScript
{
	[SerializeField, DoNotSerialize]
	bool					fastMode;
	[DoNotSerialize]
	public IgSpawn			spawnBucket;
	[DoNotSerialize]
	public IgSpawn			spawnValery;
	[Serialize]
	bool					canFinish;
	[DoNotSerialize]
	public Console[]		consoles;

	public override IEnumerator	OnMissionInit()
	{
		SpawnTeamUnit(spawnBucket);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = SpawnTeamUnit(spawnValery);
		return null;
	}

	public override IEnumerator	OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		HideConsoles(true);
		using (new Cutscene(CutsceneMode.Default))
		{
			if (!fastMode)
				yield return RandomSkipableDialog("soma_g7_dialog1");
			ShowTask(IgLocTag.TASK_SOMA2_KILL_SURVIVE);
		}

		canFinish = true;
		StartCombat();
	}

	public override void			OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		CheckFinal();
	}

	void					CheckFinal()
	{
		if (canFinish && AllEnemiesIsDead() && IsTeamAlive())
		{
			canFinish = false;
			Exec(SimpleVictoryFinal("soma_g7_dialog2"));
		}
	}

	public void					OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (IsCompletelyDead())
			DefeatMissionEnd();
	}

	public void					OnGameEvent(IgGameEvent.SkillUse e)
	{
		CheckFinal();
	}

	/// <summary>
	/// Loading a save hides the console units again so they match a fresh start.
	/// </summary>
	protected override void		OnDeserialized()
	{
		base.OnDeserialized();
		HideConsoles(true);
	}

	/// <summary>
	/// Gives each console unit its door's zone, then adds it to hidedUnits without duplicates or
	/// removes it from that list.
	/// </summary>
	void						HideConsoles(bool _hide)
	{
		foreach (var _it in consoles)
		{
			_it.unit.unitZone = _it.door.zone;
			if (_hide)
				IgUtils.ArrayAppendUnique(ref IgUnit.hidedUnits, _it.unit);
			else
				IgUtils.ArrayRemove(ref IgUnit.hidedUnits, _it.unit);
		}
	}

	/// <summary>
	/// Pairs a console unit with the door whose zone it takes.
	/// </summary>
	[Serializable]
	public class Console
	{
		public IgUnit		unit;
		public IgDoor		door;
	}
}
