/*
 * Runs a short tutorial. Init spawns two allies and one enemy. Stage1 either shows kaktus using
 * SecondaryA on the enemy or, when skipped, takes 50 action points from the enemy directly. Stage2
 * starts the AI and the kill task, and the death of the last enemy ends the mission in victory.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_3 : IgTutorialScript
{
	/// <summary>
	/// Stages to skip, read and then decremented per stage: 1 skips only Stage1.
	/// </summary>
	public int skip;
	[Serialize]
	private IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

	[DoNotSerialize]
	public IgSpawn spawnTeddy;

	[DoNotSerialize]
	public IgSpawn spawnKaktus;

	[DoNotSerialize]
	public IgSpawn spawnEnemy1;

	[Serialize]
	private IgUnit enemy1;

	[DoNotSerialize]
	public Transform pointCenter;

	[Serialize]
	private IgUnit teddy;

	[Serialize]
	private IgUnit kaktus;

	public override IEnumerator OnMissionInit()
	{
		MiniTutorialInit();
		teddy = SpawnTeamUnit(spawnTeddy);
		kaktus = SpawnTeamUnit(spawnKaktus);
		enemy1 = combat.SpawnUnit(spawnEnemy1);
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		yield return MiniTutorialMissionStart();
		game.SelectAlly(teddy, true);
		using (new Cutscene(CutsceneMode.WithHUD))
		{
			int num;
			MEX_Mini_Tutorial_3 mEX_Mini_Tutorial_ = this;
			num = mEX_Mini_Tutorial_.skip;
			mEX_Mini_Tutorial_.skip = num - 1;
			yield return Stage1(num > 0);
			MEX_Mini_Tutorial_3 mEX_Mini_Tutorial_2 = this;
			num = mEX_Mini_Tutorial_2.skip;
			mEX_Mini_Tutorial_2.skip = num - 1;
			yield return Stage2(num > 0);
		}
	}

	private IEnumerator Stage1(bool _skip)
	{
		IgTutorialHacks.SetAll();
		if (!_skip)
		{
			yield return RandomSkipableDialog("mex_mini_tutorial_3_dialog1");
            game.SelectAlly(kaktus, true);
			combat.targetEnemy = enemy1;
			combat.TryUseSkill(kaktus.parms.secondaryA, enemy1);
            IgTutorialScript.IntantiatedPrefab pref = TutorialPrefab("Tutorial_08_1", IgTutorialScript.IntantiatedPrefab.Parent.RightUI, string.Empty, new Vector3(280f, 155f, 5f), 220f);
			yield return WaitUnitIdle(kaktus);
			// Waits until the enemy's displayed action points match its real value after the
			// skill.
			while (enemy1.visualActionPoints != enemy1.ap)
            {
                yield return null;
            }
			yield return Wait(0.5f);
            DestroyTutorialPrefab(pref);
            yield return ShowSkillInfo(false, IgSkill.Type.SecondaryA, 1f);
            yield return TutorialDialog(cactusDlg, IgLocTag.GUI_TUTORIAL_TEXT_NEUTRALIZATION_1);
			// Refills kaktus's AP so the demonstration costs the player nothing.
			kaktus.SetupActionPoints(kaktus.maxAp);
		}
		else
		{
			// Applies the skill's effect without the demo: 50 AP removed and clamped at 0, so 30
			// AP becomes 0.
			enemy1.SetupActionPoints(Mathf.Max(enemy1.ap - 50, 0));
		}
	}

	private IEnumerator Stage2(bool _skip)
	{
		ai.enableAi = true;
		ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL);
		IgTutorialHacks.ResetAll();
		// Only the bonus loot block stays on after the reset.
		IgTutorialHacks.blockBonusLoot = true;
		yield break;
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);
		base.OnGameEvent(e);
		if (IgMissionScript.IsLastEnemyDied(e.victim))
		{
			TaskComplete();
			Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_3_dialog2", pointCenter.transform));
		}
	}

	public override void DefeatMissionEnd()
	{
        Exec(MiniTutorialDefeatFinal());
	}
	
	public override void VictoryMissionEnd()
	{
		Exec(MiniTutorialVictoryFinal());
	}
}
