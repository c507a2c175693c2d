using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The main menu's other jobs as the running game joins them: the item shop and its no-money message, the chest
/// storage, the currency exchange, the gems shop and the comics, each opened from the menu and worked through the
/// screen's own controls (the game started as host/ starts it, GameScenes, the taps delivered through the controls'
/// OnInput).
/// </summary>
public class MenuJobsTests : GameDriver
{
	/// <summary>A player who has done the tutorial (prepare changes the saved profile first) starts the game and taps
	/// Play: the missions screen, with the money panel, the item shop's and the chests' buttons.</summary>
	void StartToMissions(Action prepare = null)
	{
		SkipTutorial(prepare);
		StartGame();
		Tap(Menu.demoLogic.playbtn);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(IgMainMenu_Logic.SCREEN.MISSIONS, Menu.state);
	}

	new static void Tap(RalreVoInputHelper button)
	{
		Tap(button.Control);
	}

	/// <summary>A tap on a control that is on screen.</summary>
	new static void Tap(IUIObject control)
	{
		Assert.NotNull(control);
		Assert.True(control.gameObject.activeInHierarchy, control.gameObject.name + " is not on screen");
		GameDriver.Tap(control);
	}

	static bool Shown(UIPanel panel)
	{
		return panel.gameObject.activeInHierarchy && !panel.IsTransitioning;
	}

	[Fact]
	public void TheItemShopSellsAPackForCoinsAndWhenTheyAreShortItsMessageLeadsToTheExchangeAndBack()
	{
		StartToMissions();
		IgShopItemButton shopButton = IgShopItemButton.i;
		Assert.True(Shown(shopButton.panel));

		// The shop comes in once the missions screen is out, on the first item, the medikit, with its three packs.
		Tap(shopButton.button);
		RunSeconds(2f);
		NoExceptions();
		Assert.Equal(IgMainMenu_Logic.SCREEN.ITEMS_SHOP, Menu.state);
		IgShopListItem shop = shopButton.shop;
		Assert.True(shop.isActive);
		IgDatabase.ShopItem medikit = IgSingletonClassic<IgDatabase>.i.FindShopItemById("i_medikit_1");
		Assert.Equal(Text(IgDatabase.GetItemNameTag("i_medikit_1")), shop.label.Text);
		Assert.Equal("i_medikit_1", shop.iconItem.icontag);
		Assert.True(Shown(shop.panelBuy3Info));
		Assert.Equal(medikit.packs.Select(p => p.price.price.ToString()), shop.buttonThree.Select(b => b.price.Text));
		Assert.Equal(medikit.packs.Select(p => "+" + p.amount), shop.buttonThree.Select(b => b.count.Text));

		// Three medikits: their price (which grows with the missions done) paid, the medikits given and saved.
		int[] price = medikit.packs.Select(p => p.price.price).ToArray();
		Assert.Equal(IgCurrency.Money, medikit.packs[1].price.curr);
		Tap(shop.buttonThree[1].button);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(5000 - price[1], Profile.money);
		Assert.Equal(3, Profile.GetShopItemCount("i_medikit_1"));
		// Ten, then ten more: the coins left are short, and the no-money message offers the bank.
		Tap(shop.buttonThree[2].button);
		RunSeconds(1f);
		int left = 5000 - price[1] - price[2];
		Assert.True(left < price[2]);
		Assert.Equal(left, Profile.money);
		Tap(shop.buttonThree[2].button);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(left, Profile.money);
		Assert.Equal(13, Profile.GetShopItemCount("i_medikit_1"));
		IgNoMoneyMessage message = Field<IgNoMoneyMessage>(shop, "messageNoMoney");
		Assert.True(message.IsShow);
		Assert.True(Shown(message.parentPanel));
		Assert.Equal(Text(IgLocTag.MESS_NO_COINS_BANK), message.message.GetComponent<SpriteText>().Text);
		Assert.False(shop.panelBuy3Info.gameObject.activeInHierarchy);

		// Yes: the shop goes and the coins' bank, the currency exchange, comes in.
		Tap((IUIObject)message.yesBtn);
		RunSeconds(2f);
		NoExceptions();
		Assert.False(shop.isActive);
		Assert.Equal(IgMainMenu_Logic.SCREEN.COINS_SHOP, Menu.state);
		IgExchangeUI exchange = IgExchangeUI.i;
		Assert.True(exchange.isShow);
		Assert.True(Shown(exchange.parentPanel));

		// Back from the exchange: the shop again, on the medikit, its packs offered.
		Tap(exchange.backButton);
		RunSeconds(2f);
		NoExceptions();
		Assert.False(exchange.isShow);
		Assert.Equal(IgMainMenu_Logic.SCREEN.ITEMS_SHOP, Menu.state);
		Assert.True(shop.isActive);
		Assert.Equal("i_medikit_1", shop.iconItem.icontag);
		Assert.True(Shown(shop.panelBuy3Info));

		// Back from the shop: the missions screen.
		Tap(shop.buttonBack);
		RunSeconds(2f);
		NoExceptions();
		Assert.Equal(IgMainMenu_Logic.SCREEN.MISSIONS, Menu.state);
		Assert.True(Shown(Menu.missionsLogic.listpanel));

		DataWorld.Restart();
		Assert.Equal(left, Profile.money);
		Assert.Equal(13, Profile.GetShopItemCount("i_medikit_1"));
	}

