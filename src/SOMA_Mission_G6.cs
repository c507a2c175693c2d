/*
 * Runs a survival mission where enemies arrive by auto-spawn turn after turn. After the opening
 * dialog, combat starts and spawn parameters for turn 1 are prepared and shown. Victory needs
 * every spawn finished as well as all enemies dead and the team alive.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G6 : IgMissionScript
{
	[SerializeField, DoNotSerialize]
	bool					fastMode;
	[DoNotSerialize]
	public IgSpawn			spawnSunny;
	[DoNotSerialize]
	public IgSpawn			spawnKaktus;
	[Serialize]
	bool					canFinish;

	public override IEnumerator			OnMissionInit()
	{
		SpawnTeamUnit(spawnSunny);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = SpawnTeamUnit(spawnKaktus);
		return null;
	}

	public override IEnumerator			OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(CutsceneMode.Default))
		{
			if (!fastMode)
				yield return RandomSkipableDialog("soma_g6_dialog1");
			ShowTask(IgLocTag.TASK_SOMA2_KILL_SURVIVE);
		}

		canFinish = true;
		StartCombat();
		psps = IgAutoSpawn.PrepareSpawnParameters(1);
		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
	}

	public override void			OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		CheckFinal();
	}

	void						CheckFinal()
	{
		if (canFinish && IgAutoSpawn.isFinishedSpawnAll && AllEnemiesIsDead() && IsTeamAlive())
		{
			canFinish = false;
			Exec(SimpleVictoryFinal("soma_g6_dialog2"));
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
	/// The mission pauses the game while it works: on Team2's turn it spawns from the parameters
	/// prepared earlier; on other turns it prepares and shows those for the next turn, e.g. turn 3
	/// prepares turn 4.
	/// </summary>
	public override IEnumerator			OnTurnStart(int turn, IgUnit.Side side)
	{
		IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission += this;
		if (side == IgUnit.Side.Team2)
		{
			yield return SpawnWithDoors(psps, true);
		}
		else
		{
			psps = IgAutoSpawn.PrepareSpawnParameters(turn + 1);
			IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
		}
		CheckFinal();
		IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission -= this;
		StartTurn();

		// The coroutine does not end until the pending mission save clears and the game stops
		// reporting idle.
		while (IgSingletonMonoBehaviour<IgGame>.i.needSaveMission)
			yield return null;
		while (IgSingletonMonoBehaviour<IgGame>.i.IsIdle(true, false))
			yield return null;
	}

	IEnumerator				SpawnAnimation(IgAutoSpawn autospawn, IgUnit unit, IgCoord endPoind)
	{
		yield return DefaultSpawnAnimation2(unit, endPoind, true);
	}
}
