using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// Skills and items in battle as the game joins them, in the battle of host/Scenes.cs (mex_mini_4, 8 x 8 cells; the
/// team at (0,1) (0,2) (0,6), the bandits at (4,1) and (7,6)), started from the menus as tests/BattleTests.cs does: a
/// skill used as the game's callers use it (IgCombat.TryUseSkill), an item tapped on the items panel of the battle
/// screen (IgItemGamePlay), a dropped object that an enemy walks into. The values come from
/// Resources/Data/Database.json: the team 100 health, 2 armor, 10 AP, level 0 until levelled up; the bandits 60 health,
/// 0 armor, 8 AP; w_assault 30 damage, 3 AP; a step costs 1 AP.
/// </summary>
public class SkillTests : GameDriver
{
    /// <summary>The battle (its screen holds the items panel); in the menus the profile got the items given (as the shop
    /// sells them) and the units named were levelled up.</summary>
    static IgItemGamePlay StartBattleWithItems(string[] levelUps, params KeyValuePair<string, int>[] items)
    {
        StartBattle(inMenu: () =>
        {
            foreach (string statId in levelUps)
                LevelUp(statId);
            foreach (var item in items)
                IgSingletonClassic<IgPlayerProfile>.i.AddShopItem(item.Key, item.Value);
        });
        // A tap while the list still scrolls into place does nothing: the player waits for it.
        RunUntil(() => !IgSingletonMonoBehaviour<RalreVoManager>.i.IsScrollingList());
        return IgCombatUI.i.ItemsPanel;
    }

    static IgItemGamePlay.Element Item(IgItemGamePlay panel, string id)
    {
        IgItemGamePlay.Element element = panel.elements.Find(e => e.Id == id);
        Assert.NotNull(element);
        return element;
    }