	[Fact]
	public void TheChestStorageOpensAChestForCoinsShowsWhatCameOutAndTellsWhenGemsAreShort()
	{
		// The player keeps a green chest (opened for coins) and a gold one (for gems), and has 5 of the 10 gems.
		StartToMissions(() =>
		{
			Profile.SetLoot(0, "chest_green");
			Profile.SetLoot(1, "chest_gold");
			IgCurrencyConverter.SpentCurrency(new IgCurrencyConverter.Price(IgCurrency.Gems, 5), IgReasonForSpending.Exchange);
		});
		IgChestStorageButton chestsButton = IgChestStorageButton.i;
		Assert.True(Shown(chestsButton.panel));
		Assert.Equal("2", chestsButton.countText.Text);

		// The storage: a slot per chest with its name and opening price, the gold chest (the better one) chosen.
		Tap(chestsButton.button);
		RunSeconds(1f);
		NoExceptions();
		IgChestStorage storage = chestsButton.storage;
		Assert.True(storage.IsShow);
		Assert.True(Shown(storage.chestStoragePanels[0]));
		IgChestStorage.ChestButton green = storage.chestButtons[0], gold = storage.chestButtons[1];
		Assert.Equal(Text(IgDatabase.GetChestNameTag("chest_green")), green.chestName.GetComponent<SpriteText>().Text);
		Assert.Equal(("chest_green", IgCurrency.Money, 500), (green.loot.id, green.price.curr, green.price.price));
		Assert.Equal(("chest_gold", IgCurrency.Gems, 10), (gold.loot.id, gold.price.curr, gold.price.price));
		Assert.True(Field<RalreVoInputHelper>(gold, "button").Tap);
		Assert.True(Field<RalreVoInputHelper>(storage.chestButtons[2], "button").block);

		// The green chest, opened for its 500 coins: the roll starts, and stop shows the result, the green chest's
		// fixed first content, the stimulator, which the profile now holds.
		Tap(Field<RalreVoInputHelper>(green, "button"));
		Tap(storage.openChestButton);
		Assert.Equal(4500, Profile.money);
		Assert.Equal(IgChestStorage.ChestState.RANDOM, storage.currentChestState);
		RunSeconds(1f);
		NoExceptions();
		Assert.True(Shown(storage.chestRandomPanels[0]));
		Assert.False(storage.closeButton.gameObject.activeInHierarchy);
		Tap(storage.stopButton);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(IgChestStorage.ChestState.OPENEND, storage.currentChestState);
		Assert.True(Shown(storage.chestOpenResultPanels[0]));
		Assert.Equal("i_stimulator", storage.iconCenter.icontag);
		Assert.Equal(Text(IgDatabase.GetItemNameTag("i_stimulator")), storage.title.GetComponent<SpriteText>().Text);
		Assert.Equal(1, Profile.GetShopItemCount("i_stimulator"));
		Assert.Null(Profile.loot(0));

		// Close: the storage again, the emptied slot blocked, the gold chest chosen.
		Tap(storage.closeButton);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(IgChestStorage.ChestState.STORAGE, storage.currentChestState);
		Assert.True(Shown(storage.chestStoragePanels[0]));
		Assert.True(Field<RalreVoInputHelper>(green, "button").block);
		Assert.True(Field<RalreVoInputHelper>(gold, "button").Tap);

		// The gold chest wants 10 gems: the no-money panel tells the 5 missing and offers the gems' bank.
		Tap(storage.openChestButton);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(IgChestStorage.ChestState.NOMONEY, storage.currentChestState);
		Assert.True(Shown(storage.noMoneyPanels[0]));
		Assert.Equal(Text(IgLocTag.MESS_NO_GEMS_BANK), storage.description.GetComponent<SpriteText>().Text);
		Assert.Equal("5", storage.coinsTextCenter.Text);
		Assert.Equal(5, Profile.gems);
		Assert.Equal("chest_gold", Profile.loot(1));

		// Close twice: back to the storage, then out of it; the button counts the one chest left.
		Tap(storage.closeButton);
		RunSeconds(1f);
		Tap(storage.closeButton);
		RunSeconds(1f);
		NoExceptions();
		Assert.False(storage.IsShow);
		Assert.False(storage.basePanels[0].gameObject.activeInHierarchy);
		Assert.Equal("1", chestsButton.countText.Text);
		Assert.Equal(IgMainMenu_Logic.SCREEN.MISSIONS, Menu.state);
	}

