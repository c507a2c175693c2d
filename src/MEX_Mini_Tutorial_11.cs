/*
 * Runs a scripted mini tutorial for two allies. OnMissionInit spawns both allies and one enemy.
 * OnMissionStart then plays the stages inside a cutscene. Stage1 either demonstrates two skills
 * step by step or, when skipped, jumps to the same end state. Stage2 hands control to the AI and
 * lifts the tutorial blocks. Trigger events then drive the rest: entering the trigger once rouses
 * the Delta squad, and reaching the waypoint with either ally starts Final. There a newly spawned
 * unit attacks enemies automatically until the player taps or no target is left, and combat then
 * stops with victory.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_11 : IgTutorialScript
{
	/// <summary>
	/// Number of stages to skip. Each stage call reads it and then decrements it, so 1 skips Stage1
	/// only and 2 or more skip both.
	/// </summary>
	public int skip;
	/// <summary>
	/// Serialized so that the one-time Delta squad activation stays spent after a save and reload.
	/// </summary>
	[Serialize]
	private bool waitForTrigger = true;

	[DoNotSerialize]
	public IgSpawn spawnRose;

	[DoNotSerialize]
	public IgSpawn spawnTeddy;

	[Serialize]
	private IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

	[DoNotSerialize]
	public IgSpawn spawnBucket;

	[DoNotSerialize]
	public IgSpawn spawnSunny;

	[DoNotSerialize]
	public Transform pointCenter;

	[DoNotSerialize]
	public Transform point1;

	[DoNotSerialize]
	public Transform point2;

	[DoNotSerialize]
	public Transform point3;

	
	[DoNotSerialize]
	public IgSpawn spawnEnemy1;
	[Serialize]
	private IgUnit enemy1;

	/// <summary>
	/// Handed to PrepareSpawns once the opening cutscene ends. OnTurnStart passes them on to
	/// SafePreparedSpawns on Team2 turns.
	/// </summary>
	[DoNotSerialize]
	public IgSpawn[] spawnEnemies;

	[Serialize]
	private IgUnit rose;

	[Serialize]
	private IgUnit teddy;

	[Serialize]
	public IgWaypoint waypoint;

	[Serialize]
	public IgCellTrigger trigger;

	[DoNotSerialize]
	public IgDoor finalDoor;

	[DoNotSerialize]
	public Animation carAppear;

	public override IEnumerator OnMissionInit()
	{
		MiniTutorialInit();
		rose = SpawnTeamUnit(spawnRose);
		teddy = SpawnTeamUnit(spawnTeddy);
		enemy1 = combat.SpawnUnit(spawnEnemy1);
		game.selectedAllyUnit = teddy;
		// No init coroutine is needed, because all setup here happens synchronously.
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		yield return MiniTutorialMissionStart();
        game.SelectAlly(rose, true);
		using (new Cutscene(CutsceneMode.WithHUD))
		{
			int num;
			MEX_Mini_Tutorial_11 mEX_Mini_Tutorial_ = this;
			// Read, then decrement: with skip = 1, Stage1 gets true, skip drops to 0, and Stage2
			// gets false.
			num = mEX_Mini_Tutorial_.skip;
			mEX_Mini_Tutorial_.skip = num - 1;
			yield return Stage1(num > 0);
			MEX_Mini_Tutorial_11 mEX_Mini_Tutorial_2 = this;
			num = mEX_Mini_Tutorial_2.skip;
			mEX_Mini_Tutorial_2.skip = num - 1;
			yield return Stage2(num > 0);
		}
		PrepareSpawns(spawnEnemies);
	}

	private IEnumerator Stage1(bool _skip)
	{
		IgTutorialHacks.SetAll();
		ShowTask(IgLocTag.TASK_TUTORIAL3_2);
		if (!_skip)
		{
			waypoint.Activate();
			yield return LookAtTarget(waypoint);
			yield return RandomSkipableDialog("mex_mini_tutorial_11_dialog1");
			game.SelectAlly(rose, true);
			// A blinking arrow marks the SecondaryB button while its info is shown. It is removed
			// before the script uses the skill itself.
			IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));
			yield return ShowSkillInfo(true, IgSkill.Type.SecondaryB);
			DestroyTutorialPrefab(pref2);
			combat.TryUseSkill(rose.parms.secondaryB, rose);
			yield return WaitUnitBusy(rose);
			yield return TutorialDialog(roseDlg, IgLocTag.GUI_TUTORIAL_TEXT_SMOKE_2);
            game.SelectAlly(teddy, true);

            int cellIndex;
			cellIndex = grid.FindCellIndexAt(point1.position);
			yield return MoveUnit(teddy, cellIndex);
			yield return Wait(1f);

            combatUI.SelectEnemy(enemy1, false);
            combat.TryUseSkill(teddy.parms.secondaryA, enemy1);
			// Waits for enemy1 to stop being visually alive, not just for the kill, before moving
			// on.
			while (enemy1.visualAlive)
            {
                yield return null;
            }
            yield return WaitUnitBusy(teddy);
			yield return Wait(1f);

			// The repositioning must neither spend action points nor depend on step cost. Both
			// flags are cleared again right after the two moves.
			IgTutorialHacks.blockSpendActionPoints = true;
			IgCombat.pathBuildIgnoreStepCost = true;
			Camera(new IgCameraTask[1] { new IgCameraLookAt(teddy, true) });
            
            cellIndex = grid.FindCellIndexAt(point2.position);
            yield return MoveUnit(rose, cellIndex);
			cellIndex = grid.FindCellIndexAt(point3.position);
			yield return MoveUnit(teddy, cellIndex);

            // Refills AP and clears the two demonstrated cooldowns, so the player starts the free
            // phase with both skills ready.
            rose.SetupActionPoints(rose.maxAp);
            teddy.SetupActionPoints(teddy.maxAp);
            IgTutorialHacks.blockSpendActionPoints = false;
            IgCombat.pathBuildIgnoreStepCost = false;
            combat.RemoveSkillCooldown(rose.parms.secondaryB);
            combat.RemoveSkillCooldown(teddy.parms.secondaryA);
            // Hands the camera back to user control.
            IgCamera.instance.StopThreads().AddThread(new IgCameraUserControl());
        }
        else
        {
            // The skip path reaches the same end state as the demo without playing it: enemy1
            // dead, waypoint active, and both allies placed on the point2 and point3 cells.
            enemy1.Kill(IgUnit.DieReason.Skip, false);
            waypoint.Activate();
            rose.SetupPositionCoord(grid[grid.FindCellIndexAt(point2.position)].coord);
            teddy.SetupPositionCoord(grid[grid.FindCellIndexAt(point3.position)].coord);
        }
    }

	private IEnumerator Stage2(bool _skip)
	{
        // Enables the AI and resets the tutorial blocks, then keeps only the bonus loot block.
        ai.enableAi = true;
        IgTutorialHacks.ResetAll();
        IgTutorialHacks.blockBonusLoot = true;
		yield break;
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);
		base.OnGameEvent(e);
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		// psps holds the spawns set up by PrepareSpawns. They are passed to SafePreparedSpawns
		// only at the start of a Team2 turn.
		if (psps != null && side == IgUnit.Side.Team2)
		{
            SafePreparedSpawns(true);
		}
		IgMissionScript.StartTurn();
		yield break;
	}

    public void OnGameEvent(IgGameEvent.Trigger ev)
    {
        // Only entries count; exits are ignored.
        if (!ev.enter)
        {
            return;
        }
        // Either ally reaching the waypoint stops its current path and starts the finale.
        if ((ev.unit == rose || ev.unit == teddy) && ev.trigger == waypoint)
        {
            ev.unit.InterruptFollowPath();
            Exec(Final(ev.unit));
        }
        else if (ev.unit == rose || ev.unit == teddy)
        {
            if (ev.trigger == trigger)
            {
                // One-shot: the flag is cleared before the loop, so later entries do nothing. Only
                // living Team2 units in squad Delta become ready-to-fight hunters.
                if (waitForTrigger)
                {
                    waitForTrigger = false;
                    foreach (IgUnit unit in IgUnit.units)
                    {
                        if (unit.side == IgUnit.Side.Team2 && unit.alive && unit.squad == "Delta")
                        {
                            unit.perceptionState = LORROTEC.FendeTia.Ai.Units.PerceptionState.ReadyToFight;
                            unit.behaviourType = LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Hunter;
                        }
                    }
                }
            }
        }
    }
    
	private IEnumerator Final(IgUnit unit)
	{
		using (new IgMissionScript.Cutscene(true))
		{
			yield return WaitUnitIdle(unit);
			yield return Camera(new IgCameraTask[1] { new IgCameraLookAt(unit, 2f) & new IgCameraZoom(0.5f, 2f) });
			// Plays the use animation twice, waiting each time for the value PlayUse returns.
			yield return Wait(unit.animator.PlayUse());
			yield return Wait(unit.animator.PlayUse());

			TaskComplete();

			combat.SpawnUnit(spawnBucket);
			// Only sunny is kept, because the auto-battle below drives it.
			IgUnit sunny = combat.SpawnUnit(spawnSunny);

			carAppear.Play();

			yield return Wait(1f);

			finalDoor.Unlock();
			finalDoor.Open();
			yield return Camera(new IgCameraTask[1]
			{
				new IgCameraLookAt(sunny, 2f)
			});
			yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL3_17);

			try
			{
				bool finish = false;
				// The camera follows sunny alongside a tap task. That task's callback sets finish,
				// which ends both loops below.
				IgCamera.instance.StopThreads().AddThread(new IgCameraTask[] {
                    new IgCameraLookAt(sunny, true) | new IgCameraWaitTapScreen(delegate() { finish = true; })
                });
                
                IgTutorialHacks.blockSpendActionPoints = true;
                IgTutorialHacks.blockLoot = true;
                IgTutorialHacks.blockReturnFire = true;
                IgCombat.pathBuildIgnoreStepCost = true;
                
                LORROTEC.FendeTia.Ai.IPathBuilder pathBuilder = ai.GetPathBuilder();
                LORROTEC.FendeTia.AI.Units.IUnit sunnyAi = ai.GetUnitByIgUnit(sunny);

                System.Collections.Generic.HashSet<IgUnit> checkedUnits = new System.Collections.Generic.HashSet<IgUnit>();
                // Each pass picks the Team2 target with the fewest path steps. It skips dead
                // units, units with no AI counterpart, units in smoke, units with no fire-position
                // path, and units already found unattackable. Example: with paths of 3 and 0
                // steps, the 0-step target wins and sunny does not move.
                while (pathBuilder != null && !finish)
                {
                    IgUnit bestTarget = null;
                    IgCombat.PathDetails bestPath = null;
                    int bestSteps = int.MaxValue;

                    foreach (IgUnit u in IgUnit.units)
                    {
                        if (u.side != IgUnit.Side.Team2 || u.dead)
                            continue;
                        
                        if (checkedUnits.Contains(u))
                            continue;
                        
                        LORROTEC.FendeTia.AI.Units.IUnit uAi = ai.GetUnitByIgUnit(u);
                        if (uAi == null)
                            continue;
                        
                        if (uAi.IsInSmoke())
                            continue;

                        IgCombat.PathDetails pd = pathBuilder.BuildRealPathToFirePosition(sunnyAi, uAi);
                        if (pd == null)
                            continue;
                        
                        if (pd.stepsAvailable < bestSteps)
                        {
                            bestSteps = pd.stepsAvailable;
                            bestPath = pd;
                            bestTarget = u;
                        }
                    }
                    
                    if (bestTarget == null)
                        break; // target not found
                    
                    if (bestPath.stepsAvailable > 0)
                    {
                        IgCombat.FollowPath(sunny, bestPath, true, true);
                        yield return IgMissionScript.WaitUnitIdle(sunny);
                    }
                    
                    // Attacks repeatedly until the target dies or the player taps. A refused skill
                    // puts the target in checkedUnits, so the outer loop never picks it again.
                    while (bestTarget.alive && !finish)
                    {
                        if (!combat.TryUseSkill(sunny.parms.primary, bestTarget))
                        {
                            checkedUnits.Add(bestTarget);
                            break; // cannot attack
                        }
                        yield return IgMissionScript.WaitUnitIdle(sunny);
                    }
                }
            }
			finally
			{
				// Restores step cost and AP spending and stops the camera tasks, including when
				// the coroutine is disposed early.
				IgCombat.pathBuildIgnoreStepCost = false;
				IgTutorialHacks.blockSpendActionPoints = false;
				IgCamera.instance.StopThreads();
            }

			// Victory is set whenever the auto-battle loop exits, whether or not enemies remain.
			yield return StopCombat(IgGameState.VICTORY);
            combatUI.Notification.Enable(tutorialDisabler);
            yield return WaitNotifications();
        }
        StopMission();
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
