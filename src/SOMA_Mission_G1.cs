/*
 * Tutorial opening that spawns two team units and selects valery. It shows an intro dialog, starts
 * combat, then points a blinking arrow at the SecondaryB skill button and makes valery use that
 * skill. Mission saving is blocked for this scripted stretch and allowed again afterward. Victory
 * plays when the last enemy dies.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G1 : IgTutorialScript
{
	/// <summary>
	/// Skips the dialogs, camera pan and arrow hint, but not the forced skill use.
	/// </summary>
	[SerializeField][DoNotSerialize] bool fastMode = false;
	[SerializeField][DoNotSerialize] public IgSpawn spawnBucket;
	[SerializeField][DoNotSerialize] public IgSpawn spawnValery;
	[SerializeField][DoNotSerialize] public Transform enemiesPoint;
	[Serialize] IgUnit valery;

	public override IEnumerator OnMissionInit()
	{
		SpawnTeamUnit(spawnBucket);
		valery = SpawnTeamUnit(spawnValery);
		IgGame.i.selectedAllyUnit = valery;

		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);
		IgTutorialHacks.blockMissionSave = true;
		using (new Cutscene(CutsceneMode.Default))
		{
			if (!fastMode)
			{
				yield return RandomSkipableDialog("soma_g1_dialog1");
			}
		}
		StartCombat();

		using (new Cutscene(CutsceneMode.WithHUD))
		{
			if (!fastMode)
			{
				yield return LookAtTarget(enemiesPoint);
				yield return RandomSkipableDialog("soma_g1_dialog2");

				var pref = TutorialPrefab(
					"Tutorial_Arrow_Left",
					IntantiatedPrefab.Parent.MainUI,
					"Tutorial_arrow_blinks",
					MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));
				yield return ShowSkillInfo(true, IgSkill.Type.SecondaryB);
				// The arrow is destroyed once the skill info has been shown.
				DestroyTutorialPrefab(pref);
			}
			// Uses valery's SecondaryB skill, waits until valery is no longer busy and pauses one
			// second before showing the task.
			IgCombat.i.TryUseSkill(valery.parms.secondaryB, valery);
			yield return WaitUnitBusy(valery);
			yield return Wait(1f);
			ShowTask(IgLocTag.TASK_SOMA1_STOP_PIRATES_01);
		}

		IgTutorialHacks.blockMissionSave = false;
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		if (IsLastEnemyDied(e.victim))
		{
			Exec(SimpleVictoryFinal("soma_g1_dialog3"));
		}
	}
}