	[Fact]
	public void TheCoinsOfTheMoneyPanelOpenTheExchangeWhereGemsAreTradedForCoins()
	{
		StartToMissions();
		IgMainMenu_Logic_MoneyGemsPanel money = IgMainMenu_Logic_MoneyGemsPanel.i;
		Assert.True(Shown(money.parentPanel));
		Assert.Equal(("5000", "10"), (money.coins_count.Text, money.gems_count.Text));

		// The coins open the exchange in place of the missions screen: an offer per row of the database's list,
		// nothing chosen yet, so the exchange button is off.
		Tap(money.btn_coins);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(IgMainMenu_Logic.SCREEN.COINS_SHOP, Menu.state);
		IgExchangeUI exchange = IgExchangeUI.i;
		Assert.True(exchange.isShow);
		Assert.True(Shown(exchange.parentPanel));
		Assert.False(Menu.missionsLogic.listpanel.gameObject.activeInHierarchy);
		List<IgDatabase.ExchangeItem> offers = IgSingletonClassic<IgDatabase>.i.exchangeList;
		Assert.Equal(offers.Count, exchange.scroll.Count);
		Func<int, GameObject> row = i => exchange.scroll.GetItem(i).gameObject;
		Assert.Equal(offers.Select(o => o.value_from.ToString()), offers.Select((o, i) => RalreVoManager.GetComponent<SpriteText>(row(i), "_price").Text));
		Assert.Equal(offers.Select(o => o.value_to.ToString()), offers.Select((o, i) => RalreVoManager.GetComponent<SpriteText>(row(i), "_count").Text));
		Assert.Equal(offers.Select(o => Text(IgMarket.LocalizationItemNameByID(o.id))), offers.Select((o, i) => RalreVoManager.GetComponent<SpriteText>(row(i), "_name").Text));
		Assert.True(exchange.exchangeButton.block);

		// The first offer, 5 gems for 5000 coins: chosen, exchanged; the panel counts the coins once input is free.
		Assert.Equal((IgCurrency.Gems, 5, IgCurrency.Money, 5000), (offers[0].currency_from, offers[0].value_from, offers[0].currency_to, offers[0].value_to));
		Tap(RalreVoManager.GetComponent<RalreVoInputHelper>(row(0)));
		RunSeconds(0.2f);
		Assert.False(exchange.exchangeButton.block);
		Tap(exchange.exchangeButton);
		RunSeconds(0.5f);
		NoExceptions();
		Assert.Equal((10000, 5), (Profile.money, Profile.gems));
		Assert.Equal(("10000", "5"), (money.coins_count.Text, money.gems_count.Text));

		// The second offer wants 20 gems: the button goes off and a tap on it changes nothing.
		Tap(RalreVoManager.GetComponent<RalreVoInputHelper>(row(1)));
		RunSeconds(0.2f);
		Assert.True(exchange.exchangeButton.block);
		Tap(exchange.exchangeButton);
		RunSeconds(0.2f);
		Assert.Equal((10000, 5), (Profile.money, Profile.gems));

		// Back: the missions screen. The player quits (the game saves then), and the next start finds the trade.
		Tap(exchange.backButton);
		RunSeconds(2f);
		NoExceptions();
		Assert.False(exchange.isShow);
		Assert.Equal(IgMainMenu_Logic.SCREEN.MISSIONS, Menu.state);
		Assert.True(Shown(Menu.missionsLogic.listpanel));
		Application.Quit();
		EngineLoop.Run(1);
		DataWorld.Restart();
		Assert.Equal((10000, 5), (Profile.money, Profile.gems));
	}

	[Fact]
	public void TheMainScreenShowsASpecialRewardThatIsDueAndGivesItOnce()
	{
		// The player has won mex_p1, which sr_mex_p1 rewards with 5 gems.
		SkipTutorial(() => Profile.SetMissionCompleted("mex_p1", IgMissionDifficulty.EASY));
		int gems = Profile.gems;
		StartGame();
		RunSeconds(2f);
		NoExceptions();
		IgSpecialRewardSummary summary = (IgSpecialRewardSummary)UnityEngine.Object.FindObjectOfType(typeof(IgSpecialRewardSummary));
		Assert.NotNull(summary);
		Assert.True(Shown(summary.GetComponent<UIPanel>()));
		Assert.Equal("You've Earned\n5 GEMS!", summary.Find<SpriteText>("title1").Text);
		Assert.Equal(gems + 5, Profile.gems);
		Assert.True(Profile.HasSpecialReward("sr_mex_p1"));

		// Its button takes it away; the main screen shown again has no reward left to give.
		Tap((IUIObject)summary.Find<UIButton>("closeButton"));
		RunSeconds(1f);
		NoExceptions();
		Assert.False(summary.gameObject.activeSelf);
		Assert.False(IgSpecialReward.isShow);
		Tap(Menu.demoLogic.playbtn);
		RunSeconds(1f);
		Tap(Menu.missionsLogic.backButton);
		RunSeconds(2f);
		NoExceptions();
		Assert.Equal(IgMainMenu_Logic.SCREEN.MAIN, Menu.state);
		Assert.Empty(UnityEngine.Object.FindObjectsOfType(typeof(IgSpecialRewardSummary)));
		Assert.Equal(gems + 5, Profile.gems);
	}

