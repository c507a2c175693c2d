/*
 * Runs a tutorial in which the first enemies attack kaktus and teddy may have to revive it before
 * facing a second squad. OnMissionInit starts kaktus 25 below full health. Stage1 brings the first
 * enemies in; when skipped, kaktus is simply killed. The serialized flags needResurrectKaktus,
 * taskResurrectKaktus, taskKillMax and createdSecondSquad carry progress between the death,
 * skill-use, turn and trigger handlers. Those handlers choose tasks, play the revive scene, and
 * spawn the second squad on a Team2 turn once no revival is pending. They also end the mission in
 * victory or defeat.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_2 : IgTutorialScript
{
	/// <summary>
	/// Stages to skip, read and then decremented before each stage: 2 skips Stage1 and Stage2 and
	/// runs Stage3.
	/// </summary>
	public int skip;
	/// <summary>
	/// Set when Stage2 finds kaktus dead, and cleared by a resurrect or phoenix skill. While it is
	/// set, the second squad is neither prepared nor spawned.
	/// </summary>
	[Serialize]
	private bool needResurrectKaktus;
	/// <summary>
	/// True while the revive task is shown. The StartTurn and Trigger handlers act only in that
	/// case.
	/// </summary>
	[Serialize]
	private bool taskResurrectKaktus;
	[Serialize]
	private bool taskKillMax;
	[Serialize]
	private bool createdSecondSquad;

	[Serialize]
	private IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

	[DoNotSerialize]
	public IgSpawn spawnTeddy;

	[DoNotSerialize]
	public IgSpawn spawnKaktus;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies1;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies2;

	[DoNotSerialize]
	public Transform[] spawnPoints1;

	[DoNotSerialize]
	public Transform[] spawnPoints2;

	[DoNotSerialize]
	public Transform pointCenter;

	[Serialize]
	private IgUnit teddy;

	[Serialize]
	private IgUnit kaktus;

	/// <summary>
	/// The first enemy spawned in Stage1. It is selected in the UI when Stage3 hands over control.
	/// </summary>
	[Serialize]
	private IgUnit selectEnemy;

	[Serialize]
	public IgWaypoint waypoint;

	public override IEnumerator OnMissionInit()
	{
		MiniTutorialInit();
		teddy = SpawnTeamUnit(spawnTeddy);
		kaktus = SpawnTeamUnit(spawnKaktus);
		kaktus.SetupHealth(kaktus.maxHealth - 25);
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		yield return MiniTutorialMissionStart();
		game.SelectAlly(teddy, true);
		using (new Cutscene(CutsceneMode.WithHUD))
		{
			int num;
			MEX_Mini_Tutorial_2 mEX_Mini_Tutorial_ = this;
			num = mEX_Mini_Tutorial_.skip;
			mEX_Mini_Tutorial_.skip = num - 1;
			yield return Stage1(num > 0);
			MEX_Mini_Tutorial_2 mEX_Mini_Tutorial_2 = this;
			num = mEX_Mini_Tutorial_2.skip;
			mEX_Mini_Tutorial_2.skip = num - 1;
			yield return Stage2(num > 0);
			MEX_Mini_Tutorial_2 mEX_Mini_Tutorial_3 = this;
			num = mEX_Mini_Tutorial_3.skip;
			mEX_Mini_Tutorial_3.skip = num - 1;
			yield return Stage3(num > 0);
		}
	}

	private IEnumerator Stage1(bool _skip)
	{
		IgTutorialHacks.SetAll();
		// spawnEnemies1 and spawnPoints1 are paired by index, so spawnPoints1 needs at least as
		// many entries.
		for (int i = 0; i < spawnEnemies1.Length; i++)
		{
			IgUnit enemy = combat.SpawnUnit(spawnEnemies1[i]);
			yield return MoveUnit(enemy, grid.FindCellIndexAt(spawnPoints1[i].position), _skip);
			if (!_skip)
			{
				yield return FullAttack(enemy, kaktus);
			}
			if (selectEnemy == null)
			{
				selectEnemy = enemy;
			}
		}
		// Skipping leaves kaktus dead, so the later stages follow the revive route.
		if (_skip)
		{
			kaktus.Kill(IgUnit.DieReason.Skip, false);
		}
	}

	private IEnumerator Stage2(bool _skip)
	{
		IgTutorialHacks.SetAll();
		game.SelectAlly(teddy, true);
		if (!kaktus.alive)
		{
			needResurrectKaktus = true;
			if (!_skip)
			{
				yield return TutorialDialog(teddyDlg, IgLocTag.DLG_TUTORIAL_10_00B);
			}
		}
	}

	private IEnumerator Stage3(bool _skip)
	{
		ai.enableAi = true;
		if (needResurrectKaktus)
		{
			ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL);
		}
		else
		{
            PrepareSpawnsIfNeed();
			ShowKillMaxTask();
		}
		IgTutorialHacks.ResetAll();
		IgTutorialHacks.blockBonusLoot = true;
		if (selectEnemy != null)
		{
			combatUI.SelectUnit(selectEnemy);
		}
		yield break;
	}

	private IEnumerator ResurrectScene()
	{
		using (new Cutscene(CutsceneMode.WithHUD))
		{
			game.SelectAlly(teddy, true);
			yield return Wait(1f);
			combatUI.SelectCell(grid.FindCellIndexById(kaktus.coord.id));
			// Selects kaktus's cell and opens the unit actions, with an arrow on the Other skill
			// button while the dialog plays.
			combatUI.ShowUnitActions(tutorialDisabler);
			IgTutorialScript.IntantiatedPrefab pref = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, IgSkill.Type.Other));
			yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL_10_00D);
			DestroyTutorialPrefab(pref);
			yield return ShowSkillInfo(false, IgSkill.Type.Other);
		}
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);
		base.OnGameEvent(e);
		// Losing any unit that was originally on Team1 during the kill-max task ends in defeat.
		if (e.victim.originalSide == IgUnit.Side.Team1 && taskKillMax)
		{
			DefeatMissionEnd();
		}
		// When the last Alpha enemy dies on the revive route, a completely dead kaktus means
		// defeat. Otherwise the revive task starts. The scene plays at once if teddy is within
		// Manhattan distance 1, for example coordinates differing by (1,0). If not, the waypoint
		// is shown instead.
		if (IgMissionScript.IsLastSquadEnemyDied(e.victim, "Alpha"))
		{
			if (needResurrectKaktus)
			{
				TaskComplete();
				if (kaktus.completelyDead)
				{
					DefeatMissionEnd();
				}
				else
				{
					ShowTask(IgLocTag.GUI_TUTORIAL_TASK_R);
					taskResurrectKaktus = true;
					if (teddy.coord.ManhattanDistance(kaktus.coord) <= 1)
					{
						Exec(ResurrectScene());
					}
					else
					{
						waypoint.Activate();
					}
				}
			}
			else if (!taskKillMax)
			{
				TaskComplete();
				if (createdSecondSquad)
				{
					ShowKillMaxTask();
				}
			}
		}
		// Victory needs both allies alive once the second squad exists and the last enemy is dead.
		if (IgMissionScript.IsLastEnemyDied(e.victim) && createdSecondSquad)
		{
			TaskComplete();
			if (teddy.alive && kaktus.alive)
			{
				Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_2_dialog1", pointCenter.transform));
			}
			else
			{
				DefeatMissionEnd();
			}
		}
	}

	private void ShowKillMaxTask()
	{
		if (teddy.dead && kaktus.dead)
		{
			DefeatMissionEnd();
		}
		else
		{
			ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL_MAX);
			taskKillMax = true;
		}
	}

	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		// A phoenix skill counts whatever its targets are; a resurrect counts only when kaktus is
		// among the targets.
		if ((e.skill.isResurrect && IgUtils.ArrayContains(e.targets, kaktus)) || e.skill.isPhoenix)
		{
			needResurrectKaktus = false;
            PrepareSpawnsIfNeed();
			if (taskResurrectKaktus)
			{
				TaskComplete();
				taskResurrectKaktus = false;
				waypoint.Deactivate();
			}
		}
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		// The second squad appears once, on the first Team2 turn after no revival is pending.
		if (!needResurrectKaktus && !createdSecondSquad && side == IgUnit.Side.Team2)
		{
			using (new Cutscene(true))
			{
				PrepareSpawnsIfNeed();
				for (int i = 0; i < psps.Length; i++)
				{
					IgUnit enemy = SafePreparedSpawn(psps[i]);
					if (!(enemy == null))
					{
						int cellId = grid.FindCellIndexAt(spawnPoints2[i].position);
						// psps and spawnPoints2 are paired by index. An enemy stopped by an ally
						// attacks straight away. While teddy lives, indices 0 and 1 prioritise
						// Assault units, and the rest hunt. Indices 0, 1 and 4 start with 0 action
						// points.
						bool stopByUnit = MoveUnitSmart(enemy, cellId);
						yield return WaitUnitBusy(enemy);
						if (stopByUnit)
						{
							enemy.behaviourType = LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.StraightforwardAttack;
						}
						else if (i < 2 && teddy.alive)
						{
							enemy.behaviourType = LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Otello;
							enemy.PriorityAttackClass = IgUnit.Class.Assault;
						}
						else
						{
							enemy.behaviourType = LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Hunter;
						}
						if (i < 2 || i == 4)
						{
							enemy.SetupActionPoints(0);
						}
					}
				}
				createdSecondSquad = true;
                ClearSpawns();
				// Covers the case where Alpha fell before the squad spawned and the kill-max task
				// was held back.
				if (IgMissionScript.AllSquadEnemiesIsDead("Alpha") && !taskResurrectKaktus && !taskKillMax)
				{
					ShowKillMaxTask();
				}
			}
		}
		IgMissionScript.StartTurn();
		yield break;
	}
    
    private void PrepareSpawnsIfNeed()
    {
        // Prepares spawnEnemies2 at most once. It does so only while no revive is pending, before
        // the squad exists, and while psps is unset.
        if (!needResurrectKaktus && !createdSecondSquad && psps == null)
        {
            PrepareSpawns(spawnEnemies2);
        }
    }

	/// <summary>
	/// Builds a path to cellId with every non-Team1 unit's cell locked, then puts back the graph's
	/// previous lock delegate. Team1 units stay passable for the search, so the path is cut before
	/// the first cell a Team1 unit occupies. A blocker at index 3 leaves 2 steps; at index 0 or 1,
	/// no move happens. Returns true when an ally cut the path.
	/// </summary>
	private bool MoveUnitSmart(IgUnit unit, int cellId)
	{
		IgGraph.NodeLockDelegate nld = game.graph.GetNodeLockDelegate();
		HashSet<int> blockedNodes = game.MakeBlockedMovementNodes(false, true);
		foreach (IgUnit u in IgUnit.aliveUnits)
		{
			if (u.side != IgUnit.Side.Team1)
			{
				game.AddUnitToBlockedNodes(blockedNodes, u);
			}
		}
		game.graph.SetNodeLockDelegate((int id) => { return blockedNodes.Contains(id); });
		IgCombat.PathDetails pd = new IgCombat.PathDetails();
		combat.BuildPath(unit, cellId, pd);
		game.graph.SetNodeLockDelegate(nld);
		bool pathLockByUnit = false;
		for (int i = 0; i < pd.stepsAvailable; i++)
		{
			IgCoord coord = game.graph[pd.path[i]].coord;
			IgUnit occup = game.FindUnitInCell(coord);
			if (occup != null && occup.side == IgUnit.Side.Team1)
			{
				pd.stepsAvailable = i - 1;
				pathLockByUnit = true;
				break;
			}
		}
		if (pd.stepsAvailable > 0)
		{
			IgCombat.FollowPath(unit, pd, false, true);
		}
		return pathLockByUnit;
	}

    public override void DefeatMissionEnd()
    {
        Exec(MiniTutorialDefeatFinal());
    }

    public override void VictoryMissionEnd()
    {
        Exec(MiniTutorialVictoryFinal());
    }

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		// A completely dead kaktus at any turn start during the revive task ends in defeat.
		if (taskResurrectKaktus && kaktus.completelyDead)
		{
			DefeatMissionEnd();
		}
	}

	public void OnGameEvent(IgGameEvent.Trigger ev)
	{
		if (ev.enter && ev.unit == teddy && ev.trigger == waypoint && taskResurrectKaktus)
		{
            ev.unit.InterruptFollowPath();
			Exec(ResurrectScene());
		}
	}
}
