using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// What the tests that run the game share. Each test starts on a fresh game world (DataWorld.Fresh), and when it
/// ends the world is started again and its data folder removed. The game is started as host/ starts it (GameScenes),
/// and the player's taps reach the controls through their OnInput, as the GUI library's pointer polling would
/// deliver them.
/// </summary>
public abstract class GameDriver : IDisposable
{
    /// <summary>The test's data folder.</summary>
    protected readonly string dir = DataWorld.Fresh();

    public void Dispose()
    {
        DataWorld.Restart();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    protected static IgGame game { get { return IgSingletonMonoBehaviour<IgGame>.i; } }
    protected static IgCombat combat { get { return IgSingletonMonoBehaviour<IgCombat>.i; } }
    protected static IgPlayerProfile Profile { get { return IgSingletonClassic<IgPlayerProfile>.i; } }
    protected static IgMainMenu_Logic Menu { get { return IgSingletonMonoBehaviour<IgMainMenu_Logic>.i; } }
    protected static List<string> exceptions { get { return DataWorld.Exceptions; } }

    protected static void NoExceptions()
    {
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    /// <summary>Frames until done; eachFrame runs after every frame meanwhile.</summary>
    protected static void RunUntil(Func<bool> done, int maxFrames = 1000, Action eachFrame = null)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
        {
            EngineLoop.Frame();
            if (eachFrame != null)
                eachFrame();
        }
        Assert.True(done(), "not reached within " + maxFrames + " frames\n" + string.Join("\n", exceptions));
    }

    protected static void RunSeconds(float seconds)
    {
        for (int i = 0; i < seconds * 30; i++)
            EngineLoop.Frame();
    }

    /// <summary>A tap on the control of the button: the pointer goes down and comes up on it. The GUI library
    /// delivers no input while the UI manager has it locked.</summary>
    protected static void Tap(RalreVoInputHelper button)
    {
        Tap(button.Control);
    }

    protected static void Tap(IUIObject control)
    {
        Assert.NotNull(control);
        Assert.False(UIManager.instance.blockInput, "input is locked");
        var ptr = new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.PRESS, pressObject = control, targetObj = control };
        control.OnInput(ptr);
        ptr.evt = POINTER_INFO.INPUT_EVENT.TAP;
        control.OnInput(ptr);
    }

    /// <summary>The player taps the field (taps times in a row) on the cell's centre as the camera shows it, once the
    /// camera is at rest: the pointer (the engine's Input) goes down there for a frame and comes up for a frame.</summary>
    protected static void TapCell(IgCoord cell, int taps = 1)
    {
        RunUntil(() => IgSingletonMonoBehaviour<IgCamera>.i.IsIdle());
        Input.mousePosition = IgCamera.getCamera.WorldToScreenPoint(IgGrid.i.CalcCellCenterWithHeight(cell));
        for (int i = 0; i < taps; i++)
        {
            Input.SetMouseButton(true);
            EngineLoop.Frame();
            Input.SetMouseButton(false);
            EngineLoop.Frame();
        }
    }

    /// <summary>The tag's text in the language's table; a tag that the table lacks (the screen would show the tag
    /// itself) fails the test.</summary>
    protected static string Text(IgLocalizationTag tag)
    {
        Assert.True(IgSingletonClassic<IgLocalization>.i.IsString(tag), tag + " is not in the table");
        return IgSingletonClassic<IgLocalization>.i.GetString(tag);
    }

