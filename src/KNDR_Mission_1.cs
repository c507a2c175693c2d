/*
 * Plays an opening dialogue under a cutscene, shows the first task and starts combat. When the
 * last enemy dies it stops combat with victory, completes the task, plays a closing dialogue and
 * ends the mission. Each dialogue is either a random one by key or a fixed five-phrase sequence,
 * depending on CheckRandomDialogRegim.
 */
using System.Collections;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_1 : IgMissionScript
{
	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);
		
		using (new Cutscene(false))
		{
			yield return Wait(1.0f);
			
			if (CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("kndr1_dialog1");
			}
			else
			{
				yield return SkipableDialog
				(
					new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_1_A_CACTUS),
					new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_1_A_ROSE),
					new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_1_A_BUCKET),
					new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_1_A_SUNNY),
					new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_1_A_TEDDY)
				);
			}
			
			yield return Wait(1.0f);
			ShowTask(IgLocTag.TASK_KNDR_MISSION_1_01, "ShowEnemies");
		}
		
		StartCombat();
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		// The base handler runs before the last-enemy check.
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
			// If combat did not stop successfully, the task is not completed, no dialogue plays
			// and StopMission is not called.
			if (!successStopCombat)
				yield break;

			TaskComplete();
			yield return WaitForIdle();
			yield return Wait(1.0f);
				
			// Surviving player units stop aiming before the closing dialogue.
			foreach (IgUnit u in alivePlayerUnits)
			{
				u.StopAiming();
			}
			
			if (CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("kndr1_dialog2");
			}
			else
			{
				yield return SkipableDialog
				(
					new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_1_B_BUCKET),
					new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_1_B_SUNNY),
					new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_1_B_CACTUS),
					new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_1_B_ROSE),
					new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_1_B_TEDDY)
				);
			}
		}

		// Called after the cutscene scope has been disposed.
		StopMission();
	}
}
