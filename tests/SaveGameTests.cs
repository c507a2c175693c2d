using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

public class SaveGameTests
{

    const string Mission = "mex_mini_4";
    const string Scene = "MEX_Mission_mini_4";

    // A scene's objects are made inactive, their fields set, and then activated together, so that Awake
    // sees its fields set as in a loaded scene.
    static readonly List<GameObject> building = new List<GameObject>();

    static GameObject Obj(string name, GameObject parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.parent = parent.transform;
        else { go.SetActive(false); building.Add(go); }
        return go;
    }

    static void Activate()
    {
        foreach (GameObject go in building) go.SetActive(true);
        building.Clear();
    }


    const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static FieldInfo Field(Type type, string name)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(name, AnyField | BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        throw new MissingFieldException(type.Name, name);
    }

    static object Part(Type type, GameObject parent, string name)
    {
        GameObject go = Obj(name, parent);
        if (type == typeof(GameObject)) return go;
        if (typeof(MonoBehaviour).IsAssignableFrom(type)) go.AddComponent<MeshRenderer>();
        return go.AddComponent(type);
    }

    static void Parts(Component owner, params string[] fields)
    {
        foreach (string name in fields)
        {
            FieldInfo f = Field(owner.GetType(), name);
            f.SetValue(owner, Part(f.FieldType, owner.gameObject, name));
        }
    }

    static void Set(object target, string field, object value) { Field(target.GetType(), field).SetValue(target, value); }

    // The loading screen, made by the first scene and kept through every level load.
    static IgLoadingUI BuildLoadingUI()
    {
        GameObject go = Obj("LoadingUI");
        IgLoadingUI ui = go.AddComponent<IgLoadingUI>();
        Parts(ui, "tipsHelpText", "tipsText", "skillsTipsText", "itemsTipsText", "tipsIcon", "progress", "logo", "artLogo",
            "panel", "back", "artSprite", "artBackground", "artPanel", "artBackgroundPanel", "difficulty", "difficultyLabel",
            "tapToContinue", "errorGameData", "newHintPanel", "bundleLoadingPanel", "bundleLoadingError",
            "bundleLoadingButton", "errorGameDataButton", "selfCamera", "bundleLoadingButtonLabel");
        ui.skillsTipsIcons = new SimpleSprite[0];
        ui.sound = go.AddComponent<AudioSource>();
        Set(ui, "artTextures", new[] { "Blank" });
        Activate();
        return ui;
    }

    static T Part<T>(GameObject parent, string name) where T : Component
    {
        return Obj(name, parent).AddComponent<T>();
    }

    // The battle scene of the mission: the grid, the combat, the camera (made from its prefab by the
    // camera bounds), the AI, input, the mission script, the units placed on the field, and the game
    // object with its combat screen. The game object comes last: its Awake looks for the others.
    static void BuildBattle()
    {
        Obj("Input").AddComponent<IgInput>();
        IgGrid grid = Obj("Grid").AddComponent<IgGrid>();
        var cells = new List<IgGrid.Cell>();
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                cells.Add(new IgGrid.Cell { coord = new IgCoord(row, col) });
        grid.cells = cells.ToArray();
        GameObject combat = Obj("Combat");
        combat.AddComponent<StoreInformation>();
        combat.AddComponent<IgCombat>();
        Obj("Ai").AddComponent<IgAi>();
        Obj("SceneUI").AddComponent<IgSceneUI>();

        // Prefabs sit under an inactive holder: they don't run, and a copy of one (Instantiate) does.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        IgCamera camera = Obj("Camera", prefabs).AddComponent<IgCamera>();
        camera.common = new IgCamera.CommonParams();
        camera.motion = new IgCamera.MotionParams();
        camera.focus = new IgCamera.FocusParams();
        camera.userControl = new IgCamera.UserControlParams();
        GameObject bounds = Obj("Camera");
        bounds.AddComponent<IgCameraBounds>();
        bounds.GetComponent<IgSingletonPrefabRef>().prefab = camera.gameObject;
        bounds.GetComponent<IgSingletonPrefabRef>().singleton = "IgCamera";

        GameObject mission = Obj("_mission_");
        mission.AddComponent<StoreInformation>();
        mission.AddComponent<MEX_Mission_mini_4>();

        Unit("Assault", "CHA_Assault_1", IgUnit.Side.Team1, 0, 0);
        Unit("Bandit", "ENM_BanditFat", IgUnit.Side.Team2, 3, 3);

        GameObject game = Obj("Game");
        game.AddComponent<StoreInformation>();
        GameObject ui = Obj("CombatUI", game);
        IgCombatUI combatUI = ui.AddComponent<IgCombatUI>();
        combatUI.Notification = Part<IgNotificationUI>(ui, "Notification");
        combatUI.TaskPanel = Part<IgPullOutPanel>(ui, "TaskPanel");
        combatUI.CounterPanel = Part<IgPullOutPanel>(ui, "CounterPanel");
        combatUI.NextTurnButton = Part<IgNextTurnButton>(ui, "NextTurnButton");
        game.AddComponent<IgGame>();
        Activate();
    }

    static IgUnit Unit(string name, string statId, IgUnit.Side side, int row, int col)
    {
        GameObject go = Obj(name);
        go.AddComponent<StoreInformation>();
        go.transform.position = new Vector3(col + 0.5f, 0, row + 0.5f);
        IgUnit u = go.AddComponent<IgUnit>();
        u.SetDesc(new IgUnitDesc { statId = statId });
        u.side = side;
        return u;
    }

