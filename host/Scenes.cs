// The scenes' stand-in: the objects that the game's scenes would hold, made from the game's own classes with
// blank placeholders for art (a part is an empty object with its component and a renderer that draws nothing).
// The first scene holds IgStartGame with its inspector fields; the main menu scene ("MainMenu_end_version",
// which Application.LoadLevelAsync switches to) holds IgMainMenu_Logic and the screens that it opens; the battle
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
		EngineLoop.Scenes[SkirmishScene] = BuildSkirmish;
		EngineLoop.Scenes[BattleScene] = BuildBattle;
		EngineLoop.Scenes[TutorialScene] = BuildTutorial;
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
		// The resume dialog's buttons: back to the main menu (the saved battle is dropped), or continue it.
		foreach (string handler in new[] { "OnMainMenu", "OnContinue" })
		{
			UIButton button = Part<UIButton>(start.dialog.gameObject, handler);
			button.scriptWithMethodToInvoke = start;
			button.methodToInvoke = handler;
		}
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
		// The tap to continue: a button over the screen that calls the screen's handler.
		UIButton tap = Part<UIButton>(ui.tapToContinue.gameObject, "button");
		tap.scriptWithMethodToInvoke = ui;
		tap.methodToInvoke = "OnContinue";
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
	/// and the notification of achievements, the options, and the shops, chests and comics (MenuJobScreens).</summary>
	public static void BuildMainMenu()
	{
		Root("RalreVoManager").AddComponent<RalreVoManager>();
		// The camera that draws the menus (the main camera, which the sprites draw through when they name none).
		GameObject gui = Root("GUICamera");
		gui.tag = "MainCamera";
		gui.AddComponent<Camera>().orthographic = true;
		// The atlas of the interface's icons (blank: no icons).
		Root("IconsManager").AddComponent<IgIconsManager>();
		// The challenges' button and panel, which the team screen asks for.
		IgChallengePanel challenges = Root("ChallengePanel").AddComponent<IgChallengePanel>();
		Parts(challenges, "buttonPanel", "button", "challengePanel");
		challenges.button.gameObject.AddComponent<UIButton>();
		// A row per current challenge of the profile (its name).
		challenges.rows = new IgLocalized[IgPlayerProfile.CURRENT_CHALLENGES_NUM];
		for (int i = 0; i < challenges.rows.Length; i++)
			challenges.rows[i] = Localized(challenges.challengePanel.gameObject, "row" + i);

		GameObject root = Root("MainMenu");
		IgMainMenu_Logic logic = root.AddComponent<IgMainMenu_Logic>();
		logic.noMainPanels = new UIPanel[0];
		logic.notification_place = Child(root, "notification_place");
		IgNotificationUI notification = Part<IgNotificationUI>(logic.notification_place, "notification");
		Parts(notification, "panel", "icon");
		notification.title = Localized(notification.gameObject, "title");
		notification.description = Localized(notification.gameObject, "description");
		logic.demoLogic = MainScreen(root);
		logic.missionsLogic = MissionsScreen(root);
		logic.teamLogic = TeamScreen(root);
		OptionsMenu();
		Background();
		AchievementCenter();
		Guide();
		EnergyPanel();
		MenuJobScreens();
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
		// The advice line: its panel, text and the advice it tells.
		GameObject advice = Prefab("AdviceMoney");
		IgMainMenuAdvice adviceMoney = advice.AddComponent<IgMainMenuAdvice>();
		adviceMoney.panel = Part<UIPanel>(advice, "panel");
		adviceMoney.text = Part<SpriteText>(adviceMoney.panel.gameObject, "text");
		adviceMoney.adviceTags = new[] { "ADVICE_MONEY_1" };
		main.prefabAdviceMoney = advice;
		main.prefabSpecialReward = SpecialRewardPrefab();
		return main;
	}

	/// <summary>The pop-up of a special reward (IgSpecialReward): its panel and sound, the title, the reward's icon and
	/// the button that takes it away (the panel's Dismiss).</summary>
	static GameObject SpecialRewardPrefab()
	{
		GameObject go = Prefab("SpecialReward");
		go.AddComponent<IgSpecialRewardSummary>();
		UIPanel panel = go.AddComponent<UIPanel>();
		go.AddComponent<AudioSource>();
		Part<SpriteText>(go, "title1");
		Part<IgAutoSetupIcon>(go, "item_icon");
		UIButton close = Part<UIButton>(go, "closeButton");
		close.scriptWithMethodToInvoke = panel;
		close.methodToInvoke = "Dismiss";
		return go;
	}

	/// <summary>The achievements screen that the main screen's button opens: its panel, back button and list, and the
	/// list's row (an achievement's name, description and the mark that it is won).</summary>
	static void AchievementCenter()
	{
		IgAchievementCenter center = Root("AchievementCenter").AddComponent<IgAchievementCenter>();
		center.panels = new[] { Part<UIPanel>(center.gameObject, "panel") };
		center.backButton = Button(center.panels[0].gameObject, "backButton");
		center.list = Part<UIScrollList>(center.panels[0].gameObject, "list");

		GameObject row = Prefab("AchievementRow");
		row.AddComponent<UIListItemContainer>();
		Localized(row, "name");
		Localized(row, "description");
		Part<SimpleSprite>(row, "won");
		center.rowPrefab = row;
	}

	/// <summary>The help that the guide button opens (GuideTitle), and the guides' dialog (IgGuideDialog, no guides).</summary>
	static void Guide()
	{
		GuideTitle();
		Root("GuideDialog").AddComponent<IgGuideDialog>();
	}

	/// <summary>The help's title screen (a page button, back) and the page of the battle screen's parts (IgGuideHud: a
	/// part of the HUD, the description's "bg" button that tells about it, and back, which calls the page's
	/// StandartHide).</summary>
	static void GuideTitle()
	{
		IgGuideTitle title = Root("GuideTitle").AddComponent<IgGuideTitle>();
		title.panels = new[] { Part<UIPanel>(title.gameObject, "panel") };
		GameObject titlePanel = title.panels[0].gameObject;
		title.backButton = Button(titlePanel, "backButton");
		IgGuideHud hud = Part<IgGuideHud>(title.gameObject, "hud");
		Parts(hud, "panel", "panelLeft", "panelRigth", "textInfo", "textInfoPanel", "desc", "descPlace");
		hud.parent = title;
		hud.somalyObjects = new GameObject[0];
		UIButton back = Part<UIButton>(hud.panel.gameObject, "backButton");
		back.scriptWithMethodToInvoke = hud;
		back.methodToInvoke = "StandartHide";
		title.pages = new[] { new IgGuideTitle.Page { button = Button(titlePanel, "pageHud"), hud = hud } };

		IgGuideDescription desc = hud.desc;
		Parts(desc, "panelText", "panelPlashka", "label", "descriptionListText");
		desc.descriptionListText.textField = Part<SpriteText>(desc.panelText.gameObject, "text");
		GameObject part = Child(hud.panelLeft.gameObject, "endTurn");
		desc.buttons = new[] { part };
		RalreVoInputHelper help = Button(part, "bg");
		Localized(help.gameObject, "name").tag = "HELP_HUD_END_TURN";
		hud.helpClick = new[] { new IgGuideHud.IgGuideHelpDescription { buttonHelp = help, buttonHud = Button(hud.panelRigth.gameObject, "endTurn") } };
	}

	static IgMissions_Logic MissionsScreen(GameObject root)
	{
		IgMissions_Logic missions = Part<IgMissions_Logic>(root, "missions");
		Parts(missions, "missionlist", "goPanel", "goButton", "backButton", "listpanel", "listUpdatePanel", "updateInfoPanel",
			"infoPanel", "allpackspanel", "allpacksEffectPanel", "bigpackbtn", "bigpacknamebtn", "bigpackname", "imaps",
			"skirmishElement", "idesc", "ititle", "updateBigPackPanel", "downFull", "downCompact", "buyPanel", "buyButton",
			"buyLocalize", "packs_arrowplace", "missionlist_arrowplace", "misdesc_arrowplace", "go_arrowplace",
			"diff_arrowplace", "noMoneyMessage");
		NoMoneyMessage(missions.noMoneyMessage);
		missions.buyLocalize.gameObject.AddComponent<SpriteText>();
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
		missions.priceBuy = PackPrice(missions.gameObject, "priceBuy");
		missions.priceUnlock = PackPrice(missions.gameObject, "priceUnlock");
		missions.priceUnlockSmall = PackPrice(missions.gameObject, "priceUnlockSmall");
		return missions;
	}

	/// <summary>A pack's price (to buy or unlock it): the count, the currency's icon and the label.</summary>
	static IgMissions_Logic.PackPriceInfo PackPrice(GameObject parent, string name)
	{
		GameObject obj = Child(parent, name);
		return new IgMissions_Logic.PackPriceInfo { obj = obj, count = Part<SpriteText>(obj, "count"), icon = Part<IgAutoSetupIcon>(obj, "icon"), label = Localized(obj, "label") };
	}

	/// <summary>The dark screen behind dialogs (IgBackground), with the area that a tap on it reaches.</summary>
	static void Background()
	{
		IgBackground background = Root("Background").AddComponent<IgBackground>();
		background.panel = Part<UIPanel>(background.gameObject, "panel");
		background.tapArea = Part<IgInvisibleControl>(background.gameObject, "tapArea");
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
		team.unitModels = new IgTeam_Logic.UnitModel[IgPlayerProfile.MAX_TEAM_SIZE];
		team.slideHereElements = new IgSlideHereElement[IgPlayerProfile.MAX_TEAM_SIZE];
		for (int i = 0; i < IgPlayerProfile.MAX_TEAM_SIZE; i++)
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
			"charNamePanel", "rankPlacement", "unitButton", "unitName", "buttonsPanel", "upgradeButton", "weaponButton", "bodyButton",
			"unitInfo", "backButton", "NoMoneyMessage", "ammunitionWeaponList", "ammunitionBodyList", "shopInfo");
		foreach (string b in new[] { "buttonDAMAGE", "buttonARMOR", "buttonHEALTH", "buttonSA", "buttonSB", "unitButton", "upgradeButton",
			"weaponButton", "bodyButton", "backButton" })
			((Component)Get(arc, b)).gameObject.AddComponent<UIButton>();
		GameObject item = AmmunitionItemPrefab();
		AmmunitionList(arc.ammunitionWeaponList, IgAmmunitionListPanel.ShopListState.WEAPONS_ALL, item);
		AmmunitionList(arc.ammunitionBodyList, IgAmmunitionListPanel.ShopListState.BODIES_ALL, item);
		ShopInfo(arc.shopInfo);
		((Component)Get(arc, "unitName")).gameObject.AddComponent<SpriteText>();
		GameObject rank = Prefab("Rank");
		Part<SpriteText>(rank, "rankText");
		rank.AddComponent<IgUnitRankPrefab>().rankText = rank.GetComponentInChildren<SpriteText>();
		Set(arc, "rankPrefab", rank);
		NoMoneyMessage(arc.NoMoneyMessage);

		IgUnitInfo info = arc.unitInfo;
		Parts(info, "scrollList", "desc_title", "desc_text", "updateInfoPanel", "updateButtonsPanel", "backCenterSprite",
			"backUpSprite", "priceCount", "priceIcon", "downPanel", "button_upgrade_panel", "button_upgrade",
			"button_upgrade_text", "levels_arrowCap", "levels_count", "effect_duration", "effect_duration_count");
		info.button_upgrade.gameObject.AddComponent<UIButton>();
		Set(info, "generalPanels", new[] { Part<UIPanel>(info.gameObject, "panel") });
		Set(info, "prefabButtonBig", InfoButtonPrefab("InfoButtonBig"));
		Set(info, "prefabButtonSmall", InfoButtonPrefab("InfoButtonSmall"));
	}

	/// <summary>A list of the unit's weapons or bodies (the arc's weapon and body buttons open them): its panel and
	/// scroll list, and the prefab of an item.</summary>
	static void AmmunitionList(IgAmmunitionListPanel list, IgAmmunitionListPanel.ShopListState state, GameObject item)
	{
		list.currentState = state;
		list.prefabWeaponItem = item;
		list.prefabBodyItem = item;
		list.panels = new UIPanel[0];
		list.listState.panel = Part<UIPanel>(list.gameObject, "panel");
		list.listState.slist = Part<UIScrollList>(list.listState.panel.gameObject, "slist");
	}

	/// <summary>An item of an ammunition list: its button and drag button, icon, mark, name and one bonus (icon, text).</summary>
	static GameObject AmmunitionItemPrefab()
	{
		GameObject go = Prefab("AmmunitionItem");
		go.AddComponent<UIListItemContainer>();
		Button(go, "btn");
		Part<RalreVoInputHelper>(go, "drag_btn").gameObject.AddComponent<UIStateToggleBtn>();
		Part<SimpleSprite>(go, "icon");
		Part<IgAutoSetupIcon>(go, "modificator");
		Localized(go, "_name");
		Part<IgAutoSetupIcon>(go, "bonus_icon_0");
		Part<SpriteText>(go, "bonus_text_0");
		return go;
	}

	/// <summary>The shop beside the ammunition lists: the chosen item's name, description, icon and bonus, its price
	/// and buy button, and the panels that it brings in (no packs: the team screen sells ammunition).</summary>
	static void ShopInfo(IgShopInfo shop)
	{
		Parts(shop, "moneyIconDown", "bigPrice", "hideElementsPanel", "downSprite", "downPanel", "downNonePanel",
			"hidePackButtonsPanel", "shopItemName", "shopItemDesc", "icon", "bigButtonPanel", "ammoButton", "convertCount",
			"convertIcon", "convertIconText", "convertButton", "convertButtonPanel");
		shop.ammoButton.gameObject.AddComponent<UIButton>();
		shop.ammoText = Localized(shop.ammoButton.gameObject, "ammoText");
		shop.packs = new IgShopInfo.ShopPackButton[0];
		shop.panels = new[] { Part<UIPanel>(shop.gameObject, "panel") };
		shop.currPanels = new[] { Part<UIPanel>(shop.gameObject, "currPanel") };
		shop.bonusIcon = new[] { Part<IgAutoSetupIcon>(shop.gameObject, "bonusIcon") };
		shop.bonusText = new[] { Part<SpriteText>(shop.gameObject, "bonusText") };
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

	/// <summary>The options menu that the main screen or the pause menu opens: its back button, version labels, frame
	/// (CheckActive off: over the pause menu, which keeps the frame out, closing waits for the frame's dismissal), and the
	/// general tab whose list holds the language button (a toggle with a state per language; the button sets it itself).</summary>
	static void OptionsMenu()
	{
		IgOptionsMenu options = Root("OptionsMenu").AddComponent<IgOptionsMenu>();
		Parts(options, "backBtn", "versionNumber", "buildVersionInfo");
		options.backBtn.gameObject.AddComponent<UIButton>();
		options.parentPanels = new[] { Part<UIPanel>(options.gameObject, "frame") };
		options.parentPanels[0].CheckActive = false;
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

		// The sign-in tab: IgOptionsFacebook with the user's name, the message, log in (its text), the wait sign and the PIN's parts.
		var facebook = new IgOptionsMenu.OptionTab
		{
			state = IgOptionsMenu.OptionState.FACEBOOK,
			tabButton = Button(options.gameObject, "tabFacebook"),
			statePanels = new[] { Part<UIPanel>(options.gameObject, "facebook") },
		};
		IgOptionsFacebook signIn = Part<IgOptionsFacebook>(facebook.statePanels[0].gameObject, "signIn");
		Parts(signIn, "userName", "loginButton", "wait", "urlButton", "pinText", "pinElements");
		signIn.message = Localized(signIn.gameObject, "message");
		signIn.loginText = Localized(signIn.loginButton.gameObject, "loginText");
		options.tabs = new[] { general, facebook };
	}

	// ---- the main menu's shops, chests and comics ----

	/// <summary>The main menu's screens that it opens when they are in the scene: the money panel (coins and gems,
	/// each a button to its shop), the currency exchange (the coins shop), the gems shop, the item shop with its
	/// button, the chest storage with its button, and the comics.</summary>
	static void MenuJobScreens()
	{
		MoneyGemsPanel();
		ExchangeScreen();
		GemsShop();
		ItemShop();
		ChestStorage();
		Comics();
	}

	/// <summary>A button that a tap reaches: its input helper on its control.</summary>
	static RalreVoInputHelper Button(GameObject parent, string name)
	{
		RalreVoInputHelper button = Part<RalreVoInputHelper>(parent, name);
		button.gameObject.AddComponent<UIButton>();
		return button;
	}

	/// <summary>A text that localizes itself: IgLocalized on its SpriteText.</summary>
	static IgLocalized Localized(GameObject parent, string name)
	{
		IgLocalized text = Part<IgLocalized>(parent, name);
		text.gameObject.AddComponent<SpriteText>();
		return text;
	}

	static void MoneyGemsPanel()
	{
		IgMainMenu_Logic_MoneyGemsPanel money = Root("MoneyGemsPanel").AddComponent<IgMainMenu_Logic_MoneyGemsPanel>();
		money.parentPanel = Part<UIPanel>(money.gameObject, "parentPanel");
		GameObject panel = money.parentPanel.gameObject;
		money.coins_count = Part<SpriteText>(panel, "coins_count");
		money.gems_count = Part<SpriteText>(panel, "gems_count");
		money.btn_coins = Button(panel, "btn_coins");
		money.btn_gems = Button(panel, "btn_gems");
	}

	/// <summary>The arrows that tell a list can be scrolled (an animation).</summary>
	static GameObject ScrollArrowsPrefab()
	{
		GameObject go = Prefab("ScrollArrows");
		go.AddComponent<Animation>();
		return go;
	}

	/// <summary>The currency exchange: a list of offers (gems for coins), the exchange and back buttons.</summary>
	static void ExchangeScreen()
	{
		IgExchangeUI exchange = Root("ExchangeUI").AddComponent<IgExchangeUI>();
		exchange.parentPanel = Part<UIPanel>(exchange.gameObject, "parentPanel");
		GameObject panel = exchange.parentPanel.gameObject;
		exchange.otherElements = new[] { Part<UIPanel>(exchange.gameObject, "otherElements") };
		exchange.scroll = Part<UIScrollList>(panel, "scroll");
		exchange.scroll.slider = Part<UISlider>(panel, "slider");
		exchange.backButton = Button(panel, "backButton");
		exchange.exchangeButton = Button(panel, "exchangeButton");
		exchange.scrollArrowsParent_1 = Child(panel, "scrollArrows");
		exchange.tSAPrefab = ScrollArrowsPrefab();

		GameObject row = Prefab("ExchangeRow");
		row.AddComponent<UIListItemContainer>();
		Button(row, "button");
		foreach (string text in new[] { "_count", "_price", "_priceFormat" })
			Part<SpriteText>(row, text);
		foreach (string icon in new[] { "_cg_icon", "_icon", "_price_icon" })
			Part<IgAutoSetupIcon>(row, icon);
		Localized(row, "_name");
		exchange.buttonPrefab = row;
	}

	/// <summary>The gems shop (bought with real money): its list of packs, the loading and blocking panels, back.</summary>
	static void GemsShop()
	{
		IgMoneyShop shop = Root("MoneyShop").AddComponent<IgMoneyShop>();
		shop.parentPanel = Part<UIPanel>(shop.gameObject, "parentPanel");
		GameObject panel = shop.parentPanel.gameObject;
		shop.otherElements = new[] { Part<UIPanel>(shop.gameObject, "otherElements") };
		shop.scroll = Part<UIScrollList>(panel, "scroll");
		shop.scroll.slider = Part<UISlider>(panel, "slider");
		shop.backButton = Button(panel, "backButton");
		shop.LoadingPanel = Part<UIPanel>(shop.gameObject, "LoadingPanel");
		shop.notClickPanel = Part<IgFullscreenPanel>(shop.gameObject, "notClickPanel");

		GameObject row = Prefab("MoneyShopRow");
		row.AddComponent<UIListItemContainer>();
		Button(row, "button");
		foreach (string text in new[] { "_count", "_price", "_priceFormat" })
			Part<SpriteText>(row, text);
		foreach (string icon in new[] { "_cg_icon", "_icon" })
			Part<IgAutoSetupIcon>(row, icon);
		Localized(row, "_name");
		Child(row, "green");
		shop.buttonPrefab = row;
	}

	/// <summary>The item shop's button (on the missions and team screens) and the shop it makes from its prefab.</summary>
	static void ItemShop()
	{
		IgShopItemButton button = Root("ShopItemButton").AddComponent<IgShopItemButton>();
		button.panel = Part<UIPanel>(button.gameObject, "panel");
		button.button = Button(button.panel.gameObject, "button");
		button.parentShop = Child(button.gameObject, "parentShop");
		button.prefabShop = ItemShopPrefab();
	}

	/// <summary>The item shop: the list of items on the left, the chosen item on the right (name, icon, description),
	/// its packs (three, or a single one) or its recipe, the notes, back, and the no-money message's prefab.</summary>
	static GameObject ItemShopPrefab()
	{
		GameObject go = Prefab("ItemShop");
		IgShopListItem shop = go.AddComponent<IgShopListItem>();
		Parts(shop, "panelLeft", "panelBack", "panelRigth", "panelLabel", "panelDesc", "panelIconItem", "panelBuy3Bg",
			"panelBuy3Info", "panelBuy1Bg", "panelBuy1Info", "panelRecipeBg", "panelRecipeInfo", "panelCentrePlashka",
			"panelNoRecipe", "panelBlackBg", "parentNoMoney", "centrePlashkaPosNoRecipe", "centrePlashkaPosYesRecipe",
			"convertAnimation");
		shop.panelAlpha = new UIPanel[0];
		shop.centrePlashka = shop.panelCentrePlashka.gameObject;
		shop.scrollList = Part<UIScrollList>(shop.panelLeft.gameObject, "scrollList");
		shop.buttonBack = Button(shop.panelBack.gameObject, "buttonBack");
		shop.label = Part<SpriteText>(shop.panelLabel.gameObject, "label");
		shop.desc = Part<SpriteText>(shop.panelDesc.gameObject, "desc");
		shop.iconItem = Part<IgAutoSetupIcon>(shop.panelIconItem.gameObject, "iconItem");
		shop.buttonThree = new IgShopListItem.ButtonThree[3];
		for (int i = 0; i < 3; i++)
			shop.buttonThree[i] = PackButton(shop.panelBuy3Info.gameObject, "pack" + i);
		shop.buttonSingle = PackButton(shop.panelBuy1Info.gameObject, "pack");
		GameObject recipe = shop.panelRecipeInfo.gameObject;
		shop.buttonOne = Button(recipe, "buttonOne");
		shop.priceRecipeText = Part<SpriteText>(recipe, "priceRecipeText");
		shop.priceRecipeIcon = Part<IgAutoSetupIcon>(recipe, "priceRecipeIcon");
		shop.kolvoItemRecipeFrom = Part<SpriteText>(recipe, "kolvoItemRecipeFrom");
		shop.moneyRecipeTo = Part<SpriteText>(recipe, "moneyRecipeTo");
		shop.moneyRecipeToIcon = Part<IgAutoSetupIcon>(recipe, "moneyRecipeToIcon");
		shop.itemRecipeTo = Part<IgAutoSetupIcon>(recipe, "itemRecipeTo");
		shop.unknowItemRecipeTo = Part<SpriteText>(recipe, "unknowItemRecipeTo");
		shop.iconsMoneyNoRecipe = new[] { Part<IgAutoSetupIcon>(shop.panelNoRecipe.gameObject, "iconMoney") };
		shop.blackText = Part<SpriteText>(shop.panelBlackBg.gameObject, "blackText");

		// A row of the list holds three items, each on its place.
		GameObject row = Prefab("ItemShopRow");
		row.AddComponent<UIListItemContainer>();
		shop.buttonPrefabs = new GameObject[3];
		for (int i = 0; i < 3; i++)
		{
			Child(row, "place_" + i);
			GameObject item = Prefab("ItemShopItem" + i);
			Button(item, "button");
			Button(item, "buttonDrag");
			Part<IgAutoSetupIcon>(item, "icon");
			Part<SpriteText>(item, "count");
			Part<IgAutoSetupIcon>(item, "modificator");
			Part<IgAutoSetupIcon>(item, "green");
			shop.buttonPrefabs[i] = item;
		}
		shop.containerPrefab = row;
		shop.prefabNoMoney = NoMoneyMessagePrefab();
		// The shop changes a panel's content when its dismissal ends, also for a panel that is out already (the
		// first show): its panels finish a dismissal when inactive too.
		foreach (UIPanel panel in go.GetComponentsInChildren<UIPanel>(true))
			panel.CheckActive = false;
		return go;
	}

	/// <summary>A pack's button with its price, promo and count.</summary>
	static IgShopListItem.ButtonThree PackButton(GameObject parent, string name)
	{
		RalreVoInputHelper button = Button(parent, name);
		return new IgShopListItem.ButtonThree
		{
			button = button,
			price = Part<SpriteText>(button.gameObject, "price"),
			promo = Part<SpriteText>(button.gameObject, "promo"),
			count = Part<SpriteText>(button.gameObject, "count"),
		};
	}

	/// <summary>The message that the money is short (or that asks to pay gems): its text, yes and no, and the panel that
	/// blocks what is behind it.</summary>
	static GameObject NoMoneyMessagePrefab()
	{
		GameObject go = Prefab("NoMoneyMessage");
		NoMoneyMessage(go.AddComponent<IgNoMoneyMessage>());
		return go;
	}

	/// <summary>The parts and texts of a no-money message (a prefab's, or one that a screen holds).</summary>
	static void NoMoneyMessage(IgNoMoneyMessage message)
	{
		GameObject go = message.gameObject;
		message.parentPanel = Part<UIPanel>(go, "parentPanel");
		message.blockPanel = Part<IgFullscreenPanel>(go, "blockPanel");
		message.yesBtn = Part<UIButton>(message.parentPanel.gameObject, "yesBtn");
		message.noBtn = Part<UIButton>(message.parentPanel.gameObject, "noBtn");
		message.message = Localized(message.parentPanel.gameObject, "message");
		message.COINS_tag = "MESS_NO_COINS";
		message.GEMS_tag = "MESS_NO_GEMS";
		message.COINS_BANK_tag = "MESS_NO_COINS_BANK";
		message.GEMS_BANK_tag = "MESS_NO_GEMS_BANK";
	}

	/// <summary>The chest button (on the missions and team screens, with the count of chests) and the chest storage: a
	/// slot button per chest the profile keeps, open and discard (each with its confirmation), the roll, the result,
	/// the no-money panel with the way to the shop, close and stop.</summary>
	static void ChestStorage()
	{
		IgChestStorageButton button = Root("ChestStorageButton").AddComponent<IgChestStorageButton>();
		button.panel = Part<UIPanel>(button.gameObject, "panel");
		button.button = Button(button.panel.gameObject, "button");
		button.countText = Part<SpriteText>(button.panel.gameObject, "countText");

		IgChestStorage storage = Part<IgChestStorage>(button.gameObject, "storage");
		button.storage = storage;
		GameObject root = storage.gameObject;
		UIPanel basePanel = Part<UIPanel>(root, "base");
		storage.basePanels = new[] { basePanel };
		storage.chestStoragePanels = new[] { Part<UIPanel>(root, "storagePanel") };
		storage.chestOpenResultPanels = new[] { Part<UIPanel>(root, "openResult") };
		storage.chestOpenConfirmPanels = new[] { Part<UIPanel>(root, "openConfirm") };
		storage.chestRemoveResultPanels = new[] { Part<UIPanel>(root, "removeResult") };
		storage.chestRemoveConfirmPanels = new[] { Part<UIPanel>(root, "removeConfirm") };
		storage.chestRandomPanels = new[] { Part<UIPanel>(root, "random") };
		storage.noMoneyPanels = new[] { Part<UIPanel>(root, "noMoney") };

		storage.chestButtonsContainer = Part<UIPanel>(basePanel.gameObject, "chestButtons");
		storage.chestButtons = new IgChestStorage.ChestButton[IgPlayerProfile.LOOT_CAP];
		for (int i = 0; i < storage.chestButtons.Length; i++)
			storage.chestButtons[i] = new IgChestStorage.ChestButton { placement = Child(storage.chestButtonsContainer.gameObject, "slot" + i) };
		GameObject chest = Prefab("ChestButton");
		Button(chest, "button");
		Localized(chest, "chestName");
		Part<IgAutoSetupIcon>(chest, "chestIcon");
		Part<IgAutoSetupIcon>(chest, "currIcon");
		Part<SpriteText>(chest, "priseText");
		Child(chest, "noChestObject");
		storage.chestButtonPrefab = chest;

		storage.openChestButton = Button(storage.chestStoragePanels[0].gameObject, "openChestButton");
		storage.removeChestButton = Button(storage.chestStoragePanels[0].gameObject, "removeChestButton");
		storage.openChestConfirmButton = Button(storage.chestOpenConfirmPanels[0].gameObject, "openChestConfirmButton");
		storage.removeChestButtonConfirm = Button(storage.chestRemoveConfirmPanels[0].gameObject, "removeChestButtonConfirm");
		storage.stopButton = Button(storage.chestRandomPanels[0].gameObject, "stopButton");
		storage.toshopButton = Button(storage.noMoneyPanels[0].gameObject, "toshopButton");
		storage.closeButton = Button(basePanel.gameObject, "closeButton");

		storage.slots = Part<IgChestSlotsDialog>(storage.chestRandomPanels[0].gameObject, "slots");
		storage.slots.icon = Part<IgAutoSetupIcon>(storage.slots.gameObject, "icon");
		storage.soundOpenChest = root.AddComponent<AudioSource>();
		storage.soundLoseChest = root.AddComponent<AudioSource>();

		GameObject info = basePanel.gameObject;
		storage.title = Localized(info, "title");
		storage.description = Localized(info, "description");
		storage.iconCenter = Part<IgAutoSetupIcon>(info, "iconCenter");
		storage.iconCenterSmall = Part<IgAutoSetupIcon>(info, "iconCenterSmall");
		storage.iconLeft = Part<IgAutoSetupIcon>(info, "iconLeft");
		storage.iconRight = Part<IgAutoSetupIcon>(info, "iconRight");
		storage.coinsTextCenter = Part<SpriteText>(info, "coinsTextCenter");
		storage.coinsTextLeft = Part<SpriteText>(info, "coinsTextLeft");
		storage.coinsTextRight = Part<SpriteText>(info, "coinsTextRight");
		storage.COINS_tag = "MESS_NO_COINS";
		storage.GEMS_tag = "MESS_NO_GEMS";
		storage.COINS_BANK_tag = "MESS_NO_COINS_BANK";
		storage.GEMS_BANK_tag = "MESS_NO_GEMS_BANK";
	}

	/// <summary>The comics: the panel with the caption, the prev, pause and next buttons, the area a tap or a swipe on
	/// skips with, and the prefab of a picture (a sprite under an animation).</summary>
	static void Comics()
	{
		IgComics comics = Root("Comics").AddComponent<IgComics>();
		UIPanel panel = Part<UIPanel>(comics.gameObject, "panel");
		Set(comics, "panel", panel);
		Set(comics, "text", Part<SpriteText>(panel.gameObject, "text"));
		Set(comics, "skipControl", Part<ControlBase>(panel.gameObject, "skipControl"));
		Set(comics, "prevButton", Button(panel.gameObject, "prevButton"));
		Set(comics, "nextButton", Button(panel.gameObject, "nextButton"));
		RalreVoInputHelper pause = Button(panel.gameObject, "pauseButton");
		Set(comics, "pauseButton", pause);
		Set(comics, "pauseButtonIcon", Part<PackedSprite>(pause.gameObject, "icon"));
		GameObject picture = Prefab("ComicsPicture");
		picture.AddComponent<Animation>();
		Part<SimpleSprite>(picture, "sprite");
		Set(comics, "picturePrefab", picture);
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
	/// <summary>MEX_Mission_mini_4's trap zone: the enemies' bear traps lie on these cells, north of the wall.</summary>
	public static readonly IgCoord[] TrapCells = { new IgCoord(5, 5), new IgCoord(5, 6) };

	/// <summary>The battle scene: a field of BattleRows x BattleCols cells with a wall, the battle's singletons, the
	/// game with its battle screen, the team's and the enemies' spawns and the mission's script.</summary>
	public static void BuildBattle()
	{
		BuildBattle(typeof(MEX_Mission_mini_4), EnemyCells);
	}

	/// <summary>The battle scene of another mission on the same field: its script, and its enemies on these cells.</summary>
	public static void BuildBattle(Type missionScript, IgCoord[] enemyCells)
	{
		IgGrid grid = BattleField(BattleRows, BattleCols);
		var fences = new List<IgGrid.Fence>();
		for (int col = WallFromCol; col < BattleCols; col++)
			fences.Add(new IgGrid.Fence { cellCoord1 = new IgCoord(2, col).id, cellCoord2 = new IgCoord(3, col).id });
		grid.fences = fences.ToArray();

		for (int i = 0; i < TeamCells.Length; i++)
			Spawn("team" + i, true, null, TeamCells[i], grid);
		for (int i = 0; i < enemyCells.Length; i++)
			Spawn("enemy" + i, false, EnemyStats[i], enemyCells[i], grid);

		Component script = Root("_mission_").AddComponent(missionScript);
		script.gameObject.AddComponent<StoreInformation>();
		if (script is MEX_Mission_mini_4)
		{
			IgZone zone = Mark("trapZone", TrapCells[0], grid).gameObject.AddComponent<IgZone>();
			Set(zone, "cellsOffset", TrapCells.Select(c => new IgCoord(c.row - TrapCells[0].row, c.col - TrapCells[0].col).id).ToArray());
			((MEX_Mission_mini_4)script).trapZone = zone;
		}

		BattleScreen(BattleGame(BattleCols, BattleRows));
		Activate();
	}

	/// <summary>The field and singletons of a battle scene: the GUI manager, a grid of rows x cols open cells (no fences),
	/// IgCombat, IgAi and IgSceneUI. The objects whose state a saved battle keeps carry StoreInformation (the game saves
	/// those objects).</summary>
	static IgGrid BattleField(int rows, int cols)
	{
		Root("RalreVoManager").AddComponent<RalreVoManager>();
		IgGrid grid = Root("Grid").AddComponent<IgGrid>();
		grid.gameObject.AddComponent<StoreInformation>();
		var cells = new List<IgGrid.Cell>();
		for (int row = 0; row < rows; row++)
			for (int col = 0; col < cols; col++)
				cells.Add(new IgGrid.Cell { coord = new IgCoord(row, col) });
		grid.cells = cells.ToArray();
		grid.fences = new IgGrid.Fence[0];
		Root("Combat").AddComponent<IgCombat>().gameObject.AddComponent<StoreInformation>();
		Root("Ai").AddComponent<IgAi>();
		Root("SceneUI").AddComponent<IgSceneUI>();
		return grid;
	}

	/// <summary>The game's object of a battle scene: the input, the game and its camera, which go with it (the camera
	/// binds to the input); the scene's camera bounds hand it the field's outline and a flat ground.</summary>
	static GameObject BattleGame(int cols, int rows)
	{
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
		camera.SetBounds(new IgConvexPolygon { points = new[] { Vector2.zero, new Vector2(cols, 0), new Vector2(cols, rows), new Vector2(0, rows) } });
		camera.SetHeightMap(new IgHeightMap());
		cam.AddComponent<IgCameraOutline>();
		return root;
	}

	/// <summary>The battle screen on the game's object, with the further parts named: its camera, notification, HUD
	/// panels, end-turn button, action bar, the pause button (its control calls ShowPauseMenu), the balloon over a unit,
	/// the items panel and the parts of the mission's end; and the screens over it that every battle scene holds (pause
	/// menu, unit info, dialogs).</summary>
	static IgCombatUI BattleScreen(GameObject root, params string[] parts)
	{
		IgCombatUI ui = Part<IgCombatUI>(root, "CombatUI");
		ui.gameObject.AddComponent<Camera>().orthographic = true;
		Parts(ui, new[] { "Notification", "mainPanel", "unitArrowsPanel", "unitStatesPanel", "unitEffectSignsPanel", "UnitActions", "NextTurnButton", "TaskPanel", "CounterPanel" }.Concat(parts).ToArray());
		Parts(ui.Notification, "panel", "title", "description", "icon");
		Parts(ui.NextTurnButton, "panel", "button", "confirmationPanel", "confirmationButton", "skipAiPanel");
		ui.NextTurnButton.button.gameObject.AddComponent<UIButton>();
		ui.NextTurnButton.confirmationButton.gameObject.AddComponent<UIButton>();
		ActionBar(ui.UnitActions);
		UIButton pause = Part<UIButton>(ui.mainPanel.gameObject, "IngameMenuButton");
		pause.scriptWithMethodToInvoke = ui;
		pause.methodToInvoke = "ShowPauseMenu";
		ui.IngameMenuButton = pause.gameObject;
		ui.unitBalloonPrefab = Balloon(Prefab("UnitBalloon"));
		ItemsPanel(ui);
		MissionEndParts(ui);
		PauseMenu();
		UnitInfoScene();
		return ui;
	}

	/// <summary>A speech balloon (IgSpeechBalloon) on the object: its panel and text.</summary>
	static GameObject Balloon(GameObject go)
	{
		go.AddComponent<UIPanel>();
		go.AddComponent<IgSpeechBalloon>();
		Part<SpriteText>(go, "text");
		return go;
	}

	/// <summary>The pause menu (IgGamePauseMenu) and the dark background behind it: the frame with the back button, the
	/// mission's name and difficulty, the pause panel with its buttons (exit and restart with their texts, each tapped
	/// twice over the confirmation panel; challenges, options, help; the application's exit, which the menu removes),
	/// the restart's energy count and the energy list made from its prefab; the options menu and the help that it opens.</summary>
	static void PauseMenu()
	{
		Background();
		OptionsMenu();
		GuideTitle();
		IgGamePauseMenu menu = Root("PauseMenu").AddComponent<IgGamePauseMenu>();
		Parts(menu, "parentPanel", "backbuttonPanel", "backsprite", "pauseStatePanel", "confirmExitPanel", "confirmExitTitle",
			"confirmExitDesc", "challengesTutorSelectedPanel", "energy_count", "energy_icon", "energy_placement");
		GameObject frame = menu.gameObject;
		Set(menu, "elements", new[] { Part<UIPanel>(frame, "elements") });
		Set(menu, "parentSmallSizePanels", new UIPanel[0]);
		Set(menu, "backButton", Button(((Component)Get(menu, "backbuttonPanel")).gameObject, "backButton"));
		Set(menu, "missionName", Localized(frame, "missionName"));
		Set(menu, "difficulty", Localized(frame, "difficulty"));
		GameObject pause = ((Component)Get(menu, "pauseStatePanel")).gameObject;
		foreach (string button in new[] { "exitGameBtn", "challengesBtn", "optionsBtn", "helpBtn", "exitAppBtn", "restartBtn" })
			Set(menu, button, Button(pause, button));
		menu.exitBtnText = Part<SpriteText>(((Component)Get(menu, "exitGameBtn")).gameObject, "text");
		menu.restartBtnText = Part<SpriteText>(((Component)Get(menu, "restartBtn")).gameObject, "text");
		Set(menu, "energy_prefab", EnergyListPrefab());
	}

	/// <summary>The unit info screen of the battle (IgUnitInfoScene): its cameras and light, back button, the info arc
	/// with the unit's info, the shop and the no-money message, the lists of the team and of the enemies with the buttons
	/// that switch them, the back panel, the blackout and the place of the notification; the dialogs and tooltips that it
	/// moves or hides (RalreVoDialog, IgShareDialog, IgTooltipManager), the guide (IgGuideDialog, no guides) and the long
	/// info of a skill or item (IgUnitInfoLong).</summary>
	static void UnitInfoScene()
	{
		IgUnitInfoScene scene = Root("UnitInfoScene").AddComponent<IgUnitInfoScene>();
		GameObject root = scene.gameObject;
		Parts(scene, "characterCamera", "guiCamera", "backCamera", "backUnScale", "c_light", "backButtonPanel", "centerDropElement",
			"changeListPanel", "blackout", "notificationLocator");
		scene.guiRenderObjects = new GameObject[0];
		scene.backButton = Button(scene.backButtonPanel.gameObject, "backButton");
		scene.changeToTeamBtn = Button(scene.changeListPanel.gameObject, "changeToTeamBtn");
		scene.changeToEnemiesBtn = Button(scene.changeListPanel.gameObject, "changeToEnemiesBtn");
		IgInfoArc arc = Part<IgInfoArc>(root, "infoArc");
		InfoArc(arc);
		scene.parentInfoArc = arc.gameObject;
		scene.parentUnitInfo = arc.unitInfo.gameObject;
		scene.parentShop = arc.shopInfo.gameObject;
		scene.parentMessages = arc.NoMoneyMessage.gameObject;
		scene.parentArc = Part<UIPanel>(root, "arc").gameObject;
		Set(scene, "parentBackPanel", Part<UIPanel>(root, "backPanel").gameObject);
		scene.parentTeamList = TeamIconList(root, "teamList");
		scene.parentEnemiesList = TeamIconList(root, "enemiesList");

		RalreVoDialog dialog = Root("RalreVoDialog").AddComponent<RalreVoDialog>();
		dialog.balloon = Balloon(Child(dialog.gameObject, "balloon")).GetComponent<IgSpeechBalloon>();
		dialog.back = Part<ControlBase>(dialog.gameObject, "back").gameObject;
		IgShareDialog share = Root("ShareDialog").AddComponent<IgShareDialog>();
		Parts(share, "loginPanel", "text");
		share.panels = new[] { Part<UIPanel>(share.gameObject, "panel") };
		share.shareButton = Button(share.panels[0].gameObject, "shareButton");
		share.closeButton = Button(share.panels[0].gameObject, "closeButton");
		GameObject tooltip = Prefab("Tooltip");
		Parts(tooltip.AddComponent<IgTooltip>(), "panel", "text");
		Set(Root("TooltipManager").AddComponent<IgTooltipManager>(), "tooltipPrefab", tooltip);
		Root("GuideDialog").AddComponent<IgGuideDialog>();

		IgUnitInfoLong info = Root("UnitInfoLong").AddComponent<IgUnitInfoLong>();
		info.parent = info.gameObject;
		info.ballon = Balloon(Child(info.gameObject, "ballon")).GetComponent<IgSpeechBalloon>();
		info.panelScroll = Part<UIPanel>(info.gameObject, "panelScroll");
		info.scroll = Part<UIScrollList>(info.panelScroll.gameObject, "scroll");
		info.prLogo = InfoLongRow("InfoLongLogo");
		info.prDesc = InfoLongRow("InfoLongDesc");
		info.prDescSmall = InfoLongRow("InfoLongDescSmall");
		info.prButton = InfoLongRow("InfoLongButton");
	}

	/// <summary>A list of units' icons (IgTeamIconList) under its parent: its panels, scroll list and icon prefab.</summary>
	static GameObject TeamIconList(GameObject parent, string name)
	{
		IgTeamIconList list = Part<IgTeamIconList>(parent, name);
		Parts(list, "parentPanel", "rotatePanel", "scrollList");
		list.iconPrefab = TeamIconPrefab();
		return list.gameObject;
	}

	/// <summary>A row of the long info of a skill: its text and count.</summary>
	static GameObject InfoLongRow(string name)
	{
		GameObject go = Prefab(name);
		go.AddComponent<UIListItemContainer>();
		Part<SpriteText>(go, "text");
		Part<SpriteText>(go, "count");
		return go;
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

	// ---- the end of a mission ----

	/// <summary>The scene of the mission kndr1 (KNDR_Mission_1), whose script wins the mission when the last enemy
	/// dies: the battle field with the enemies where the team's first shots reach them.</summary>
	public const string VictoryScene = "KNDR_Mission_1";
	public static readonly IgCoord[] VictoryEnemyCells = { new IgCoord(4, 1), new IgCoord(4, 2) };

	/// <summary>The scenes of Register and the scene of the mission that is won.</summary>
	public static void RegisterMissionEnd()
	{
		Register();
		EngineLoop.Scenes[VictoryScene] = () => BuildBattle(typeof(KNDR_Mission_1), VictoryEnemyCells);
	}

	/// <summary>What the battle screen holds for the end of a mission: the atlas of the icons, the dialog window (a
	/// mission's script speaks at its start and end), the mission end screen (out of sight until the battle ends) and
	/// the defeat box.</summary>
	static void MissionEndParts(IgCombatUI ui)
	{
		Root("IconsManager").AddComponent<IgIconsManager>();

		ui.Dialog = Part<IgDialogUI>(ui.gameObject, "Dialog");
		Parts(ui.Dialog, "panel", "nameText", "phraseText", "portrait", "back", "skipAllPanel", "skipAllButton");
		ui.Dialog.back.AddComponent<ControlBase>();
		ui.Dialog.skipAllButton.gameObject.AddComponent<UIButton>();

		UIPanel panel = Part<UIPanel>(ui.gameObject, "MissionEnd");
		IgMissionEndMenu end = panel.gameObject.AddComponent<IgMissionEndMenu>();
		ui.missionEndPanel = panel;
		ui.missionEndMenu = end;
		Parts(end, "backsprite", "backButtonPanel", "backButton", "packIconLeft", "packIconRight", "chestPanel", "chest0", "chest1",
			"chest2", "newChest", "reward_place", "reward_icon", "reward_animation", "moveChestAnimation", "loseChestAnimation",
			"victory_elements", "defeat_elements", "winshot_elements", "allLoot", "bonus", "total", "modif", "modNotDead",
			"modNotBlood", "title", "mission_name", "loot_type_title", "shareButtonPanel", "shareButton", "slider_new", "slider_old",
			"chalRewardIcon", "chalRewardText", "sliderPanel", "gems_count", "pointsCount", "desc");
		end.backButton.gameObject.AddComponent<UIButton>();
		((Component)Get(end, "shareButton")).gameObject.AddComponent<UIButton>();
		end.parentPanels = new[] { Part<UIPanel>(end.gameObject, "frame") };
		end.smallSizePanels = new UIPanel[0];
		end.missionEndPanels = new[] { Part<UIPanel>(end.gameObject, "money") };
		end.progressPanels = new[] { end.sliderPanel };
		// A challenge's button: its button, name, points and icons, found by their names.
		GameObject challenge = Child(end.gameObject, "challenge0");
		Part<RalreVoInputHelper>(challenge, "button").gameObject.AddComponent<UIButton>();
		Part<IgLocalized>(challenge, "name").gameObject.AddComponent<SpriteText>();
		Part<SpriteText>(challenge, "_points");
		Part<SimpleSprite>(challenge, "_progress_icon");
		Part<SimpleSprite>(challenge, "_diff_icon");
		end.challBtns = new[] { new IgMissionEndMenu.ChallengeBtn { obj = challenge } };
		panel.gameObject.SetActive(false);

		// The defeat box: its panel with the button that gives the battle up.
		IgDefeatBox defeat = Part<IgDefeatBox>(ui.gameObject, "DefeatBox");
		Parts(defeat, "panel");
		Set(defeat, "button", Part<RalreVoInputHelper>(((Component)Get(defeat, "panel")).gameObject, "button"));
		((Component)Get(defeat, "button")).gameObject.AddComponent<UIButton>();
		ui.DefeatBox = defeat;
	}

	// ---- the tutorial's scene ----

	/// <summary>The scene of the first tutorial mission tutor_2 (MEX_Tutorial_2), which Play starts for a new player.</summary>
	public const string TutorialScene = "MEX_Tutorial_2";
	public const int TutorialRows = 12;
	public const int TutorialCols = 10;
	/// <summary>Where Rose and Sunny stand, and the script's marks of its first steps: the cells they are sent to
	/// (waypoint_1_a, waypoint_1_c) and the cell whose enemies they fire at (waypoint_1_b).</summary>
	public static readonly IgCoord TutorialRoseCell = new IgCoord(1, 4);
	public static readonly IgCoord TutorialSunnyCell = new IgCoord(1, 6);
	public static readonly IgCoord TutorialWaypoint1A = new IgCoord(3, 4);
	public static readonly IgCoord TutorialWaypoint1B = new IgCoord(5, 4);
	public static readonly IgCoord TutorialWaypoint1C = new IgCoord(3, 6);
	/// <summary>The four enemies of the first fight come through the door (row 8) to these cells, the first
	/// shotgun onto waypoint_1_b.</summary>
	public static readonly IgCoord[] TutorialFirstEnemyCells = { new IgCoord(6, 2), new IgCoord(6, 6), new IgCoord(5, 4), new IgCoord(5, 6) };
	/// <summary>The marks of the last step (waypoint3f, waypoint3g), on the row that the squad reaches to win.</summary>
	public static readonly IgCoord TutorialWaypoint3F = new IgCoord(6, 3);
	public static readonly IgCoord TutorialWaypoint3G = new IgCoord(6, 5);

	/// <summary>The tutorial's scene: a field of TutorialRows x TutorialCols cells, the battle's singletons, the game
	/// with a battle screen that has the dialog window and the action bar, and MEX_Tutorial_2 with the spawns, marks,
	/// door and zone its inspector names. Rose and Sunny and the enemies are the script's to spawn (no spawn is auto).</summary>
	public static void BuildTutorial()
	{
		IgGrid grid = BattleField(TutorialRows, TutorialCols);

		MEX_Tutorial_2 script = Root("_mission_").AddComponent<MEX_Tutorial_2>();
		script.gameObject.AddComponent<StoreInformation>();
		Set(script, "spawn_rose", TutorialSpawn("spawn_rose", true, "CHA_Scout_1", TutorialRoseCell, grid));
		Set(script, "spawn_sunny", TutorialSpawn("spawn_sunny", true, "CHA_Machinegun_1", TutorialSunnyCell, grid));
		Set(script, "waypoint_1_a", TutorialWaypoint("waypoint_1_a", TutorialWaypoint1A, grid));
		Set(script, "waypoint_1_b", Mark("waypoint_1_b", TutorialWaypoint1B, grid));
		Set(script, "waypoint_1_c", TutorialWaypoint("waypoint_1_c", TutorialWaypoint1C, grid));
		Set(script, "campoint_1", Mark("campoint_1", new IgCoord(7, 4), grid));
		Set(script, "campoint_2", Mark("campoint_2", new IgCoord(5, 5), grid));
		// The first fight: two assaults and two shotguns spawn behind the door and walk to their cells.
		string[] first = { "a_assault_1", "a_assault_2", "a_shotgun_1", "a_shotgun_2" };
		string[] firstStats = { "ENM_BanditFat", "ENM_BanditFat", "ENM_Desperado", "ENM_Desperado" };
		for (int i = 0; i < first.Length; i++)
		{
			Set(script, "spawn_" + first[i], TutorialSpawn("spawn_" + first[i], false, firstStats[i], new IgCoord(10, 3 + i), grid));
			Set(script, "waypoint_" + first[i], Mark("waypoint_" + first[i], TutorialFirstEnemyCells[i], grid));
		}
		GameObject door = Root("stage2Door");
		door.transform.position = grid.CalcCellCenter(new IgCoord(8, 4));
		Set(script, "stage2Door", door.AddComponent<IgDoor>());
		// The second fight (four more through the door) and the third (three from the far side).
		var spawnsB = new List<IgSpawn>();
		var waypointsB = new List<Transform>();
		var movepointsB = new List<Transform>();
		for (int i = 0; i < 4; i++)
		{
			spawnsB.Add(TutorialSpawn("spawnB" + i, false, "ENM_BanditHood", new IgCoord(10, 3 + i), grid));
			waypointsB.Add(Mark("waypointB" + i, new IgCoord(7, 3 + i), grid));
			movepointsB.Add(Mark("movepointB" + i, new IgCoord(6, 3 + i), grid));
		}
		Set(script, "spawnsB", spawnsB.ToArray());
		Set(script, "waypointsB", waypointsB.ToArray());
		Set(script, "movepointsB", movepointsB.ToArray());
		var spawnsC = new List<IgSpawn>();
		var waypointsC = new List<Transform>();
		for (int i = 0; i < 3; i++)
		{
			spawnsC.Add(TutorialSpawn("spawnC" + i, false, "ENM_BanditFat", new IgCoord(11, 3 + i), grid));
			waypointsC.Add(Mark("waypointC" + i, new IgCoord(9, 3 + i), grid));
		}
		Set(script, "spawnsC", spawnsC.ToArray());
		Set(script, "waypointsC", waypointsC.ToArray());
		Set(script, "waypoint3a", Mark("waypoint3a", new IgCoord(4, 3), grid));
		Set(script, "waypoint3b", Mark("waypoint3b", new IgCoord(4, 5), grid));
		Set(script, "waypoint3c", Mark("waypoint3c", new IgCoord(9, 4), grid));
		Set(script, "waypoint3f", TutorialWaypoint("waypoint3f", TutorialWaypoint3F, grid));
		Set(script, "waypoint3g", TutorialWaypoint("waypoint3g", TutorialWaypoint3G, grid));
		// The zone the squad reaches at the end: the row of 3f and 3g.
		GameObject zone = Root("zone2");
		zone.transform.position = grid.CalcCellCenter(new IgCoord(6, 0));
		IgZone zone2 = zone.AddComponent<IgZone>();
		Set(zone2, "cellsOffset", Enumerable.Range(0, TutorialCols).Select(col => new IgCoord(0, col).id).ToArray());
		Set(script, "zone2", zone2);
		Set(script, "alarm", script.gameObject.AddComponent<AudioSource>());

		// The battle screen, with the places of the tutorial's pointers.
		BattleScreen(BattleGame(TutorialCols, TutorialRows), "TutorialLeft", "TutorialRight");
		Activate();
	}

	/// <summary>The action bar: its panel, the unit buttons and the skill buttons.</summary>
	static void ActionBar(IgUnitActionsUI actions)
	{
		Parts(actions, "panel", "allyButton", "enemyButton");
		actions.leftSkillButtons = new IgUnitActionButton[2];
		actions.rightSkillButtons = new IgUnitActionButton[4];
		foreach (IgUnitActionButton b in new[] { actions.allyButton, actions.enemyButton })
			ActionButton(b);
		for (int i = 0; i < actions.leftSkillButtons.Length; i++)
			actions.leftSkillButtons[i] = ActionButton(Part<IgUnitActionButton>(actions.gameObject, "left" + i));
		for (int i = 0; i < actions.rightSkillButtons.Length; i++)
			actions.rightSkillButtons[i] = ActionButton(Part<IgUnitActionButton>(actions.gameObject, "right" + i));
	}

	/// <summary>A button of the action bar: the button control, its icon and the count of action points on it.</summary>
	static IgUnitActionButton ActionButton(IgUnitActionButton button)
	{
		button.gameObject.AddComponent<UIButton>();
		Parts(button, "icon", "ap", "apBack");
		return button;
	}

	/// <summary>A spawn that the script spawns from (not spawned by the combat on its own).</summary>
	static IgSpawn TutorialSpawn(string name, bool player, string statId, IgCoord cell, IgGrid grid)
	{
		IgSpawn spawn = Root(name).AddComponent<IgSpawn>();
		spawn.player = player;
		spawn.auto = false;
		spawn.statId = statId;
		spawn.transform.position = grid.CalcCellCenter(cell);
		spawn.transform.eulerAngles = new Vector3(0f, player ? 0f : 180f, 0f);
		return spawn;
	}

	/// <summary>A point of the scene on a cell's centre.</summary>
	static Transform Mark(string name, IgCoord cell, IgGrid grid)
	{
		GameObject go = Root(name);
		go.transform.position = grid.CalcCellCenter(cell);
		return go.transform;
	}

	/// <summary>A waypoint on a cell, inactive until the script activates it.</summary>
	static IgWaypoint TutorialWaypoint(string name, IgCoord cell, IgGrid grid)
	{
		IgWaypoint waypoint = Mark(name, cell, grid).gameObject.AddComponent<IgWaypoint>();
		Set(waypoint, "_active", false);
		Set(waypoint, "marker", Child(waypoint.gameObject, "marker"));
		return waypoint;
	}

	// ---- the main menu's energy panel ----

	/// <summary>The energy panel of the main menu (shown with the missions and team screens): its cars, the countdown,
	/// the button that opens the energy list, and the list (refill for gems or a gasoline can) made from its prefab.</summary>
	static void EnergyPanel()
	{
		IgEnergyPanel panel = Root("EnergyPanel").AddComponent<IgEnergyPanel>();
		Parts(panel, "panel", "car_placement_start", "car_placement_end", "timer", "button", "list_placement");
		((Component)Get(panel, "button")).gameObject.AddComponent<UIButton>();
		Set(panel, "car_prefab", EnergyCarPrefab());
		Set(panel, "list_prefab", EnergyListPrefab());
	}

	/// <summary>The energy list (refill for gems or a gasoline can): its panels, buttons, counts and cars.</summary>
	static GameObject EnergyListPrefab()
	{
		GameObject list = Prefab("EnergyList");
		IgEnergyList energyList = list.AddComponent<IgEnergyList>();
		Parts(energyList, "backButton", "money_panel", "money_off_panel", "coins_panel", "coins_button", "gems_button", "coins_count",
			"gems_count", "coins_only_count", "updatePanel", "desc", "price_icon", "price_count", "energy_buy_button",
			"energy_buy_button_text", "timer", "cars_panel", "car_placement_start", "car_placement_end", "sound_car",
			"sound_gasoline", "gasoline_count", "gasoline_button", "gasoline_sprite", "gasoline_empty_sprite");
		foreach (string button in new[] { "backButton", "coins_button", "gems_button", "energy_buy_button", "gasoline_button" })
			((Component)Get(energyList, button)).gameObject.AddComponent<UIButton>();
		Set(energyList, "general_panels", new[] { Part<UIPanel>(list, "frame") });
		Set(energyList, "back_panels", new UIPanel[0]);
		Set(energyList, "car_prefab", EnergyCarPrefab());
		return list;
	}

	/// <summary>A car of the energy row: the icon one level below the root, which the row places.</summary>
	static GameObject EnergyCarPrefab()
	{
		GameObject go = Prefab("EnergyCar");
		Part<IgAutoSetupIcon>(go, "icon");
		return go;
	}

	// ---- the skirmish scene ----

	/// <summary>The scene of the skirmish mex_skirmish_1 (MEX_Skirmish_1), whose MEX_Skirmish_1 runs IgSkirmishScript.</summary>
	public const string SkirmishScene = "MEX_Skirmish_1";
	/// <summary>The waves of the skirmish (the script's wave count).</summary>
	public const int SkirmishWaves = 2;
	/// <summary>Wave 1's spawn: one ENM_BanditFat on the enemies' first turn of the wave and one on their second.</summary>
	public static readonly IgCoord SkirmishWave1Cell = new IgCoord(5, 2);
	public static readonly IgCoord[] SkirmishWave1Points = { new IgCoord(4, 1), new IgCoord(4, 3) };
	/// <summary>Wave 2's spawn: two ENM_BanditHood on the enemies' first turn of the wave.</summary>
	public static readonly IgCoord SkirmishWave2Cell = new IgCoord(5, 5);
	public static readonly IgCoord[] SkirmishWave2Points = { new IgCoord(4, 4), new IgCoord(4, 6) };

	/// <summary>The skirmish's scene: an open field of BattleRows x BattleCols cells, the battle's singletons, the team's
	/// spawns, the mission's object (MEX_Skirmish_1 with IgSkirmishScript in ROUND mode) and a skirmish spawn for each
	/// wave (IgSkirmishSpawn with its IgAutoSpawn), and the game with its battle screen and the wave counter.</summary>
	public static void BuildSkirmish()
	{
		IgGrid grid = BattleField(BattleRows, BattleCols);
		for (int i = 0; i < TeamCells.Length; i++)
			Spawn("team" + i, true, null, TeamCells[i], grid);

		GameObject mission = Root("_mission_");
		mission.AddComponent<MEX_Skirmish_1>();
		Set(mission.GetComponent<IgSkirmishScript>(), "waveCount", SkirmishWaves);
		SkirmishSpawn("wave1", "1", SkirmishWave1Cell, SkirmishWave1Points, grid,
			new[] { SkirmishUnits("ENM_BanditFat", 1, 1), SkirmishUnits("ENM_BanditFat", 2, 1) });
		SkirmishSpawn("wave2", "2", SkirmishWave2Cell, SkirmishWave2Points, grid,
			new[] { SkirmishUnits("ENM_BanditHood", 1, 2) });

		IgCombatUI ui = BattleScreen(BattleGame(BattleCols, BattleRows));
		// The counter that shows the wave.
		Parts(ui.CounterPanel, "panel", "text");
		Activate();
	}

	/// <summary>A skirmish spawn of the waves given ("1", "2-4"): the enemies come out on its cell and walk to its points.</summary>
	static void SkirmishSpawn(string name, string waves, IgCoord cell, IgCoord[] points, IgGrid grid, IgAutoSpawn.AutoSpawnParameters[] units)
	{
		GameObject go = Root(name);
		go.transform.position = grid.CalcCellCenter(cell);
		go.transform.eulerAngles = new Vector3(0f, 180f, 0f);
		IgSkirmishSpawn spawn = go.AddComponent<IgSkirmishSpawn>();
		Set(spawn, "waves", waves);
		IgAutoSpawn auto = go.GetComponent<IgAutoSpawn>();
		auto.spawns = units;
		Set(auto, "_points", points.Select(c => grid.CalcCellCenter(c)).ToArray());
	}

	/// <summary>count units of statId, due on the wave's turn delay.</summary>
	static IgAutoSpawn.AutoSpawnParameters SkirmishUnits(string statId, int delay, int count)
	{
		var units = new IgAutoSpawn.AutoSpawnParameters { spawnDelay = delay, spawnCount = count };
		units.spawnParameters._statId = statId;
		return units;
	}

	// ---- the items panel of the battle screen ----

	/// <summary>The items panel of a battle screen (IgItemGamePlay, the bar of the profile's items at the bottom): the
	/// panels that slide, the scroll list with an item button per item of the profile (the item's prefab: its button,
	/// icon, green back, count and its back, the effect panel and the place of its rank badge), the arrows and the ears
	/// that open it, and the item shop it opens for an item the profile has none of (the shop of the main menu's
	/// ItemShopPrefab, a copy under parentShop).</summary>
	static IgItemGamePlay ItemsPanel(IgCombatUI ui)
	{
		IgItemGamePlay items = Part<IgItemGamePlay>(ui.gameObject, "ItemsPanel");
		Parts(items, "panelElements", "arrowsPanel", "panelScroll", "parentShop");
		items.scroll = Part<UIScrollList>(items.panelScroll.gameObject, "scroll");
		items.buttonLeft = Button(items.arrowsPanel.gameObject, "buttonLeft");
		items.buttonRigth = Button(items.arrowsPanel.gameObject, "buttonRigth");
		items.leftOpenBigButton = Button(items.panelElements.gameObject, "leftOpenBigButton");
		items.leftOpenSmallButton = Button(items.panelElements.gameObject, "leftOpenSmallButton");
		items.rightOpenBigButton = Button(items.panelElements.gameObject, "rightOpenBigButton");
		items.rightOpenSmallButton = Button(items.panelElements.gameObject, "rightOpenSmallButton");
		GameObject shop = (GameObject)UnityEngine.Object.Instantiate(ItemShopPrefab());
		shop.transform.parent = items.parentShop.transform;

		GameObject item = Prefab("ItemsPanelItem");
		item.AddComponent<UIListItemContainer>();
		Button(item, "button");
		Part<UIPanel>(item, "effect");
		Part<SimpleSprite>(item, "icon").gameObject.AddComponent<IgAutoSetupIcon>();
		Part<SimpleSprite>(item, "green").gameObject.AddComponent<IgAutoSetupIcon>();
		Part<PackedSprite>(item, "count_bg");
		Part<SpriteText>(item, "count");
		Child(item, "rank_placement");
		items.prefabItem = item;
		GameObject rank = Prefab("ItemsPanelRank");
		rank.AddComponent<IgUnitRankPrefab>().rankText = Part<SpriteText>(rank, "rankText");
		items.prefabRank = rank;

		ui.ItemsPanel = items;
		return items;
	}

	// ---- thrown weapons ----

	/// <summary>The prefab of a skill's grenade, which the damage task throws ("Prefabs/Weapons/" and the skill's id): a
	/// blank object with the game's IgGrenade, without explosion art. Without it the hit lands at once.</summary>
	public static void RegisterGrenade(string skillId)
	{
		EngineLoop.Prefabs["Prefabs/Weapons/" + skillId] = () =>
		{
			GameObject go = Prefab("Grenade_" + skillId);
			go.AddComponent<MeshRenderer>();
			go.AddComponent<IgGrenade>();
			return go;
		};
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