    /// <summary>A tap on an item's button, as a person gives it: pressed a little longer than the panel's shortest
    /// tap, then released.</summary>
    static void Tap(IgItemGamePlay panel, IgItemGamePlay.Element item)
    {
        IUIObject control = item.button.Control;
        control.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.PRESS, pressObject = control, targetObj = control });
        Thread.Sleep((int)(panel.timeToHoldButtonBeforeAction * 1000) + 50);
        control.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.RELEASE, pressObject = control, targetObj = control });
    }

    /// <summary>The count that the item's button shows.</summary>
    static string ShownCount(IgItemGamePlay.Element item)
    {
        return IgUtils.FindTransform("count", item.container.transform).GetComponent<SpriteText>().Text;
    }

    /// <summary>The unit's level-up in the menus, as the unit info screen buys it (IgUnitInfo.UpgradeUnitLevelAction):
    /// level 1 costs 1000 of the profile's 5000 coins.</summary>
    static void LevelUp(string statId)
    {
        IgUnit unit = IgUnit.CreateTempUnit(statId);
        var helper = new IgUnitUpgradeHelper(unit.parms.raw, unit.GetUpgrades());
        IgCurrencyConverter.Price price = helper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, helper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level));
        Assert.True(IgCurrencyConverter.CheckCurrency(price) && helper.UpgradeUnitLevel());
        IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.UpgradeUnit);
        IgSingletonClassic<IgPlayerProfile>.i.Save();
    }

    static KeyValuePair<string, int> Items(string id, int count) { return new KeyValuePair<string, int>(id, count); }

    [Fact]
    public void AnItemTappedOnTheItemsPanelWorksOnTheActiveUnitAndIsSpentFromTheProfileOneAboveTheUnitsLevelIsNot()
    {
        // i_dmg_boost_small (item level 0): the unit's own attacks hurt 5 more for 2 turns. i_ap_boost_medium (item
        // level 1): 4 AP more, for a unit of level 1 and up; the team's units are of level 0 until they are levelled up.
        IgItemGamePlay panel = StartBattleWithItems(new string[0], Items("i_dmg_boost_small", 1), Items("i_ap_boost_medium", 1));
        IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.i;
        IgUnit assault = Unit("team0"), bandit = Unit("enemy0");
        IgCombatUI.i.SelectUnit(assault);

        Tap(panel, Item(panel, "i_dmg_boost_small"));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(0, profile.GetShopItemCount("i_dmg_boost_small"));
        Assert.Equal("0", ShownCount(Item(panel, "i_dmg_boost_small")));
        Assert.Equal(10, assault.ap);
        Assert.True(combat.TryUseSkill(assault.parms.primary, bandit));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(60 - (30 + 5), bandit.health);

        Tap(panel, Item(panel, "i_ap_boost_medium"));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(1, profile.GetShopItemCount("i_ap_boost_medium"));
        Assert.Equal(10 - 3, assault.ap);
        // A balloon over the unit says why.
        Assert.Contains(IgCombatUI.i.GetComponentsInChildren<IgSpeechBalloon>(), b => b.text == Text(new IgLocalizationTag("TLP_NOT_ENOUGH_LEVEL")));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ABearTrapFromTheItemsPanelIsLaidOnTheUnitsCellAndCatchesTheEnemyThatWalksIntoIt()
    {
        // i_beartrap_all (item level 1): a trap laid on the cell, range 3, 2 AP; the trap (beartrap) catches the enemies
        // of the unit that laid it: 10 damage and a move change for a turn (beartrap_enter). The assault is levelled up
        // to level 1 in the menus.
        IgItemGamePlay panel = StartBattleWithItems(new[] { "CHA_Assault_1" }, Items("i_beartrap_all", 1));
        IgUnit assault = Unit("team0"), bandit = Unit("enemy0");
        Assert.Equal(1, assault.parms.level);
        IgCombatUI.i.SelectUnit(assault);
        Walk(assault, new IgCoord(2, 1));
        Tap(panel, Item(panel, "i_beartrap_all"));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(10 - 2 - 2, assault.ap);
        Assert.Equal(0, IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount("i_beartrap_all"));
        IgCombat.DropObject trap = combat.FindDropObjectAt(new IgCoord(2, 1));
        Assert.NotNull(trap);
        Assert.Equal("beartrap", trap.desc.id);

        // The assault walks off; the trap stays.
        Walk(assault, new IgCoord(2, 3));
        Assert.Same(trap, combat.FindDropObjectAt(new IgCoord(2, 1)));

        // The bandit walks toward (0,1) down its column (a path as the AI builds and follows it): the path ends on the
        // trap, which catches it there. It paid for the two cells it walked, and takes the trap's damage and effect.
        Walk(bandit, new IgCoord(0, 1));
        Assert.Equal(new IgCoord(2, 1), bandit.coord);
        Assert.Equal(8 - 2, bandit.ap);
        Assert.Equal(60 - 10, bandit.health);
        Assert.True(combat.CheckSkillEffect(bandit, "beartrap_enter"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AGrenadeOnACellHurtsTheUnitThereByItsDamageAndTheCrossAroundItBySplashCostsAPAndCoolsDown()
    {
        // s_grenade_a (the grenadier's secondary A): thrown at a cell in range 5, a cross of the cell and its four
        // neighbours, 30 damage on the cell and 15 splash on the neighbours, no pierce, 5 AP, cooldown 2 turns.
        // The grenadier stands at (1,3), the bandits side by side at (4,1) and (4,2).
        StartBattle(() =>
        {
            Spawn("team2").transform.position = Center(1, 3);
            Spawn("enemy1").transform.position = Center(4, 2);
            GameScenes.RegisterGrenade("s_grenade_a");
        });
        IgUnit grenadier = Unit("team2"), bandit0 = Unit("enemy0"), bandit1 = Unit("enemy1");
        IgSkill grenade = grenadier.parms.secondaryA;
        Assert.Equal("s_grenade_a", grenade.id);

        IgCombatUI.i.SelectUnit(grenadier);
        Assert.True(combat.TryUseSkill(grenade, bandit0.coord));
        Assert.Equal(10 - 5, grenadier.ap);
        // The grenadier throws the grenade (IgGrenade): it flies in an arc to the cell, and the blast hurts on landing.
        RunUntil(() => GameObject.Find("Throwable_s_grenade_a") != null);
        IgGrenade thrown = GameObject.Find("Throwable_s_grenade_a").GetComponent<IgGrenade>();
        Vector3 target = IgGrid.i.CalcCellCenterWithHeight(bandit0.coord);
        Assert.NotEqual(target, thrown.transform.position);
        Assert.Equal(new[] { 60, 60 }, new[] { bandit0.health, bandit1.health });
        RunUntil(() => bandit0.health != 60);
        Assert.Equal(target, thrown.transform.position);
        RunUntil(() => game.IsIdle(false, false));
        Assert.True(thrown == null);

        Assert.Equal(10 - 5, grenadier.ap);
        Assert.Equal(60 - 30, bandit0.health);
        Assert.Equal(60 - 15, bandit1.health);
        Assert.Equal(2, combat.CooldownTurnsLeft(grenade));
        Assert.True((combat.CanUseSkill(grenade, null, bandit1.coord) & IgCombat.CantUseSkill.Cooldown) != 0);
        Assert.False(combat.TryUseSkill(grenade, bandit1.coord));
        Assert.Equal(10 - 5, grenadier.ap);

        // The cooldown counts the player's turns: one left on the next, none on the one after.
        PlayEnemyTurn();
        Assert.Equal(1, combat.CooldownTurnsLeft(grenade));
        Assert.True((combat.CanUseSkill(grenade, null, bandit1.coord) & IgCombat.CantUseSkill.Cooldown) != 0);
        PlayEnemyTurn();
        Assert.Equal(0, combat.CooldownTurnsLeft(grenade));
        Assert.Equal(IgCombat.CantUseSkill.None, combat.CanUseSkill(grenade, null, bandit1.coord) & IgCombat.CantUseSkill.Cooldown);
        Assert.Empty(exceptions);
    }
}
