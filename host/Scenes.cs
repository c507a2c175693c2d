// The scenes' stand-in: the objects that the game's scenes would hold, made from the game's own classes with
// blank placeholders for art (a part is an empty object with its component and a renderer that draws nothing).
// The first scene holds IgStartGame with its inspector fields; the main menu scene ("MainMenu_end_version",
// which Application.LoadLevel switches to) holds IgMainMenu_Logic and the screens that it opens.
// host/Program.cs and the tests (tests/StartTests.cs) share it.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class GameScenes
{
	public const string MainMenuScene = "MainMenu_end_version";

	const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	// A scene's objects are made inactive, their fields set, and then activated together, so that Awake
	// sees its fields set as in a loaded scene.
	static readonly List<GameObject> building = new List<GameObject>();
	// Prefabs sit active under an inactive holder: they don't run, and a copy of one (Instantiate) does.
	static GameObject prefabs;

	/// <summary>The run of host/: the first scene, the main menu's builder, and frames until the main menu is shown
	/// (its logic has started and dismissed the loading screen); a few frames later, or in the last of maxFrames,
	/// the application quits (the game saves on quit). Returns the number of frames run.</summary>
	public static int Run(int maxFrames)
	{
		EngineLoop.Scenes[MainMenuScene] = BuildMainMenu;
		BuildStart();
		int frames = 0;
		int shownAt = -1;
		while (!EngineLoop.QuitRequested)
		{
			if (frames >= maxFrames - 1 || (shownAt >= 0 && frames >= shownAt + 5))
				Application.Quit();
			frames += EngineLoop.Run(1);
			if (shownAt < 0 && MainMenuShown)
				shownAt = frames;
		}
		return frames;
	}

	/// <summary>True once the main menu scene is loaded, its logic has started and the loading screen is gone.</summary>
	public static bool MainMenuShown
	{
		get
		{
			return Application.loadedLevelName == MainMenuScene
				&& IgSingletonMonoBehaviour<IgMainMenu_Logic>.isInstantiated
				&& IgSingletonMonoBehaviour<IgLoadingUI>.isInstantiated
				&& !IgSingletonMonoBehaviour<IgLoadingUI>.i.isActive;
		}
	}

	// ---- the first scene ----

	/// <summary>The first scene: the object with IgStartGame, its resume dialog and sound, and the prefabs of the
	/// loading screen and the message box.</summary>
	public static IgStartGame BuildStart()
	{
		GameObject root = Root("StartGame");
		IgStartGame start = root.AddComponent<IgStartGame>();
		start.sound = root.AddComponent<AudioSource>();
		start.dialog = Part<UIPanel>(root, "dialog");
		start.loadingUIPrefab = LoadingUIPrefab();
		start.messageBoxPrefab = MessageBoxPrefab();
		Activate();
		return start;
	}

	static GameObject LoadingUIPrefab()
	{
		GameObject go = Prefab("LoadingUI");
		IgLoadingUI ui = go.AddComponent<IgLoadingUI>();
		Parts(ui, "tipsHelpText", "tipsText", "skillsTipsText", "itemsTipsText", "tipsIcon", "progress", "logo", "artLogo",
			"panel", "back", "artSprite", "artBackground", "artPanel", "artBackgroundPanel", "difficulty", "difficultyLabel",
			"tapToContinue", "errorGameData", "newHintPanel", "bundleLoadingPanel", "bundleLoadingError",
			"bundleLoadingButton", "errorGameDataButton", "selfCamera");
		ui.skillsTipsIcons = new SimpleSprite[0];
		ui.sound = go.AddComponent<AudioSource>();
		// The button's label sits under the button, as the loading screen hides the label's parent.
		Set(ui, "bundleLoadingButtonLabel", Part<SpriteText>(((Component)Get(ui, "bundleLoadingButton")).gameObject, "label"));
		// One art image name; no such texture ships, so the art stays blank.
		Set(ui, "artTextures", new[] { "Blank" });
		return go;
	}

	static GameObject MessageBoxPrefab()
	{
		GameObject go = Prefab("MessageBox");
		IgMessageBoxDialog box = go.AddComponent<IgMessageBoxDialog>();
		Parts(box, "panel", "cameraUI", "text", "listSprite", "scrollList", "informationTitle", "nonTitleObject");
		box.dialogButons = new IgMessageBoxDialog.DialogButtons[0];
		box.informations = new IgMessageBoxDialog.Information[0];
		return go;
	}

	// ---- the main menu scene ----

	/// <summary>The main menu scene: the GUI manager, IgMainMenu_Logic with its main screen, mission and team screens
	/// and the notification of achievements.</summary>
	public static void BuildMainMenu()
	{
		Root("RalreVoManager").AddComponent<RalreVoManager>();

		GameObject root = Root("MainMenu");
		IgMainMenu_Logic logic = root.AddComponent<IgMainMenu_Logic>();
		logic.noMainPanels = new UIPanel[0];
		logic.notification_place = Child(root, "notification_place");
		Parts(Part<IgNotificationUI>(logic.notification_place, "notification"), "panel", "title", "description", "icon");
		logic.demoLogic = MainScreen(root);
		logic.missionsLogic = MissionsScreen(root);
		logic.teamLogic = TeamScreen(root);
		Activate();
	}

	static IgDemoMainMenu_Logic MainScreen(GameObject root)
	{
		IgDemoMainMenu_Logic main = Part<IgDemoMainMenu_Logic>(root, "main");
		Parts(main, "title", "playbtn", "options", "creditsBtn", "achcenter", "guide", "exitButton", "comics",
			"freeIconButton", "premiumIconButton", "buildConfidential", "buildVersion", "buildVersionInfo", "CharMainCam",
			"backgroundSprite");
		Set(main, "buttonsAll", new UIPanel[0]);
		main.linksPlacements = new IgPlacement[0];
		main.exitButton.gameObject.AddComponent<UIButton>();
		main.exitButton.gameObject.AddComponent<IgPlacement>();
		// The stand of characters: two units that the idle animations pick from in turn (blank: no character set).
		main.unitPlaces = new[] { new IgDemoMainMenu_Logic.UnitsPlace { units = new[] { Part<IgUnit>(main.gameObject, "unit1"), Part<IgUnit>(main.gameObject, "unit2") } } };
		main.placePanels = new[] { new IgDemoMainMenu_Logic.PlacePanels { panels = new UIPanel[0], animations = new Animation[0], backgroundTexture = "Blank" } };
		GameObject advice = Prefab("AdviceMoney");
		advice.AddComponent<IgMainMenuAdvice>();
		main.prefabAdviceMoney = advice;
		return main;
	}

	static IgMissions_Logic MissionsScreen(GameObject root)
	{
		IgMissions_Logic missions = Part<IgMissions_Logic>(root, "missions");
		Parts(missions, "missionlist", "goPanel", "goButton", "backButton", "listpanel", "listUpdatePanel", "updateInfoPanel",
			"infoPanel", "allpackspanel", "allpacksEffectPanel", "bigpackbtn", "bigpacknamebtn", "bigpackname", "imaps",
			"skirmishElement", "idesc", "ititle", "updateBigPackPanel", "downFull", "downCompact", "buyPanel", "buyButton",
			"buyLocalize", "packs_arrowplace", "missionlist_arrowplace", "misdesc_arrowplace", "go_arrowplace",
			"diff_arrowplace", "noMoneyMessage");
		Parts(missions.noMoneyMessage, "parentPanel", "yesBtn", "noBtn", "blockPanel", "message");
		missions.packButtons = new IgMissions_Logic.PackButton[0];
		missions.variantButtons = new IgMissions_Logic.VariantButton[0];
		missions.characters = new IgAutoSetupIcon[0];
		missions.labelPanels = new UIPanel[0];
		missions.priceBuy = new IgMissions_Logic.PackPriceInfo { obj = Child(missions.gameObject, "priceBuy") };
		missions.priceUnlock = new IgMissions_Logic.PackPriceInfo { obj = Child(missions.gameObject, "priceUnlock") };
		missions.priceUnlockSmall = new IgMissions_Logic.PackPriceInfo { obj = Child(missions.gameObject, "priceUnlockSmall") };
		return missions;
	}

	static IgTeam_Logic TeamScreen(GameObject root)
	{
		IgTeam_Logic team = Part<IgTeam_Logic>(root, "team");
		Parts(team, "carousel", "charCam", "iconList", "goButton", "goPanel", "infoArc", "messagePanel", "messageText");
		team.unitModels = new IgTeam_Logic.UnitModel[0];
		team.arcs = new UIPanel[0];
		team.statelabels = new UIPanel[0];
		IgSlideHereElement place = Part<IgSlideHereElement>(team.gameObject, "place");
		place.emptyBtn = Part<UIButton>(place.gameObject, "emptyBtn");
		team.slideHereElements = new[] { place };
		Parts(team.iconList, "parentPanel", "rotatePanel", "scrollList");
		return team;
	}

	// ---- making objects ----

	static GameObject Root(string name)
	{
		GameObject go = new GameObject(name);
		go.SetActive(false);
		building.Add(go);
		return go;
	}

	static void Activate()
	{
		foreach (GameObject go in building)
			go.SetActive(true);
		building.Clear();
	}

	static GameObject Prefab(string name)
	{
		// One holder per scene: a scene switch destroys it with the scene (a destroyed object compares equal to null).
		if (prefabs == null)
		{
			prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
		}
		return Child(prefabs, name);
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	/// <summary>A child object with the component T, and a renderer as the art it would show.</summary>
	static T Part<T>(GameObject parent, string name) where T : Component
	{
		return (T)Part(typeof(T), parent, name);
	}

	static object Part(Type type, GameObject parent, string name)
	{
		GameObject go = Child(parent, name);
		if (type == typeof(GameObject))
			return go;
		if (typeof(MonoBehaviour).IsAssignableFrom(type))
			go.AddComponent<MeshRenderer>();
		return go.AddComponent(type);
	}

	/// <summary>Fills the named fields of a component with parts of their own type, each on a child object.</summary>
	static void Parts(Component owner, params string[] fields)
	{
		foreach (string name in fields)
		{
			FieldInfo f = Field(owner.GetType(), name);
			f.SetValue(owner, Part(f.FieldType, owner.gameObject, name));
		}
	}

	static FieldInfo Field(Type type, string name)
	{
		for (Type t = type; t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(name, AnyField | BindingFlags.DeclaredOnly);
			if (f != null)
				return f;
		}
		throw new MissingFieldException(type.Name, name);
	}

	static void Set(object target, string field, object value)
	{
		Field(target.GetType(), field).SetValue(target, value);
	}

	static object Get(object target, string field)
	{
		return Field(target.GetType(), field).GetValue(target);
	}
}
