using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The main menu's jobs as the running game joins them: the game is started as host/ starts it (GameScenes)
/// up to the main menu, and the player's taps reach the controls through their OnInput, as the GUI library's
/// pointer polling would deliver them.
/// </summary>
public class MainMenuTests : GameDriver
{
    static IgDatabase.MissionPack Pack(IgDatabase.MissionPack.Ident id)
    {
        return IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(id);
    }

    /// <summary>The items of the mission list: the name shown, the mark and whether the button is locked.</summary>
    static List<(string name, string mark, bool locked, bool tapped, RalreVoInputHelper button)> MissionItems(IgMissions_Logic screen)
    {
        var items = new List<(string, string, bool, bool, RalreVoInputHelper)>();
        for (int i = 0; i < screen.missionlist.Count; i++)
        {
            GameObject item = screen.missionlist.GetItem(i).gameObject;
            RalreVoInputHelper button = item.GetComponentInChildren<RalreVoInputHelper>();
            items.Add((RalreVoManager.GetComponent<SpriteText>(item, "_name").Text, item.GetComponentInChildren<IgAutoSetupIcon>().icontag,
                button.Lock, button.Tap, button));
        }
        return items;
    }

    static UIPanel Title()
    {
        return Field<UIPanel>(Menu.demoLogic, "title");
    }

    static IgMissions_Logic.PackButton PackTab(IgMissions_Logic screen, IgDatabase.MissionPack.Ident id)
    {
        return screen.packButtons.Single(b => b.id == id);
    }

    [Fact]
    public void PlayOpensTheMissionsScreenWhichListsThePacksAndTheMissionsOpenToTheProfile()
    {
        SkipTutorial();
        StartGame();
        Assert.Equal(IgMainMenu_Logic.SCREEN.MAIN, Menu.state);

        Tap(Menu.demoLogic.playbtn);
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(IgMainMenu_Logic.SCREEN.MISSIONS, Menu.state);
        IgMissions_Logic screen = Menu.missionsLogic;

        // With no mission played yet the tutorial pack comes up, every mission of it done.
        IgDatabase.MissionPack tutor = Pack(IgDatabase.MissionPack.Ident.TUTOR);
        var items = MissionItems(screen);
        Assert.Equal(tutor.missions.Select(m => Text(m.GetNameTag())), items.Select(i => i.name));
        Assert.DoesNotContain(items, i => i.locked || i.mark == "NEW_RED" || i.mark == "CAP");
        Assert.Equal(Text(tutor.GetNameTag()), screen.bigpackname.Text);
        // The tabs: the tutorial and the first country (whose condition, the tutorial, is done) are open;
        // the others wait for the first country and carry the lock mark.
        foreach (IgDatabase.MissionPack.Ident id in new[] { IgDatabase.MissionPack.Ident.TUTOR, IgDatabase.MissionPack.Ident.MEX })
            Assert.False(PackTab(screen, id).mod_d.renderer.enabled);
        foreach (IgDatabase.MissionPack.Ident id in new[] { IgDatabase.MissionPack.Ident.SOMA, IgDatabase.MissionPack.Ident.KNDR })
            Assert.Equal("CAP", PackTab(screen, id).mod_d.icontag);

        // The first country's tab: its missions, the first one new and chosen, the rest locked until the one
        // before is won.
        Tap(RalreVoManager.GetComponent<RalreVoInputHelper>(PackTab(screen, IgDatabase.MissionPack.Ident.MEX).obj));
        RunSeconds(1f);
        NoExceptions();
        IgDatabase.MissionPack mex = Pack(IgDatabase.MissionPack.Ident.MEX);
        items = MissionItems(screen);
        Assert.Equal(mex.missions.Select(m => Text(m.GetNameTag())), items.Select(i => i.name));
        Assert.Equal(("NEW_RED", false, true), (items[0].mark, items[0].locked, items[0].tapped));
        Assert.Equal(("CAP", true), (items[1].mark, items[1].locked));
        Assert.Equal(mex.missions[0].ident, screen.imaps.StateName);
        Assert.Equal(UIButton.CONTROL_STATE.NORMAL, screen.goButton.BState);

        // The second mission: shown with the reason it can't be played, and GO is off.
        Tap(items[1].button);
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(mex.missions[1].ident, screen.imaps.StateName);
        Assert.Equal(Text(new IgLocalizationTag("GUI_MISSION_EXC_PREV_NO_COMPLITE")), screen.idesc.Text);
        Assert.Equal(UIButton.CONTROL_STATE.DISABLED, screen.goButton.BState);
        Assert.True(MissionItems(screen)[1].tapped);

        // A pack that waits for the first country: its tab tells the condition and offers to unlock it for its price.
        Tap(RalreVoManager.GetComponent<RalreVoInputHelper>(PackTab(screen, IgDatabase.MissionPack.Ident.SOMA).obj));
        RunSeconds(2f);
        NoExceptions();
        Assert.Equal(Text(Pack(IgDatabase.MissionPack.Ident.SOMA).GetNameTag()), screen.ititle.Text);
        Assert.True(screen.priceUnlock.count.enabled);
        Assert.False(screen.priceBuy.count.enabled);
        Assert.Equal(IgCurrencyConverter.GetMissionPackUnlockPrice(Pack(IgDatabase.MissionPack.Ident.SOMA)).price.ToString(), screen.priceUnlock.count.Text);
        Assert.Equal(Text(IgLocTag.GUI_MP_UNLOCK), screen.buyLocalize.GetComponent<SpriteText>().Text);

        // Back: the main screen again.
        Tap(screen.backButton);
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(IgMainMenu_Logic.SCREEN.MAIN, Menu.state);
        Assert.Equal(UIPanelManager.SHOW_MODE.DismissForward, screen.listpanel.prevMode);
        Assert.Equal(UIPanelManager.SHOW_MODE.BringInForward, Title().prevMode);
    }

