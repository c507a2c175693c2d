using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Continuing a battle: the game started as host/ starts it (GameScenes), a battle of mex_mini_4 begun from the
/// main menu, saved by IgGame through LevelSerializer into IgEncrypt's encrypted store (the hooks that IgApp sets
/// through IgAppStatic), and continued by IgStartGame at the next start; a wrong save is refused.
/// </summary>
public class SaveGameTests : GameDriver
{
    const string Mission = "mex_mini_4";

    static List<string> errors;

    static IgLoadingUI loading { get { return IgSingletonMonoBehaviour<IgLoadingUI>.i; } }

    /// <summary>The start as host/ runs it (the errors that it logs are kept).</summary>
    static IgStartGame StartGame()
    {
        errors = new List<string>();
        Application.logMessageReceived += (text, stack, type) =>
        {
            if (type == LogType.Exception || type == LogType.Error) errors.Add(text + "\n" + stack);
        };
        GameScenes.Register();
        return GameScenes.BuildStart();
    }

    /// <summary>The battle continued has loaded: the player taps to continue (the loading screen's control).</summary>
    static void TapToContinue()
    {
        RunUntil(() => Application.loadedLevelName == GameScenes.BattleScene && loading.tapToContinue.gameObject.activeSelf, 600);
        Assert.False(LevelSerializer.IsDeserializing);
        Tap((IUIObject)loading.tapToContinue.GetComponentInChildren<UIButton>());
        RunUntil(() => !loading.isActive, 100);
    }

    /// <summary>A start after a continue that the battle has not saved since: IgStartGame's dialog asks, and the
    /// player taps its button (OnContinue or OnMainMenu).</summary>
    static void ResumeDialog(string button)
    {
        DataWorld.Restart();
        IgStartGame start = StartGame();
        RunUntil(() => IgSingletonMonoBehaviour<IgLoadingUI>.isInstantiated && !loading.isActive && start.dialog.gameObject.activeSelf && !start.dialog.IsTransitioning, 600);
        Tap((IUIObject)RalreVoManager.GetComponent<UIButton>(start.dialog.gameObject, button));
    }

    /// <summary>The missions screen's start of the mission, the player's choice of difficulty, and the
    /// frames until the battle runs and the game has saved it at the start of the player's turn.</summary>
    static void StartBattle()
    {
        var p = new IgMissionParameters();
        p.mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(Mission);
        // The team that the team screen sets up (the default team of a new profile).
        p.SetupDefaultTeam();
        IgMissionLoader.LoadMission(p);
        RunUntil(() => IgSingletonMonoBehaviour<IgGame>.isInstantiated && IgUnit.units.Length > 0
            && loading.difficulty.gameObject.activeSelf && !loading.difficulty.IsTransitioning, 300);
        // EASY: a difficulty above it opens once the mission is won.
        loading.diffBtns[1].OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
        RunUntil(() => game.gameState == IgGameState.COMBAT && IgGame.CheckCanContinueGame(), 300);
    }

    [Fact]
    public void ABattleSavedIsContinuedAtTheNextStartAsItWasSaved()
    {
        StartGame();
        RunUntil(() => GameScenes.MainMenuShown, 600);
        StartBattle();
        IgUnit ally = IgSingletonMonoBehaviour<IgCombat>.i.playerTeam[0];
        IgUnit enemy = IgUnit.FindAliveUnits(IgUnit.Side.Team2)[0];
        IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.i;

        // The battle goes on: the ally is hurt and moves, loot is picked up; then the game saves.
        string allyName = ally.name, enemyName = enemy.name;
        int units = IgUnit.units.Length;
        ally.SetupHealth(63);
        ally.SetupPositionCoord(new IgCoord(1, 3));
        enemy.SetupHealth(17);
        game.reward.lootMoney = 150;
        profile.AddMoney(70);
        int money = profile.GetCurrency(IgCurrency.Money);
        string uuid = IgGame.GameUUID();
        IgGame.NeedSaveMission();
        RunUntil(() => !game.needSaveMission, 100);
        string save = IgPrefs.GetString(IgGame.saveGameProperty);
        // Stored through IgEncrypt's level store: compressed and encrypted, none of the level readable.
        Assert.StartsWith("ZipStreamEn1:", save);
        Assert.DoesNotContain(allyName, save);

        // What happens after the save is not kept.
        ally.SetupHealth(20);
        game.reward.lootMoney = 400;
        profile.AddMoney(500);

        // The next start: IgStartGame finds the save and continues the battle.
        DataWorld.Restart();
        StartGame();
        TapToContinue();

        IgUnit restoredAlly = Array.Find(IgUnit.units, u => u.name == allyName);
        IgUnit restoredEnemy = Array.Find(IgUnit.units, u => u.name == enemyName);
        Assert.Equal(IgGameState.COMBAT, game.gameState);
        Assert.Equal(uuid, IgGame.GameUUID());
        Assert.Equal(Mission, game.missionParams.mission.ident);
        Assert.Equal(IgMissionDifficulty.EASY, game.missionParams.difficulty);
        Assert.Equal(150, game.reward.lootMoney);
        // The units that the battle spawned are made again from their prefab; the scene's spawn points, used up
        // in the saved battle, are gone.
        Assert.Equal(units, IgUnit.units.Length);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType(typeof(IgSpawn)));
        Assert.Equal(63, restoredAlly.health);
        Assert.Equal(new IgCoord(1, 3), restoredAlly.coord);
        Assert.Equal(IgUnit.Side.Team1, restoredAlly.side);
        Assert.Equal(17, restoredEnemy.health);
        Assert.Contains(restoredAlly, IgSingletonMonoBehaviour<IgCombat>.i.playerTeam);
        Assert.Equal(money, IgSingletonClassic<IgPlayerProfile>.i.GetCurrency(IgCurrency.Money));
        // The load finished (no failed try is left); the battle runs on, and its next save clears the tries.
        Assert.Equal(1, IgGame.GetContinueGameTries());
        Assert.False(game.isPaused);

