/*
 * Checks the data tables as a first run loads them: the records the database builds, the links it
 * sets between them, and how chest contents turn into coins, gems or items. Each test calls
 * DataWorld.Fresh first, which clears the singletons' instances, so the database read here is
 * built within the test rather than left by an earlier one.
 */
using System;
using System.Collections;
using System.Reflection;
using Xunit;

public class DatabaseTests
{
    [Fact]
    public void LoadFillsEveryTableFromTheDataFileAndLinksTheRecords()
    {
        DataWorld.Fresh();
        IgDatabase db = IgSingletonClassic<IgDatabase>.i;

        // Every table of the database is filled from Resources/Data/Database.
        foreach (FieldInfo table in typeof(IgDatabase).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // Public instance fields are the tables; each must be set, and one that is a
            // collection (array, list or dictionary) must also hold at least one record.
            object value = table.GetValue(db);
            Assert.True(value != null, table.Name);
            if (value is ICollection)
                Assert.True(((ICollection)value).Count > 0, table.Name + " is empty");
        }
        Assert.Equal(5000, db.GetGeneralVariables().start_coins_count);

        // References by id are resolved to the records, and the links that the data gives only
        // through other records are set.
        IgDatabase.Mission tutor = db.GetMissionByIdentificator("tutor_2");
        // Assert.Same checks identity: each link must be the very record held in the table, so a
        // copy made while linking fails here.
        Assert.Same(db.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR), tutor.pack);
        Assert.Same(db.GetMissionByIdentificator("tutor_3"), tutor.next);
        Assert.Same(tutor, db.GetMissionBySceneName("MEX_Tutorial_2", null));
        Assert.Equal(1, tutor.GetTeamCharacterState("CHA_Sniper_1").upgrades.GetStatByType(IgUnitUpgrades.ParamType.Level).level);
        Assert.Same(db.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX), tutor.pack.next);
        Assert.Same(db.FindSkill("w_assault"), db.GetStatById("CHA_Assault_1").primary_skill);
        IgDatabase.Ammunition weapon2 = db.FindAmmunitionById("weapon_2");
        Assert.Same(weapon2, db.FindAmmunitionById("weapon_1").next);
        Assert.Same(db.FindAmmunitionById("weapon_2b"), weapon2.child);
        Assert.Equal("i_medikit_1", db.FindShopItemById("i_medikit_1").packs[1].contains_id);
        IgDatabase.Recipe gasoline = db.recipes[0];
        // The casts fix the order of RecipeFrom, the item first and the currency second; another
        // order throws InvalidCastException.
        Assert.Same(db.FindShopItemById(IgDatabase.ShopItem.i_gasoline_empty), ((IgDatabase.Recipe.ItemRecipe)gasoline.RecipeFrom[0]).item);
        Assert.Equal(500, ((IgDatabase.Recipe.CurrencyRecipe)gasoline.RecipeFrom[1]).price.price);
        // Assert.Equal compares the sequences element by element, so i_gasoline_empty must list
        // exactly this one recipe.
        Assert.Equal(new[] { gasoline }, db.FindShopItemById(IgDatabase.ShopItem.i_gasoline_empty).GetValidRecipes());
    }

    [Fact]
    public void ChestContentsGiveCoinsGemsOrItemsAndTheBetterItemRollKeepsTheHighestLevel()
    {
        DataWorld.Fresh();
        IgDatabase db = IgSingletonClassic<IgDatabase>.i;
        IgDatabase.Loot green = db.GetLootByIndex("chest_green");
        // Array.Find gives null for an id the chest lacks, so each content looked up below must be
        // in chest_green's items.
        Func<string, IgDatabase.ChestItem> content = id => Array.Find(green.items, c => c.id == id);

        // "coins" gives the chest's own 1500 coins; the collection c_medikit its item with 300
        // coins; a shop item id that item alone; "gems" gems.
        Assert.Equal(IgDatabase.LootChestType.COINS, db.CalculateLootChestType("coins"));
        Assert.Equal(1500, db.GetChestCoins(content("coins"), green));
        Assert.Equal("", db.GetChestItem(content("coins"), green));
        Assert.Equal(IgDatabase.LootChestType.C_ITEM, db.CalculateLootChestType("c_medikit"));
        Assert.Equal(300, db.GetChestCoins(content("c_medikit"), green));
        Assert.Equal("i_medikit_1", db.GetChestItem(content("c_medikit"), green));
        Assert.Equal(IgDatabase.LootChestType.ITEM, db.CalculateLootChestType("i_stimulator"));
        Assert.Equal(0, db.GetChestCoins(content("i_stimulator"), green));
        Assert.Equal(IgDatabase.LootChestType.GEMS, db.CalculateLootChestType("gems"));

        // The gold chest: level 2 i_hp_boost_big is its best item, and a limit of level 0 leaves
        // out it and the level 1 i_adrenaline.
        IgDatabase.Loot gold = db.GetLootByIndex("chest_gold");
        // Rolls are random, so fifty are made: with an int.MaxValue limit and true, every roll
        // must give the highest-level item, and with limit 0 and false none may give the two items
        // above level 0.
        for (int n = 0; n < 50; n++)
        {
            Assert.Equal("i_hp_boost_big", gold.GetRandomItem(int.MaxValue, true, "").id);
            Assert.DoesNotContain(gold.GetRandomItem(0, false, "").id, new[] { "i_hp_boost_big", "i_adrenaline" });
        }
    }
}
