/*
 * A singleton panel that lists the currency exchange offers of IgDatabase.i.exchangeList, one
 * scroll row per offer. The player selects a row and presses the exchange button, which spends the
 * offer's priceFrom and adds its priceTo. Show stores the UIManager input filter and clears it,
 * and Hide restores the stored filter. The exchange button's blocked state is recomputed in
 * LateUpdate whenever needUpdateExchangeButton is set, so several changes in one frame cause one
 * check. Tutorial arrows stay on the scroll until the slider hint is marked as seen.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class IgExchangeUI : IgSingletonMonoBehaviour<IgExchangeUI>
{
	public UIPanel parentPanel;
	public UIPanel[] otherElements;
	public UIScrollList scroll;
	public GameObject buttonPrefab;
	public RalreVoInputHelper backButton;
	public RalreVoInputHelper exchangeButton;

	// helpers arrows
	public GameObject tSAPrefab;
	public GameObject scrollArrowsParent_1;

	public System.Action onClose;

	/// <summary>
	/// Row i shows exchangeList[i]; UpdateInfo and ButtonClick rely on this order.
	/// </summary>
	List<ItemUI> buttons;

	/// <summary>
	/// -1 means no row is selected, and the exchange button is then blocked.
	/// </summary>
	private int selectedItem = -1;

	private bool wasStarted = false;

	public bool isShow { get; private set; }

	private UIManager.InputFilter backupInputFilter;

	public class ItemUI
	{
		IgAutoSetupIcon icon;
		IgLocalized sname;
		SpriteText count;
		SpriteText price;
		RalreVoInputHelper btn;

		IgAutoSetupIcon cg_icon;
		IgAutoSetupIcon priceIcon;

		int index;


		public System.Action<int> onClick;

		/// <summary>
		/// The click handler passes the index stored here, which is the row's position in the
		/// exchange list.
		/// </summary>
		public UIListItemContainer Initial(GameObject obj, int ind)
		{
			index = ind;
			btn = RalreVoManager.GetComponent<RalreVoInputHelper>(obj);
			btn.Clicked += () =>
			{
				if (onClick != null)
					onClick(index);
			};

			var countAndPrice = RalreVoManager.GetComponent<SpriteText>(obj, "_count", "_price", "_priceFormat");
			count = countAndPrice[0];
			price = countAndPrice[1];
			var icons = RalreVoManager.GetComponent<IgAutoSetupIcon>(obj, "_cg_icon", "_icon", "_price_icon");
			cg_icon = icons[0];
			icon = icons[1];

			priceIcon = icons[2];
			sname = RalreVoManager.GetComponent<IgLocalized>(obj);

			return obj.GetComponentInChildren<UIListItemContainer>();
		}

		public void Tap(bool isTap)
		{
			btn.Tap = isTap;
		}

		/// <summary>
		/// The offer's "to" currency and amount go to cg_icon and count, and its "from" currency
		/// and amount go to priceIcon and price. The name is localized only if the row has an
		/// IgLocalized.
		/// </summary>
		public void UpdateInfo(IgDatabase.ExchangeItem item)
		{
			cg_icon.SetupCurrencyIcon(item.currency_to);
			priceIcon.SetupCurrencyIcon(item.currency_from);

			icon.SetupIcon(item.icon);
			if (sname != null)
				sname.Localize(IgMarket.LocalizationItemNameByID(item.id));

			price.Text = item.value_from.ToString();
			count.Text = item.value_to.ToString();


		}
	}

	/// <summary>
	/// Runs once. It wires the two buttons, creates the arrow hint hidden, starts listening to the
	/// slider and dismisses the panel at once.
	/// </summary>
	public void Start()
	{
		if (wasStarted)
			return;

		wasStarted = true;

		RalreVoManager.instance.AddScroll(scroll);

		backButton.Clicked += () => { Hide(true); };
		exchangeButton.Clicked += DoExchange;

		buttons = new List<ItemUI>();

		scrollArrows_1 = Radical.AddChild(scrollArrowsParent_1, tSAPrefab.transform);
		scrollArrowsParent_1.SetRenderableRecursively(false);
		scroll.slider.AddValueChangedDelegate(TutorialHelperSliderMoved);

		isShow = false;

		parentPanel.DismissImmediate();

		RalreVoManager.SetStatePanels(otherElements, false, true);
	}

	/// <summary>
	/// The filter is saved before it is cleared because Hide puts it back.
	/// </summary>
	public void Show()
	{
		if (!wasStarted)
			Start();

		if (isShow)
			return;

		selectedItem = -1;

		backupInputFilter = UIManager.instance.GetInputFilter();
		UIManager.instance.SetInputFilter(null);
		
		parentPanel.BringIn();
		isShow = true;

		ShowContent();
	}

	/// <summary>
	/// Rebuilds every row from the current exchange list after destroying the old rows. If the
	/// panel is not shown, it is kept dismissed and the other panels stay off.
	/// </summary>
	public void ShowContent()
	{
		List<IgDatabase.ExchangeItem> items = IgDatabase.i.exchangeList;

		RalreVoManager.instance.DestroyListElements(scroll);

		buttons.Clear();

		for (int i = 0; i < items.Count; i++)
		{
			GameObject item = Radical.AddChild(gameObject, buttonPrefab.transform);
			var lc = new ItemUI();

			scroll.AddItem(lc.Initial(item, i));
			lc.Tap(false);
			lc.onClick = ButtonClick;
			buttons.Add(lc);

		}

		UpdateInfo();
		scroll.ScrollListTo(0);

		if (!isShow)
		{
			parentPanel.DismissImmediate();
			RalreVoManager.SetStatePanels(otherElements, false, true);
		}
		else
		{
			SetScrollArrows();
			RalreVoManager.SetStatePanels(otherElements, true, false);
		}


		needUpdateExchangeButton = true;
	}

	public void Hide(bool call_on_close)
	{
		// onClose is attached to onDismissed once when called with true, so it runs after the
		// dismiss animation.
		if (call_on_close && onClose != null) {
			parentPanel.onDismissed -= onClose;
			parentPanel.onDismissed += onClose;
		}
		
		// Closing the panel also marks the slider hint as seen.
		TutorialHelperSliderMoved(null);
		parentPanel.Dismiss();
		RalreVoManager.SetStatePanels(otherElements, false, false);

		RalreVoManager.instance.DestroyListElements(scroll);

		UIManager.instance.SetInputFilter(backupInputFilter);

		isShow = false;
	}

	/// <summary>
	/// Single selection: only the clicked row stays tapped.
	/// </summary>
	void ButtonClick(int ind)
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].Tap(i == ind);
		}
		selectedItem = ind;
		needUpdateExchangeButton = true;
	}

	void DoExchange()
	{
		if (selectedItem != -1)
			DoExchange(selectedItem);
	}

	/// <summary>
	/// The "to" currency is added only when spending the "from" price succeeds.
	/// </summary>
	void DoExchange(int item_idx)
	{
		List<IgDatabase.ExchangeItem> items = IgDatabase.i.exchangeList;
		IgDatabase.ExchangeItem current = items[item_idx];

		if (IgCurrencyConverter.SpentCurrency(current.priceFrom, IgReasonForSpending.Exchange))
		{
			IgCurrencyConverter.AddCurrency(current.priceTo);
			needUpdateExchangeButton = true;

			return;
		}
	}

	void UpdateInfo()
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].UpdateInfo(IgDatabase.i.exchangeList[i]);
		}
	}

	/// <summary>
	/// Blocked when nothing is selected or the player cannot cover the selected offer's priceFrom.
	/// </summary>
	void UpdateExchangeButton()
	{
		bool state = true;
		if (selectedItem == -1)
			state = false;
		else
		{
			List<IgDatabase.ExchangeItem> items = IgDatabase.i.exchangeList;
			IgDatabase.ExchangeItem current = items[selectedItem];
			state = IgCurrencyConverter.CheckCurrency(current.priceFrom);
		}

		exchangeButton.block = !state;
	}

	/// <summary>
	/// The arrows are shown and animated until the player profile records the MONEYSHOP_SLIDER
	/// hint.
	/// </summary>
	void SetScrollArrows()
	{
		bool hintShown = IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEYSHOP_SLIDER);
		scrollArrowsParent_1.SetRenderableRecursively(!hintShown);
		if (!hintShown)
			scrollArrows_1.animation.Play();
		else
			scrollArrows_1.animation.Stop();
	}

	void TutorialHelperSliderMoved(IUIObject obj)
	{
		IgPlayerProfile.instance.SetHint(IgPlayerProfile.TutorialHint.MONEYSHOP_SLIDER);
		scroll.RemoveValueChangedDelegate(TutorialHelperSliderMoved);
		SetScrollArrows();
	}
	bool needUpdateExchangeButton = false;

	void LateUpdate()
	{
		if (needUpdateExchangeButton)
		{
			needUpdateExchangeButton = false;
			UpdateExchangeButton();
		}
	}

	private GameObject scrollArrows_1;
}
