using UnityEngine;
using Xunit;

/// <summary>
/// A unit's level-up as the unit info screen does it (IgUnitInfo.UpgradeUnitLevelAction): IgUnitUpgradeHelper over
/// the upgrades that IgPlayerProfile keeps for the unit, priced and applied from IgDatabase's tables, and the
/// unit's parameters made again from them. (IgUnitUpgrades and IgUnitUpgradeHelper import com.ootii.Messages but
/// send and receive nothing through it.)
/// </summary>
public class UnitUpgradeTests : GameDriver
{
    const string Id = "CHA_Assault_1";

    /// <summary>The level-up: its price, the pack's upgrades, the cost paid, the profile saved, the unit updated.</summary>
    static bool LevelUp(IgUnit unit)
    {
        var helper = new IgUnitUpgradeHelper(unit.parms.raw, unit.GetUpgrades());
        IgCurrencyConverter.Price price = helper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, helper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level));
        if (price.price <= 0 || !IgCurrencyConverter.CheckCurrency(price) || !helper.UpgradeUnitLevel())
            return false;
        IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.UpgradeUnit);
        Profile.Save();
        unit.RemoveAmmunition();
        unit.UpdateParams();
        unit.ApplyAmmunition();
        return true;
    }

    [Fact]
    public void LevelUpsBuyThePacksUpgradesAndRaiseTheUnitsStatsByTheDatabasesRows()
    {
        GameScenes.Register();
        IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(Id);
        // The unit as the unit info screen shows it.
        IgUnit unit = IgUnit.CreateTempUnit(Id);
        Assert.Equal(0, unit.parms.level);
        Assert.Equal(stat.health, unit.maxHealth);
        Assert.Equal(stat.ap, unit.maxAp);
        Assert.Equal(stat.armor, unit.maxArmor);
        int damageA = unit.parms.secondaryA.target_damage;
        int costB = unit.parms.secondaryB.actualUseCost;
        int money = Profile.money, gems = Profile.gems;

        // Level 1 costs 1000 coins; the pack's first row raises health (+10) and secondary skill A (+5 damage).
        Assert.True(LevelUp(unit));
        Assert.Equal(money - 1000, Profile.money);
        Assert.Equal(1, unit.parms.level);
        Assert.Equal(stat.health + 10, unit.maxHealth);
        Assert.Equal(stat.ap, unit.maxAp);
        Assert.Equal(damageA + 5, unit.parms.secondaryA.target_damage);
        Assert.Equal(1, unit.parms.secondaryA.upgradeLevel);

        // Level 2 costs 5 gems (a negative price is in gems): armor +1, action points +1, skill B costs 1 less.
        Assert.True(LevelUp(unit));
        Assert.Equal(gems - 5, Profile.gems);
        Assert.Equal(2, unit.parms.level);
        Assert.Equal(stat.armor + 1, unit.maxArmor);
        Assert.Equal(stat.ap + 1, unit.maxAp);
        Assert.Equal(costB - 1, unit.parms.secondaryB.actualUseCost);
        Assert.Equal(stat.health + 10, unit.maxHealth);

        // The top level: nothing more to buy, nothing paid.
        Assert.False(LevelUp(unit));
        Assert.Equal(money - 1000, Profile.money);
        Assert.Equal(gems - 5, Profile.gems);

        // The upgrades are the profile's: at the next start the unit has them.
        DataWorld.Restart();
        GameScenes.Register();
        IgUnit again = IgUnit.CreateTempUnit(Id);
        Assert.Equal(2, again.parms.level);
        Assert.Equal(stat.health + 10, again.maxHealth);
        Assert.Equal(stat.ap + 1, again.maxAp);
        Assert.Equal(stat.armor + 1, again.maxArmor);
        Assert.Equal(damageA + 5, again.parms.secondaryA.target_damage);
        Assert.Equal(costB - 1, again.parms.secondaryB.actualUseCost);
    }
}