        // The game ends before the battle saves again: the next start asks, and Continue loads the save again.
        ResumeDialog("OnContinue");
        TapToContinue();
        Assert.Equal(GameScenes.BattleScene, Application.loadedLevelName);
        Assert.Equal(63, Array.Find(IgUnit.units, u => u.name == allyName).health);
        Assert.Equal(2, IgGame.GetContinueGameTries());
        IgGame.NeedSaveMission();
        RunUntil(() => !game.needSaveMission, 100);
        Assert.Equal(0, IgGame.GetContinueGameTries());

        // Continued once more and left before it saves: at the next start Main menu drops the battle.
        DataWorld.Restart();
        StartGame();
        TapToContinue();
        ResumeDialog("OnMainMenu");
        RunUntil(() => GameScenes.MainMenuShown, 600);
        Assert.False(IgGame.CheckCanContinueGame());
        Assert.Equal(0, IgGame.GetContinueGameTries());
        Assert.Empty(errors);
    }

    [Fact]
    public void AWrongSaveIsRefusedAndTheGameGoesBackToTheMainMenu()
    {
        StartGame();
        RunUntil(() => GameScenes.MainMenuShown, 600);
        StartBattle();
        string save = IgPrefs.GetString(IgGame.saveGameProperty);

        const string prefix = "ZipStreamEn1:";
        byte[] payload = Convert.FromBase64String(save.Substring(prefix.Length));
        // A byte of the compressed level (past the store's random lead-in of at most 106 bytes).
        payload[200] ^= 0x5a;
        string[] wrong =
        {
            // changed on the way
            prefix + Convert.ToBase64String(payload),
            // saved on another device (another key)
            IgEncrypt.ReEncryptLevel(save, IgEncrypt.encryptionKey, "another device"),
            // in the store's unencrypted format, which is not taken
            "ZipStream:" + save.Substring(prefix.Length),
            "not a save",
        };
        for (int i = 0; i < wrong.Length; i++)
        {
            IgPrefs.SetString(IgGame.saveGameProperty, wrong[i]);
            Assert.False(IgGame.CheckCanContinueGame(), "wrong save " + i);
        }

        // A save made with the data of another version of the game is refused too.
        IgPrefs.SetString(IgGame.saveGameProperty, save);
        string version = LevelSerializer.LevelData.saveGameVersion;
        LevelSerializer.LevelData.saveGameVersion = version + "1";
        try { Assert.False(IgGame.CheckCanContinueGame()); }
        finally { LevelSerializer.LevelData.saveGameVersion = version; }
        Assert.True(IgGame.CheckCanContinueGame());

        // Continued all the same, the changed save loads nothing: it is dropped and the main menu loads.
        int builds = 0;
        EngineLoop.Scenes[GameScenes.BattleScene] = () => { builds++; GameScenes.BuildBattle(); };
        IgPrefs.SetString(IgGame.saveGameProperty, wrong[0]);
        IgGame.ContinueGameLoadWithUI();
        RunUntil(() => GameScenes.MainMenuShown, 600);
        Assert.Equal(0, builds);
        Assert.False(LevelSerializer.IsDeserializing);
        Assert.Equal("", IgPrefs.GetString(IgGame.saveGameProperty));
        Assert.False(IgGame.CheckCanContinueGame());
        Assert.Empty(errors);
    }
}