    // ---- running the game ----

    static List<string> errors;

    /// <summary>A clean world with its own data folder; the objects that the first scene leaves running (the
    /// application, its prefs and sound, the loading screen) are made again if an earlier test destroyed them.</summary>
    static IgLoadingUI StartGame()
    {
        EngineLoop.Reset();
        EngineLoop.PersistentDataPath = Path.Combine(Path.GetTempPath(), "savetest-" + Guid.NewGuid().ToString("N"));
        errors = new List<string>();
        Application.logMessageReceived += (text, stack, type) =>
        {
            if (type == LogType.Exception || type == LogType.Error) errors.Add(text + "\n" + stack);
        };
        IgApp.SkipLoadResources();
        Kept<IgApp>();
        Kept<IgPrefs>();
        Kept<IgAudioManager>();
        EngineLoop.Scenes[Scene] = BuildBattle;
        IgLoadingUI loading = BuildLoadingUI();
        EngineLoop.Frame();
        loading.Dismiss();
        Frames(() => !loading.isActive, 60);
        return loading;
    }

    // The engine makes these objects on first use only once a run (they are not made again while it
    // shuts down), so after an earlier test's reset they are made here as the first scene would hold them.
    static void Kept<T>() where T : MonoBehaviour
    {
        if (!IgSingletonMonoBehaviourAuto<T>.isInstantiated && UnityEngine.Object.FindObjectOfType(typeof(T)) == null)
            new GameObject(typeof(T).Name).AddComponent<T>();
    }

    static void Frames(Func<bool> done, int max)
    {
        for (int i = 0; i < max && !done(); i++)
            EngineLoop.Frame();
        Assert.True(done(), "not within " + max + " frames; errors: " + string.Join("\n", errors));
    }

    /// <summary>The missions screen's start of the mission, the player's choice of difficulty, and the frames
    /// until the battle runs and the game has saved it at the start of the player's turn.</summary>
    static void StartBattle(IgLoadingUI loading)
    {
        var p = new IgMissionParameters();
        p.mission = IgDatabase.i.GetMissionByIdentificator(Mission);
        p.SetupDefaultTeam();
        IgMissionLoader.LoadMission(p);
        Frames(() => loading.difficulty.gameObject.activeSelf && IgGame.isInstantiated, 300);
        loading.SendMessage("OnNormal");
        Frames(() => IgGame.i.gameState == IgGameState.COMBAT && IgGame.CheckCanContinueGame(), 300);
    }

    static IgUnit FindUnit(string name)
    {
        return Array.Find(IgUnit.units, u => u.name == name);
    }

    [Fact]
    public void ContinuingABattleBringsItBackAsItWasSaved()
    {
        IgLoadingUI loading = StartGame();
        try
        {
            StartBattle(loading);
            IgGame game = IgGame.i;
            IgUnit ally = FindUnit("Assault");
            IgPlayerProfile profile = IgPlayerProfile.i;

            // The battle goes on: the ally is hurt and moves, loot is picked up; then the game saves.
            ally.SetupHealth(63);
            ally.SetupPositionCoord(new IgCoord(1, 2));
            game.reward.lootMoney = 150;
            profile.AddMoney(70);
            int money = profile.GetCurrency(IgCurrency.Money);
            string uuid = IgGame.GameUUID();
            IgGame.NeedSaveMission();
            EngineLoop.Frame();
            Assert.False(game.needSaveMission);
            string save = IgPrefs.GetString(IgGame.saveGameProperty);
            // Stored through IgEncrypt's store: compressed and encrypted, no plain text of the level in it.
            Assert.StartsWith("ZipStreamEn1:", save);
            Assert.DoesNotContain(Scene, save);

            // Later changes are not in the save.
            ally.SetupHealth(20);
            game.reward.lootMoney = 400;
            profile.AddMoney(500);

            IgGame.ContinueGameLoadWithUI();
            Frames(() => IgGame.isInstantiated && IgGame.i != game && loading.tapToContinue.gameObject.activeSelf, 300);
            Assert.False(LevelSerializer.IsDeserializing);
            loading.SendMessage("OnContinue");
            Frames(() => !loading.isActive, 100);

            IgGame restored = IgGame.i;
            IgUnit restoredAlly = FindUnit("Assault");
            Assert.NotSame(ally, restoredAlly);
            Assert.Equal(IgGameState.COMBAT, restored.gameState);
            Assert.Equal(uuid, IgGame.GameUUID());
            Assert.Equal(Mission, restored.missionParams.mission.ident);
            Assert.Equal(IgMissionDifficulty.NORMAL, restored.missionParams.difficulty);
            Assert.Equal(150, restored.reward.lootMoney);
            Assert.Equal(63, restoredAlly.health);
            Assert.Equal(new IgCoord(1, 2), restoredAlly.coord);
            Assert.Equal(IgUnit.Side.Team1, restoredAlly.side);
            Assert.Equal(money, profile.GetCurrency(IgCurrency.Money));
            Assert.Contains(restoredAlly, IgCombat.i.playerTeam);
            Assert.Equal(0, IgGame.GetContinueGameTries());
            // The battle runs on and can be saved again.
            Assert.False(restored.isPaused);
            Assert.True(restored.CanSaveGame(false));
            Assert.Empty(errors);
        }
        finally
        {
            EngineLoop.Reset();
        }
    }
}
