/*
 * Plays an opening dialog, shows the task and starts combat; when the last enemy dies it stops
 * combat with victory, marks the task done, plays the closing dialog and ends the mission.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P10 : IgSpecialMissioncript
{
	public override IEnumerator OnMissionStart()
	{
        using (new Cutscene(false))
        {
            yield return RandomSkipableDialog("mex_p10_dialog1");
            ShowTask(IgLocTag.TASK_MEX_MISSION_4_01, "ShowEnemies");
        }
        StartCombat();
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		if (IsLastEnemyDied(e.victim))
		{
            Exec(Final());
		}
	}

    IEnumerator Final()
    {
        using (new Cutscene(true))
        {
        yield return StopCombat(IgGameState.VICTORY);
        // If stopping combat did not succeed, the coroutine ends without StopMission.
        if (!successStopCombat) { yield break; }
        TaskComplete();
        yield return IgMissionScript.WaitForIdle();
        yield return Wait(1f);
        foreach (var u in alivePlayerUnits)
        {
            u.StopAiming();
        }
        yield return RandomSkipableDialog("mex_p10_dialog2");

        }
        StopMission();
    }
}