    [Fact]
    public void GoOpensTheTeamScreenWithThePlayersUnitsWhereAnUpgradeIsBoughtForCoins()
    {
        SkipTutorial();
        StartGame();
        // GO on the first mission of the country: the team screen, for that mission.
        GoToTeamScreen();
        IgTeam_Logic team = Menu.teamLogic;

        // The list shows the player's characters, those that missions still hold back marked with the lock;
        // the stand holds the team (the first three, given by GO to an empty team), the one in front tapped.
        Assert.Equal(Profile.units.Where(u => IgDatabase.IsUnitAlly(u.id)).Select(u => u.id), team.iconList.teamIconButtons.Select(b => b.stringId));
        foreach (var icon in team.iconList.teamIconButtons)
            Assert.Equal(Profile.IsUnitBlockedByMissions(icon.stringId) ? "LOCK" : "EMPTY", icon.modificator.icontag);
        Assert.Contains(team.iconList.teamIconButtons, b => b.modificator.icontag == "LOCK");
        Assert.Equal(new[] { "CHA_Grenade_1", "CHA_Assault_1", "CHA_Sniper_1" }, Profile.team);
        Assert.Equal(Profile.team, team.unitModels.Select(m => m.unit.statId));
        Assert.All(team.unitModels, m => Assert.True(m.isActive && !m.hidden));
        IgUnit front = team.unitModels[0].unit;
        Assert.Equal(new[] { front.statId }, team.iconList.teamIconButtons.Where(b => b.button.Tap).Select(b => b.stringId));
        Assert.Equal(Text(IgUnit.GetNameTag(front.statId)), Field<IgLocalized>(team.infoArc, "unitName").GetComponent<SpriteText>().Text);

        // The arc's upgrade button opens the unit's info, which offers the next level at its price.
        Tap(Field<RalreVoInputHelper>(team.infoArc, "upgradeButton"));
        RunSeconds(1f);
        NoExceptions();
        IgUnitInfo info = team.infoArc.unitInfo;
        Assert.Equal(IgInfoArc.GUImenu.INFO, team.infoArc.CurrentState);
        Assert.True(info.IsShow);
        Assert.False(info.button_upgrade.block);
        IgCurrencyConverter.Price price = new IgUnitUpgradeHelper(front.parms.raw, front.GetUpgrades()).GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, 0);
        Assert.Equal(IgCurrency.Money, price.curr);
        Assert.Equal(price.price.ToString(), Field<SpriteText>(info, "priceCount").Text);
        // It describes the unit, and lists its parameters by name (health first).
        Assert.Equal(Text(IgUnit.GetDescriptionTag(front.statId)), Field<IgListText>(info, "desc_text").Text);
        Assert.Contains(Text(IgUnitInfo.GetButtonNameTag("HEALTH")), Field<UIScrollList>(info, "scrollList").GetComponentsInChildren<SpriteText>(true).Select(t => t.Text));

        // Upgrade: the coins are paid, the unit and the profile go up a level, and it is saved.
        int money = Profile.money;
        Tap(info.button_upgrade);
        RunSeconds(2f);
        NoExceptions();
        Assert.Equal(money - price.price, Profile.money);
        Assert.Equal(1, front.parms.level);
        Assert.Equal(1, Profile.GetUnitInfo(front.statId).upgrades.level);
        Assert.False(UIManager.instance.blockInput);

