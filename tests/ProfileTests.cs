using UnityEngine;
using Xunit;

public class ProfileTests
{
    static IgPlayerProfile Profile { get { return IgSingletonClassic<IgPlayerProfile>.i; } }

    /// <summary>The shop list's purchase of a pack (IgShopListItem.ByuItemPack after its currency check).</summary>
    static bool BuyPack(string itemId, int pack)
    {
        IgDatabase.ShopItemPack p = IgSingletonClassic<IgDatabase>.i.FindShopItemById(itemId).packs[pack];
        if (!IgCurrencyConverter.CheckCurrency(p.price))
            return false;
        Profile.AddShopItem(p.contains_id, p.amount);
        IgCurrencyConverter.SpentCurrency(p.price, IgReasonForSpending.PurchaseItem);
        Profile.Save();
        return true;
    }

    [Fact]
    public void ShopPacksAreBoughtForCoinsOrGemsWhileTheyLastAndThePurchaseIsSavedEncrypted()
    {
        DataWorld.Fresh();
        // A new player starts with the database's coins and gems.
        Assert.Equal(5000, Profile.money);
        Assert.Equal(10, Profile.gems);

        Assert.True(BuyPack("i_medikit_1", 1));      // 3 medikits for 800 coins
        Assert.True(BuyPack("i_phoenix", 0));        // a phoenix for 5 gems (a negative coin price)
        Assert.True(BuyPack("i_phoenix", 0));
        Assert.False(BuyPack("i_phoenix", 0));       // no gems left: refused, nothing changes
        Assert.Equal(4200, Profile.money);
        Assert.Equal(0, Profile.gems);
        Assert.Equal(3, Profile.GetShopItemCount("i_medikit_1"));
        Assert.Equal(2, Profile.GetShopItemCount(IgDatabase.ShopItem.i_phoenix));

        // The profile is kept encrypted in the prefs and comes back on the next start.
        string stored = PlayerPrefs.GetString(IgPlayerProfile.PREFS_KEY, null);
        Assert.StartsWith(IgEncrypt.encryptedPrefix, stored);
        DataWorld.Restart();
        Assert.Equal(4200, Profile.money);
        Assert.Equal(0, Profile.gems);
        Assert.Equal(3, Profile.GetShopItemCount("i_medikit_1"));
        Assert.Equal(2, Profile.GetShopItemCount(IgDatabase.ShopItem.i_phoenix));
    }

    [Fact]
    public void OpeningAChestPaysItsPriceGivesItsFirstFixedContentThenRollsAndEmptiesTheSlot()
    {
        DataWorld.Fresh();
        IgDatabase db = IgSingletonClassic<IgDatabase>.i;
        Profile.SetLoot(0, "chest_green");
        Profile.SetLoot(1, "chest_green");
        IgChestStorage storage = new GameObject("chests").AddComponent<IgChestStorage>();

        // IgChestStorage.OnOpenChest, for the chest in a slot.
        System.Func<int, IgDatabase.ChestItem> open = slot =>
        {
            IgDatabase.Loot loot = db.GetLootByIndex(Profile.loot(slot));
            IgCurrencyConverter.Price price = IgCurrencyConverter.GetChestOpenPrice(loot);
            Assert.True(IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.OpenChest));
            IgDatabase.ChestItem item = loot.GetRandomItem(int.MaxValue, false, "");
            IgCurrencyConverter.CheckFirstOpenChest(loot, ref item);
            storage.AddChestItemToProfile(item, loot, slot);
            return item;
        };

        // The first green chest gives its fixed first content, the stimulator, for 500 coins.
        Assert.Equal("i_stimulator", open(0).id);
        Assert.Equal(4500, Profile.money);
        Assert.Equal(1, Profile.GetShopItemCount("i_stimulator"));
        Assert.Null(Profile.loot(0));
        Assert.Equal(1, IgSingletonClassic<IgStats>.i.GetOpenChestCount("chest_green"));
        Assert.Equal(new[] { "i_stimulator" }, IgSingletonClassic<IgStats>.i.GetLastItemsFromChest("chest_green"));

        // The second one rolls among its contents and gives what the roll names.
        IgDatabase.Loot green = db.GetLootByIndex("chest_green");
        IgDatabase.ChestItem rolled = open(1);
        Assert.Contains(green.items, c => c.id == rolled.id);
        int gems = rolled.id == "gems" ? db.GetGeneralVariables().chest_green_gems : 0;
        Assert.Equal(4000 + db.GetChestCoins(rolled, green), Profile.money);
        Assert.Equal(10 + gems, Profile.gems);
        string itemId = db.GetChestItem(rolled, green);
        if (itemId != "")
            Assert.Equal(itemId == "i_stimulator" ? 2 : 1, Profile.GetShopItemCount(itemId));
        Assert.Equal(0, Profile.GetLootCount());
        Assert.Equal(2, IgSingletonClassic<IgStats>.i.GetOpenChestCount("chest_green"));
    }

    [Fact]
    public void ARealMoneyPurchaseIsRefusedByTheStoreAndGivesNothing()
    {
        DataWorld.Fresh();
        bool initialized = false;
        IgMarket.Initialize(IgSingletonMonoBehaviourAuto<IgApp>.i, () => initialized = true);
        Assert.True(initialized);

        // The bank's list of products and a purchase (IgMoneyShop.ButtonClick) both fail.
        string listError = null;
        IgMarket.RequestProducts(new[] { "coins_25000" }, (products, error) => listError = error);
        Assert.Equal("Unavailable", listError);
        bool waited = false;
        IgMarket.PurchaseResult? result = null;
        IgMarket.Purchase("coins_25000", () => waited = true, r => result = r);
        Assert.Equal(IgMarket.PurchaseResult.Error, result);
        Assert.False(waited);
        Assert.Equal(5000, Profile.money);
        Assert.False(Profile.isPurchase());
    }
}
