/*
 * Runs a defend mission around the hammer unit. At start the hammer is frozen in place, all three
 * weapon slots are blocked and its muzzle flash is lit. Enemies arrive in two waves, on enemy
 * turns 0 and 2. Losing the hammer is defeat, and killing the last enemy wins only after the
 * second wave has appeared. A handler on the unit info scene rebuilds the hammer's ammunition
 * display while it is shown; the handler is added at init, added again after loading, and removed
 * on destroy.
 */
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W3 : IgMissionScript
{
	[Serialize]
	public IgUnit hammer;

	[DoNotSerialize]
	public IgSpawn spawnBucket;

	[DoNotSerialize]
	public IgSpawn spawnSunny;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies1;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies2;

	[Serialize]
	private bool allEnemiesSpawned;

	public override IEnumerator OnMissionInit()
	{
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = IgMissionScript.SpawnTeamUnit(spawnBucket);
		IgMissionScript.SpawnTeamUnit(spawnSunny);
		IgSingletonMonoBehaviour<IgUnitInfoScene>.i.OnShowUnitInInterface += ReplaceHammerModel;
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		hammer.SetStationary();
		hammer.parms.primary.isBlocked = true;
		hammer.parms.secondaryA.isBlocked = true;
		hammer.parms.secondaryB.isBlocked = true;
		hammer.resources.MuzzleFlash(true, 0);
		using (new Cutscene(false))
		{
			yield return RandomSkipableDialog("kndr_w3_dialog1");
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W3_01);
		}
		StartCombat();
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// The hammer test comes first, so its death ends in defeat before the last-enemy test is
		// reached.
		if (e.victim == this.hammer)
		{
			this.hammer.resources.MuzzleFlash(false, 0);
			DefeatMissionEnd();
		}
		else if (IsLastEnemyDied(e.victim) && allEnemiesSpawned)
		{
			Exec(Final());
		}
	}

	private IEnumerator Final()
	{
		using (new Cutscene())
		{
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
			{
				yield break;
			}
			yield return WaitForIdle();
			TaskComplete();
			yield return RandomSkipableDialog("kndr_w3_dialog2");
		}
		StopMission();
		yield break;
	}

	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		IgSingletonMonoBehaviour<IgUnitInfoScene>.i.OnShowUnitInInterface += ReplaceHammerModel;
		// OnDeserialized repeats the subscription and relights the flash for a live hammer, so a
		// loaded game matches a fresh start.
		if (hammer.alive)
		{
			hammer.resources.MuzzleFlash(true, 0);
		}
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		if (turn == 0 && side == IgUnit.Side.Team2)
		{
			IgMissionScript.SpawnEnemiesGroup(spawnEnemies1, false);
		}
		else if (turn == 2 && side == IgUnit.Side.Team2)
		{
			IgMissionScript.SpawnEnemiesGroup(spawnEnemies2, false);
			allEnemiesSpawned = true;
		}
		StartTurn();
		yield break;
	}

	private void ReplaceHammerModel(bool show, IgUnit unit)
	{
		if (unit == this.hammer)
		{
			if (show)
			{
				// While the hammer is shown, its descriptive ammunition strings are kept, profile
				// ammunition is applied, components are rebuilt and the strings are put back.
				// Hiding it rebuilds the components again and relights the flash if the hammer is
				// alive.
				string[] descAmmunitions = unit.GetDescAmmunitions();
				unit.SetProfileAmmunition();
				unit.InitComponents(false);
				unit.SetDescAmmunitions(descAmmunitions);
			}
			else
			{
				unit.InitComponents(false);
				if (unit.alive)
				{
					unit.resources.MuzzleFlash(true, 0);
				}
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Unsubscribes only while the info scene singleton still exists.
		if (IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgUnitInfoScene>.i.OnShowUnitInInterface -= ReplaceHammerModel;
		}
	}
}
