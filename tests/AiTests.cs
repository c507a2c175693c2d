using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using UnityEngine;
using Xunit;

/// <summary>
/// The AI side's turn as the game plays it: the battle of host/Scenes.cs (GameScenes.BuildBattle: 8 x 8 cells, a wall
/// of fences between rows 2 and 3 from column 4 east; the team at (0,1) (0,2) (0,6), the bandits enemy0 at (4,1) and
/// enemy1 at (7,6)), started from the menus as tests/BattleTests.cs does. The player ends the turn (IgGame.OnNextTurn,
/// what the end-turn button does); IgAi plays Team2's turn and ends it, and the player's next turn begins. The AI sees
/// 10 cells (AiSettings) and hears 5; w_bandit reaches 4 cells and costs 3 of the bandit's 8 AP, a step costs 1.
/// A test may change the scene as its inspector would (spawns' cells, behaviours, squads, routes) before it starts.
/// </summary>
public class AiTests : GameDriver
{
    /// <summary>The game events of the last AI turn, with the cell of the unit that fired (a shot) or spotted.</summary>
    readonly List<KeyValuePair<IgGameEvent, IgCoord>> events = new List<KeyValuePair<IgGameEvent, IgCoord>>();

    /// <summary>From the start through the menus into the battle at EASY, until the player's first turn has begun;
    /// setUpScene changes the battle scene once it is built, before the battle starts.</summary>
    void StartBattle(Action setUpScene = null)
    {
        GameDriver.StartBattle(setUpScene);
        Assert.Equal(IgUnit.Side.Team1, combat.side);
        IgGameEvent.AddHandler(e =>
        {
            IgGameEvent.SkillUse use = e as IgGameEvent.SkillUse;
            IgGameEvent.Spotted spotted = e as IgGameEvent.Spotted;
            IgCoord at = use != null ? use.owner.coord : spotted != null ? Array.Find(IgUnit.units, u => Id(u) == spotted.spotterId).coord : IgCoord.invalid;
            events.Add(new KeyValuePair<IgGameEvent, IgCoord>(e, at));
        });
    }

    /// <summary>The player ends the turn; frames run until the player's next turn has begun and the battle is at
    /// rest. eachFrame runs after every frame meanwhile.</summary>
    void PlayAiTurn(Action eachFrame = null)
    {
        events.Clear();
        PlayEnemyTurn(eachFrame);
        Assert.Equal(new[] { IgUnit.Side.Team2, IgUnit.Side.Team1 }, Events<IgGameEvent.StartTurn>().Select(e => e.Key.side));
        Assert.Empty(exceptions);
    }

    IEnumerable<KeyValuePair<T, IgCoord>> Events<T>() where T : IgGameEvent
    {
        return events.Where(e => e.Key is T).Select(e => new KeyValuePair<T, IgCoord>((T)e.Key, e.Value));
    }

    /// <summary>The shots a unit fired of its own (return fire left out), with the cell it fired from.</summary>
    IEnumerable<KeyValuePair<IgGameEvent.SkillUse, IgCoord>> Shots(IgUnit unit)
    {
        return Events<IgGameEvent.SkillUse>().Where(e => e.Key.owner == unit && !e.Key.returnFire);
    }

    IEnumerable<KeyValuePair<IgGameEvent.Spotted, IgCoord>> Spotted(IgUnit spotter)
    {
        return Events<IgGameEvent.Spotted>().Where(e => e.Key.spotterId == Id(spotter));
    }

    /// <summary>The unit's id with the AI (what the Spotted event names), -1 for a unit that the AI doesn't know.</summary>
    static int Id(IgUnit unit)
    {
        var known = IgSingletonMonoBehaviour<IgAi>.i.GetUnitByIgUnit(unit);
        return known != null ? known.Id : -1;
    }
    static IgUnit[] Team { get { return IgUnit.FindAliveUnits(IgUnit.Side.Team1); } }
    static int DistanceToTeam(IgUnit unit) { return Team.Min(t => t.coord.ManhattanDistance(unit.coord)); }

    /// <summary>The weapon reaches the target from where the unit stands, whatever points it has left.</summary>
    static bool InReach(IgUnit unit, IgUnit target)
    {
        return (combat.CanUseSkill(unit.parms.primary, target, IgCoord.invalid) & ~IgCombat.CantUseSkill.NotEnoughAP) == IgCombat.CantUseSkill.None;
    }

