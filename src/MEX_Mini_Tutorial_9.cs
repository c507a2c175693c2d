/*
 * Runs a mini tutorial in which Kaktus must reach a waypoint while enemy waves arrive. Init spawns
 * both allies and the enemy groups enemies1 and enemies4, and it sets a camera-blocking zone. The
 * intro shows a skill panel during dialog. Stage2 then prepares spawnEnemies3 and waits for Rose
 * to become active on the first tick. On Team2 turn starts, the prepared spawn is placed, and
 * while any enemies1 unit lives an alarm brings in spawnEnemies2. doorAI opens on Team2 turns and
 * closes on the others. Kaktus entering the waypoint wins, and his complete death loses.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_9 : IgTutorialScript
{
    public int skip;

    [DoNotSerialize]
    public IgSpawn spawnRose;

    [Serialize]
    IgUnit rose;

    [DoNotSerialize]
    public IgSpawn spawnKaktus;

    [Serialize]
    IgUnit kaktus;

    [DoNotSerialize]
    public Transform pointCenter;

    [DoNotSerialize]
    public IgSpawn[] spawnEnemies1;

    /// <summary>
    /// The array starts empty rather than null, so FirstOrDefault in OnTurnStart works when no
    /// spawns are assigned; enemies4 uses the same pattern for its foreach.
    /// </summary>
    [Serialize]
    IgUnit[] enemies1 = new IgUnit[0];

    [DoNotSerialize]
    public IgSpawn[] spawnEnemies2;

    [DoNotSerialize]
    public IgSpawn[] spawnEnemies3;

    [DoNotSerialize]
    public IgSpawn[] spawnEnemies4;

    [Serialize]
    IgUnit[] enemies4 = new IgUnit[0];

    [DoNotSerialize]
    public Transform[] spawnPoints2;

    [DoNotSerialize]
    public AudioSource alarm;

    [DoNotSerialize]
    public IgZone blockAICameraZone;

    [Serialize]
    public IgWaypoint waypoint;

    [Serialize]
    public IgDoor doorAI;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        rose = SpawnTeamUnit(spawnRose);
        kaktus = SpawnTeamUnit(spawnKaktus);

        // ig.blockAICameraZone is not saved with this script, so OnDeserialized assigns it again
        // after loading.
        ig.blockAICameraZone = blockAICameraZone;

        ig.selectedAllyUnit = kaktus;

        if (spawnEnemies1 != null)
        {
            enemies1 = new IgUnit[spawnEnemies1.Length];

            for (int i = 0; i < spawnEnemies1.Length; i++)
                enemies1[i] = combat.SpawnUnit(spawnEnemies1[i]);
        }

        if (spawnEnemies4 != null)
        {
            enemies4 = new IgUnit[spawnEnemies4.Length];

            for (int i = 0; i < spawnEnemies4.Length; i++)
                enemies4[i] = combat.SpawnUnit(spawnEnemies4[i]);
        }
        
        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        yield return MiniTutorialMissionStart();

        ig.SelectAlly(kaktus, true);

        using (new Cutscene(CutsceneMode.WithHUD))
        {
            yield return Stage1(skip-- > 0);
        }

        // Stage2 runs outside the cutscene because it keeps looping while the player plays, until
        // Rose becomes the active ally or the combat tick moves past 0.
        yield return Stage2(skip-- > 0);
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return LookAtTarget(rose);

            yield return null;

            if (IgUnitInfoLong.isInstantiated)
            {
                IgUnitInfoLong.i.showWithDialog = true;
            }

            var pref = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));

            IgTutorialScript.ShowSkillInfoPanel(true, IgSkill.Type.SecondaryB);

            yield return RandomSkipableDialog("mex_mini_tutorial_9_dialog1");

            IgTutorialScript.HideSkillInfoPanel();

            DestroyTutorialPrefab(pref);
        }
    }

    IEnumerator Stage2(bool _skip)
    {
        ai.enableAi = true;

        waypoint.Activate();

        ShowTask(IgLocTag.TASK_TUTORIAL2_6_1);

        IgTutorialHacks.ResetAll();
        IgTutorialHacks.blockBonusLoot = true;

        PrepareSpawns(spawnEnemies3);

        // The loop checks once per frame, so the acid dialog plays only if Rose is activated while
        // the tick is still 0, and it ends silently otherwise.
        while (combat.tick == 0)
        {
            if (combat.activeAlly == rose)
            {
                using (new Cutscene(CutsceneMode.WithHUD))
                {
                    yield return TutorialDialog(roseDlg, IgLocTag.GUI_TUTORIAL_TEXT_ACID);
                }

                break;
            }

            yield return null;
        }
    }

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);

        base.OnGameEvent(e);
    }

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        if (psps != null && side == IgUnit.Side.Team2)
        {
            SafePreparedSpawns(true);

            // Reinforcements from spawnEnemies2 arrive only if at least one enemies1 unit is still
            // alive.
            var aliveEnemy = enemies1.FirstOrDefault(u => u.alive);

            if (aliveEnemy != null)
            {
                using (new Cutscene(true))
                {
                    alarm.Play();

                    yield return camera.StopThreads().AddThread(new IgCameraLookAt(spawnEnemies2[0].transform.position, 2f));

                    for(int i = 0; i < spawnEnemies2.Length; i++)
                    {
                        var spawn = spawnEnemies2[i];

                        // Each spawn position is remapped to a cell and passed to FindSpawnPoint,
                        // and spawns with no valid cell are skipped.
                        var spawnCoord = FindSpawnPoint(new IgCoord(grid.RemapToCellId(spawn.position)));

                        if (!spawnCoord.isValid)
                            continue;

                        // The spawn object is moved to the chosen cell's centre with height before
                        // spawning, so the unit appears in that free cell.
                        spawn.transform.position = grid.CalcCellCenterWithHeight(spawnCoord);
                        var enemy = combat.SpawnUnit(spawn);

                        // spawnPoints2 is indexed in parallel with spawnEnemies2, so it needs at
                        // least as many entries; e.g. spawnEnemies2[1] walks to spawnPoints2[1].
                        MoveUnitSmart(enemy, grid.FindCellIndexAt(spawnPoints2[i].transform.position), true);

                        yield return WaitUnitBusy(enemy);
                    }

                    // Stop camera pan
                    camera.StopThreads().AddThread(new IgCameraUserControl());
                }
            }
        }
        else if (turn == 1 && side == IgUnit.Side.Team1)
        {
            using (new Cutscene(true))
            {
                // Turn 1 for Team1 plays the sprint dialog and then clears the routes of enemies4,
                // so from then on they are not held to a personal path.
                yield return TutorialDialog(cactusDlg, IgLocTag.GUI_TUTORIAL_TEXT_SPRINT);
            }

            foreach (var enemy in enemies4)
            {
                enemy.personalRoute = null;
            }
        }

        StartTurn();
    }

	public void OnGameEvent(IgGameEvent.Trigger ev)
	{
        if (ev.enter && ev.trigger == waypoint && ev.unit == kaktus)
        {
            TaskComplete();

            Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_9_dialog2", pointCenter));
        }
    }

    public void OnGameEvent(IgGameEvent.StartTurn e)
    {
        // A completely dead Kaktus triggers defeat, because reaching the waypoint with him is the
        // only way this mission can be won.
        if (kaktus.completelyDead)
        {
            DefeatMissionEnd();
        }
        
        // The door is locked outside this handler, so it is unlocked briefly and then locked again
        // around each open or close.
        doorAI.Unlock();

        if (e.side == IgUnit.Side.Team2)
            doorAI.Open();
        else
            doorAI.Close();

        doorAI.Lock();
    }

    protected override void OnDeserialized()
    {
        base.OnDeserialized();

        ig.blockAICameraZone = blockAICameraZone;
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
