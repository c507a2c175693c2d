// The scenes' stand-in: the objects that the game's scenes would hold, made from the game's own classes with
// blank placeholders for art (a part is an empty object with its component and a renderer that draws nothing).
// The first scene holds IgStartGame with its inspector fields; the main menu scene ("MainMenu_end_version",
// which Application.LoadLevel switches to) holds IgMainMenu_Logic and the screens that it opens; the battle
// scene of a mission (BattleScene) holds the battle's objects (IgGame with its battle screen, IgCombat, IgGrid,
// IgAi, the camera, spawns and the mission's script), and the unit prefab that IgCombat spawns from.
// host/Program.cs and the tests (tests/StartTests.cs, tests/BattleTests.cs) share it.
using System;
using System.Collections.Generic;
using System.Linq;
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
		Register();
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

	/// <summary>The scenes that the game switches to and the prefabs that it loads, for the engine stand-in.</summary>
	public static void Register()
	{
		EngineLoop.Scenes[MainMenuScene] = BuildMainMenu;
		EngineLoop.Scenes[BattleScene] = BuildBattle;
		EngineLoop.Prefabs[IgUnit.templatePrefab] = UnitPrefab;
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
		// The buttons of the difficulty panel (CASUAL, EASY, NORMAL, HARD) call the screen's handlers when tapped.
		string[] onDifficulty = { null, "OnEasy", "OnNormal", "OnHard" };
		for (int i = 0; i < ui.diffBtns.Length; i++)
		{
			ui.diffBtns[i] = Part<UIButton>(ui.difficulty.gameObject, "button" + i);
			ui.diffBtns[i].scriptWithMethodToInvoke = ui;
			ui.diffBtns[i].methodToInvoke = onDifficulty[i];
		}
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
		// The atlas of the interface's icons (blank: no icons).
		Root("IconsManager").AddComponent<IgIconsManager>();
		// The challenges' button and panel, which the team screen asks for.
		IgChallengePanel challenges = Root("ChallengePanel").AddComponent<IgChallengePanel>();
		Parts(challenges, "buttonPanel", "button", "challengePanel");
		challenges.button.gameObject.AddComponent<UIButton>();

		GameObject root = Root("MainMenu");
		IgMainMenu_Logic logic = root.AddComponent<IgMainMenu_Logic>();
		logic.noMainPanels = new UIPanel[0];
		logic.notification_place = Child(root, "notification_place");
		Parts(Part<IgNotificationUI>(logic.notification_place, "notification"), "panel", "title", "description", "icon");
		logic.demoLogic = MainScreen(root);
		logic.missionsLogic = MissionsScreen(root);
		logic.teamLogic = TeamScreen(root);
		OptionsMenu();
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
		// The buttons that a tap reaches: each input helper sits on its button control.
		foreach (RalreVoInputHelper b in new[] { main.playbtn, main.options, main.creditsBtn, main.achcenter, main.guide, main.comics })
			b.gameObject.AddComponent<UIButton>();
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
		foreach (RalreVoInputHelper b in new[] { missions.goButton, missions.backButton, missions.buyButton })
			b.gameObject.AddComponent<UIButton>();
		// A tab for each pack of missions, with its marks (left, right, down) and its tapped back.
		var packs = new List<IgMissions_Logic.PackButton>();
		foreach (IgDatabase.MissionPack.Ident id in Enum.GetValues(typeof(IgDatabase.MissionPack.Ident)))
		{
			if (id == IgDatabase.MissionPack.Ident.NONE)
				continue;
			GameObject tab = Part<RalreVoInputHelper>(missions.gameObject, "pack_" + id).gameObject;
			tab.AddComponent<UIButton>();
			foreach (string mark in new[] { "mod_l", "mod_r", "mod_d" })
				Part<IgAutoSetupIcon>(tab, mark);
			Part<SimpleSprite>(tab, "tap_back");
			packs.Add(new IgMissions_Logic.PackButton { obj = tab, id = id });
		}
		missions.packButtons = packs.ToArray();
		missions.prefabMB = MissionButtonPrefab();
		// The map of the selected mission: a state for each mission's map, and "mini" for the mini tutorials.
		var maps = new List<UVAnimation> { new UVAnimation { name = "mini" } };
		for (int i = 0; i < IgSingletonClassic<IgDatabase>.i.GetMissionsCount(); i++)
			maps.Add(new UVAnimation { name = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(i).ident });
		missions.imaps.states = maps.ToArray();
		missions.variantButtons = new IgMissions_Logic.VariantButton[0];
		missions.characters = new IgAutoSetupIcon[0];
		missions.labelPanels = new UIPanel[0];
		missions.priceBuy = new IgMissions_Logic.PackPriceInfo { obj = Child(missions.gameObject, "priceBuy") };
		missions.priceUnlock = new IgMissions_Logic.PackPriceInfo { obj = Child(missions.gameObject, "priceUnlock") };
		missions.priceUnlockSmall = new IgMissions_Logic.PackPriceInfo { obj = Child(missions.gameObject, "priceUnlockSmall") };
		return missions;
	}

	/// <summary>An item of the mission list: its button, name, mark and the panel of its hide effect.</summary>
	static GameObject MissionButtonPrefab()
	{
		GameObject go = Prefab("MissionButton");
		go.AddComponent<UIListItemContainer>();
		Part<RalreVoInputHelper>(go, "button").gameObject.AddComponent<UIButton>();
		Part<SpriteText>(go, "_name");
		Part<IgAutoSetupIcon>(go, "mod");
		Part<UIPanel>(go, "hideEffect");
		return go;
	}

	static IgTeam_Logic TeamScreen(GameObject root)
	{
		IgTeam_Logic team = Part<IgTeam_Logic>(root, "team");
		Parts(team, "carousel", "charCam", "iconList", "goButton", "goPanel", "infoArc", "messagePanel", "messageText");
		team.goButton.gameObject.AddComponent<UIButton>();
		team.arcs = new UIPanel[0];
		team.statelabels = new UIPanel[0];
		// The stand of three units (blank), each with its place in front of it.
		team.unitModels = new IgTeam_Logic.UnitModel[3];
		team.slideHereElements = new IgSlideHereElement[3];
		for (int i = 0; i < 3; i++)
		{
			team.unitModels[i] = new IgTeam_Logic.UnitModel { unit = Part<IgUnit>(team.carousel.gameObject, "unit" + i) };
			IgSlideHereElement place = Part<IgSlideHereElement>(team.gameObject, "place" + i);
			place.emptyBtn = Part<UIButton>(place.gameObject, "emptyBtn");
			team.slideHereElements[i] = place;
		}
		Parts(team.iconList, "parentPanel", "rotatePanel", "scrollList");
		team.iconList.iconPrefab = TeamIconPrefab();
		InfoArc(team.infoArc);
		return team;
	}

	/// <summary>An icon of the team's list: the button, the character's picture, its border, mark and triangle.</summary>
	static GameObject TeamIconPrefab()
	{
		GameObject go = Prefab("TeamIcon");
		go.AddComponent<UIListItemContainer>();
		Part<RalreVoInputHelper>(go, "button").gameObject.AddComponent<UIButton>();
		Part<IgAutoSetupIcon>(go, "icon");
		Part<SimpleSprite>(go, "border");
		Part<IgAutoSetupIcon>(go, "modificator");
		Child(go, "triangle");
		return go;
	}

	/// <summary>The arc of the team screen around the unit in front: its stats, skills, name and rank, the buttons of
	/// its modes, and the unit's info with the upgrade.</summary>
	static void InfoArc(IgInfoArc arc)
	{
		Parts(arc, "generalIconsPanel", "buttonDAMAGE", "buttonARMOR", "buttonHEALTH", "countDAMAGE", "countARMOR", "countHEALTH",
			"iconDAMAGE", "secondaryIconsPanel", "buttonSA", "buttonSB", "iconSA", "iconSB", "iconBackSA", "iconBackSB",
			"charNamePanel", "rankPlacement", "unitButton", "unitName", "buttonsPanel", "upgradeButton", "unitInfo",
			"backButton", "NoMoneyMessage");
		foreach (string b in new[] { "buttonDAMAGE", "buttonARMOR", "buttonHEALTH", "buttonSA", "buttonSB", "unitButton", "upgradeButton", "backButton" })
			((Component)Get(arc, b)).gameObject.AddComponent<UIButton>();
		((Component)Get(arc, "unitName")).gameObject.AddComponent<SpriteText>();
		GameObject rank = Prefab("Rank");
		Part<SpriteText>(rank, "rankText");
		rank.AddComponent<IgUnitRankPrefab>().rankText = rank.GetComponentInChildren<SpriteText>();
		Set(arc, "rankPrefab", rank);
		Parts(arc.NoMoneyMessage, "parentPanel", "yesBtn", "noBtn", "blockPanel", "message");

		IgUnitInfo info = arc.unitInfo;
		Parts(info, "scrollList", "desc_title", "desc_text", "updateInfoPanel", "updateButtonsPanel", "backCenterSprite",
			"backUpSprite", "priceCount", "priceIcon", "downPanel", "button_upgrade_panel", "button_upgrade",
			"button_upgrade_text", "levels_arrowCap", "levels_count", "effect_duration", "effect_duration_count");
		info.button_upgrade.gameObject.AddComponent<UIButton>();
		Set(info, "generalPanels", new[] { Part<UIPanel>(info.gameObject, "panel") });
		Set(info, "prefabButtonBig", InfoButtonPrefab("InfoButtonBig"));
		Set(info, "prefabButtonSmall", InfoButtonPrefab("InfoButtonSmall"));
	}

	/// <summary>A row of the unit's info: its button, icon, text, corner, green bar, arrow and counts.</summary>
	static GameObject InfoButtonPrefab(string name)
	{
		GameObject go = Prefab(name);
		go.AddComponent<UIListItemContainer>();
		Part<RalreVoInputHelper>(go, "button").gameObject.AddComponent<UIButton>();
		Part<IgAutoSetupIcon>(go, "icon");
		Part<IgLocalized>(go, "text").gameObject.AddComponent<SpriteText>();
		Part<PackedSprite>(go, "corner");
		Part<SimpleSprite>(go, "green");
		Part<PackedSprite>(go, "arrowcap");
		Part<SpriteText>(go, "count");
		Part<SpriteText>(go, "count_up");
		return go;
	}

	/// <summary>The options menu that the main screen opens: its back button, version labels, frame, and the general
	/// tab whose list holds the language button (a toggle with a state per language; the button sets it itself).</summary>
	static void OptionsMenu()
	{
		IgOptionsMenu options = Root("OptionsMenu").AddComponent<IgOptionsMenu>();
		Parts(options, "backBtn", "versionNumber", "buildVersionInfo");
		options.backBtn.gameObject.AddComponent<UIButton>();
		options.parentPanels = new[] { Part<UIPanel>(options.gameObject, "frame") };
		options.generalPanels = new UIPanel[0];

		GameObject language = Prefab("OptionLanguage");
		language.AddComponent<IgOptionsLanguageButton>();
		UIStateToggleBtn toggle = Part<RalreVoInputHelper>(language, "button").gameObject.AddComponent<UIStateToggleBtn>();
		toggle.changeStateOnInvoke = false;
		toggle.states = IgSingletonClassic<IgLocalization>.i.availableLanguages.Select(l => new UVAnimation { name = l.id.ToLower() }).ToArray();
		var general = new IgOptionsMenu.OptionTab
		{
			state = IgOptionsMenu.OptionState.GENERAL,
			tabButton = Part<RalreVoInputHelper>(options.gameObject, "tabGeneral"),
			statePanels = new[] { Part<UIPanel>(options.gameObject, "general") },
			stateContainers = new List<UIListItemContainer> { language.AddComponent<UIListItemContainer>() },
		};
		general.tabButton.gameObject.AddComponent<UIButton>();
		general.stateList = Part<UIScrollList>(general.statePanels[0].gameObject, "list");
		options.tabs = new[] { general };
	}

	// ---- the battle scene ----

	/// <summary>The scene of the mission mex_mini_4 (MEX_Mission_mini_4), the battle scene that host/ supports.</summary>
	public const string BattleScene = "MEX_Mission_mini_4";
	public const int BattleRows = 8;
	public const int BattleCols = 8;
	/// <summary>Where the team (spawn slots 0, 1, 2) and the enemies stand.</summary>
	public static readonly IgCoord[] TeamCells = { new IgCoord(0, 1), new IgCoord(0, 2), new IgCoord(0, 6) };
	public static readonly IgCoord[] EnemyCells = { new IgCoord(4, 1), new IgCoord(7, 6) };
	public static readonly string[] EnemyStats = { "ENM_BanditFat", "ENM_BanditHood" };
	/// <summary>A wall of fences between rows 2 and 3 from this column to the east edge.</summary>
	public const int WallFromCol = 4;

	/// <summary>The battle scene: a field of BattleRows x BattleCols cells with a wall, the battle's singletons, the
	/// game with its battle screen, the team's and the enemies' spawns and the mission's script.</summary>
	public static void BuildBattle()
	{
		Root("RalreVoManager").AddComponent<RalreVoManager>();

		// The objects whose state a saved battle keeps carry StoreInformation (the game saves those objects).
		IgGrid grid = Root("Grid").AddComponent<IgGrid>();
		grid.gameObject.AddComponent<StoreInformation>();
		var cells = new List<IgGrid.Cell>();
		for (int row = 0; row < BattleRows; row++)
			for (int col = 0; col < BattleCols; col++)
				cells.Add(new IgGrid.Cell { coord = new IgCoord(row, col) });
		grid.cells = cells.ToArray();
		var fences = new List<IgGrid.Fence>();
		for (int col = WallFromCol; col < BattleCols; col++)
			fences.Add(new IgGrid.Fence { cellCoord1 = new IgCoord(2, col).id, cellCoord2 = new IgCoord(3, col).id });
		grid.fences = fences.ToArray();

		Root("Combat").AddComponent<IgCombat>().gameObject.AddComponent<StoreInformation>();
		Root("Ai").AddComponent<IgAi>();
		Root("SceneUI").AddComponent<IgSceneUI>();

		for (int i = 0; i < TeamCells.Length; i++)
			Spawn("team" + i, true, null, TeamCells[i], grid);
		for (int i = 0; i < EnemyCells.Length; i++)
			Spawn("enemy" + i, false, EnemyStats[i], EnemyCells[i], grid);

		Root("_mission_").AddComponent<MEX_Mission_mini_4>().gameObject.AddComponent<StoreInformation>();

		// The game's object holds the input and the camera, which go with it (the camera binds to the input).
		GameObject root = Root("Game");
		root.AddComponent<IgInput>();
		root.AddComponent<IgGame>();
		root.AddComponent<StoreInformation>();
		GameObject cam = Child(root, "Camera");
		cam.AddComponent<Camera>();
		IgCamera camera = cam.AddComponent<IgCamera>();
		camera.common = new IgCamera.CommonParams();
		camera.motion = new IgCamera.MotionParams();
		camera.focus = new IgCamera.FocusParams();
		camera.userControl = new IgCamera.UserControlParams();
		// What the scene's camera bounds hand to the camera: the field's outline, a flat ground.
		camera.SetBounds(new IgConvexPolygon { points = new[] { Vector2.zero, new Vector2(BattleCols, 0), new Vector2(BattleCols, BattleRows), new Vector2(0, BattleRows) } });
		camera.SetHeightMap(new IgHeightMap());
		cam.AddComponent<IgCameraOutline>();

		IgCombatUI ui = Part<IgCombatUI>(root, "CombatUI");
		Parts(ui, "Notification", "mainPanel", "unitArrowsPanel", "unitStatesPanel", "unitEffectSignsPanel", "UnitActions", "NextTurnButton", "TaskPanel", "CounterPanel");
		Parts(ui.Notification, "panel", "title", "description", "icon");
		Parts(ui.UnitActions, "panel");
		Parts(ui.NextTurnButton, "panel", "button", "confirmationPanel", "confirmationButton", "skipAiPanel");
		ui.NextTurnButton.button.gameObject.AddComponent<UIButton>();
		ui.NextTurnButton.confirmationButton.gameObject.AddComponent<UIButton>();
		Activate();
	}

	static void Spawn(string name, bool player, string statId, IgCoord cell, IgGrid grid)
	{
		IgSpawn spawn = Root(name).AddComponent<IgSpawn>();
		spawn.player = player;
		if (statId != null)
			spawn.statId = statId;
		spawn.transform.position = grid.CalcCellCenter(cell);
		// The team faces north, the enemies south.
		spawn.transform.eulerAngles = new Vector3(0f, player ? 0f : 180f, 0f);
	}

	/// <summary>The unit's template ("Prefabs/CHA_Template"): a blank object with the game's IgUnit.</summary>
	static UnityEngine.Object UnitPrefab()
	{
		GameObject go = Prefab("CHA_Template");
		go.AddComponent<IgUnit>();
		go.AddComponent<StoreInformation>();
		return go;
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