    /// <summary>The layout of the patrol tests: the team stands south of the wall, east of its end, at (0,5) (0,7)
    /// (0,6); enemy1 north of it at (7,6) patrols (7,4) then (6,7), a route from which none of the team is seen
    /// (the wall is between) or heard (6 cells and more).</summary>
    static readonly IgCoord[] route = { new IgCoord(7, 4), new IgCoord(6, 7) };

    static void PatrolBehindTheWall()
    {
        Spawn("team0").transform.position = Center(0, 5);
        Spawn("team1").transform.position = Center(0, 7);
        IgSpawn patrol = Spawn("enemy1");
        patrol.behaviourType = BehaviourType.Patrol;
        patrol.personalRoute = new GameObject("route").AddComponent<IgPatrolRoute>();
        typeof(IgPatrolRoute).GetField("points", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(patrol.personalRoute, route.Select(c => IgGrid.i.CalcCellCenter(c)).ToArray());
    }

    [Fact]
    public void OnTheAiTurnAnEnemyThatSeesTheTeamFiresFromWhereItReachesAnotherWalksToWhereItWillAndThePlayersTurnFollows()
    {
        StartBattle();
        IgUnit enemy0 = Unit("enemy0"), enemy1 = Unit("enemy1");
        int enemy1Distance = DistanceToTeam(enemy1);

        PlayAiTurn();

        // Both saw the team and are ready to fight; from its cell enemy1 saw all but the grenadier at (0,6), whom the
        // wall hides.
        Assert.Equal(new[] { Id(Unit("team0")), Id(Unit("team1")) }, Spotted(enemy1).Where(e => e.Value == new IgCoord(7, 6)).Select(e => e.Key.spottedId).OrderBy(i => i));
        Assert.All(new[] { enemy0, enemy1 }, u => Assert.Equal(PerceptionState.ReadyToFight, u.perceptionState));
        // enemy0, 4 cells from the assault, fired at it from its own cell.
        var shots = Shots(enemy0).ToArray();
        Assert.NotEmpty(shots);
        Assert.All(shots, s => Assert.Equal(new IgCoord(4, 1), s.Value));
        Assert.All(shots, s => Assert.Contains(Unit("team0"), s.Key.targets));
        // enemy1, out of reach, walked toward the team, to a cell from which its weapon reaches one of them.
        Assert.True(DistanceToTeam(enemy1) < enemy1Distance);
        Assert.Contains(Team, t => InReach(enemy1, t));

        // The player's turn 1: the team's points are refilled and the input is the player's.
        Assert.Equal(1, combat.turn);
        Assert.True(combat.IsControledByPlayer(combat.side));
        Assert.All(Team, t => Assert.Equal(t.fullAp, t.ap));
    }

    [Fact]
    public void APatrolThatSeesNoOneBehindTheWallWalksItsRouteToTheEndThenTurnsOnAUnitThatStepsIntoSight()
    {
        StartBattle(() =>
        {
            PatrolBehindTheWall();
            // enemy0 sees the team from the west; in dummy mode it does nothing.
            Spawn("enemy0").dummyMode = true;
        });
        IgUnit patrol = Unit("enemy1");
        var walked = new List<IgCoord> { patrol.coord };

        PlayAiTurn(() => { if (walked.Last() != patrol.coord) walked.Add(patrol.coord); });

        // It went to the route's first point and on to its last, one step at a time, and told the mission that its
        // patrol is over; it saw no one and fired at no one.
        Assert.Contains(route[0], walked);
        Assert.Equal(route[1], walked.Last());
        Assert.True(walked.Zip(walked.Skip(1), (a, b) => a.ManhattanDistance(b)).All(d => d == 1));
        Assert.Equal(8 - (walked.Count - 1), patrol.ap);
        Assert.Equal(new[] { patrol }, Events<IgGameEvent.FinishBehavior>().Select(e => e.Key.unit.Unit.IgUnit));
        Assert.Empty(Spotted(patrol));
        Assert.Empty(Shots(patrol));
        Assert.Equal(PerceptionState.Calm, patrol.perceptionState);

        // The player walks the assault out west of the wall's end, into the patrol's sight.
        IgUnit assault = Unit("team0");
        Walk(assault, new IgCoord(2, 2));
        int distance = patrol.coord.ManhattanDistance(assault.coord);

        PlayAiTurn();

        // The patrol spotted it, got ready to fight, came closer and fired at it.
        Assert.Equal(new[] { Id(assault) }, Spotted(patrol).Select(e => e.Key.spottedId));
        Assert.Equal(PerceptionState.ReadyToFight, patrol.perceptionState);
        Assert.True(patrol.coord.ManhattanDistance(assault.coord) < distance);
        Assert.Contains(Shots(patrol), s => s.Key.targets.Contains(assault));
    }

    [Fact]
    public void APatrolAlarmedByItsSquadLeavesItsRouteForTheTargetsThatTheSquadKnows()
    {
        StartBattle(() =>
        {
            PatrolBehindTheWall();
            // enemy0, in the patrol's squad, stands at the west end of the north row: it sees the team, too far for a
            // shot this turn.
            IgSpawn scout = Spawn("enemy0");
            scout.transform.position = Center(7, 0);
            scout.squad = "bandits";
            Spawn("enemy1").squad = "bandits";
        });
        IgUnit enemy0 = Unit("enemy0"), patrol = Unit("enemy1");
        int distance = DistanceToTeam(patrol);
        int spottedWhenAlarmed = -1;

        PlayAiTurn(() =>
        {
            if (spottedWhenAlarmed < 0 && patrol.perceptionState == PerceptionState.ReadyToFight)
                spottedWhenAlarmed = Spotted(patrol).Count();
        });

        // enemy0 saw the team; the squad acts member after member (in the order they joined, which the spawns'
        // order decides), and after a member's action the patrol was alarmed before it had seen anyone itself. It then
        // left its route (it neither ended it nor stands at its end) for the targets that the squad knows.
        Assert.NotEmpty(Spotted(enemy0));
        Assert.Equal(PerceptionState.ReadyToFight, enemy0.perceptionState);
        Assert.Equal(0, spottedWhenAlarmed);
        Assert.True(DistanceToTeam(patrol) < distance);
        Assert.NotEqual(route[1], patrol.coord);
        Assert.Empty(Events<IgGameEvent.FinishBehavior>());
    }

    [Fact]
    public void AnEnemyInSmokeGoesOutToFireOnlyWhereItsPointsBringItBackIntoTheSmokeAfterTheShot()
    {
        StartBattle(() =>
        {
            // enemy0 fires from smoke; in smoke it sees no one, and learns of the team from enemy1 of its squad, which
            // sees the assault and the sniper from its cell and, in dummy mode, does nothing.
            IgSpawn smoker = Spawn("enemy0");
            smoker.transform.position = Center(7, 1);
            smoker.behaviourType = BehaviourType.AttackFromSmoke;
            smoker.squad = "bandits";
            IgSpawn spotter = Spawn("enemy1");
            spotter.squad = "bandits";
            spotter.dummyMode = true;
        });
        IgUnit enemy0 = Unit("enemy0");
        // The smoke that a mission lays (of no side, for good) on enemy0's cell.
        IgSkill smoke = IgSkill.CreateSkill(IgDatabase.i.FindSkill("permanent_smoke"), IgSkill.Type.Other, null, null);
        smoke.CalculateParametersFull();
        combat.AddDropObject(smoke, enemy0.coord);

        PlayAiTurn();

        // From (7,1) its weapon reaches the assault at (0,1) 3 cells out: 3 there, the shot and 3 back are 9 of its 8
        // AP. It stayed in the smoke and did not fire.
        Assert.Equal(new IgCoord(7, 1), enemy0.coord);
        Assert.Empty(Shots(enemy0));

        // enemy0 is put in smoke at (6,1): from there the trip is 2 there, the shot and 2 back, and it fired from (4,1)
        // and came back.
        Walk(enemy0, new IgCoord(6, 1));
        combat.AddDropObject(smoke, enemy0.coord);

        PlayAiTurn();

        Assert.NotEmpty(Shots(enemy0));
        Assert.All(Shots(enemy0), s => Assert.Equal(new IgCoord(4, 1), s.Value));
        Assert.Equal(new IgCoord(6, 1), enemy0.coord);
        Assert.Equal(8 - 2 - 3 - 2, enemy0.ap);
    }
}
