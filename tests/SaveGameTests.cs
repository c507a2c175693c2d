using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class SaveGameTests
{
    readonly ITestOutputHelper output;
    public SaveGameTests(ITestOutputHelper output) { this.output = output; }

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

    static void BuildBattle()
    {
        GameObject game = Obj("Game");
        game.AddComponent<StoreInformation>();
        GameObject ui = Obj("CombatUI", game);
        IgCombatUI combatUI = ui.AddComponent<IgCombatUI>();
        combatUI.Notification = Part<IgNotificationUI>(ui, "Notification");
        combatUI.TaskPanel = Part<IgPullOutPanel>(ui, "TaskPanel");
        combatUI.CounterPanel = Part<IgPullOutPanel>(ui, "CounterPanel");
        combatUI.NextTurnButton = Part<IgNextTurnButton>(ui, "NextTurnButton");
        game.AddComponent<IgGame>();
        GameObject grid = Obj("Grid");
        grid.AddComponent<IgGrid>();
        GameObject combat = Obj("Combat");
        combat.AddComponent<StoreInformation>();
        combat.AddComponent<IgCombat>();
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
        Obj("Ai").AddComponent<IgAi>();
        Obj("Input").AddComponent<IgInput>();
        Obj("SceneUI").AddComponent<IgSceneUI>();
        GameObject mission = Obj("_mission_");
        mission.AddComponent<MEX_Mission_mini_4>();
        GameObject unit = Obj("Assault");
        unit.AddComponent<StoreInformation>();
        IgUnit u = unit.AddComponent<IgUnit>();
        u.Init(new IgUnitDesc { statId = "CHA_Assault_1" }, IgUnit.Side.Team1, new Vector3(0.5f, 0, 0.5f), 0f, "ally1");
        Activate();
    }

    [Fact]
    public void Explore()
    {
        EngineLoop.Reset();
        EngineLoop.PersistentDataPath = Path.Combine(Path.GetTempPath(), "savetest-" + Guid.NewGuid().ToString("N"));
        var logs = new List<string>();
        var seen = new HashSet<string>();
        Application.LogCallback cb = (t, s, type) => { if (type == LogType.Log) return; string e = type + ": " + t + "\n" + string.Join("\n", System.Linq.Enumerable.Take(s.Split('\n'), 4)); if (seen.Add(e)) logs.Add(e); };
        Application.logMessageReceived += cb;
        try
        {
            IgApp.SkipLoadResources();
            var app = IgApp.i;
            EngineLoop.Scenes[Scene] = BuildBattle;
            IgLoadingUI loading = BuildLoadingUI();
            EngineLoop.Frame();
            loading.Dismiss();
            for (int i = 0; i < 30; i++) EngineLoop.Frame();
            logs.Add("loading active " + loading.isActive);
            var p = new IgMissionParameters();
            p.mission = IgDatabase.i.GetMissionByIdentificator(Mission);
            p.SetupDefaultTeam();
            IgMissionLoader.LoadMission(p);
            for (int i = 0; i < 120; i++) EngineLoop.Frame();
            logs.Add("scene " + Application.loadedLevelName + " game " + IgGame.isInstantiated);
            loading.SendMessage("OnNormal");
            for (int i = 0; i < 120; i++) EngineLoop.Frame();
            logs.Add("scene=" + Application.loadedLevelName + " game=" + IgGame.isInstantiated + " objs=" + string.Join(",", System.Linq.Enumerable.Select(GameObject.FindObjectsOfType(typeof(GameObject)), o => o.name)));
            logs.Add("state " + IgGame.i.gameState);
        }
        finally
        {
            Application.logMessageReceived -= cb;
            File.WriteAllLines("/tmp/savetest/log.txt", logs);
            EngineLoop.Reset();
        }
    }
}