        // The weapon button: the weapons for the unit, its own chosen. A tap on the next puts it on the unit and shows
        // its price; the first tap on buy asks to confirm (the background comes behind it), the second pays; the unit keeps it.
        Tap(Field<RalreVoInputHelper>(team.infoArc, "weaponButton"));
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(IgInfoArc.GUImenu.WEAPON, team.infoArc.CurrentState);
        IgAmmunitionListPanel weapons = team.infoArc.ammunitionWeaponList;
        Assert.Equal(new[] { "weapon_1", "weapon_2", "weapon_3" }, weapons.listState.blist.Select(b => b.id));
        Assert.Equal("weapon_1", weapons.GetSelectedItem());
        Tap(RalreVoManager.GetComponent<RalreVoInputHelper>(weapons.listState.blist[1].obj, "btn"));
        RunSeconds(1f);
        IgShopInfo shop = team.infoArc.shopInfo;
        Assert.Equal(Text(IgDatabase.GetAmmunitionNameTag("weapon_2")), shop.shopItemName.Text);
        IgCurrencyConverter.Price weaponPrice = IgCurrencyConverter.GetAmmunitionBasePrice("weapon_2");
        Assert.Equal(weaponPrice.price.ToString(), shop.bigPrice.Text);
        Assert.Equal("weapon_2", front.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON));
        Tap(shop.ammoButton);
        Assert.True(IgBackground.i.isShown);
        Assert.Equal(Text(IgLocTag.GUI_CONFIRM), shop.ammoText.GetComponent<SpriteText>().Text);
        Assert.Equal(money - price.price, Profile.money);
        Tap(shop.ammoButton);
        RunSeconds(1f);
        NoExceptions();
        Assert.False(IgBackground.i.isShown);
        Assert.Equal(money - price.price - weaponPrice.price, Profile.money);
        Assert.True(Profile.AmmunitionWasBuyed("weapon_2"));
        Assert.Contains("weapon_2", Profile.GetUnitInfo(front.statId).desc.ammunitions);
        money -= weaponPrice.price;

        // Back out of the shop, then back from the team to the missions.
        Tap(team.infoArc.backButton);
        RunSeconds(1f);
        Assert.Equal(IgInfoArc.GUImenu.NONE, team.infoArc.CurrentState);
        Tap(team.infoArc.backButton);
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(IgMainMenu_Logic.SCREEN.MISSIONS, Menu.state);
        Assert.Equal(UIPanelManager.SHOW_MODE.BringInForward, Menu.missionsLogic.listpanel.prevMode);

        DataWorld.Restart();
        Assert.Equal(money - price.price, Profile.money);
        Assert.Equal(1, Profile.GetUnitInfo("CHA_Grenade_1").upgrades.level);
        Assert.Contains("weapon_2", Profile.GetUnitInfo("CHA_Grenade_1").desc.ammunitions);
    }

    [Fact]
    public void TheOptionsMenuSwitchesTheLanguageAndSavesItWhenClosed()
    {
        SkipTutorial();
        StartGame();
        Tap(Menu.demoLogic.options);
        RunSeconds(1f);
        NoExceptions();
        IgOptionsMenu options = IgSingletonMonoBehaviour<IgOptionsMenu>.i;
        Assert.True(options.IsShow);
        Assert.Equal(IgOptionsMenu.OptionState.GENERAL, options.currentState);

        // The language button in the general list shows the language of the game and steps to the next one.
        IgOptionsMenu.OptionTab general = options.tabs[0];
        RalreVoInputHelper language = general.stateList.GetItem(0).gameObject.GetComponentInChildren<RalreVoInputHelper>();
        Assert.Equal("english", language.State);
        Tap(language);
        NoExceptions();
        Assert.Equal("RUSSIAN", IgSingletonClassic<IgLocalization>.i.currentLanguage);
        Assert.Equal("russian", language.State);
        Assert.Equal("russian", ((UIStateToggleBtn)language.Control).StateName);
        Assert.Equal("Не хватает монет.", Text(IgLocTag.MESS_NO_COINS));

        // Back: the options are saved, the menu goes out and the main screen comes back.
        Tap(options.backBtn);
        RunSeconds(1f);
        NoExceptions();
        Assert.False(options.IsShow);
        Assert.Equal(UIPanelManager.SHOW_MODE.DismissForward, options.parentPanels[0].prevMode);
        Assert.Equal(UIPanelManager.SHOW_MODE.BringInForward, Title().prevMode);

        // The next start comes up in that language.
        DataWorld.Restart();
        Assert.Equal("RUSSIAN", IgSingletonClassic<IgGameOptions>.i.language);
        Assert.Equal("RUSSIAN", IgSingletonClassic<IgLocalization>.i.currentLanguage);
    }
}