	[Fact]
	public void TheGemsOfTheMoneyPanelOpenTheGemsShopWhichListsTheBanksPacks()
	{
		StartToMissions();
		Tap(IgMainMenu_Logic_MoneyGemsPanel.i.btn_gems);
		RunSeconds(1f);
		NoExceptions();
		Assert.Equal(IgMainMenu_Logic.SCREEN.GEMS_SHOP, Menu.state);

		// The store answers that nothing can be paid, and the shop lists the database's packs: name, price, gems.
		IgMoneyShop shop = IgMoneyShop.i;
		Assert.True(shop.isShow);
		List<IgDatabase.BankItem> packs = IgSingletonClassic<IgDatabase>.i.gemsBMList;
		Assert.Equal(packs.Count, shop.scroll.Count);
		Func<int, GameObject> row = i => shop.scroll.GetItem(i).gameObject;
		Assert.Equal(packs.Select(p => Text(IgMarket.LocalizationItemNameByID(p.id))), packs.Select((p, i) => RalreVoManager.GetComponent<SpriteText>(row(i), "_name").Text));
		Assert.Equal(packs.Select(p => p.real_cost), packs.Select((p, i) => RalreVoManager.GetComponent<SpriteText>(row(i), "_price").Text));
		Assert.Equal(packs.Select(p => p.get_gems.ToString()), packs.Select((p, i) => RalreVoManager.GetComponent<SpriteText>(row(i), "_count").Text));
	}

	/// <summary>Frames at the pace of a running game (about 30 a second of real time, which the comics time their
	/// pictures by) until done.</summary>
	static void RunRealUntil(Func<bool> done, float maxSeconds)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (!done() && clock.Elapsed.TotalSeconds < maxSeconds)
		{
			EngineLoop.Frame();
			System.Threading.Thread.Sleep(30);
		}
		Assert.True(done(), "not reached in " + maxSeconds + " s");
	}

	[Fact]
	public void TheComicsShowTheDatabasesPagesPictureByPictureAsNextIsTappedAndEndOnTheMainScreen()
	{
		SkipTutorial();
		StartGame();
		IgComics comics = IgSingletonMonoBehaviour<IgComics>.i;
		UIPanel panel = Field<UIPanel>(comics, "panel");
		System.Collections.IList pictures = Field<System.Collections.IList>(comics, "pictures");
		Assert.False(panel.gameObject.activeInHierarchy);

		// The comics button: the main screen goes, the comics' panel comes in with the first picture of page 1.
		Tap(Menu.demoLogic.comics);
		RunRealUntil(() => pictures.Count == 1, 3f);
		NoExceptions();
		Assert.True(Shown(panel));
		Assert.False(Field<UIPanel>(Menu.demoLogic, "title").gameObject.activeInHierarchy);

		// Next shows each further picture of a page over the ones before, and after the last one the next page.
		RalreVoInputHelper next = Field<RalreVoInputHelper>(comics, "nextButton");
		foreach (string id in new[] { "page1", "page2", "page3" })
		{
			IgDatabase.ComicsPage page = IgSingletonClassic<IgDatabase>.i.GetComicsPage(id);
			Assert.Equal(2, page.pictures.Length);
			Assert.Equal(1, pictures.Count);
			for (int shown = 2; shown <= page.pictures.Length; shown++)
			{
				Tap(next);
				RunRealUntil(() => pictures.Count == shown, 3f);
			}
			Tap(next);
			// The page's pictures fade out; the next page's first one comes in (none after the last page).
			RunRealUntil(() => pictures.Count == (id == "page3" ? 0 : 1), 3f);
			NoExceptions();
		}

		// After the last page the comics go and the main screen comes back.
		RunRealUntil(() => !panel.gameObject.activeInHierarchy, 3f);
		RunSeconds(1f);
		NoExceptions();
		Assert.True(Shown(Field<UIPanel>(Menu.demoLogic, "title")));
		Assert.Equal(IgMainMenu_Logic.SCREEN.MAIN, Menu.state);
	}
}
