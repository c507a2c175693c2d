/*
 * Builds Price values (a currency plus an integer amount) for shop goods, units, mission packs,
 * ammunition, chests, recipes and rewards. It reads these values from the IgDatabase singleton and
 * the IgPlayerProfile singleton. CheckCurrency, SpentCurrency and AddCurrency then route a Price
 * to the matching player balance. Gems go to the gems balance, and Money or any other currency
 * goes to the money balance. Most getters return an empty Price (amount 0, currency left at its
 * default) when their input is null or missing. CheckFirstOpenChest and CheckFirstRemoveChest
 * override a chest drop based on how many chests of that id were already opened or lost.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;

public class IgCurrencyConverter
{
	[SaveGameSerialize]
	public class Price
	{
		public IgCurrency curr;
		public int price;

		public Price() {}
		public Price(IgCurrency c, int p)
		{
			price = p;
			curr = c;
		}

		public Price(Price p)
		{
			curr = p.curr;
			price = p.price;
		}

		public static bool IsEqual(Price a, Price b)
		{
			// Returns false if either side is null, even when both are null.
			if (a == null || b == null) return false;
			return a.curr == b.curr && a.price == b.price;
		}

		/// <summary>
		/// Gems sort above every other currency. Other currencies are ordered by enum difference,
		/// and equal currencies by amount. For example, {Money,500} vs {Gems,1} gives -1. Neither
		/// argument may be null.
		/// </summary>
		public static int Compare(Price a, Price b)
		{
			if (a.curr == IgCurrency.Gems && b.curr != IgCurrency.Gems)
				return 1;
			if (a.curr != IgCurrency.Gems && b.curr == IgCurrency.Gems)
				return -1;
			if (a.curr != b.curr)
				return a.curr - b.curr;

			return a.price - b.price;
		}

		public override string ToString()
		{
			return "{" + curr.ToString() + "," + price.ToString() + "}";
		}
		
		/// <summary>
		/// A null operand returns the other operand itself. Mismatched currencies return a copy of
		/// b and drop a, so {Gems,3} + {Money,100} gives {Money,100}.
		/// </summary>
		public static Price operator + (Price a, Price b)
		{
			if (a == null) return b;
			if (b == null) return a;
			if (a.curr != b.curr)
			{
				return new Price(b);
			}
			return new Price(a.curr, a.price + b.price);
		}

		/// <summary>
		/// Null stays null. In the default unchecked context, a product that exceeds int range
		/// wraps around.
		/// </summary>
		public static Price operator * (Price a, int b)
		{
			if (a == null) return a;
			return new Price(a.curr, a.price * b);
		}
	}

	public static readonly int convertion_unitcap = 7500;
	public static readonly int convertion_unitbuy = 7500;
	public static readonly int convertion_mispbuy = 15000;
	public static readonly int convertion_ammobuy = 7500;
	public static readonly int convertion_opchest = 20000;
	/// <summary>
	/// The two chest factors multiply configured gem counts in GetLootCoinsSpecial.
	/// </summary>
	public static readonly int convertion_geminch_green = 32000;
	public static readonly int convertion_geminch_gold = 15000;
	public static readonly int convertion_challengemark = 7500;
	public static readonly int convertion_sharemark = 7500;
	public static readonly int convertion_recipe = 5000;
	public static readonly int convertion_item = 5000;
	public static readonly int conversion_energy = 7500;
	public static readonly int conversion_specialreawrd = 10000;
	/// <summary>
	/// Growth factor compounded once per completed mission in MultiplyItemPrice.
	/// </summary>
	public static readonly float itemPriceMultiplier = 1.091f;
	public static readonly int convertion_unitlevel = 10000;

	static Dictionary<string, int> lootChestCounts = null;
	/// <summary>
	/// Filter for CheckFirstOpenChest; returning true removes the entry. ITEM and C_ITEM entries
	/// are removed when the shop item can't be found, isn't an item, or isn't available. C_ITEM
	/// entries are resolved through the loot collection's idI and are also removed when the
	/// collection is missing. Every other chest type is kept.
	/// </summary>
	static Predicate<string> lootItemComparator = (obj) =>
	{
		IgDatabase.ShopItem loot = null;
		switch(IgSingletonClassic<IgDatabase>.i.CalculateLootChestType(obj))
		{
			case IgDatabase.LootChestType.ITEM:
				loot = IgSingletonClassic<IgDatabase>.i.FindShopItemById(obj);
				break;
			case IgDatabase.LootChestType.C_ITEM:
				var lootColItem = IgSingletonClassic<IgDatabase>.i.GetLootCollection(obj);
				if (lootColItem == null) return true;
				loot = IgSingletonClassic<IgDatabase>.i.FindShopItemById(lootColItem.idI);
				break;
			default:
				return false;
		}
		return loot == null || !loot.IsItem(false) || !loot.IsAvailable();
	};

	public static string IconTagByPrice(IgCurrency p)
	{
		// Gems map to "GEM"; Money and any unlisted currency map to "COIN".
		switch (p)
		{
			case IgCurrency.Money: return "COIN";
			case IgCurrency.Gems: return "GEM";
		}
		return "COIN";
	}

	public static bool CheckCurrency(Price p)
	{
		// Any currency other than Gems is checked against the money balance. p must not be null.
		switch (p.curr)
		{
			case IgCurrency.Money:
			default:
				return IgSingletonClassic<IgPlayerProfile>.instance.money >= p.price;
			case IgCurrency.Gems:
				return IgSingletonClassic<IgPlayerProfile>.instance.gems >= p.price;
		}
	}

	public static IgLocalizationTag GetNoMoneyTag(IgCurrency c, bool needBank)
	{
		// Unlisted currencies fall back to the coin messages.
		switch (c)
		{
			case IgCurrency.Money:
				return (needBank) ? IgLocTag.MESS_NO_COINS_BANK : IgLocTag.MESS_NO_COINS;
			case IgCurrency.Gems:
				return (needBank) ? IgLocTag.MESS_NO_GEMS_BANK : IgLocTag.MESS_NO_GEMS;
		}
		return (needBank) ? IgLocTag.MESS_NO_COINS_BANK : IgLocTag.MESS_NO_COINS;
	}

	public static bool SpentCurrency(Price p, IgReasonForSpending r)
	{
		// Spends nothing and returns false when the balance is short. Otherwise it debits the same
		// balance that CheckCurrency compared against, tagged with reason r.
		if (!CheckCurrency(p)) return false;
		switch (p.curr)
		{
			case IgCurrency.Money:
			default:
				IgSingletonClassic<IgPlayerProfile>.instance.SpentMoney(p.price, r);
				break;
			case IgCurrency.Gems:
				IgSingletonClassic<IgPlayerProfile>.instance.SpentGems(p.price, r);
				break;
		}
		return true;
	}

	public static void AddCurrency(Price p)
	{
		// Adds without any check; unlisted currencies are credited as money.
		switch (p.curr)
		{
			case IgCurrency.Money:
			default:
				IgSingletonClassic<IgPlayerProfile>.instance.AddMoney(p.price);
				break;
			case IgCurrency.Gems:
				IgSingletonClassic<IgPlayerProfile>.instance.AddGems(p.price);
				break;
		}
	}







	public static Price GetUnitCapPrice(int capLevel)
	{
		var p = new Price();
		int cost = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().cap_unlock_gems_step;
		p.curr = IgCurrency.Gems;
		// With a step of 5 and capLevel 3, the result is {Gems,15}.
		p.price = cost * capLevel;
		return p;
	}

	public static Price GetUnitBuyPrice(String statId)
	{
		var p = new Price();
		// Already-bought units and unknown stat ids both yield an empty Price.
		if (IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(statId)) return p;
		var stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(statId);
		if (stat == null) return p;
		int price = stat.price;
		p.curr = IgCurrency.Gems;
		p.price = price;
		return p;
	}

	public static Price GetLevelUpPrice(IgDatabase.PrimaryUpgrade.Content cont)
	{
		var p = new Price();
		if (cont == null) return p;
		// The sign of cont.price selects the currency: -40 gives {Gems,40}, 250 gives {Money,250},
		// and 0 gives {Money,0}.
		p.curr = (cont.price < 0) ? IgCurrency.Gems : IgCurrency.Money;
		p.price = Mathf.Abs(cont.price);
		return p;
	}






	public static Price GetMissionPackBuyPrice(IgDatabase.MissionPack.Ident id)
	{
		// A missing pack resolves to null, which the pack overload turns into an empty Price.
		var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
		return GetMissionPackBuyPrice(pack);
	}

	public static Price GetMissionPackBuyPrice(IgDatabase.MissionPack pack)
	{
		var p = new Price();
		if (pack == null) return p;
		int price = pack.price_buy;
		p.curr = IgCurrency.Gems;
		p.price = price;
		return p;
	}

	public static Price GetMissionPackUnlockPrice(IgDatabase.MissionPack.Ident id)
	{
		var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
		return GetMissionPackUnlockPrice(pack);
	}

	public static Price GetMissionPackUnlockPrice(IgDatabase.MissionPack pack)
	{
		var p = new Price();
		if (pack == null) return p;
		// Only the amount is set; the currency keeps its default value.
		p.price = pack.price_unlock;
		return p;
	}

	public static Price GetMissionBuyPrice(IgDatabase.Mission mission)
	{
		// A null mission counts as amount 0, which MakePrice turns into an empty Price.
		return MakePrice(mission == null ? 0 : mission.price_buy, convertion_mispbuy);
	}

	private static Price MakePrice(int gemsPrice, int convertionFactor)
	{
		var p = new Price();
		// Zero or negative amounts give an empty Price; positive amounts become a gem price
		// unchanged.
		if (gemsPrice <= 0) return p;
		p.curr = IgCurrency.Gems;
		p.price = gemsPrice;
		return p;
	}





	public static Price GetAmmunitionBasePrice(string id)
	{
		return GetAmmunitionBasePrice(IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id));
	}

	public static Price GetAmmunitionBasePrice(IgDatabase.Ammunition ammo)
	{
		var p = new Price();
		if (ammo == null) return p;
		p.curr = ammo.price_type;
		p.price = ammo.price;
		return p;
	}

	public static Price GetAmmunitionSalePrice(string id)
	{
		return GetAmmunitionSalePrice(IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id));
	}

	/// <summary>
	/// Sums the discounts of earlier entries in the prev chain that share this currency and were
	/// already bought. It subtracts the total from the base price and floors the result at 1 for
	/// gems or 100 otherwise. For example, a Money price of 500 with bought discounts of 150 and
	/// 300 gives 50, which is raised to 100.
	/// </summary>
	public static Price GetAmmunitionSalePrice(IgDatabase.Ammunition ammo)
	{
		var p = new Price();
		if (ammo == null) return p;
		int discount = 0;
		for (var a = ammo.prev; a != null; a = a.prev)
		{
			if (a.price_type == ammo.price_type && IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(a.id))
				discount += a.discount;
			// The object casts force a reference comparison. The walk stops after the entry whose
			// predecessor's child is that entry itself.
			if (a.prev != null && (object)a.prev.child == (object)a) break;
		}
		p.curr = ammo.price_type;
		p.price = Mathf.Max(ammo.price - discount, (ammo.price_type == IgCurrency.Gems ? 1 : 100));
		return p;
	}




	public static Price GetChestOpenPrice(IgDatabase.Loot loot)
	{
		var p = new Price();
		// loot must not be null; there is no check here.
		var cost = loot.open_price;
		p.curr = loot.open_currency;
		p.price = cost;
		return p;
	}

	public static void ConvertLootVariants(IgDatabase.Loot loot, ActionR<IgDatabase.LootChestType, string> lct)
	{
	}

	public static int GetLootCoinsSpecial(string chestId)
	{
		// Unknown ids use the green formula. For example, 32000 × chest_green_gems 2 gives 64000.
		switch (chestId)
		{
			case "chest_green":
				return convertion_geminch_green * IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().chest_green_gems;
			case "chest_gold":
				return convertion_geminch_gold * IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().chest_gold_gems;
		}
		return convertion_geminch_green * IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().chest_green_gems;
	}

	public static void CheckFirstOpenChest(IgDatabase.Loot loot, ref IgDatabase.ChestItem chestItem)
	{
		// chestItem is replaced by a new ChestItem holding only id and chance, so the edits below
		// go to this new instance.
		var r = new IgDatabase.ChestItem();
		r.id = chestItem.id;
		r.chance = chestItem.chance;
		chestItem = r;
		
		if (loot.fixedOpen == null)
		{
			AddCheckOpenChest(loot, chestItem);
			return;
		}
		// Filtering runs on a clone, so loot.fixedOpen itself is never passed by ref to
		// ArrayRemoveIf.
		var fixedOpen = IgUtils.ArrayClone(loot.fixedOpen);
		IgUtils.ArrayRemoveIf(ref fixedOpen, lootItemComparator);
		if (fixedOpen == null || fixedOpen.Length == 0)
		{
			AddCheckOpenChest(loot, chestItem);
			return;
		}
		// The open count indexes the filtered list. With [a,b], a count of 1 picks b, and a count
		// of 2 or more falls through to the phoenix check.
		var chestCount = IgSingletonClassic<IgStats>.instance.GetOpenChestCount(loot.id);
		if (chestCount >= fixedOpen.Length)
			AddCheckOpenChest(loot, chestItem);
		else
			chestItem.id = fixedOpen[chestCount];
	}

	private static void AddCheckOpenChest(IgDatabase.Loot loot, IgDatabase.ChestItem chestItem)
	{
		// Changes the id only for chest_gold, when the phoenix is enabled, the player owns none,
		// and the tutorial hint check passes.
		if (!IgSingletonClassic<IgDatabase>.i.IsPhoenixEnabled()) return;
		var phoenixId = IgDatabase.ShopItem.i_phoenix;
		if (loot.id == "chest_gold")
			if (IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(phoenixId) == 0)
				if (IgSingletonClassic<IgPlayerProfile>.i.CheckHint(IgPlayerProfile.TutorialHint.OPEN_CHEST_WITH_PHOENIX))
				{
					chestItem.id = phoenixId;
				}
	}

	public static void CheckFirstRemoveChest(string chestId, ref IgDatabase.ChestItem chestItem)
	{
		var r = new IgDatabase.ChestItem();
		r.id = chestItem.id;
		r.chance = chestItem.chance;
		chestItem = r;
		// Only the first loss of chest_brown and the first two losses of green and gold are
		// overridden. For example, gold with lostChestCount 1 gives "gems". Other ids keep their
		// original id.
		var lostChestCount = IgSingletonClassic<IgStats>.instance.GetLostChestCount(chestId);
		if (chestId == "chest_brown" && lostChestCount < 1)
			chestItem.id = "i_dmg_boost_small";
		if (chestId == "chest_green" && lostChestCount < 2)
		{
			if (lostChestCount == 1)
				chestItem.id = "i_drop3";
			else
				chestItem.id = "i_ap_boost_medium";
		}
		if (chestId == "chest_gold" && lostChestCount < 2)
		{
			if (lostChestCount == 1)
				chestItem.id = "gems";
			else
				chestItem.id = "i_hp_boost_big";
		}
	}




	public static Price GetRecipePrice(IgDatabase.Recipe.CurrencyRecipe cr)
	{
		// Only the ids "gems" and "coins" map to a currency; any other id yields an empty Price.
		if (cr.id == "gems")
			return new Price(IgCurrency.Gems, cr.count);
		if (cr.id == "coins")
			return new Price(IgCurrency.Money, cr.count);
		return new Price();
	}

	public static Price GetItemPrice(IgDatabase.ShopItemPack pack)
	{
		// A negative value means a gem price of its absolute value, which is never scaled. Coin
		// prices are scaled by the player's mission progress.
		int price = pack.shop_price_coins;
		if (price < 0)
			return new Price(IgCurrency.Gems, -price);
		else
			return new Price(IgCurrency.Money, MultiplyItemPrice(price));
	}

	/// <summary>
	/// Computes price × 1.091^n, truncates it, then rounds down to a multiple of 10. For example,
	/// n=1 and 105 give 114.555, then 114, then 110. With zero missions the price is returned
	/// as-is, unrounded.
	/// </summary>
	private static int MultiplyItemPrice(int price)
	{
		int completedNubmer = IgSingletonClassic<IgPlayerProfile>.i.GetNumberCompletedMissions();
		if (completedNubmer == 0)
			return price;
		return ((int)(Mathf.Pow(itemPriceMultiplier, completedNubmer) * price))/10*10;
	}




	public static Price GetChallengeReward(IgDatabase.AwardMark chalMark)
	{
		return new Price
		{
			curr = IgCurrency.Gems,
			price = chalMark.gems
		};
	}

	public static Price GetShareSpecialReward(int rub)
	{
		return new Price
		{
			curr = IgCurrency.Gems,
			price = rub
		};
	}

	public static Price GetEnergyPrice()
	{
		var price = new Price();
		int priceOfEnergy = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().energy_price_gems;
		price.price = priceOfEnergy;
		price.curr = IgCurrency.Gems;		
		return price;
	}

	public static Price GetSpecialRewardPrice(IgDatabase.SpecialReward sr)
	{
		var price = new Price();
		// Null or non-currency rewards give an empty Price. Any currency type other than "gems" is
		// treated as money.
		if (sr == null || !sr.IsCurrency()) return price;
		if (sr.type == "gems")
		{
			price.curr = IgCurrency.Gems;
		}
		else
		{
			price.curr = IgCurrency.Money;
		}
		price.price = sr.count;
		return price;
	}

	public static Price GetSpecialRewardSkirmishPrice()
	{
		return new Price { 
			curr = IgCurrency.Gems, 
			price = 1 };
	}
}