    /// <summary>A field that the scene sets (in the inspector) and the object keeps to itself.</summary>
    protected static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>The player has done the tutorial (skipped, as the tutorial's battle offers) and prepare changes the
    /// profile further; the profile is saved and the game starts again on it.</summary>
    protected static void SkipTutorial(Action prepare = null)
    {
        Profile.SkipTutorial(null);
        if (prepare != null)
            prepare();
        Profile.Save();
        DataWorld.Restart();
    }

    /// <summary>The game starts as host/ starts it; frames run until the main screen's buttons have come in.
    /// setUpBattleScene changes the battle scene once it is built (as its inspector would).</summary>
    protected static void StartGame(Action setUpBattleScene = null)
    {
        GameScenes.Register();
        if (setUpBattleScene != null)
            EngineLoop.Scenes[GameScenes.BattleScene] = () => { GameScenes.BuildBattle(); setUpBattleScene(); };
        GameScenes.BuildStart();
        RunUntil(() => GameScenes.MainMenuShown && Menu.demoLogic.isIdle, 600);
        NoExceptions();
    }

    /// <summary>Play, the first country's tab, and GO on its first mission: the team screen for mex_p1.</summary>
    protected static void GoToTeamScreen()
    {
        Tap(Menu.demoLogic.playbtn);
        RunSeconds(1f);
        Tap(RalreVoManager.GetComponent<RalreVoInputHelper>(Menu.missionsLogic.packButtons.Single(b => b.id == IgDatabase.MissionPack.Ident.MEX).obj));
        RunSeconds(1f);
        Tap(Menu.missionsLogic.goButton);
        RunSeconds(3f);
        NoExceptions();
        Assert.Equal(IgMainMenu_Logic.SCREEN.TEAM, Menu.state);
        Assert.Equal("mex_p1", IgMissionLoader.Parameters.mission.ident);
    }

    /// <summary>The mission started with the team as the team screen's GO starts it (IgMissionLoader).</summary>
    protected static void LoadMission(string mission, string variant = null)
    {
        Profile.team = new[] { "CHA_Assault_1", "CHA_Sniper_1", "CHA_Grenade_1" };
        IgMissionLoader.Parameters = new IgMissionParameters { mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(mission), specialVariant = variant };
        IgMissionLoader.Parameters.SetupTeam();
        IgMissionLoader.LoadMissionWithDefaultParameters();
    }

    /// <summary>From the start to the main menu (where inMenu runs), then mex_mini_4 started from the team screen;
    /// the scene loads (setUpScene changes it once it is built), onLoadingScreen runs, EASY is tapped on the loading
    /// screen, and the battle runs until the player's first turn has begun.</summary>
    protected static void StartBattle(Action setUpScene = null, Action inMenu = null, Action onLoadingScreen = null)
    {
        StartGame(setUpScene);
        if (inMenu != null)
            inMenu();
        LoadMission("mex_mini_4");
        IgLoadingUI loading = IgSingletonMonoBehaviour<IgLoadingUI>.i;
        RunUntil(() => Application.loadedLevelName == GameScenes.BattleScene && loading.difficulty.gameObject.activeSelf);
        if (onLoadingScreen != null)
            onLoadingScreen();
        Tap((IUIObject)loading.diffBtns[(int)(IgMissionDifficultyIndex)IgMissionDifficulty.EASY]);
        RunUntil(() => game.gameState == IgGameState.COMBAT && !loading.isActive && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled);
    }

    /// <summary>The player ends the turn (what the end-turn button does); frames run until the player's next turn
    /// has begun and the battle is at rest. eachFrame runs after every frame meanwhile.</summary>
    protected static void PlayEnemyTurn(Action eachFrame = null)
    {
        int turn = combat.turn;
        game.OnNextTurn();
        RunUntil(() => combat.side == IgUnit.Side.Team1 && combat.turn == turn + 1 && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && game.IsIdle(false, false), 3000, eachFrame);
    }

    /// <summary>The player taps the end screen's back button, a second apart when it takes input, until the screen
    /// has gone and the battle scene is left.</summary>
    protected static void BackUntilLeft(IgMissionEndMenu end)
    {
        for (int i = 0; i < 10 && Application.loadedLevelName != GameScenes.MainMenuScene; i++)
        {
            if (end != null && end.backButton.gameObject.activeInHierarchy && !UIManager.instance.blockInput)
                Tap(end.backButton.Control);
            for (int f = 0; f < 30 && Application.loadedLevelName != GameScenes.MainMenuScene; f++)
                EngineLoop.Frame();
        }
        Assert.Equal(GameScenes.MainMenuScene, Application.loadedLevelName);
    }

    protected static IgUnit Unit(string spawn) { return Array.Find(IgUnit.units, u => u.name == spawn); }
    protected static Vector3 Center(int row, int col) { return IgGrid.i.CalcCellCenter(new IgCoord(row, col)); }
    protected static IgSpawn Spawn(string name) { return GameObject.Find(name).GetComponent<IgSpawn>(); }

    protected static IgCombat.PathDetails Path(IgUnit unit, IgCoord goal)
    {
        var details = new IgCombat.PathDetails();
        Assert.True(combat.BuildPath(unit, IgGrid.i.FindCellIndexById(goal.id), details));
        return details;
    }

    /// <summary>The unit walks the path to the goal; frames run until the battle is at rest.</summary>
    protected static void Walk(IgUnit unit, IgCoord goal)
    {
        Assert.True(combat.TryFollowPath(unit, Path(unit, goal)));
        RunUntil(() => game.IsIdle(false, false));
    }
}
