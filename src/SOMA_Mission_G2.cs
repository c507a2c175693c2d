/*
 * Spawns Sunny and Valery with Valery selected. It plays an intro dialog and a camera pan unless
 * fastMode is set, then shows the task and starts combat. Victory plays when the last enemy dies.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G2 : IgMissionScript
{
	[SerializeField][DoNotSerialize] bool fastMode = false;
	[SerializeField][DoNotSerialize] public IgSpawn spawnSunny = null;
	[SerializeField][DoNotSerialize] public IgSpawn spawnValery = null;
	[SerializeField][DoNotSerialize] public Transform enemiesPoint;
	[Serialize] IgUnit valery;

	public override IEnumerator OnMissionInit()
	{
		SpawnTeamUnit(spawnSunny);
		valery = SpawnTeamUnit(spawnValery);
		IgGame.i.selectedAllyUnit = valery;

		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);

		using (new Cutscene(CutsceneMode.Default))
		{
			if (!fastMode)
			{
				yield return RandomSkipableDialog("soma_g2_dialog1");
				yield return LookAtTarget(enemiesPoint);
			}
			// The task is shown even in fastMode.
			ShowTask(IgLocTag.TASK_SOMA1_STOP_PIRATES_02);
		}

		StartCombat();
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		if (IsLastEnemyDied(e.victim))
		{
			Exec(SimpleVictoryFinal("soma_g2_dialog2"));
		}
	}
}
