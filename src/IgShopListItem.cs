/*
 * Runs an item shop screen: a scroll list of shop items on the left and, on the right, the
 * selected item's name, icon, description, recipe conversion and buy buttons. Start filters the
 * database into Item wrappers once, UpdateLeft fills the list buttons from the items that pass
 * Item.show, and clicking a button calls UpdateRigth, which redraws the right side for the
 * selected item (activ). Buying and recipe use go through a currency check: gem spending asks for
 * confirmation, and a shortfall offers to open the gems or coins shop. Most content changes
 * dismiss a panel and set the new content in its onDismissed handler before bringing it in again.
 * State shared between these paths is activ, shownBuyForItems, autoHide, needAnimationItem and
 * animatedItems.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class IgShopListItem : IgDragableScrollList<IgShopListItem.ItemScroll>
{
	/// <summary>
	/// Fallback item id, used when no item is selected or the requested id has no list button.
	/// </summary>
	private const string defaultItem = "i_medikit_1";
	private List<Item> all;

	private int count;

	private Item activ;

	private bool autoHide;

	/// <summary>
	/// Ids whose list buttons play the highlight effect on the next UpdateLeft; UpdateLeft empties
	/// it after each use.
	/// </summary>
	private List<string> needAnimationItem; //Используется для выделения сразу нескольких вещей зелёным цветом при первом входе.

	public UIPanel panelLeft;
	public UIPanel[] panelAlpha;

	//Панели
	public UIPanel panelBack;
	public RalreVoInputHelper buttonBack;

	private Action afterClose;
	private bool fromUnitInfo;

	public UIPanel panelRigth;

	public UIPanel panelLabel;
	public SpriteText label;

	public UIPanel panelDesc;
	public SpriteText desc;


	public UIPanel panelIconItem;
	public IgAutoSetupIcon iconItem;

	public ButtonThree[] buttonThree;
	public ButtonThree buttonSingle;

	public UIPanel panelBuy3Bg;
	public UIPanel panelBuy3Info;

	public UIPanel panelBuy1Bg;
	public UIPanel panelBuy1Info;

	/// <summary>
	/// 0 means no buy panel is shown; 1 means the single-pack panels (panelBuy1*) are shown, and 3
	/// means the three-button panels (panelBuy3*). GetShownBuyInfo and GetShownBuyBackground pick
	/// panels from this value, so it must match what is on screen.
	/// </summary>
	private int shownBuyForItems; //1 or 3

	public RalreVoInputHelper buttonOne;
	public UIPanel panelRecipeBg;
	public UIPanel panelRecipeInfo;

	public SpriteText priceRecipeText;
	public IgAutoSetupIcon priceRecipeIcon;

	public SpriteText kolvoItemRecipeFrom;

	public SpriteText moneyRecipeTo;
	public IgAutoSetupIcon moneyRecipeToIcon;

	public IgAutoSetupIcon itemRecipeTo;
	public SpriteText unknowItemRecipeTo;

	public GameObject convertAnimation;

	/// <summary>
	/// Tint for the recipe count and conversion sprite when the recipe cannot be used; convertColor
	/// is used when it can. EqualRecipe compares against these exact colours.
	/// </summary>
	private Color grayConvertColor = new Color(0.6f, 0.6f, 0.6f, 1f);
	private Color convertColor = Color.white;

	public GameObject centrePlashka;
	public GameObject centrePlashkaPosNoRecipe;
	public GameObject centrePlashkaPosYesRecipe;
	public UIPanel panelCentrePlashka;

	public UIPanel panelNoRecipe;
	public IgAutoSetupIcon[] iconsMoneyNoRecipe;

	public UIPanel panelBlackBg;
	[LocalizationField("BlackPlashkaText")]
	public SpriteText blackText;
	private static readonly IgLocalizationTag alchbuy = IgLocTag.GUI_ALCHEMYGEM_BUY;

	public GameObject parentNoMoney;

	public GameObject prefabNoMoney;

	private IgNoMoneyMessage messageNoMoney;

	/// <summary>
	/// Currency the player lacked at the last failed purchase; OnClickYes reads it to choose which
	/// shop to open.
	/// </summary>
	private IgCurrency noMoney;

	//Звания
	public class RankInfo {
		public readonly PackedSprite[] rank = new PackedSprite[6];

		public Vector2 rankSize;

		/// <summary>
		/// Looks up children named shevrone_1 to shevrone_6; missing ones stay null and are skipped
		/// later. The size kept is that of the last sprite found, read while its object is
		/// temporarily active, and Setup uses it for every chevron.
		/// </summary>
		public void Initialization(GameObject parent) {
			for (var i = 0; i < rank.Length; i++) {
				var go = IgUtils.FindGameObject("shevrone_" + (i + 1), parent.transform);
				rank[i] = go != null ? go.GetComponent<PackedSprite>() : null;
				if (rank[i] != null) {
					using(new TemporaryActivate(go)) {
						rankSize = new Vector2(rank[i].width, rank[i].height);
					}
				}
			}
		}

		/// <summary>
		/// Shows the first level chevrons at full size and shrinks the rest to zero. Example: level
		/// 2 shows indices 0 and 1 and hides 2 to 5; level -1 or 0 hides all six.
		/// </summary>
		public void Setup(int level) {
			for (var i = 0; i < rank.Length; i++) {
				if (rank[i] == null) {
					continue;
				}
				if (level > i) {
					rank[i].SetSize(rankSize.x, rankSize.y);
				} else {
					rank[i].SetSize(0, 0);
				}
			}
		}
	}

	[ComponentsAllToGet]
	public class ItemScroll : IgDragableScrollList<ItemScroll>.ButtonElement {
		public IgAutoSetupIcon icon;
		public SpriteText count;
		public IgAutoSetupIcon modificator;
		public IgAutoSetupIcon green;
		public int numberScrollPosition;
		public Item item;

		public readonly RankInfo rank = new RankInfo();

		/// <summary>
		/// Runs the base setup first, then finds the chevron sprites under the same parent.
		/// </summary>
		public override bool Initialization (GameObject parent)
		{
			var result = base.Initialization (parent);
			rank.Initialization(parent);
			return result;
		}

		public override void SetVisibility (bool hide)
		{
			base.SetVisibility (hide);
			// Only hiding clears the content; a visible button is filled by SetInfo.
			if (!hide) {
				return;
			}
			icon.SetupEmptyIcon();
			count.Text = " ";
			modificator.SetupEmptyIcon();
			green.SetupEmptyIcon();
			rank.Setup(-1);
		}

		public void SetInfo(Item current, int numberPosScroll, UIScrollList scroll, bool doAnimation, IgShopListItem list)
		{
			// Item and position are stored before the hidden check, so a hidden button still knows
			// its item.
			item = current;
			numberScrollPosition = numberPosScroll;
			if (IsHidden) {
				return;
			}
			icon.SetupIcon(current.raw.id);
			count.Text = current.count.ToString();
			if (current.isNew) {
				modificator.SetupIcon("NEW_RED");
			} else {
				modificator.SetupEmptyIcon();
			}
			green.SetupIcon("BACK_ON_ITEM");

			// The highlight scrolls the list to this button, spawns an upgrade effect on the icon
			// nudged 0.1 along z, and plays the icon's animation if it has one. The effect is
			// registered in the owning list's animatedItems so LateUpdate can hide it while the
			// button is clipped.
			if (doAnimation) {
				scroll.ScrollToItem(numberScrollPosition,0.1f);
			
				GameObject effect =  IgUtils.InstantiatePrefab("Prefabs/FX/GUIEffects/GUI_FX_Skill_upgrade", "UpgradeEffect", icon.gameObject, true);
				if(effect != null) {
					effect.transform.position = effect.transform.position + new Vector3(0,0,0.1f);
				}
				if (icon.gameObject.animation != null) {
					icon.gameObject.animation.Play();
				}
				if(effect != null) {
					list.animatedItems.Add(new IgPair<GameObject, ItemScroll>(effect, this));
				}
			}
			// item_level is shifted by one, so level 0 shows one chevron.
			rank.Setup(current.raw.item_level + 1);
		}

		/// <summary>
		/// True only when the button, its icon and its container all exist, the icon is active and
		/// rendering, and the container's clip rect is at least 1 unit high, meaning the button is
		/// not scrolled out of view.
		/// </summary>
		public bool IsFullVisible() {
			if (gameObject == null) {
				return false;
			}
			if (icon == null) {
				return false;
			}
			if (icon.gameObject == null) {
				return false;
			}
			if (container == null) {
				return false;
			}
			if (!icon.gameObject.IsActiveSafe()) {
				return false;
			}
			if (!icon.gameObject.renderer.enabled) {
				return false;
			}
			if (container.ClipRect.height < 1) {
				return false;
			}
			return true;
		}
	}

	[Serializable]
	public class ButtonThree {
		public SpriteText price;
		public SpriteText promo;
		public SpriteText count;
		public RalreVoInputHelper button;

		/// <summary>
		/// Compares against exactly the strings SetupInfo writes, so a matching pack needs no
		/// redraw. Example: price 50, promo 10, amount 3 matches texts "50", "10" and "+3".
		/// </summary>
		public bool CompareInfo(IgDatabase.ShopItemPack pack) {
			return price.Text == pack.price.price.ToString()
				&& promo.Text == pack.promo.ToString()
				&& count.Text == "+" + pack.amount.ToString();
		}

		public void SetupInfo(IgDatabase.ShopItemPack pack) {
			price.Text = pack.price.price.ToString();
			promo.Text = pack.promo.ToString();
			count.Text = "+" + pack.amount.ToString();
		}
	}

	public List<Item> All {
		get {
			return all;
		}
	}

	public bool isActive {get; private set;}

	public override void Start ()
	{
		// Start can be reached from Unity and from StandartShow, so the second call returns early.
		if (wasStarted) {
			return;
		}
		base.Start ();
		activ = null;
		afterClose = null;
		needAnimationItem = new List<string>();

		// The no-money dialog is instantiated from a prefab; it is only kept when exactly one
		// IgNoMoneyMessage is found in it.
		var parent = Radical.AddChild(parentNoMoney, prefabNoMoney.transform);
		var messageNoMoneys = parent.GetComponentsInChildren<IgNoMoneyMessage>(true);
		if (messageNoMoneys != null && messageNoMoneys.Length == 1) {
			messageNoMoney = messageNoMoneys[0];
		}

		buttonBack.Clicked =  StandartHide;
		buttonBack.SetBackButton();

		for (var i = 0; i < buttonThree.Length; i++) {
			// The index is copied inside the loop so each lambda receives its own button number
			// instead of the final loop value.
			var storedI = i;
			buttonThree[i].button.ClickedControl = b => ButtonThreeClick(b, storedI);
		}
		// The single-pack button buys pack 0.
		buttonSingle.button.ClickedControl = b => ButtonThreeClick(b, 0);

		buttonOne.Clicked = ButtonOneClick;

		// The profile's shop list is updated before the database list is read below.
		IgSingletonClassic<IgPlayerProfile>.instance.UpdateShopListForMissionProgress(false);

		var db = IgSingletonClassic<IgDatabase>.i.AllShopItems;
		all = new List<Item>();
		for (var i = 0; i < db.Count; i++) {
			var item = db[i];
			if (item == null) {
				continue;
			}
			if (item.IsItem() || item.IsReciper() || item.IsOpener() || item.IsGrind()) {//Учёт только такого типа вещей. Исключает пиллюли и ключи (купить нельзя, и выпадают сами).
				all.Add(new Item(item));
			}
		}

		SetDragable();

		// The screen starts hidden; StandartShow brings it in.
		ImmediateHide();
	}

	/// <summary>
	/// Reopens the last selected item if StandartHide kept it, otherwise the default item.
	/// </summary>
	private void StandartShow() {
		if(activ != null) {
			StandartShow(activ.raw.id, false, afterClose, false);
		} else {
			StandartShow(defaultItem, false, afterClose, false);
		}
	}

	public void StandartShow(Action functionAfterClose) {
		if(activ != null) {
			StandartShow(activ.raw.id, false, functionAfterClose, false);
		} else {
			StandartShow(defaultItem, false, functionAfterClose, false);
		}
	}

	/// <summary>
	/// Background panel of the unit info scene while this screen uses it; null when no background
	/// is shown.
	/// </summary>
	private UIPanel backgroundPanel;
	/// <summary>
	/// Original depth of the back camera, restored in AfterHideBackground.
	/// </summary>
	private float backCameraDepth;

	private void ShowBackground() {
		if (!IgUnitInfoScene.isInstantiated) {
			return;
		}
		backgroundPanel = IgUnitInfoScene.i.BackPanel;
		backgroundPanel.SetDuration(0.3f);
		backgroundPanel.DismissImmediate();
		backgroundPanel.BringIn();
		backCameraDepth = IgUnitInfoScene.i.backCamera.depth;
		// Puts the back camera just below the combat UI camera, 0.001 lower, so it renders before
		// it.
		IgUnitInfoScene.i.backCamera.depth = IgCombatUI.i.camera.depth - 0.001f;
		IgUnitInfoScene.i.backCamera.enabled = true;
	}

	private void HideBackground() {
		if (backgroundPanel == null) {
			return;
		}
		// Camera restore waits for the dismiss to finish; the handler removes itself once it runs.
		backgroundPanel.onDismissed += AfterHideBackground;
		backgroundPanel.Dismiss();
	}

	private void AfterHideBackground() {
		backgroundPanel.onDismissed -= AfterHideBackground;
		IgUnitInfoScene.i.backCamera.depth = backCameraDepth;
		IgUnitInfoScene.i.backCamera.enabled = false;
		backgroundPanel = null;
	}

	public void StandartShow (string idItem, bool autoClose, Action functionAfterClose, bool fromUnitInfo = false)
	{
		// A second show while active is ignored, so afterClose and fromUnitInfo are not
		// overwritten.
		if(isActive) {
			return;
		}
		isActive = true;

		this.fromUnitInfo = fromUnitInfo;

		if (!wasStarted) {
			Start();
		}

		// Opened from unit info, the background and the money panel are left as they are.
		if (!fromUnitInfo) {
			ShowBackground();
		}

		afterClose = functionAfterClose;
		ShowPanels();

		// The money panel and shop callbacks are wired only when the money panel exists without
		// the main menu logic, so the coins and gems buttons return here through MoneyShopBack.
		if (IgMainMenu_Logic_MoneyGemsPanel.isInstantiated && !IgMainMenu_Logic.isInstantiated) {
			if (!fromUnitInfo) {
				IgMainMenu_Logic_MoneyGemsPanel.instance.StandartShow();
			}
			IgMoneyShop.instance.onClose = MoneyShopBack;
			IgExchangeUI.instance.onClose = MoneyShopBack;

			IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick = ToCoinsShop;
			IgMainMenu_Logic_MoneyGemsPanel.instance.onGemsShopClick = ToGemsShop;
		}

		UpdateLeft();
		// FindButton only sees items currently in the list, so an id that is hidden or unknown
		// falls back to the default item.
		var find = FindButton(idItem);
		if(find == null) {
			find = FindButton(defaultItem);
		}
		// Clearing the selection makes OnClickButton redraw even if the same button was selected
		// before.
		SelectedButton = null;
		if (find != null)
			OnClickButton (find);

		// Set after OnClickButton, which clears autoHide; swapping these two lines would always
		// turn it off.
		autoHide = autoClose;

		IgGuideDialog.ShowShop();
	}

	public void SelectItem(string idItem) {
		var find = FindButton(idItem);
		if (find != null) {
			OnClickButton (find);
		}
	}

	private ItemScroll FindButton(string idItem) {
		foreach (var scroll in allButtons) {
			if (scroll.item != null && scroll.item.raw.id == idItem) {
				return scroll;
			}
		}
		return null;
	}

	/// <summary>
	/// saveLastItem keeps activ so the next parameterless show reopens the same item; doAfter runs
	/// the stored close callback once panelLeft finishes dismissing, and drops it otherwise.
	/// </summary>
	public void StandartHide(bool saveLastItem, bool doAfter) {
		if (!isActive) {
			return;
		}
		isActive = false;
		if(! saveLastItem) {
			activ = null;
		}
		if (doAfter) {
			if(afterClose != null)
				panelLeft.onDismissed += afterClose;
			afterClose = null;
		}

		// Mirrors the wiring in StandartShow: the money panel is hidden unless the shop came from
		// unit info, and all shop callbacks are cleared.
		if (IgMainMenu_Logic_MoneyGemsPanel.isInstantiated && !IgMainMenu_Logic.isInstantiated) {
			if (!fromUnitInfo) {
				IgMainMenu_Logic_MoneyGemsPanel.instance.StandartHide();
			}
			IgMoneyShop.instance.onClose = null;
			IgExchangeUI.instance.onClose = null;

			IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick = null;
			IgMainMenu_Logic_MoneyGemsPanel.instance.onGemsShopClick = null;
		}

		HideBackground();
		HidePanels();
	}

	private void ShowPanels() {
		panelLeft.BringIn();
		panelRigth.BringIn();
		panelBack.BringIn();

		RalreVoManager.SetStatePanels(panelAlpha, true);
	}

	private void HidePanels() {
		RalreVoManager.SetStatePanels(panelAlpha, false);
		panelLeft.Dismiss();
		panelRigth.Dismiss();
		panelLabel.Dismiss();
		panelDesc.Dismiss();
		panelBack.Dismiss();
		panelIconItem.Dismiss();

		// Passing null hides the buy panels with no follow-up action.
		HideButtonThree(null);

		panelRecipeBg.Dismiss();
		panelRecipeInfo.Dismiss();
		panelCentrePlashka.Dismiss();
		panelNoRecipe.Dismiss();

		panelBlackBg.Dismiss();
	}

	private void StandartHide() {
		StandartHide(false, true);
	}

	/// <summary>
	/// Same reset as StandartHide but without dismiss animations; the pending afterClose is still
	/// chained to panelLeft.onDismissed.
	/// </summary>
	private void ImmediateHide() {
		activ = null;
		if(afterClose != null)
			panelLeft.onDismissed += afterClose;
		afterClose = null;
		RalreVoManager.SetStatePanels(panelAlpha, false, true);
		panelLeft.DismissImmediate();
		panelRigth.DismissImmediate();
		panelBack.DismissImmediate();
		
		panelLabel.DismissImmediate();
		panelDesc.DismissImmediate();
		
		panelIconItem.DismissImmediate();

		panelBuy1Bg.DismissImmediate();
		panelBuy1Info.DismissImmediate();
		panelBuy3Bg.DismissImmediate();
		panelBuy3Info.DismissImmediate();
		// Immediate dismissal bypasses HideButtonThree, so the buy state is reset here directly.
		shownBuyForItems = 0;

		panelRecipeBg.DismissImmediate();
		panelRecipeInfo.DismissImmediate();
		panelCentrePlashka.DismissImmediate();
		panelNoRecipe.DismissImmediate();
		panelBlackBg.DismissImmediate();
	}

	/// <summary>
	/// Wraps a database shop item; show, isNew and count query the player profile on each read, so
	/// they always reflect current ownership.
	/// </summary>
	public class Item {
		public IgDatabase.ShopItem raw;
		public Item (IgDatabase.ShopItem setRaw) {
			raw = setRaw;
		}
		public bool show {
			get {
				if (!raw.IsAvailable()) {
					return false;
				}
				// Listed only when available and viewed, and then only if it can be bought or the
				// player owns at least one.
				return IgSingletonClassic<IgPlayerProfile>.i.IsViewShopItem(raw.id) && (raw.buy || count > 0);
			}
		}
		public bool isNew {
			get {
				return IgSingletonClassic<IgPlayerProfile>.i.IsNewViewShopItem(raw.id);
			}
		}
		public int count {
			get {
				return IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(raw.id);
			}
		}
	}

	/// <summary>
	/// Returns the first item with this id that is currently shown; null for a null or empty id or
	/// before Start has built the list.
	/// </summary>
	private Item Find(string id) {
		if (String.IsNullOrEmpty(id) || all == null) {
			return null;
		}
		for (var i = 0; i < all.Count; i++) {
			if (all[i].raw.id == id && all[i].show) {
				return all[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Counts the shown items, resizes the list to that count, then pairs buttons with shown items
	/// in order, with j skipping items that are not shown. A hidden button is skipped without using
	/// up an item.
	/// </summary>
	private void UpdateLeft () {
		count = 0;
		for (var i = 0; i < all.Count; i++) {
			if (all[i].show) {
				count++;
			}
		}
		ResizeList(count);

		var j = 0;
		for (var i = 0; i < allButtons.Length; i++) {
			for (; j < all.Count && !all[j].show; j++) {
			}
			if (j >= all.Count) {
				break;
			}
			if (allButtons[i].IsHidden) {
				continue;
			}
			// The scroll position is the button index divided by the prefab count. Example: with 2
			// prefabs, buttons 0 and 1 get position 0 and buttons 2 and 3 get position 1.
			allButtons[i].SetInfo(all[j], i / buttonPrefabs.Length, scrollList, NeedAnimationItem(all[j].raw.id), this);
			j++;
		}

		// Highlights play once; the ids are dropped after this fill.
		needAnimationItem.Clear();
	}

	/// <summary>
	/// List buttons are click-only; dragging is turned off on every one.
	/// </summary>
	protected override void SetDragable() {
		for (var i = 0; i < allButtons.Length; i++) {
			allButtons[i].SetDragable(false);
		}
	}

	protected override void OnClickButton (ItemScroll current)
	{
		// Clicking the already selected button does nothing.
		if (current != null && current == SelectedButton) {
			return;
		}
		base.OnClickButton(current);
		UpdateRigth(current.item);
		// Marks the item as viewed and removes its NEW marker right away, without a full list
		// refresh.
		IgSingletonClassic<IgPlayerProfile>.i.SeeViewShopItem(current.item.raw.id);

		current.modificator.SetupEmptyIcon();

		// Any manual selection cancels the automatic close after a purchase.
		autoHide = false;

		scrollList.ScrollToItem(current.numberScrollPosition, 0.1f);
	}

	/// <summary>
	/// Refreshes both sides after counts may have changed outside this screen; stale highlight ids
	/// are dropped first.
	/// </summary>
	public void AfterCloseChest() {
		needAnimationItem.Clear();
		UpdateLeft();
		UpdateRigth(activ);
	}
	
	private bool NeedAnimationItem(string id) {
		for (var i = 0; i < needAnimationItem.Count; i++) {
			if (needAnimationItem[i] == id) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Ignores ids already queued, so each button is highlighted at most once per fill.
	/// </summary>
	public void AddNeedAnimation(string id) {
		for (var i = 0; i < needAnimationItem.Count; i++) {
			if (needAnimationItem[i] == id) {
				return;
			}
		}
		needAnimationItem.Add(id);
	}

	/// <summary>
	/// Redraws each right-side section only when its content changed: name, icon and description
	/// panels are dismissed and refilled in onDismissed, otherwise just brought in. Recipe and buy
	/// sections then follow the item's recipes and buy flag.
	/// </summary>
	private void UpdateRigth (Item item) {
		activ = item;

		var textName = IgSingletonClassic<IgLocalization>.i.GetString(IgDatabase.GetItemNameTag(item.raw.id));
		if (textName != label.Text) {
			panelLabel.onDismissed += () => {
				panelLabel.BringIn();
				label.Text = textName;
			};
			panelLabel.Dismiss();
		} else {
			panelLabel.BringIn();
		}

		if (iconItem.icontag != item.raw.id) {
			panelIconItem.onDismissed += () => {
				panelIconItem.BringIn();
				iconItem.SetupIcon(item.raw.id);
			};
			panelIconItem.Dismiss();
		} else {
			panelIconItem.BringIn();
		}

		var textDesc = IgSkillDescription.GetSkillRawDescString(item.raw.id);
		if (textDesc != desc.Text) {
			panelDesc.onDismissed += () => {
				panelDesc.BringIn();
				desc.Text = textDesc;
			};
			panelDesc.Dismiss();
		} else {
			panelDesc.BringIn();
		}

		// Three layouts: no recipe and not buyable shows the rare-item text on the black plate; no
		// recipe but buyable shows the centre plate in its no-recipe spot; any valid recipe puts
		// the plate in its recipe spot.
		var validRecipes = item.raw.GetValidRecipes();
		if (validRecipes == null || validRecipes.Length == 0) {
			if (!item.raw.buy) {
				CentrePlashka(false);
				BlackPlashkaShow(IgLocTag.GUI_SHOP_RARITEM);
			} else {
				CentrePlashka(true);
				panelBlackBg.Dismiss();
			}
		} else {
			CentrePlashka(false);
			panelBlackBg.Dismiss();
		}

		if (validRecipes == null || validRecipes.Length == 0) {
			panelRecipeBg.Dismiss();
			panelRecipeInfo.Dismiss();
		} else {
			panelRecipeBg.BringIn();
			// EqualRecipe also updates the recipe button block, count colour and animation, so it
			// must run even when the content is unchanged.
			if (!EqualRecipe(validRecipes)) {
				panelRecipeInfo.onDismissed += UpdateRecipe;
				panelRecipeInfo.Dismiss();
			} else {
				panelRecipeInfo.BringIn();
			}
		}

		if (!item.raw.buy) {
			HideButtonThree(null);
			return;
		}

		// While the no-money dialog is open the buy buttons stay hidden; the dialog's callbacks
		// show them again.
		if (messageNoMoney.IsShow) {
			return;
		}

		if (shownBuyForItems == 0) {
			ShowButtonThree();
			return;
		}

		// When the layout changes between one and three packs, the old panels are dismissed first
		// and the new ones appear once the info panel is gone. Example: going from a 3-pack item
		// to a 1-pack item hides panelBuy3* and then shows panelBuy1*.
		var activePackNumbers = GetActivePacksNumber();
		if (activePackNumbers != shownBuyForItems) {
			HideButtonThree(ShowButtonThree);
			return;
		}

		// Same layout with different prices, promos or amounts only refreshes the info panel.
		if (!EqualBuy()) {
			GetShownBuyInfo().onDismissed += ShowBuyInfo;
			GetShownBuyInfo().Dismiss();
			return;
		}
	}

	/// <summary>
	/// Moves the centre plate to the recipe or no-recipe anchor; it is dismissed and moved only
	/// when it is more than 1 unit away from the target (squared distance over 1), otherwise it is
	/// just brought in.
	/// </summary>
	private void CentrePlashka(bool show) {
		if (!show) {
			if ((centrePlashka.transform.position - centrePlashkaPosYesRecipe.transform.position).sqrMagnitude > 1f) {
				panelCentrePlashka.onDismissed += () => {
					centrePlashka.transform.position = centrePlashkaPosYesRecipe.transform.position;
					panelCentrePlashka.BringIn();
				};
				panelCentrePlashka.Dismiss();
			}
		}
		if (show) {
			if ((centrePlashka.transform.position - centrePlashkaPosNoRecipe.transform.position).sqrMagnitude > 1f) {
				panelCentrePlashka.onDismissed += () => {
					centrePlashka.transform.position = centrePlashkaPosNoRecipe.transform.position;
					panelCentrePlashka.BringIn();
				};
				panelCentrePlashka.Dismiss();
			} else {
				panelCentrePlashka.BringIn();
			}
			if (!panelNoRecipe.gameObject.active) {
				panelNoRecipe.onDismissed += () => {
					panelNoRecipe.BringIn();
				};
				panelNoRecipe.Dismiss();
			}
		} else {
			if ((centrePlashka.transform.position - centrePlashkaPosYesRecipe.transform.position).sqrMagnitude <= 1f) {
				panelCentrePlashka.BringIn();
			}
			panelNoRecipe.Dismiss();
		}
	}

	/// <summary>
	/// Text is swapped after the black plate finishes dismissing, so it never changes while
	/// visible.
	/// </summary>
	private void BlackPlashkaShow([LocalizationTag("BlackPlashkaText")] IgLocalizationTag tagText) {
		panelBlackBg.onDismissed += () => {
			blackText.Text = IgSingletonClassic<IgLocalization>.i.GetString(tagText);
			panelBlackBg.BringIn();
		};
		panelBlackBg.Dismiss();
	}

	/// <summary>
	/// Single layout matches only with exactly one pack. Three-button layout compares only the
	/// first Min(buttons, packs) pairs. Example: 2 packs and 3 buttons compare buttons 0 and 1.
	/// </summary>
	private bool EqualBuy() {
		if (shownBuyForItems == 1) {
			if (activ.raw.packs.Count != 1) {
				return false;
			}
			return buttonSingle.CompareInfo(activ.raw.packs[0]);
		}
		for (var j = 0; j < Mathf.Min(buttonThree.Length, activ.raw.packs.Count); j++) {
			if (!buttonThree[j].CompareInfo(activ.raw.packs[j])) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Fills the buy buttons from activ's packs and brings in the matching info panel. Active
	/// currency icons take the currency of pack 0.
	/// </summary>
	private void ShowBuyInfo() {
		if (activ == null) {
			return;
		}
		GetShownBuyInfo().BringIn();
		if (shownBuyForItems == 1) {
			if (activ.raw.packs.Count != 1) {
				return;
			}
			buttonSingle.SetupInfo(activ.raw.packs[0]);
		} else {
			for (var j = 0; j < Mathf.Min(buttonThree.Length, activ.raw.packs.Count); j++) {
				buttonThree[j].SetupInfo(activ.raw.packs[j]);
			}
		}

		for (var i = 0; i < iconsMoneyNoRecipe.Length; i++) {
			var icon = iconsMoneyNoRecipe[i];
			if (Util.IsActiveSafe(icon.gameObject)) {
				icon.SetupCurrencyIcon(activ.raw.packs[0].price.curr);
			}
		}
	}

	/// <summary>
	/// Checks whether the recipe panel already shows validRecipes[0]: input price and icon, input
	/// item count, output money and icon, output item icon and its contour mode, and the count
	/// colour. A currency entry with count 0 must show the blank " " text. Any mismatch returns
	/// false so UpdateRigth rebuilds the panel.
	/// </summary>
	private bool EqualRecipe(IgDatabase.Recipe[] validRecipes) {
		buttonOne.block = !CanRecipeItem(validRecipes);

		var canRecipe = CanRecipe(validRecipes);
		kolvoItemRecipeFrom.SetColor(canRecipe ? convertColor : grayConvertColor);
		SetConvertionAnimation(canRecipe);

		for (var j = 0; j < validRecipes[0].RecipeFrom.Length; j++) {
			if (validRecipes[0].RecipeFrom[j] is IgDatabase.Recipe.CurrencyRecipe) {
				if ((validRecipes[0].RecipeFrom[j].count == 0 && priceRecipeText.Text != " ") || 
				    ((validRecipes[0].RecipeFrom[j].count > 0 && priceRecipeText.Text != validRecipes[0].RecipeFrom[j].count.ToString()) ||
				     priceRecipeIcon.icontag != IgCurrencyConverter.IconTagByPrice((validRecipes[0].RecipeFrom[j] as IgDatabase.Recipe.CurrencyRecipe).price.curr))) {
					return false;
				}

			} else if (validRecipes[0].RecipeFrom[j] is IgDatabase.Recipe.ItemRecipe) {
				if (kolvoItemRecipeFrom.Text != validRecipes[0].RecipeFrom[j].count.ToString()) {
					return false;
				}
			}

		}

		for (var j = 0; j < validRecipes[0].RecipeTo.Length; j++) {
			if (validRecipes[0].RecipeTo[j] is IgDatabase.Recipe.CurrencyRecipe) {
				if ((moneyRecipeTo.Text != " " && validRecipes[0].RecipeTo[j].count == 0) ||
				    ((validRecipes[0].RecipeTo[j].count > 0 && moneyRecipeTo.Text != validRecipes[0].RecipeTo[j].count.ToString())
				     || moneyRecipeToIcon.icontag != IgCurrencyConverter.IconTagByPrice((validRecipes[0].RecipeTo[j] as IgDatabase.Recipe.CurrencyRecipe).price.curr))) {
					return false;
				}

			} else if (validRecipes[0].RecipeTo[j] is IgDatabase.Recipe.ItemRecipe) {
				if (itemRecipeTo.icontag != validRecipes[0].RecipeTo[j].id || IgSingletonClassic<IgPlayerProfile>.i.IsNewViewShopItem(activ.raw.id) != itemRecipeTo.contourRegim) {
					return false;
				}
			}
		}

		// The count colour must agree with the current recipe state, so a change in affordability
		// alone forces a redraw.
		if ((CanRecipe(validRecipes) && kolvoItemRecipeFrom.Color == grayConvertColor) || (!CanRecipe(validRecipes) && kolvoItemRecipeFrom.Color == convertColor)) {
			return false;
		}

		return true;
	}


	/// <summary>
	/// Rebuilds the recipe panel from the first valid recipe of activ: fields are cleared to " " or
	/// empty icons, then filled from the inputs and outputs, and the panel is brought in.
	/// </summary>
	private void UpdateRecipe() {
		// Recipe from сlear
		priceRecipeText.Text = " ";
		priceRecipeIcon.SetupEmptyIcon();

		var validRecipes = activ.raw.GetValidRecipes();
		// Recipe from add
		for (var i = 0; i < validRecipes[0].RecipeFrom.Length; i++) {
			if (validRecipes[0].RecipeFrom[i] is IgDatabase.Recipe.CurrencyRecipe
				&& validRecipes[0].RecipeFrom[i].count > 0) {
				// Input price text and icon come from IgCurrencyConverter.GetRecipePrice rather
				// than the raw recipe price.
				priceRecipeText.Text = IgCurrencyConverter.GetRecipePrice(validRecipes[0].RecipeFrom[i] as IgDatabase.Recipe.CurrencyRecipe).price.ToString();
				priceRecipeIcon.SetupCurrencyIcon(IgCurrencyConverter.GetRecipePrice(validRecipes[0].RecipeFrom[i] as IgDatabase.Recipe.CurrencyRecipe).curr);
			}
			if (validRecipes[0].RecipeFrom[i] is IgDatabase.Recipe.ItemRecipe)
				kolvoItemRecipeFrom.Text = validRecipes[0].RecipeFrom[i].count.ToString();
		}
		
		// Recipe to clear
		moneyRecipeTo.Text = " ";
		unknowItemRecipeTo.Text = " ";
		moneyRecipeToIcon.SetupEmptyIcon();
		
		// Recipe to add
		for (var i = 0; i < validRecipes[0].RecipeTo.Length; i++) {
			if (validRecipes[0].RecipeTo[i] is IgDatabase.Recipe.CurrencyRecipe
				&& validRecipes[0].RecipeTo[i].count > 0) {

				moneyRecipeTo.Text = validRecipes[0].RecipeTo[i].count.ToString();
				// Money rewards use a coin icon chosen by amount through GetCoinsTag; any other
				// currency shows the gems icon.
				if ((validRecipes[0].RecipeTo[i] as IgDatabase.Recipe.CurrencyRecipe).price.curr == IgCurrency.Money) {
					moneyRecipeToIcon.SetupIcon(IgChestStorage.GetCoinsTag(validRecipes[0].RecipeTo[i].count));
				} else {
					moneyRecipeToIcon.SetupCurrencyIcon(IgCurrency.Gems);
				}
			}
			if (validRecipes[0].RecipeTo[i] is IgDatabase.Recipe.ItemRecipe) {

				// An output item the player has not viewed yet is drawn in contour mode with a "?"
				// label.
				if (IgSingletonClassic<IgPlayerProfile>.i.IsViewShopItem(validRecipes[0].RecipeTo[i].id)) {
					itemRecipeTo.contourRegim = false;
					unknowItemRecipeTo.Text = " ";
				} else {

					itemRecipeTo.contourRegim = true;
					unknowItemRecipeTo.Text = "?";
				}

				itemRecipeTo.SetupIcon(validRecipes[0].RecipeTo[i].id);
			}

		}

		panelRecipeInfo.BringIn();
	}

	/// <summary>
	/// number is the pack index; a button beyond the item's pack count does nothing. Affordable gem
	/// packs need confirmation, where confirming shows the buttons again and buys and cancelling
	/// only shows them again. Affordable non-gem packs are bought at once. Unaffordable packs
	/// record the currency and offer the shop through OnClickYes.
	/// </summary>
	private void ButtonThreeClick(RalreVoInputHelper button, int number) {
		if (activ.raw.packs.Count <= number) {
			return;
		}
		var _pack = activ.raw.packs[number];
		var price = _pack.price;

		if (IgCurrencyConverter.CheckCurrency(price))
		{
			if(price.curr == IgCurrency.Gems) {
				HideButtonThree(null);
				messageNoMoney.ShowMessage(IgLocTag.GUI_ITEMGEM_BUY, () => {
					ShowButtonThree();
					ByuItemPack(_pack);
				}, true, ShowButtonThree);

			} else {
				ByuItemPack(_pack);
			}
		} else {
			noMoney = price.curr;
			HideButtonThree(null);
			messageNoMoney.ShowMessage(price.curr, OnClickYes, false, ShowButtonThree);
		}
	}

	/// <summary>
	/// Grants the items, spends the price, saves the profile, fires the purchase event, then queues
	/// the highlight and redraws both sides so the new count and effect appear.
	/// </summary>
	private void ByuItemPack(IgDatabase.ShopItemPack _pack) {

		IgSingletonClassic<IgPlayerProfile>.instance.AddShopItem(_pack.contains_id, _pack.amount);

		IgCurrencyConverter.SpentCurrency(_pack.price, IgReasonForSpending.PurchaseItem);

		IgSingletonClassic<IgPlayerProfile>.instance.Save();
		
		IgGameEvent.Fire(new IgGameEvent.ItemPurchase {item = _pack.contains_id, count = _pack.amount, price = _pack.price});
		AddNeedAnimation(activ.raw.id);

		UpdateLeft();
		UpdateRigth(activ);

		// autoHide is only still set when the shop was opened with autoClose and no button was
		// clicked since.
		if (autoHide) {
			StartCoroutine(AutoHide(0.7f));
		}
	}

	/// <summary>
	/// Input is locked during the delay so no other click lands before the shop closes itself.
	/// </summary>
	private IEnumerator AutoHide(float t) {
		UIManager.instance.LockInput();
		yield return new WaitForSeconds(t);
		UIManager.instance.UnlockInput();
		StandartHide();
	}

	/// <summary>
	/// Uses validRecipes[0]. Affordable with a gem price asks for confirmation; unaffordable
	/// currency offers the shop; when money is enough but items are short nothing happens, as
	/// EqualRecipe has already blocked the button.
	/// </summary>
	private void ButtonOneClick() {
		var validRecipes = activ.raw.GetValidRecipes();
		if (validRecipes == null || validRecipes.Length == 0) {
			return;
		}
		autoHide = false;

		var storedRecipe = validRecipes[0];
		var price = GetRecipePrice(validRecipes);
		if (CanRecipe(validRecipes)) {
			if (price != null && price.curr == IgCurrency.Gems) {
				HideButtonThree(null);
				messageNoMoney.ShowMessage(alchbuy, () => {
					ShowButtonThree();
					UseRecipe(storedRecipe);
				}, true, ShowButtonThree);
			} else {
				UseRecipe(storedRecipe);
			}
		} else if (!CanRecipeMoney(validRecipes)) {
			HideButtonThree(null);
			// CanRecipeMoney failed, so an input currency entry exists and price is not null here.
			noMoney = price.curr;
			messageNoMoney.ShowMessage(price.curr, OnClickYes, false, ShowButtonThree);
		} else {
			return;
		}
	}

	/// <summary>
	/// After using the recipe, checks whether the player still owns enough of the input item for
	/// another run and sends that with the event. The output item, if any, is queued for
	/// highlighting before both sides are redrawn.
	/// </summary>
	private void UseRecipe(IgDatabase.Recipe storedRecipe) {
		storedRecipe.UseRecipe();
		bool canNextRecipeByItem = true;
		var itemRecipeBefore = Array.Find(storedRecipe.RecipeFrom, obj => obj is IgDatabase.Recipe.ItemRecipe) as IgDatabase.Recipe.ItemRecipe;
		if (itemRecipeBefore != null) {
			canNextRecipeByItem = IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(itemRecipeBefore.item.id) >= itemRecipeBefore.count;
		}

		IgGameEvent.Fire(new IgGameEvent.RecipeUsed { recipe = storedRecipe, canNextRecipeByItem = canNextRecipeByItem });
		var itemRecipeAfter = Array.Find(storedRecipe.RecipeTo, obj => obj is IgDatabase.Recipe.ItemRecipe) as IgDatabase.Recipe.ItemRecipe;

		if (itemRecipeAfter != null) {
			AddNeedAnimation(itemRecipeAfter.id);
		}

		UpdateLeft();
		UpdateRigth(activ);
	}

	/// <summary>
	/// Inside the main menu, the shop's close callbacks are pointed back to the main menu, its
	/// return state is set to the items shop, and the gems shop or coins exchange opens once
	/// panelLeft finishes dismissing. This screen hides keeping the selected item and dropping
	/// afterClose. Outside the main menu ToShop opens the shop directly and this screen stays
	/// active.
	/// </summary>
	private void OnClickYes() {

		if (IgMainMenu_Logic.isInstantiated) {
			IgMoneyShop.i.onClose = IgMainMenu_Logic.i.BackFromMoneyShop;
			IgExchangeUI.i.onClose = IgMainMenu_Logic.i.BackFromMoneyShop;
			IgMainMenu_Logic.i.backToState = IgMainMenu_Logic.SCREEN.ITEMS_SHOP;
			if (IgChestStorageButton.isInstantiated) {
				IgChestStorageButton.i.Hide();
			}
			if (noMoney == IgCurrency.Gems) {
				IgMainMenu_Logic.i.state = IgMainMenu_Logic.SCREEN.GEMS_SHOP;
				panelLeft.onDismissed += IgMoneyShop.i.Show;
			} else {
				IgMainMenu_Logic.i.state = IgMainMenu_Logic.SCREEN.COINS_SHOP;
				panelLeft.onDismissed += IgExchangeUI.i.Show;
			}
		} else {
			ToShop(noMoney);
			return;
		}

		StandartHide(true, false);

	}

	/// <summary>
	/// 1 only for an item with exactly one pack; no item, zero, two or more packs all give 3.
	/// </summary>
	private int GetActivePacksNumber() {
		return activ == null ? 3 : activ.raw.packs.Count == 1 ? 1 : 3;
	}

	private UIPanel GetShownBuyInfo() {
		return shownBuyForItems == 1 ? panelBuy1Info : panelBuy3Info;
	}

	private UIPanel GetShownBuyBackground() {
		return shownBuyForItems == 1 ? panelBuy1Bg : panelBuy3Bg;
	}

	/// <summary>
	/// Does nothing unless the selected item is buyable; fixes the layout first because the panel
	/// getters depend on it.
	/// </summary>
	private void ShowButtonThree() {
		if (activ == null || !activ.raw.buy) {
			return;
		}
		shownBuyForItems = GetActivePacksNumber();
		GetShownBuyBackground().BringIn();
		ShowBuyInfo();
	}

	/// <summary>
	/// The panels are picked before shownBuyForItems is reset, because the getters read that value.
	/// onDismissed, if given, runs when the info panel finishes dismissing.
	/// </summary>
	private void HideButtonThree(Action onDismissed) {
		if (shownBuyForItems == 0) {
			return;
		}
		var forBack = GetShownBuyBackground();
		var forInfo = GetShownBuyInfo();
		shownBuyForItems = 0;
		if (onDismissed != null) {
			forInfo.onDismissed += onDismissed;
		}
		forBack.Dismiss();
		forInfo.Dismiss();
	}

	private bool CanRecipe(IgDatabase.Recipe[] validRecipes) {
		return CanRecipeMoney(validRecipes) && CanRecipeItem(validRecipes);
	}

	private IgCurrencyConverter.Price GetRecipePrice(IgDatabase.Recipe[] validRecipes) {
		for (var i = 0; i < validRecipes[0].RecipeFrom.Length; i++) {
			if (validRecipes[0].RecipeFrom[i] is IgDatabase.Recipe.CurrencyRecipe) {
				return (validRecipes[0].RecipeFrom[i] as IgDatabase.Recipe.CurrencyRecipe).price;
			}
		}
		return null;
	}

	/// <summary>
	/// False as soon as any currency input of the first recipe is unaffordable; true when it has
	/// none.
	/// </summary>
	private bool CanRecipeMoney(IgDatabase.Recipe[] validRecipes) {
		for (var i = 0; i < validRecipes[0].RecipeFrom.Length; i++) {
			if (validRecipes[0].RecipeFrom[i] is IgDatabase.Recipe.CurrencyRecipe
				    && !IgCurrencyConverter.CheckCurrency((validRecipes[0].RecipeFrom[i] as IgDatabase.Recipe.CurrencyRecipe).price)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares each item input's required count against the selected item's owned count.
	/// </summary>
	private bool CanRecipeItem(IgDatabase.Recipe[] validRecipes) {
		for(var i = 0; i < validRecipes[0].RecipeFrom.Length; i++){
			if(validRecipes[0].RecipeFrom[i] is IgDatabase.Recipe.ItemRecipe
				   && activ.count < validRecipes[0].RecipeFrom[i].count){
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Toggling enabled restarts the animation. When play is false, it is played, sampled and
	/// stopped, so the object holds the pose sampled at the restart instead of mid-loop. The sprite
	/// is tinted to match.
	/// </summary>
	private void SetConvertionAnimation(bool play) {
		if (play) {
			if (convertAnimation != null && convertAnimation.animation != null) {
				convertAnimation.animation.enabled = false;
				convertAnimation.animation.enabled = true;
				convertAnimation.animation.Play();
			}
		} else {
			if (convertAnimation != null && convertAnimation.animation != null) {
				convertAnimation.animation.enabled = false;
				convertAnimation.animation.enabled = true;
				convertAnimation.animation.Stop();
				convertAnimation.animation.Play();
				convertAnimation.animation.Sample();
				convertAnimation.animation.Stop();
			}
		}
		if (convertAnimation != null) {
			var sprite = RalreVoManager.GetComponent<SpriteRoot>(convertAnimation);
			if (sprite != null) {
				sprite.SetColor(play ? convertColor : grayConvertColor);
			}
		}
	}

	private void LateUpdate() {
		UpdateAnimatedItems();

	}

	private readonly List<IgPair<GameObject, ItemScroll>> animatedItems = new List<IgPair<GameObject, ItemScroll>>();

	/// <summary>
	/// Shows each highlight effect only while its button is fully visible, and compacts the list in
	/// place, dropping entries whose effect or button is gone. Example: entries [A, gone, B] become
	/// [A, B].
	/// </summary>
	private void UpdateAnimatedItems() {
		var count = 0;
		for (var i = 0; i < animatedItems.Count; i++) {
			var current = animatedItems[i];
			if (current.first == null) {
				continue;
			}
			if (current.second == null) {
				continue;
			}
			current.first.SetRenderableRecursively(current.second.IsFullVisible());
			animatedItems[count++] = current;
		}
		if (count < animatedItems.Count) {
			animatedItems.RemoveRange(count, animatedItems.Count - count);
		}
	}

	/// <summary>
	/// Called when the money or exchange shop closes: restores the cameras swapped by ToShop and
	/// re-enables notifications. An active screen gets its panels back and a refresh, since
	/// currency may have changed; an inactive one is shown fresh.
	/// </summary>
	private void MoneyShopBack() {
		if (IgCombatUI.isInstantiated && IgUnitInfoScene.isInstantiated && !fromUnitInfo) {
			IgCombatUI.i.camera.enabled = true;
			IgUnitInfoScene.i.guiCamera.enabled = false;
		}
		IgNotificationUI.instance.Enable(this);
		if (isActive) {
			ShowPanels();
			AfterCloseChest();
		} else {
			StandartShow();
		}
	}

	//Переход на магази
	private void ToGemsShop () {
		ToShop(IgCurrency.Gems);
	}

	private void ToCoinsShop () {
		ToShop(IgCurrency.Money);
	}

	/// <summary>
	/// Swaps the combat UI camera for the unit info GUI camera unless opened from unit info,
	/// disables notifications, and hides the panels without clearing isActive so MoneyShopBack can
	/// restore them. The other shop is closed before the requested one opens.
	/// </summary>
	private void ToShop(IgCurrency curr) {
		if (IgCombatUI.isInstantiated && IgUnitInfoScene.isInstantiated && !fromUnitInfo) {
			IgCombatUI.i.camera.enabled = false;
			IgUnitInfoScene.i.guiCamera.enabled = true;
		}
		IgNotificationUI.instance.Disable(this);
		HidePanels();
		switch (curr) {
		case IgCurrency.Gems:
			if (IgExchangeUI.i.isShow) {
				IgExchangeUI.i.Hide(false);
			}
			IgMoneyShop.instance.Show();
			break;
		case IgCurrency.Money:
			if (IgMoneyShop.i.isShow) {
				IgMoneyShop.i.Hide(false);
			}
			IgExchangeUI.instance.Show();
			break;
		}
	}
}
