/*
 * Drives a shop detail panel for one selected item. StandartShow looks up an id first as a shop
 * item, then as ammunition, and otherwise fills placeholder texts chosen by the list state; it
 * then brings the panels in, and StandartHide reverses that. Pack buttons are built from a prefab
 * in Start and report clicks to PackClick, which buys the pack or opens the no-money message. The
 * ammo button asks for a second tap to confirm through the background overlay, and Cancel, hooked
 * to the back press while the panel is shown, restores its caption. A recipe area shows the inputs
 * and output of a stored recipe and converts when clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class IgShopInfo : MonoBehaviour {
	/// <summary>
	/// One pack button slot. Initial instantiates the prefab under parent and caches its labels by
	/// child object name, SetInfo fills the labels or hides the slot, and clicks reach the delegate
	/// only while a pack is set.
	/// </summary>
	[Serializable]
	public class ShopPackButton
	{
		public GameObject parent = null;
		
		private SpriteText count = null;
		private SpriteText price = null;
		private SpriteText promo = null;
		
		public RalreVoInputHelper button = null;
		
		private UIPanel panel = null;
		
		/// <summary>
		/// Pack currently shown. It is null after SetInfo receives an empty pack, which makes Id
		/// return an empty string and silences clicks.
		/// </summary>
		private IgDatabase.ShopItemPack pack = null;
		private IgShopInfo.PackClickDelegate del = null;
		
		public void Initial(GameObject prefab)
		{
			GameObject packButtonGo = Radical.AddChild(parent, prefab.transform);
			button = RalreVoManager.GetComponent<RalreVoInputHelper>(packButtonGo);
			// The closure reads del and pack when the click happens, so SetInputDelegate and
			// SetInfo can be called after Initial and still take effect.
			button.Clicked += () =>
			{
				if (del != null && pack != null) del(pack);
			};
			// Passing true includes inactive children. Children not named _count, _price or _promo
			// are ignored, and a name that isn't found leaves its field null.
			SpriteText[] sprs = packButtonGo.GetComponentsInChildren<SpriteText>(true);
			for(int i = 0; i < sprs.Length; ++i)
			{
				switch(sprs[i].gameObject.name)
				{
				case "_count":
					count = sprs[i]; break;
				case "_price":
					price = sprs[i]; break;
				case "_promo":
					promo = sprs[i]; break;
				}
			}
			
			panel = packButtonGo.GetComponent<UIPanel>();
		}
		
		public void SetInfo(IgDatabase.ShopItemPack p)
		{
			// A pack without contains_id counts as empty: the panel animates out and the slot
			// stops answering clicks.
			if (p == null || p.contains_id == null)
			{
				panel.Dismiss();
				pack = null;
				return;
			}
			pack = p;

            // The amount is shown with a plus sign, so an amount of 5 shows "+5".
            count.Text = "+" + pack.amount.ToString();

			price.Text = pack.price.price.ToString();
			promo.Text = pack.promo.ToString();
			
			panel.BringIn();
		}
		
		public void SetInputDelegate(IgShopInfo.PackClickDelegate d)
		{
			del = d;
		}
		
		public string Id
		{
			get { return pack != null ? pack.id : string.Empty; }
		}
		
		public void HideNow() {
			panel.DismissImmediate();
		}
		
		private void ClickFunction(ref POINTER_INFO ptr)
		{
			if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE)
			{
				if (RalreVoManager.instance.IsScrollingList()) return;
			}
		}		
	}
	
	public ShopPackButton[] packs = null;
	public GameObject prefabPackButon = null;
	
	/// <summary>
	/// Both groups are switched together on show and hide; currPanels alone is also switched off
	/// before a no-money message is shown.
	/// </summary>
	public UIPanel[] panels = null;
	public UIPanel[] currPanels = null;
	
	public IgAutoSetupIcon moneyIcon = null;
	public IgAutoSetupIcon moneyIconDown = null;
	public SpriteText bigPrice = null;
	
	public GameObject saleObject = null;


	public UIPanel hideElementsPanel = null;	
	
	public PackedSprite downSprite = null;
	public UIPanel downPanel = null;
	public UIPanel downNonePanel = null;
	public GameObject rarElement = null;

	/// <summary>
	/// Hidden from the inspector, so it must be assigned from code before any purchase can fail and
	/// show a message.
	/// </summary>
	[HideInInspector]
	public IgNoMoneyMessage message;
	
	/// <summary>
	/// Lets Start run only once, whether Unity or StandartShow calls it first.
	/// </summary>
	private bool wasStarted = false;
	
	private bool isActive = false;
	public bool IsActive { get { return isActive; } }
	
	public UIPanel hidePackButtonsPanel = null;	
	public GameObject arrowdesc_place = null;
	public GameObject arrowpacks_place = null;

	public SpriteText shopItemName;
	public SpriteText shopItemDesc;
	public IgAutoSetupIcon icon;
	public IgAutoSetupIcon[] bonusIcon;
	public SpriteText[] bonusText;

	/// <summary>
	/// Compared against upper-cased icon names, so this value must stay upper case to match.
	/// </summary>
	static public string slotAmmunitionIcon = "SLOT";

	/// <summary>
	/// The item resolved by the last StandartShow: an IgDatabase.ShopItem, an
	/// IgDatabase.Ammunition, or null for the placeholder state. AmmoButtonClick and Cancel act
	/// only when it is ammunition.
	/// </summary>
	private object item = null;
	private IgAmmunitionListPanel.ShopListState shopState;
	private bool isFreeList = false;

	public UIPanel bigButtonPanel;
	public RalreVoInputHelper ammoButton;
	public IgLocalized ammoText;
	private IgUnit _unit = null;
	#region UITools
	public SpriteText convertCount;
	public IgAutoSetupIcon convertIcon;
	public SpriteText convertIconText;
	public GameObject convertAnimation;

	public RalreVoInputHelper convertButton;
	public GameObject convertUnknown;

	public Color grayConvertColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
	public Color convertColor = Color.white;
	public UIPanel convertButtonPanel;
	#endregion

	/// <summary>
	/// Lets the static SetupBonus write into whatever icon and text arrays a caller supplies, not
	/// only this panel's own.
	/// </summary>
	public delegate void GetBonusElementsDelegate(out IgAutoSetupIcon[] bonusIcon, out SpriteText[] bonusText);
	public delegate void PackClickDelegate(IgDatabase.ShopItemPack pack);


	public void Start()
	{
		if (wasStarted) return;
		wasStarted = true;
		
		isActive = false;
		// Each slot is instantiated, wired to PackClick and hidden at once, so no pack shows until
		// SetInfo brings it in.
		for(int i = 0; i < packs.Length; ++i)
		{
			packs[i].Initial(prefabPackButon);
			packs[i].SetInputDelegate(PackClick);
			packs[i].HideNow();
		}
		
		RalreVoManager.SetStatePanels(panels, false, true);
		RalreVoManager.SetStatePanels(currPanels, false, true);
		
		hideElementsPanel.DismissImmediate();

		Util.SetActiveSafe(downSprite.gameObject, true);
		downSprite.Start();
		if(convertAnimation != null)
			RalreVoManager.SetEnableEZGUI(convertAnimation, false);
		downPanel.DismissImmediate();		
		downNonePanel.DismissImmediate();


		// Handlers are added here only once, because the wasStarted guard stops repeated Start
		// calls from subscribing them twice.
		ammoButton.Clicked += AmmoButtonClick;
		bigButtonPanel.DismissImmediate();

		convertButton.Clicked += OnClickRecipeButton;
		convertButtonPanel.DismissImmediate();
		
		convertCount.Text = string.Empty;
		convertIconText.Text = string.Empty;
	}
	#region StandartUI
	public void StandartHide()
	{
		isActive = false;
		RalreVoManager.SetStatePanels(panels, false);
		RalreVoManager.SetStatePanels(currPanels, false);
		RalreVoManager.instance.OnPressBack -= Cancel;
		
		hideElementsPanel.Dismiss();
		
		hidePackButtonsPanel.Dismiss();
		downPanel.Dismiss();
		downNonePanel.Dismiss();
		bigButtonPanel.Dismiss();
		
		#region UITools
		convertButtonPanel.Dismiss();
		#endregion
	}

	/// <summary>
	/// Re-shows the last item by passing on the id of the ShopItem or Ammunition held in item; if
	/// it holds neither, an empty id leads to the placeholder texts.
	/// </summary>
	public void StandartShow(IgUnit unit, bool trasheffect, IgAmmunitionListPanel.ShopListState _state, bool freeList)
	{
		IgDatabase.Ammunition amd = item as IgDatabase.Ammunition;
		IgDatabase.ShopItem sid = item as IgDatabase.ShopItem;
		
		if (sid != null) StandartShow(unit, sid.id, trasheffect, _state, freeList);
		if (amd != null) StandartShow(unit, amd.id, trasheffect, _state, freeList);
		if (sid == null && amd == null) StandartShow(unit, string.Empty, trasheffect, shopState, freeList);
	}
	
	/// <summary>
	/// Shorthand that sets trasheffect to true.
	/// </summary>
	public void StandartShow(IgUnit unit, IgAmmunitionListPanel.ShopListState _state, bool freeList)
	{
		StandartShow(unit, true, _state, freeList);
	}
	
	/// <summary>
	/// Shorthand that sets trasheffect to true.
	/// </summary>
	public void StandartShow(IgUnit unit, string id, IgAmmunitionListPanel.ShopListState _state, bool freeList)
	{
		StandartShow(unit, id, true, _state, freeList);
	}

	/// <summary>
	/// The lookup order matters: an id found as a shop item wins over ammunition with the same id,
	/// and the placeholder texts are used only when neither matches.
	/// </summary>
	public void StandartShow(IgUnit unit, string id, bool trasheffect, IgAmmunitionListPanel.ShopListState _state, bool freeList)
	{
		// Starts lazily, so the pack slots and handlers exist even when the panel is shown before
		// Unity has called Start.
		if (!wasStarted) Start();

		shopState = _state;
		isFreeList = freeList;

		Util.SetActiveSafe(gameObject, true);
		isActive = true;
		
		_unit = unit;

		// Cleared before the lookup so that an item from an earlier call never survives an unknown
		// id.
		item = null;

		IgDatabase.ShopItem shopItem = IgDatabase.instance.FindShopItemById(id);
		if (shopItem != null)
		{
			shopItemName.Text = IgLocalization.instance.GetString(IgDatabase.GetItemNameTag(id));
			shopItemDesc.Text = IgLocalization.instance.GetString(IgDatabase.GetItemDescTag(id));
			icon.SetupIcon(id);
			SetupBonus(null);

			item = shopItem;
		}

		if (item == null)
		{
			IgDatabase.Ammunition amd = IgDatabase.instance.FindAmmunitionById(id);
			if (amd != null)
			{
				shopItemName.Text = IgLocalization.instance.GetString(IgDatabase.GetAmmunitionNameTag(id));
				shopItemDesc.Text = IgLocalization.instance.GetString(IgDatabase.GetAmmunitionDescTag(id));
				icon.SetupIcon("EMPTY");
				SetupBonus(amd);

				item = amd;
			}
		}
		
		if (item == null)
		{
			IgLocalizationTag name = GetEmptyItemName(shopState, freeList);
			IgLocalizationTag desc = GetEmptyItemDesc(shopState, freeList);
			// An empty tag, as returned for most list states, leaves the label blank instead of
			// being looked up.
			shopItemName.Text = name.IsEmpty() ? string.Empty : IgLocalization.instance.GetString(name);
			shopItemDesc.Text = desc.IsEmpty() ? string.Empty : IgLocalization.instance.GetString(desc);

			icon.SetupIcon("EMPTY");
			SetupBonus(null);
			bigButtonPanel.Dismiss();
		}

		RalreVoManager.SetStatePanels(panels, true);
		RalreVoManager.SetStatePanels(currPanels, true);
		// Each show adds one subscription and StandartHide removes one, so show and hide calls are
		// expected to come in pairs.
		RalreVoManager.instance.OnPressBack += Cancel;
		
		// The recipe returned here is kept for OnClickRecipeButton and drives the convert area.
		storedRecipe = IsConvertionEnabled();
		UpdateRecipeView(storedRecipe);

		hideElementsPanel.BringIn();

		SetButtons();
	}
	
	/// <summary>
	/// Instance wrapper that feeds this panel's own bonusIcon and bonusText arrays to the static
	/// overload.
	/// </summary>
	void SetupBonus(IgDatabase.Ammunition amd)
	{
		GetBonusElementsDelegate del = delegate(out IgAutoSetupIcon[] bonusIcon, out SpriteText[] bonusText) {
			bonusIcon = this.bonusIcon;
			bonusText = this.bonusText;
		};
		SetupBonus(amd, del);
	}

	/// <summary>
	/// Splits the pipe-separated bonus_text and bonus_icon into parallel lists and writes them into
	/// the supplied slots, blanking any extra slots. For example, icons "A|SLOT" with texts "x|y"
	/// and withSlot false drop index 1, leaving icon A paired with text x.
	/// </summary>
	public static void SetupBonus(IgDatabase.Ammunition amd, GetBonusElementsDelegate del, bool withSlot = true)
	{
		string[] bts = new string[0];
		string[] ics = new string[0];
		if (amd != null)
		{
			if (!string.IsNullOrEmpty(amd.bonus_text)) bts = amd.bonus_text.Split('|');
			if (!string.IsNullOrEmpty(amd.bonus_icon)) ics = amd.bonus_icon.Split('|');
		}
		
		if (!withSlot)
		{
			// Matches without regard to case by upper-casing each entry; only the first matching
			// entry is removed.
			int index = Array.FindIndex(ics, obj => !string.IsNullOrEmpty(obj) && obj.ToUpper() == slotAmmunitionIcon);
			if (index != -1)
			{
				IgUtils.ArrayRemoveAt(ref bts, index);
				IgUtils.ArrayRemoveAt(ref ics, index);
			}
		}
		
		// Lists of different lengths cannot be paired, so every bonus is dropped and every slot
		// blanked; for example, three texts with two icons show nothing.
		if (bts.Length != ics.Length)
		{
			bts = new string[0];
			ics = new string[0];
		}

		IgAutoSetupIcon[] bonusIcon = null;
		SpriteText[] bonusText = null;
		del(out bonusIcon, out bonusText);
		
		// The number of slots comes from the supplied arrays, not from the data: with three icon
		// slots and one icon, slots 1 and 2 get empty icons.
		for(int i = 0; i < bonusIcon.Length; ++i)
		{
			if(i >= ics.Length)
				bonusIcon[i].SetupEmptyIcon();
			else
				bonusIcon[i].SetupIcon(ics[i]);
		}
		
		for(int i = 0; i < bonusText.Length; ++i)
		{
			if(i >= bts.Length)
				bonusText[i].Text = string.Empty;
			else
				bonusText[i].Text = bts[i];
		}
	}


	/// <summary>
	/// Collects, for each AmmunitionType, the ammunition whose id the unit reports, if it has a
	/// bonus icon other than the slot marker. Types are walked as 0 up to count-1, which relies on
	/// the enum values running contiguously from zero.
	/// </summary>
	public static void FindBonusAmmunition(IgUnit unit, out IgDatabase.Ammunition[] ammos)
	{
		int count = Enum.GetNames(typeof(IgDatabase.Ammunition.AmmunitionType)).Length;
		ammos = new IgDatabase.Ammunition[0];
		
		for(int i = 0; i < count; ++i)
		{
			IgDatabase.Ammunition amd = IgDatabase.i.FindAmmunitionById(unit.GetDescAmmunition((IgDatabase.Ammunition.AmmunitionType)i));
			if (amd == null) continue;
			// The entry is skipped only when the whole bonus_icon equals the marker, so "slot|x"
			// is kept.
			if (string.IsNullOrEmpty(amd.bonus_icon) || amd.bonus_icon.ToUpper() == slotAmmunitionIcon) continue;
			IgUtils.ArrayAppend<IgDatabase.Ammunition>(ref ammos, amd);
		}
	}

	/// <summary>
	/// Placeholder name used when no item resolves: only the two ALL states get text, with separate
	/// tags for free and non-free lists, and every other state yields the empty tag.
	/// </summary>
	static private IgLocalizationTag GetEmptyItemName(IgAmmunitionListPanel.ShopListState state, bool stateFreeList)
	{
		switch (state)
		{
		case IgAmmunitionListPanel.ShopListState.WEAPONS_ALL:
		case IgAmmunitionListPanel.ShopListState.BODIES_ALL:
			if (stateFreeList) return IgLocTag.GUI_SHOP_NOBUY_NAME;
			return IgLocTag.GUI_SHOP_NOTARGET_NAME;
		default:
			return IgLocalizationTag.empty;
		}
	}
	
	static private IgLocalizationTag GetEmptyItemDesc(IgAmmunitionListPanel.ShopListState state, bool stateFreeList)
	{
		switch (state)
		{
		case IgAmmunitionListPanel.ShopListState.WEAPONS_ALL:
		case IgAmmunitionListPanel.ShopListState.BODIES_ALL:
			if (stateFreeList) return IgLocTag.GUI_SHOP_NOBUY;
			return IgLocTag.GUI_SHOP_NOTARGET;
		default:
			return IgLocalizationTag.empty;
		}
	}
	
	#endregion
	
	/// <summary>
	/// Hides the rarity element, then shows downPanel at animation state i. If downNonePanel is
	/// active, the switch waits for its dismiss callback; if the current animation already has
	/// index i, SetState is skipped.
	/// </summary>
	private void SetDownState(int i)
	{
		IgUtilsExtensions.SetRenderableRecursively(rarElement, false);
		Action del = delegate ()
		{
			UVAnimation anim = downSprite.GetCurAnim();
			if (anim != null && anim.index == i)
			{
				downPanel.BringIn();
			}
			else
			{
				downSprite.SetState(i);
				downPanel.BringIn();
			}
		};
		
		if (Util.IsActiveSafe(downNonePanel.gameObject))
		{
			downNonePanel.onDismissed += del;
			downNonePanel.Dismiss();
		}
		else del.Invoke();
	}

	/// <summary>
	/// With enough currency, adds amount units of contains_id, spends the price, saves and fires
	/// the analytics event. Otherwise it hides the pack and down panels and opens the no-money
	/// message, passing SetButtons.
	/// </summary>
	private void PackClick(IgDatabase.ShopItemPack _pack)
	{
		IgCurrencyConverter.Price p =_pack.price;
		bool enoughMoney = IgCurrencyConverter.CheckCurrency(p);
		
		if (enoughMoney)
		{
			IgSingletonClassic<IgPlayerProfile>.instance.AddShopItem(_pack.contains_id, _pack.amount);
			IgCurrencyConverter.SpentCurrency(p, IgReasonForSpending.PurchaseItem);
			// Saved after both the item grant and the spend, so one save covers both changes.
			IgSingletonClassic<IgPlayerProfile>.instance.Save();

			// event analytic
			IgGameEvent.Fire(new IgGameEvent.ItemPurchase{item = _pack.contains_id, count = _pack.amount, price = p});
		}
		else
		{
			hidePackButtonsPanel.Dismiss();
			downPanel.Dismiss();
			RalreVoManager.SetStatePanels(currPanels, false, false);
			message.ShowMessage(p.curr, IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick
			                    , true, SetButtons);
		}
	}

	/// <summary>
	/// Buys the shown ammunition in two steps. A first tap with enough money, a real currency and
	/// no overlay switches the caption to confirm and shows the overlay. A second tap, or a price
	/// in IgCurrency.None, spends, buys, stores the unit's ammunition, saves and closes the
	/// overlay.
	/// </summary>
	private void AmmoButtonClick()
	{
		IgDatabase.Ammunition amd = item as IgDatabase.Ammunition;
		
		if (amd == null) return;
		IgCurrencyConverter.Price p = IgCurrencyConverter.GetAmmunitionBasePrice(amd);
		bool enoughMoney = IgCurrencyConverter.CheckCurrency(p);
		
		// For priced ammo, the first click takes this branch; on the second click isShown is true,
		// so it falls through to the purchase below.
		if (enoughMoney && p.curr != IgCurrency.None && IgSingletonMonoBehaviour<IgBackground>.i.isShown == false)
		{
			ammoText.Localize(IgLocTag.GUI_CONFIRM);
			IgBackground.i.Show(ammoButton.gameObject, FadeClick, false);
		}
		else
		{
			if (enoughMoney)
			{
				IgCurrencyConverter.SpentCurrency(p, IgReasonForSpending.PurchaseAmmunition);
				IgSingletonClassic<IgPlayerProfile>.i.BuyAmmunition(amd.id);
				// event analytic
				IgGameEvent.Fire(new IgGameEvent.AmmoPurchase{id = amd.id, price = p});
				// The unit's ammunition is written to the profile before the profile save, so the
				// purchase is persisted.
				_unit.SaveAmmunitionToProfile();
				IgSingletonClassic<IgPlayerProfile>.instance.Save();
				if (IgSingletonMonoBehaviour<IgBackground>.i.isShown)
				{
					IgBackground.i.Hide(ammoButton.gameObject);
				}
				SetButtons();
			}
			else
			{
				bigButtonPanel.Dismiss();
				downPanel.Dismiss();
				RalreVoManager.SetStatePanels(currPanels, false, false);
				// A price_type of 0 routes the message's shop button to coins; any other value
				// routes it to gems.
				message.ShowMessage(p.curr, amd.price_type == 0? IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick: IgMainMenu_Logic_MoneyGemsPanel.instance.onGemsShopClick
				                    , true, SetButtons);
			}
		}
	}

	/// <summary>
	/// Overlay callback; handled the same way as a back press.
	/// </summary>
	private void FadeClick()
	{
		Cancel();
	}

	/// <summary>
	/// Leaves the confirm state. It acts only while the overlay is shown and the item is
	/// ammunition, restoring the body or weapon buy caption and hiding the overlay.
	/// </summary>
	private void Cancel()
	{
		if (!IgSingletonMonoBehaviour<IgBackground>.i.isShown) return;
		IgDatabase.Ammunition amd = item as IgDatabase.Ammunition;
		if (amd == null) return;
		ammoText.Localize(amd.type == IgDatabase.Ammunition.AmmunitionType.BODY ? IgLocTag.GUI_BUY_BODY : IgLocTag.GUI_BUY_WEAPON);
		IgBackground.i.Hide(ammoButton.gameObject);
	}

	#region UITools
	private IgDatabase.Recipe storedRecipe = null;

	/// <summary>
	/// Set by UpdateRecipeView: true only when there are enough input items and either no currency
	/// cost or enough currency to pay it.
	/// </summary>
	bool canUseRecipe = false;
	/// <summary>
	/// Null while no recipe is shown, and a default Price when the recipe has no currency input.
	/// OnClickRecipeButton ignores clicks while it is null.
	/// </summary>
	IgCurrencyConverter.Price storedRecipePrice = null;
	
	public IgDatabase.Recipe StoredRecipe{
		get {
			return storedRecipe; 
		}
	}

	IgDatabase.Recipe IsConvertionEnabled()
	{
		if (IgGame.isInstantiated) return null;
		
		return null;
	}

	/// <summary>
	/// Fills the convert area from a recipe. The currency input sets the price labels, the item
	/// input sets the required count and button state, and RecipeTo[0] sets the output icon and
	/// caption. A null recipe blanks everything and clears storedRecipePrice.
	/// </summary>
	void UpdateRecipeView(IgDatabase.Recipe r)
	{
		if(convertAnimation != null)
			RalreVoManager.SetEnableEZGUI(convertAnimation, r != null);
		
		if (r == null)
		{
			convertIcon.SetupEmptyIcon();
			convertCount.Text = string.Empty;
			convertIconText.Text = string.Empty;
			
			if (convertAnimation != null && convertAnimation.animation != null)
			{
				convertAnimation.animation.Stop();
			}
			storedRecipePrice = null;
			RalreVoManager.SetEnableEZGUI(convertUnknown, false);
			return;
		}
		
		IgDatabase.Recipe.CurrencyRecipe curr = null;
		IgDatabase.Recipe.ItemRecipe itemFrom = null;
		// RecipeTo must have at least one entry, and only the first is displayed.
		IgDatabase.Recipe.AbstractRecipe captionRecipeSource = r.RecipeTo[0];
		
		// Null entries are skipped; if several inputs are of the same kind, the last one wins.
		for(int i = 0; i < r.RecipeFrom.Length; ++i)
		{
			if (r.RecipeFrom[i] == null) continue;
			if (r.RecipeFrom[i] is IgDatabase.Recipe.CurrencyRecipe) curr = r.RecipeFrom[i] as IgDatabase.Recipe.CurrencyRecipe;
			if (r.RecipeFrom[i] is IgDatabase.Recipe.ItemRecipe) itemFrom = r.RecipeFrom[i] as IgDatabase.Recipe.ItemRecipe;
		}

		moneyIcon.SetupEmptyIcon();
		
		// With no currency input, the price shows 0 with the Money icon.
		if (curr == null)
		{
			moneyIconDown.SetupCurrencyIcon(IgCurrency.Money);
			bigPrice.Text = "0";
			storedRecipePrice = new IgCurrencyConverter.Price();
		}
		else
		{
			moneyIconDown.SetupCurrencyIcon(curr.price.curr);
			bigPrice.Text = curr.price.price.ToString();
			storedRecipePrice = curr.price;
		}
		
		// The recipe needs an ItemRecipe in RecipeFrom; without one, itemFrom is null here.
		int count = IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(itemFrom.item.id);
		convertCount.Text = itemFrom.count.ToString();
		
		// There are three outcomes. Enough items and currency: animated and usable. Enough items
		// but too little currency: grey but clickable, so a click opens the no-money message. Too
		// few items: grey and blocked, as when 2 items are owned and 3 are needed.
		if (count >= itemFrom.count)
		{
			if (curr == null || IgCurrencyConverter.CheckCurrency(curr.price))
			{			
				SetConvertionAnimation(true);
				canUseRecipe = true;
				convertButton.block = false;
			}
			else
			{
				SetConvertionAnimation(false);
				convertButton.block = false;
				canUseRecipe = false;
			}
		}
		else
		{
			SetConvertionAnimation(false);
			convertButton.block = true;
			canUseRecipe = false;
		}
		
		if (captionRecipeSource is IgDatabase.Recipe.CurrencyRecipe)
		{
			IgDatabase.Recipe.CurrencyRecipe c = captionRecipeSource as IgDatabase.Recipe.CurrencyRecipe;
			convertIcon.contourRegim = false;
			// A None currency output shows the icon from IgChestStorage.GetCoinsTag for its count
			// instead of a currency icon.
			if (c.price.curr == IgCurrency.None) convertIcon.SetupIcon(IgChestStorage.GetCoinsTag(c.count));
			else convertIcon.SetupCurrencyIcon(c.price.curr);
			convertIconText.Text = c.price.price.ToString();
			RalreVoManager.SetEnableEZGUI(convertUnknown, false);
		}
		else
		{
			IgDatabase.Recipe.ItemRecipe itemRecipe = captionRecipeSource as IgDatabase.Recipe.ItemRecipe;
			// Items the profile has not viewed are drawn as a contour, with the unknown marker
			// shown.
			convertIcon.contourRegim = !IgSingletonClassic<IgPlayerProfile>.i.IsViewShopItem(itemRecipe.id);
			RalreVoManager.SetEnableEZGUI(convertUnknown, convertIcon.contourRegim);
			convertIcon.SetupIcon(itemRecipe.id);
			// A count of 1 shows no number, while a count of 4 shows "4".
			if (itemRecipe.count == 1) convertIconText.Text = string.Empty;
			else convertIconText.Text = itemRecipe.count.ToString();
		}
	}
	
	/// <summary>
	/// Toggling enabled and then calling Play restarts the animation. The false branch plays,
	/// samples and stops so the object rests on the sampled starting pose. Both branches then tint
	/// the count and the sprite with the normal or grey colour.
	/// </summary>
	void SetConvertionAnimation(bool play)
	{
		if (play)
		{
			if (convertAnimation != null && convertAnimation.animation != null)
			{
				convertAnimation.animation.enabled = false;
				convertAnimation.animation.enabled = true;
				convertAnimation.animation.Play();
			}
		}
		else
		{
			if (convertAnimation != null && convertAnimation.animation != null)
			{
				convertAnimation.animation.enabled = false;
				convertAnimation.animation.enabled = true;
				convertAnimation.animation.Stop();
				convertAnimation.animation.Play();
				convertAnimation.animation.Sample();
				convertAnimation.animation.Stop();
			}
		}
		
		if (convertCount != null) convertCount.SetColor(play? convertColor: grayConvertColor);
		if (convertAnimation != null)
		{
			SpriteRoot s = RalreVoManager.GetComponent<SpriteRoot>(convertAnimation);
			
			if (s != null) s.SetColor(play? convertColor: grayConvertColor);
		}
	}
	
	/// <summary>
	/// When usable, applies the recipe and checks whether enough input items remain for another
	/// conversion; the RecipeUsed event reports this, and the view refreshes only if they do.
	/// Otherwise it hides the surrounding panels and opens the no-money message for the recipe's
	/// currency.
	/// </summary>
	void OnClickRecipeButton()
	{
		if (storedRecipe == null || storedRecipePrice == null) return;
		if (canUseRecipe)
		{
			storedRecipe.UseRecipe();

			bool canNextRecipeByItem = true;
			IgDatabase.Recipe.ItemRecipe ri = System.Array.Find(storedRecipe.RecipeFrom,
			                                                    obj => obj is IgDatabase.Recipe.ItemRecipe) as IgDatabase.Recipe.ItemRecipe;
			
			if (ri != null)
			{
				canNextRecipeByItem = IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(ri.item.id) >= ri.count;
			}

			IgGameEvent.Fire(new IgGameEvent.RecipeUsed{recipe = storedRecipe, canNextRecipeByItem = canNextRecipeByItem});

			if (canNextRecipeByItem)
				UpdateRecipeView(storedRecipe);
		}
		else
		{
			hidePackButtonsPanel.Dismiss();
			downPanel.Dismiss();
			convertButtonPanel.Dismiss();
			bigButtonPanel.Dismiss();
			RalreVoManager.SetStatePanels(currPanels, false, false);
			message.ShowMessage(storedRecipePrice.curr, IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick, 
			                    true, SetButtons);
		}
	}
	
	#endregion


	/// <summary>
	/// Yields every localization tag this panel can show: a name per shop item, a name per
	/// ammunition, and free and non-free placeholder names and descriptions for each list state. In
	/// Russian, shop items that are not ammunition yield the ammunition-style name tag.
	/// </summary>
	[LocalizationTag]
	private IEnumerator LocalizationTags()
	{
		foreach(IgDatabase.ShopItem si in IgDatabase.instance.shopItems)
		{
			if (IgUtils.GetCurLanguage() == IgLanguages.ru && IgDatabase.instance.FindAmmunitionById(si.id) == null) yield return IgDatabase.GetAmmunitionNameTag(si.id);
			else yield return IgDatabase.GetItemNameTag(si.id);
		}
		
		foreach(IgDatabase.Ammunition amd in IgDatabase.instance.ammunitions)
		{
			yield return IgDatabase.GetAmmunitionNameTag(amd.id);
		}
		
		int count = System.Enum.GetNames(typeof(IgAmmunitionListPanel.ShopListState)).Length;
		
		for(int j = 0; j < count; ++j)
		{
			yield return GetEmptyItemName((IgAmmunitionListPanel.ShopListState)j, true);
			yield return GetEmptyItemName((IgAmmunitionListPanel.ShopListState)j, false);
			
			yield return GetEmptyItemDesc((IgAmmunitionListPanel.ShopListState)j, true);
			yield return GetEmptyItemDesc((IgAmmunitionListPanel.ShopListState)j, false);
		}
		
	}

	/// <summary>
	/// Removes the back-press subscription, touching the manager only when its instance exists.
	/// </summary>
	void OnDestroy() {
		if (RalreVoManager.isInstantiated) {
			RalreVoManager.instance.OnPressBack -= Cancel;
		}
	}
}
