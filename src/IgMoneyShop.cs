/*
 * Runs the in-game currency bank screen. It builds one scroll-list button per bank item, fills
 * each with an icon, an amount and a price, and starts a store purchase when a button is clicked.
 * Show does not build the list: it is rebuilt each time the player profile or store raises a
 * money-change event, so Show puts up a loading panel until buttons exist. Show and Hide also swap
 * the UI input filter, toggle the other panels and drive the one-time scroll-arrow hint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgMoneyShop : IgSingletonMonoBehaviour<IgMoneyShop>
{
	/// <summary>
	/// Wraps one instantiated button prefab. It caches the prefab's child widgets and reports
	/// clicks through del, passing the item index the button was created with.
	/// </summary>
	public class ShopButton
	{
		IgAutoSetupIcon icon = null;
		IgLocalized sname = null;
		SpriteText count = null;
		SpriteText price = null;
		SpriteText priceFormat = null;
		RalreVoInputHelper btn = null;
		IgAutoSetupIcon cg_icon = null;
		GameObject greenback = null;
		int index;
		/// <summary>
		/// Per-button copy of an icon material, created only when the market supplies a texture for
		/// the item; it must be released through Destroy or replaced through SafeDestroy.
		/// </summary>
		Material spriteMaterial;
		
		public Action<int> del { get; set; }
		
		/// <summary>
		/// The click lambda captures this instance, so del can be assigned after Initial and is
		/// read at click time. The returned arrays are read by position in the same order as the
		/// names passed, so reordering the names means reordering the indexes.
		/// </summary>
		public UIListItemContainer Initial (GameObject obj, bool rot, int ind) {
			index = ind;
			btn = RalreVoManager.GetComponent<RalreVoInputHelper>(obj);
			btn.Clicked += ()=> {
				if(del != null)
					del(index);
			};
			SpriteText[] list = RalreVoManager.GetComponent<SpriteText>(obj,"_count", "_price", "_priceFormat");
			count = list[0];
			price = list[1];
			priceFormat = list[2];
			
			IgAutoSetupIcon[] list_icon = RalreVoManager.GetComponent<IgAutoSetupIcon>(obj,"_cg_icon", "_icon");
			cg_icon = list_icon[0];
			icon = list_icon[1];
			
			sname = RalreVoManager.GetComponent<IgLocalized>(obj);
			greenback = RalreVoManager.GetComponent<Transform>(obj,"green").gameObject;
			
			if(rot)
				Rotate();
			
			return obj.GetComponentInChildren<UIListItemContainer>();
		}
		
		/// <summary>
		/// Mirrors the button vertically by negating the y of its size and the local y of each
		/// child widget; calling it twice restores the layout. The name label is optional, so it is
		/// the only one checked for null.
		/// </summary>
		public void Rotate () {
			Vector2 tempVector2 = btn.GetSize();
			tempVector2.y = -tempVector2.y;
			btn.SetSize(tempVector2);
			btn.gameObject.transform.localPosition = new Vector3(btn.gameObject.transform.localPosition.x, -btn.gameObject.transform.localPosition.y, btn.gameObject.transform.localPosition.z);
			greenback.transform.localPosition = new Vector3(greenback.gameObject.transform.localPosition.x, -greenback.gameObject.transform.localPosition.y, greenback.gameObject.transform.localPosition.z);
			cg_icon.gameObject.transform.localPosition = new Vector3(cg_icon.gameObject.transform.localPosition.x, -cg_icon.gameObject.transform.localPosition.y, cg_icon.gameObject.transform.localPosition.z);
			
			if(sname!=null)
				sname.gameObject.transform.localPosition = new Vector3(sname.gameObject.transform.localPosition.x, -sname.gameObject.transform.localPosition.y, sname.gameObject.transform.localPosition.z);
			
			count.gameObject.transform.localPosition = new Vector3(count.gameObject.transform.localPosition.x, -count.gameObject.transform.localPosition.y, count.gameObject.transform.localPosition.z);
			icon.gameObject.transform.localPosition = new Vector3(icon.gameObject.transform.localPosition.x, -icon.gameObject.transform.localPosition.y, icon.gameObject.transform.localPosition.z);
		}
		
		public void Tap(bool isTap){
			btn.Tap = isTap;
		}
		
		/// <summary>
		/// Coins take precedence: an item with get_coins above zero is shown as coins and its gem
		/// amount is ignored. The icon comes from the market texture when one exists; otherwise a
		/// named icon is chosen from the amount.
		/// </summary>
		public void UpdateInfo(IgDatabase.BankItem item) {
			string currentIconName = string.Empty;
			if(item.get_coins>0) {
				currentIconName = GetIconMoney(item.get_coins, false);
				using (new TemporaryActivate(cg_icon.gameObject)) {
					cg_icon.SetupCurrencyIcon(IgCurrency.Money);
				}
				count.Text = item.get_coins.ToString();
			}
			else {
				currentIconName = GetIconMoney(item.get_gems, true);
				using (new TemporaryActivate(cg_icon.gameObject)) {
					cg_icon.SetupCurrencyIcon(IgCurrency.Gems);
				}
				count.Text = item.get_gems.ToString();
			}
			
			Texture icon_texture = IgMarket.GetItemIconTexture(item.id);
			if(icon_texture == null) {
				icon.SetupIcon(currentIconName);
			} else {
				IgIconDesc ic = IgIconsManager.instance.GetIcon(currentIconName);
				// The previous material is destroyed before a new copy is made, so repeated
				// updates keep at most one material per button.
				IgUtils.SafeDestroy(ref spriteMaterial);
				spriteMaterial = new Material(ic.material);
				spriteMaterial.mainTexture = icon_texture;
				if(icon.renderer != null) icon.renderer.sharedMaterial = spriteMaterial;
				icon.SetupTagWithoutIcon(currentIconName);
				// Uses the whole market texture rather than an atlas region.
				icon.sprite.SetUVs(new Rect(0,0,1,1));
				icon.sprite.SetBleedCompensation();
				icon.sprite.UpdateUVs();
			}
			
			if(sname!=null)
				sname.Localize(IgMarket.LocalizationItemNameByID(item.id));
			price.Text = item.real_cost;
			priceFormat.Text = item.promo;
		}
		
		/// <summary>
		/// Maps an amount to an icon name by upper bounds checked in order, for example 10 gems
		/// gives "GEMS_MED" and 100000 coins gives "COINS_MED". Zero or negative gives "empty".
		/// </summary>
		string GetIconMoney(int getMoney, bool isGems) {
			if(isGems) {
				if(getMoney <= 0) return "empty";
				if(getMoney <= 7) return "GEMS_SMALL";
				if(getMoney <= 13) return "GEMS_MED";
				if(getMoney <= 30) return "GEMS_LARGE";
				if(getMoney <= 58) return "GEMS_XL";
				return "GEMS_XXL";
			} else {
				if(getMoney <= 0) return "empty";
				if(getMoney <= 47500) return "COINS_SMALL";
				if(getMoney <= 102500) return "COINS_MED";
				if(getMoney <= 245000) return "COINS_LARGE";
				if(getMoney <= 470000) return "COINS_XL";
				return "COINS_XXL";
			}
		}
		
		public void Destroy() {
			IgUtils.SafeDestroy(ref spriteMaterial);
		}
	}
	
	public static readonly IgLocalizationTag storeKitErrorItem 		= IgLocTag.STOREKIT_ERROR_ITEM;
	public static readonly IgLocalizationTag storeKitErrorPurchase 	= IgLocTag.STOREKIT_ERROR_PURCHASE;
	public static readonly IgLocalizationTag storeKitErrorBuy 		= IgLocTag.STOREKIT_ERROR_BUY;
	public static readonly IgLocalizationTag storeKitTitleMessage 	= IgLocTag.STOREKIT_TITLE_MESSAGE;

	#region ===
		/// <summary>
		/// Yields the localization tags this screen builds at run time, so they can be collected.
		/// Coin tags use integer thousands: an item with 25000 coins gives "COINS_25K", and 2500
		/// would give "COINS_2K".
		/// </summary>
		[LocalizationTag]
		IEnumerator LocalizationTags()
		{
			var inl = new IgLocalized();

			var forCoins1to4 = new List<IgDatabase.BankItem>
				{
					IgSingletonClassic<IgDatabase>.instance.GetBankItem("c001"),
					IgSingletonClassic<IgDatabase>.instance.GetBankItem("c002"),
					IgSingletonClassic<IgDatabase>.instance.GetBankItem("c003")
				};
			foreach (var item in forCoins1to4)
			{
				yield return new IgLocalizationTagInfo(new IgLocalizationTag("COINS_"+(item.get_coins/1000) + "K"), inl);
			}

			var forCoins5 = IgSingletonClassic<IgDatabase>.instance.GetBankItem("c004");
			yield return new IgLocalizationTagInfo(new IgLocalizationTag("COINS_MANY1"), inl, forCoins5.get_coins);
			yield return new IgLocalizationTagInfo(new IgLocalizationTag("COINS_MANY2"), inl, forCoins5.get_coins);

			foreach (var item in IgSingletonClassic<IgDatabase>.instance.gemsBMList)
			{
				// Item "g006" uses the "GEMS_" prefix; every other gem item uses "GEM_".
				yield return new IgLocalizationTagInfo(new IgLocalizationTag((item.id == "g006" ? "GEMS_" : "GEM_") + item.get_gems), inl);
			}
		}
	#endregion

	#region public var
	public UIPanel parentPanel;
	public UIPanel[] otherElements;
	
	/// <summary>
	/// Rebuilt together with items in changeMoney; UpdateInfo and ButtonClick index both lists with
	/// the same index, so they must keep the same length.
	/// </summary>
	List<ShopButton> buttons;
	List<IgDatabase.BankItem> items;
	public UIScrollList scroll;
	public GameObject buttonPrefab;
	public RalreVoInputHelper backButton;
	public IgFullscreenPanel notClickPanel;
	/// <summary>
	/// Lets Show run Start first when it is called before the object has started, without
	/// registering the handlers twice.
	/// </summary>
	bool wasStarted;
	/// <summary>
	/// Input filter active before Show, put back by Hide.
	/// </summary>
	private UIManager.InputFilter backupInputFilter;
	
	public UIPanel LoadingPanel;
	public bool isShow { get; private set; }
	
	//== for StoreKit ==
	bool changeIsGood = false;
	
	public Action onClose;
	
	#region NGUI
	public GameObject tSAPrefab;
	public GameObject scrollArrowsParent_1;
	public GameObject scrollArrowsParent_2;
	private GameObject scrollArrows_1;
	private GameObject scrollArrows_2;
	#endregion
	#endregion
	
	#region Start(), OnDestroy()
	/// <summary>
	/// Registers the scroll, the back button and the money-change handlers, then dismisses the
	/// loading panel, the main panel and the blocking panel immediately, so the shop starts hidden.
	/// </summary>
	public void Start () {
		if(wasStarted)
			return;
		wasStarted = true;
		isShow=false;
		
		IgSingletonMonoBehaviour<RalreVoManager>.instance.AddScroll(scroll);
		buttons = new List<ShopButton>();
		
		((AutoSpriteControlBase)scroll.slider).AddValueChangedDelegate(TutorialHelperSliderMoved);
		
		backButton.Clicked += ()=> {
			Hide(true);
		};
		
		#region NGUI
		// Arrow instances are only created when both the prefab and the parent exist; the parents
		// start hidden until SetScrollArrows decides.
		if(tSAPrefab != null && scrollArrowsParent_1!=null) {
			scrollArrows_1 = Radical.AddChild(scrollArrowsParent_1, tSAPrefab.transform);
		}
		
		if(scrollArrowsParent_1!=null) {
			scrollArrowsParent_1.SetRenderableRecursively(false);
		}
		
		if(tSAPrefab != null && scrollArrowsParent_2!=null) {
			scrollArrows_2 = Radical.AddChild(scrollArrowsParent_2, tSAPrefab.transform);
		}
		
		if(scrollArrowsParent_2!=null) {
			scrollArrowsParent_2.SetRenderableRecursively(false);
		}
		#endregion
		
		IgSingletonClassic<IgStoreKit>.instance.errorDel += changeMoneyBad;
		IgSingletonClassic<IgPlayerProfile>.instance.changeMoneyGood += changeMoneyGood;
		IgSingletonClassic<IgPlayerProfile>.instance.changeMoneyBad += changeMoneyBad;
		
		LoadingPanel.DismissImmediate();
		parentPanel.DismissImmediate();
		notClickPanel.DismissImmediate();
		
		//= NGUI
		RalreVoManager.SetStatePanels(otherElements, false, true);
		//=
	}
	
	/// <summary>
	/// Each singleton is checked before unsubscribing, since either may already be gone while the
	/// scene is torn down.
	/// </summary>
	public override void OnDestroy() {
		if(IgSingletonClassic<IgStoreKit>.isInstantiated) {
			IgSingletonClassic<IgStoreKit>.instance.errorDel -= changeMoneyBad;
		}
		if(IgSingletonClassic<IgPlayerProfile>.isInstantiated) {
			IgSingletonClassic<IgPlayerProfile>.instance.changeMoneyGood -= changeMoneyGood;
			IgSingletonClassic<IgPlayerProfile>.instance.changeMoneyBad -= changeMoneyBad;
		}
		base.OnDestroy();
	}
	#endregion

	#region Work
	public void Show() {
		if(!wasStarted)
		{
			Start();
		}
		
		// A second Show while visible does nothing, which keeps backupInputFilter from being
		// overwritten with the null filter set below.
		if(isShow) return;
		
		IgSingletonClassic<IgStoreKit>.instance.StandartShow();
		
		isShow = true;
		backupInputFilter = UIManager.instance.GetInputFilter();
		UIManager.instance.SetInputFilter(null);
		parentPanel.BringIn();
		
		// With no buttons yet, the loading panel stays until a money-change event calls
		// changeMoney.
		if(buttons.Count == 0)
		{
			LoadingPanel.BringIn();
		}
		else
		{
			//= NGUI
			SetScrollArrows();
			RalreVoManager.SetStatePanels(otherElements, true, false);
			//=
		}
	}
	
	/// <summary>
	/// Uses the player's gem list and falls back to the database list when the player's is null or
	/// empty. The button list is recreated from scratch, filled, scrolled to the top, and the
	/// loading panel is dismissed.
	/// </summary>
	void changeMoney() {
		List<IgDatabase.BankItem> listUsers = IgSingletonClassic<IgPlayerProfile>.instance.GetGems();
		if(listUsers==null || listUsers.Count==0) {
			items = IgSingletonClassic<IgDatabase>.instance.gemsBMList;
		} else {
			items = listUsers;
		}
		
		CreateList(scroll, buttons, items.Count, false);
		UpdateInfo();
		scroll.ScrollListTo(0);
		
		LoadingPanel.Dismiss();
		
		//= NGUI
		if(!isShow)
		{
			parentPanel.DismissImmediate();
			RalreVoManager.SetStatePanels(otherElements, false, true);
		}
		else
		{
			SetScrollArrows();
			RalreVoManager.SetStatePanels(otherElements, true, false);
		}
		//=
	}
	
	/// <summary>
	/// Still rebuilds the list, then shows the item error message; purchases stay blocked until a
	/// good change arrives.
	/// </summary>
	void changeMoneyBad() {
		changeIsGood = false;
		changeMoney();
		
		IgUtils.SystemMessageBoxOK(IgSingletonClassic<IgLocalization>.instance.GetString(storeKitTitleMessage), IgSingletonClassic<IgLocalization>.instance.GetString(storeKitErrorItem));
	}
	
	void changeMoneyGood() {
		changeIsGood = true;
		changeMoney();
	}
	
	public void Hide(bool call_on_close) {
		// onClose is removed before it is added to onDismissed on every Hide(true), so it stays
		// subscribed at most once.
		if(call_on_close==true && onClose!=null) {
			parentPanel.onDismissed -= onClose;
			parentPanel.onDismissed += onClose;
		}
		
		// Hiding marks the slider hint as seen and refreshes the arrows, the same as moving the
		// slider.
		TutorialHelperSliderMoved(null);
		
		parentPanel.Dismiss();
		//== NGUI
		RalreVoManager.SetStatePanels(otherElements, false, false);
		//== <
		LoadingPanel.Dismiss();
		notClickPanel.Dismiss();
		isShow = false;
		
		UIManager.instance.SetInputFilter(backupInputFilter);
	}
	#endregion
	
	/// <summary>
	/// Highlights only the clicked button and blocks input with the full-screen panel while the
	/// purchase runs.
	/// </summary>
	void ButtonClick (int ind) {
		if(!changeIsGood) {
			IgUtils.SystemMessageBoxOK(IgSingletonClassic<IgLocalization>.instance.GetString(storeKitTitleMessage), IgSingletonClassic<IgLocalization>.instance.GetString(storeKitErrorBuy));
			return;
		}
		
		for(int i = 0; i < buttons.Count; i++)
			buttons[i].Tap(i == ind);
		
		string productIdentifier = items[ind].id;
		
		notClickPanel.BringIn();
		//== Block all buttons
		IgMarket.Purchase(productIdentifier,
		delegate() {
			IgSingletonClassic<IgPlayerProfile>.instance.AddPurchase(productIdentifier);
		},
		delegate(IgMarket.PurchaseResult result) {
			switch (result)
			{
#pragma warning disable 0219
			case IgMarket.PurchaseResult.Good:
				IgSingletonClassic<IgStoreKit>.i.AddProduct(productIdentifier);
				break;
			case IgMarket.PurchaseResult.Cancel:
				break;
			case IgMarket.PurchaseResult.Error:
				IgUtils.SystemMessageBoxOK(IgSingletonClassic<IgLocalization>.instance.GetString(storeKitTitleMessage), IgSingletonClassic<IgLocalization>.instance.GetString(storeKitErrorPurchase));
				break;
#pragma warning restore 0219
			}
			notClickPanel.Dismiss();
			for(int i = 0; i < buttons.Count; i++) buttons[i].Tap(false);
		});
	}
	
	/// <summary>
	/// Clears the list and destroys the scroll's existing elements before adding count new buttons,
	/// so calling it again replaces the buttons. Each button's index equals its position in the
	/// list.
	/// </summary>
	void CreateList (UIScrollList scrollList, List<ShopButton> list, int count, bool rot) {
		list.Clear();
		IgSingletonMonoBehaviour<RalreVoManager>.instance.DestroyListElements(scroll);
		for (int i = 0; i < count; i++) {
			GameObject item = Radical.AddChild(gameObject, buttonPrefab.transform);
			ShopButton button = new ShopButton();
			scrollList.AddItem(button.Initial(item, rot, i));
			button.Tap(false);
			button.del = ButtonClick;
			list.Add(button);
		}
	}
	
	void UpdateInfo () {
		for(int i=0; i<buttons.Count; i++)
		{
			buttons[i].UpdateInfo(items[i]);
		}
	}
	
	#region NGUI
	/// <summary>
	/// Arrows are shown and animated only while the player has not seen the slider hint.
	/// </summary>
	private void SetScrollArrows()
	{
		bool hintSeen = IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.MONEYSHOP_SLIDER);
		
		if(scrollArrowsParent_1!=null) scrollArrowsParent_1.SetRenderableRecursively(!hintSeen);
		if(scrollArrowsParent_2!=null) scrollArrowsParent_2.SetRenderableRecursively(!hintSeen);
		
		if(scrollArrows_1 != null) {
			if(!hintSeen) {
				scrollArrows_1.animation.Play();
			} else {
				scrollArrows_1.animation.Stop();
			}
		}
		
		if(scrollArrows_2 != null) {
			if(!hintSeen) {
				scrollArrows_2.animation.Play();
			} else {
				scrollArrows_2.animation.Stop();
			}
		}
	}
	
	/// <summary>
	/// Called with null from Hide. It records the hint, removes itself from the scroll and
	/// refreshes the arrows.
	/// </summary>
	private void TutorialHelperSliderMoved(IUIObject obj)
	{
		IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.MONEYSHOP_SLIDER);
		
		//= remove
		scroll.RemoveValueChangedDelegate(TutorialHelperSliderMoved);
		//=
		
		SetScrollArrows();
	}
	#endregion
}
