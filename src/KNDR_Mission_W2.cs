/*
 * Runs a one-fight mission in which the team unit found through sunnyDlg must survive. The intro
 * shows the task and starts combat, and each death is checked for the last enemy. Victory then
 * needs that unit alive; otherwise, or whenever a turn starts with it completely dead, the mission
 * ends in defeat.
 */
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W2 : IgSpecialMissioncript
{
	public override IEnumerator OnMissionStart()
	{
		using (new Cutscene())
		{
			yield return RandomSkipableDialog("kndr_w2_dialog1");
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W2_01);
		}
		StartCombat();
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		if (IsLastEnemyDied(e.victim))
		{
			IgUnit igUnit = IgMissionScript.FindTeamUnit(IgMissionScript.sunnyDlg);
			if (igUnit != null && igUnit.alive)
			{
				Exec(Final());
			}
			else
			{
				DefeatMissionEnd();
			}
		}
	}

	private IEnumerator Final()
	{
		using (new Cutscene())
		{
			yield return StopCombat(IgGameState.VICTORY);
			// If StopCombat does not succeed, the cutscene ends without completing the task or
			// stopping the mission.
			if (!successStopCombat)
			{
				yield break;
			}
			TaskComplete();
			yield return RandomSkipableDialog("kndr_w2_dialog2");
		}
		StopMission();
		yield break;
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		IgUnit igUnit = IgMissionScript.FindTeamUnit(IgMissionScript.sunnyDlg);
		if (igUnit != null && igUnit.completelyDead)
		{
			DefeatMissionEnd();
		}
	}
}
