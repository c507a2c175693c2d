/*
 * Runs a skirmish mission in which mines may be placed in a zone, enemies spawn in waves from an
 * asset-defined list, and terminal switches are tracked by a final sabotage check. Initialization
 * builds the spawn list and sets wave 1. The start step highlights the terminals in a cutscene and
 * then begins combat. On each Team2 turn, closed doors fence off their enemy trigger zones,
 * turrets attack, and the spawn list keeps spawning, capped by maxEnemyUnits. Deaths and terminal
 * switch events both run the sabotage check against the same spawn list and terminals.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_SkirMission_02_4 : IgMissionScript
{
    #region Fields
    [SerializeField]
    [DoNotSerialize]
    private IgZone mineZone;
    [SerializeField]
    [DoNotSerialize]
    private string spawnListAsset;
    [SerializeField]
    private IgSwitch[] terminals;
    [SerializeField]
    private GameObject contourArrowPrefab;
    [SerializeField]
    [DoNotSerialize]
    IgDoorControl[] doors = new IgDoorControl[] { };
    [SerializeField]
    [DoNotSerialize]
    IgTurret[] turretes = new IgTurret[] { };
    [SerializeField]
    [DoNotSerialize]
    private int maxEnemyUnits = 15;

    /// <summary>
    /// Unlike the asset name and the cap, the spawn list is saved, and OnDeserialized hands it back
    /// to the skirmish restore logic.
    /// </summary>
    [Serialize]
    private IgSpawnList spawnList = new IgSpawnList();
    [SerializeField]
    private IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[] { };
    #endregion

    #region Steps
    public override IEnumerator OnMissionInit()
    {
        if (mineZone != null)
        {
            // Mines are only dropped when a zone is assigned.
            CreateDropObjects(mineZone.cells, "kndr_mine", true);
        }

        // Spawn places are checked before the list is built, because the filter below looks them
        // up.
        IgSpawnList.CheckSpawnPlaces(spawnPlaces);
        // The predicate keeps only spawn entries for which FindSpawnPlace finds a matching place
        // in spawnPlaces.
        spawnList = new IgSpawnList(spawnListAsset, new IgSpawnList.SpawnInfo(), (s) => { return IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null; });
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);
        // This must follow the line that replaces spawnList, or the wave would be set on the
        // discarded instance.
        spawnList.SetCurrentWave(1);
        yield break;
    }
    public override IEnumerator OnMissionStart()
    {
        SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_4, "ShowActiveTerminals");
        ShowChallengesPanel();
        using (var i = new Cutscene(false))
        {
            yield return Wait(0.5f);
            yield return ShowActiveTerminals();
        }
        StartCombat();
        yield break;
    }
    #endregion

    IEnumerator ShowActiveTerminals()
    {
        return ShowTargetTerminals(terminals, contourArrowPrefab, 3f, 1f, 0);
    }

    #region Events
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        // Every death re-runs the sabotage check, not only deaths of particular units.
        CheckFinalSkirmishSabotage(spawnList, terminals);
    }
    public void OnGameEvent(IgGameEvent.Trigger e)
    {
        IgDoorControl.OnGameEvent(e, doors, this);
    }
    public void OnGameEvent(IgGameEvent.Switch e)
    {
        // Doors react to every switch, while the code below only runs for switches that are in
        // terminals.
        IgDoorControl.OnGameEvent(e, doors, this);
        IgSwitch o;
        // Array.Find compares references, so o is null for any switch outside terminals.
        o = System.Array.Find(terminals, x => x == e.swtch);
        if (o != null)
        {
            o.Hide(false);
            o.trigger.Deactivate();
            CheckFinalSkirmishSabotage(spawnList, terminals);
        }
    }
    #endregion

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        // Fences are cleared at the start of every turn and rebuilt only on Team2 turns, so allied
        // turns run without door fences.
        IgSingletonMonoBehaviour<IgGrid>.i.ClearDoorFences();
        if (side == IgUnit.Side.Team2)
        {
            foreach (var d in doors)
            {
                // A door adds fences only when it is closed and has an enemy trigger with a zone.
                if (d.door.isOpen) continue;
                if (d.enemyTrigger == null) continue;
                if (d.enemyTrigger.zone == null) continue;
                d.door.AddFencesToGrid(d.enemyTrigger.zone.cells);
            }
            yield return IgTurret.TurretesAttack(turretes);
        }
        // The fence update runs after the clear and any re-adds, so it reflects this turn's final
        // set.
        IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();
        DoTurn(turn, side);
        IgMissionScript.StartTurn();
        yield break;
    }
    private void DoTurn(int turn, IgUnit.Side side)
    {
        if (side == IgUnit.Side.Team2)
        {
            // This script is registered on pauseByMission before the spawn coroutine is launched.
            IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
            // The round number is passed as a lambda, so it is read from the terminals whenever
            // the spawner calls it, not at this point.
            Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, () => IgSpawnList.SabotageRoundNumber(terminals)));
        }
    }

    protected override void OnDeserialized()
    {
        OnDeserializeSkirmish(spawnList);
    }
    public override int NumberEnabledChallenges()
    {
        return 2;
    }
    public override bool CanResurrectByPhoenixAnyAlly()
    {
        return false;
    }
    public override IgStats.MissionMode GetMode()
    {
        return IgStats.MissionMode.SkirmishOther;
    }
}
