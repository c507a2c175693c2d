using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class AiTests : IDisposable
{
    readonly string dir;
    readonly List<string> exceptions = new List<string>();
    readonly ITestOutputHelper output;
    readonly List<IgGameEvent> events = new List<IgGameEvent>();

    public AiTests(ITestOutputHelper output)
    {
        this.output = output;
        dir = DataWorld.Fresh();
        Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception || type == LogType.Error) exceptions.Add(type + " " + text + "\n" + stack); };
    }

    public void Dispose()
    {
        DataWorld.Restart();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    static IgGame game { get { return IgSingletonMonoBehaviour<IgGame>.i; } }
    static IgCombat combat { get { return IgSingletonMonoBehaviour<IgCombat>.i; } }
    static IgAi ai { get { return IgSingletonMonoBehaviour<IgAi>.i; } }

    static void RunUntil(Func<bool> done, int maxFrames = 1000, Action eachFrame = null)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
        {
            EngineLoop.Frame();
            if (eachFrame != null) eachFrame();
        }
        Assert.True(done(), "not reached within " + maxFrames + " frames");
    }

    void StartBattle(Action setUpScene = null)
    {
        GameScenes.Register();
        if (setUpScene != null)
            EngineLoop.Scenes[GameScenes.BattleScene] = () => { GameScenes.BuildBattle(); setUpScene(); };
        GameScenes.BuildStart();
        RunUntil(() => GameScenes.MainMenuShown);
        IgSingletonClassic<IgPlayerProfile>.i.team = new[] { "CHA_Assault_1", "CHA_Sniper_1", "CHA_Grenade_1" };
        IgMissionLoader.Parameters = new IgMissionParameters { mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator("mex_mini_4") };
        IgMissionLoader.Parameters.SetupTeam();
        IgMissionLoader.LoadMissionWithDefaultParameters();
        IgLoadingUI loading = IgSingletonMonoBehaviour<IgLoadingUI>.i;
        RunUntil(() => Application.loadedLevelName == GameScenes.BattleScene && loading.difficulty.gameObject.activeSelf);
        loading.diffBtns[(int)(IgMissionDifficultyIndex)IgMissionDifficulty.EASY].OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
        RunUntil(() => game.gameState == IgGameState.COMBAT && !loading.isActive && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled);
        IgGameEvent.AddHandler(events.Add);
    }

    static IgUnit Unit(string name) { return Array.Find(IgUnit.units, u => u.name == name); }
    static IgSpawn Spawn(string name) { return GameObject.Find(name).GetComponent<IgSpawn>(); }

    /// <summary>The player ends the turn (as the end-turn button does); the AI plays its side's turn, and the
    /// frames run until the player's next turn has begun. track is called every frame meanwhile.</summary>
    void PlayAiTurn(Action track = null)
    {
        int turn = combat.turn;
        events.Clear();
        game.OnNextTurn();
        RunUntil(() => combat.side == IgUnit.Side.Team1 && combat.turn == turn + 1 && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && game.IsIdle(), 3000, track);
    }

    void Dump(string what)
    {
        output.WriteLine("== " + what + " side " + combat.side + " turn " + combat.turn);
        foreach (var u in IgUnit.units) output.WriteLine(u.name + " " + u.statId + " " + u.side + " (" + u.coord.row + "," + u.coord.col + ") hp " + u.health + " ap " + u.ap + " arm " + u.stateArmor + " beh " + u.behaviourType + " perc " + u.perceptionState);
        foreach (var e in events)
        {
            if (e is IgGameEvent.SkillUse su) output.WriteLine("use " + su.owner.name + " " + su.skill.id + " -> " + string.Join(",", Array.ConvertAll(su.targets ?? new IgUnit[0], t => t.name)) + (su.returnFire ? " rf" : "") + " at (" + su.owner.coord.row + "," + su.owner.coord.col + ")");
            else if (e is IgGameEvent.Spotted s) output.WriteLine("spot " + s.spotterId + "->" + s.spottedId);
            else if (e is IgGameEvent.StartTurn st) output.WriteLine("start " + st.side);
            else if (e is IgGameEvent.FinishBehavior fb) output.WriteLine("finish " + fb.unit.Unit.IgUnit.name);
        }
        foreach (var l in exceptions) output.WriteLine(l);
    }

    static void Walk(IgUnit unit, IgCoord goal)
    {
        var details = new IgCombat.PathDetails();
        Assert.True(combat.BuildPath(unit, IgGrid.i.FindCellIndexById(goal.id), details));
        Assert.True(combat.TryFollowPath(unit, details));
        RunUntil(() => game.IsIdle());
        Assert.Equal(goal, unit.coord);
    }

    [Fact]
    public void Probe2()
    {
        var route = new[] { new IgCoord(7, 4), new IgCoord(6, 7) };
        StartBattle(() =>
        {
            Spawn("enemy0").transform.position = IgGrid.i.CalcCellCenter(new IgCoord(7, 0));
            Spawn("enemy0").squad = "S";
            IgSpawn patrol = Spawn("enemy1");
            patrol.squad = "S";
            patrol.behaviourType = BehaviourType.Patrol;
            GameObject go = new GameObject("route");
            patrol.personalRoute = go.AddComponent<IgPatrolRoute>();
            typeof(IgPatrolRoute).GetField("points", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(patrol.personalRoute, Array.ConvertAll(route, c => IgGrid.i.CalcCellCenter(c)));
            Spawn("team0").transform.position = IgGrid.i.CalcCellCenter(new IgCoord(0, 5));
            Spawn("team1").transform.position = IgGrid.i.CalcCellCenter(new IgCoord(0, 7));
        });
        Dump("start");
        IgUnit e1 = Unit("enemy1");
        var cells = new List<string>();
        PlayAiTurn(() => { string c = e1.coord.row + "," + e1.coord.col + ":" + e1.perceptionState; if (cells.Count == 0 || cells[cells.Count - 1] != c) cells.Add(c); });
        Dump("after1");
        output.WriteLine(string.Join(" ", cells));
        cells.Clear();
        PlayAiTurn(() => { string c = e1.coord.row + "," + e1.coord.col + ":" + e1.perceptionState; if (cells.Count == 0 || cells[cells.Count - 1] != c) cells.Add(c); });
        Dump("after2");
        output.WriteLine(string.Join(" ", cells));
    }

    [Fact]
    public void Probe()
    {
        var route = new[] { new IgCoord(7, 4), new IgCoord(6, 7) };
        StartBattle(() =>
        {
            Spawn("enemy0").dummyMode = true;
            IgSpawn patrol = Spawn("enemy1");
            patrol.behaviourType = BehaviourType.Patrol;
            GameObject go = new GameObject("route");
            patrol.personalRoute = go.AddComponent<IgPatrolRoute>();
            typeof(IgPatrolRoute).GetField("points", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(patrol.personalRoute, Array.ConvertAll(route, c => IgGrid.i.CalcCellCenter(c)));
            Spawn("team0").transform.position = IgGrid.i.CalcCellCenter(new IgCoord(0, 5));
            Spawn("team1").transform.position = IgGrid.i.CalcCellCenter(new IgCoord(0, 7));
        });
        Dump("start");
        IgUnit e1 = Unit("enemy1");
        var cells = new List<string>();
        PlayAiTurn(() => { string c = e1.coord.row + "," + e1.coord.col; if (cells.Count == 0 || cells[cells.Count - 1] != c) cells.Add(c); });
        Dump("after1");
        output.WriteLine(string.Join(" ", cells));
        Walk(Unit("team0"), new IgCoord(2, 2));
        PlayAiTurn();
        Dump("after2");
        output.WriteLine("ids " + ai.GetUnitByIgUnit(e1).Id + " team0 " + ai.GetUnitByIgUnit(Unit("team0")).Id);
    }
}
