/*
 * Runs the energy screen: each unit of maximum energy is shown as a car icon, with a countdown
 * while energy recovers. The player can refill one unit with a gasoline item or buy full recovery
 * with currency, and the bank or shop opens when funds are short. Money changes, energy events and
 * the screen's own actions only set needUpdateInfo. LateUpdate then redraws the description,
 * buttons, cars and counters. Mission mode (an IgGame singleton exists) decides which panels show
 * and who handles back. Show runs Start first if Unity has not, and HideSpecial runs onHide once
 * after the general panels finish hiding.
 */
using System;

using System.Collections;

using UnityEngine;



public class IgEnergyList : MonoBehaviour

{

	/// <summary>
	/// True only when the database finds the gasoline shop item and that item reports itself
	/// available; a null lookup gives false.
	/// </summary>
	public static bool IsAvailable

	{

		get

		{

			IgDatabase.ShopItem i = IgSingletonClassic<IgDatabase>.i.FindShopItemById(IgDatabase.ShopItem.i_gasoline);

			if (i == null || !i.IsAvailable())

				return false;

			

			return true;

		}

	}

      

	/// <summary>
	/// Set true by Show and false by HideSpecial; both return early when already in that state, and
	/// LateUpdate does nothing while this is false.
	/// </summary>
	public bool IsShow { get; private set;}

	

	[SerializeField] private UIPanel[] general_panels = null;

	[SerializeField] private UIPanel[] back_panels = null;

	[SerializeField] private RalreVoInputHelper backButton = null;



	[SerializeField] private UIPanel money_panel = null;

	[SerializeField] private UIPanel money_off_panel = null;

	[SerializeField] private GameObject coins_panel = null;

	[SerializeField] private RalreVoInputHelper coins_button = null;

	[SerializeField] private RalreVoInputHelper gems_button = null;

	[SerializeField] private SpriteText coins_count = null;

	[SerializeField] private SpriteText gems_count = null;

	[SerializeField] private SpriteText coins_only_count = null;



	[SerializeField] private UIPanel updatePanel = null;

    [SerializeField] private SpriteText desc = null;

	[SerializeField] private IgAutoSetupIcon price_icon = null;

	[SerializeField] private SpriteText price_count = null;

	[SerializeField] private RalreVoInputHelper energy_buy_button = null;

	[SerializeField] private SpriteText energy_buy_button_text = null;

	

	[SerializeField] private SpriteText timer = null;

	

	[SerializeField] private UIPanel cars_panel = null;

	[SerializeField] private GameObject car_placement_start = null;

	[SerializeField] private GameObject car_placement_end = null;

	[SerializeField] private GameObject car_prefab = null;



	/// <summary>
	/// Icon names passed to SetupIcon for a filled slot (car_on) and an empty slot (car_off).
	/// </summary>
	public const string car_on = "GUI_CARS_A";

	public const string car_off = "GUI_CARS";

	/// <summary>
	/// One icon per unit of maximum energy, built and rebuilt by ResizeCarsElements; UpdateCars
	/// lights index i when i is below current energy.
	/// </summary>
	private IgAutoSetupIcon[] cars = null;

	[SerializeField] public AudioSource sound_car;

	

	[SerializeField] private AudioSource sound_gasoline;

	[SerializeField] private SpriteText gasoline_count = null;

	[SerializeField] private RalreVoInputHelper gasoline_button = null;

	[SerializeField] private SpriteRoot gasoline_sprite = null;

	[SerializeField] private SpriteRoot gasoline_empty_sprite = null;



	/// <summary>
	/// Camera depth saved by ShowBackground and put back by AfterHideBackground.
	/// </summary>
	private float backCameraDepth;

	private UIPanel backgroundPanel;



	/// <summary>
	/// Show may call Start before Unity does; this flag keeps the click and event handlers from
	/// being added twice.
	/// </summary>
	private bool wasStarted = false;

	/// <summary>
	/// Keeps the pause menu's back callback from being added more than once, since both Start and
	/// Show call SetBackDelegate.
	/// </summary>
	private bool backSet = false;

	private bool needUpdateInfo;

	

	/// <summary>
	/// Whether energy was above zero at the last UpdateDescriptionAndButtons; comparing it with the
	/// current value decides between refreshing text in place and animating the update panel.
	/// </summary>
	private bool stored_has_energy = true;

	

	/// <summary>
	/// One-shot action run from HideSpecial's completion callback and then cleared; ShowBank and
	/// OnBuyEnergy use it to open the currency panel after this screen hides.
	/// </summary>
	private Action onHide;

	

	private void Start()

	{

		if (wasStarted) return;

		wasStarted = true;

		

		RalreVoManager.SetEnableEZGUI(coins_panel, false);

		

		// Each lambda fixes its currency, so the bank opens on gems or coins to match the button.
		gems_button.Clicked += ()=> ShowBank(IgCurrency.Gems);

		coins_button.Clicked += ()=> ShowBank(IgCurrency.Money);



		IsShow = false;

		IgGameEvent.AddHandler(OnGameEvent);

		IgSingletonClassic<IgPlayerProfile>.i.onChangeMoney += NeedUpdateInfo;



		gasoline_button.Clicked += OnUseGasoline;

		energy_buy_button.Clicked += OnBuyEnergy;



		// Builds the car icons before the first Show, so UpdateCars has an array to walk.
		ResizeCarsElements();



		// In mission mode the back button is not wired here; the pause menu's callback from
		// SetBackDelegate hides the screen instead.
		if (!IsMissionMode())

			backButton.Clicked += OnBackButton;

		RalreVoManager.SetEnableEZGUI(gasoline_empty_sprite.gameObject, false);



		// Force panels to be on correct state

		RalreVoManager.SetStatePanels(general_panels, false, true);

		RalreVoManager.SetStatePanel(money_panel, false, true);

		RalreVoManager.SetStatePanel(money_off_panel, false, true);

		RalreVoManager.SetStatePanel(cars_panel, false, true);

		RalreVoManager.SetStatePanel(updatePanel, false, true);

		RalreVoManager.SetStatePanels(back_panels, false, true);



		// Makes the first LateUpdate after Show redraw everything.
		needUpdateInfo = true;



		// The pause menu may not exist yet; Show calls this again.
		SetBackDelegate();

	}

	

	private bool IsMissionMode()

	{

		return IgSingletonMonoBehaviour<IgGame>.isInstantiated;

	}

	

	private void SetBackDelegate()

	{

		if (IgSingletonMonoBehaviour<IgGamePauseMenu>.isInstantiated && !backSet)

		{

			IgSingletonMonoBehaviour<IgGamePauseMenu>.instance.BackClickCallBack += EnergyListChangeState;

			backSet = true;

		}

	}

	

	/// <summary>
	/// The pause menu reports its state on back; only the ENERGY state hides this screen.
	/// </summary>
	private void EnergyListChangeState(IgGamePauseMenu.StateEnum st)

	{

		if (st == IgGamePauseMenu.StateEnum.ENERGY)

		{

			Hide();

		}

	}

	

	void OnDestroy()

	{

		IgSingletonClassic<IgPlayerProfile>.i.onChangeMoney -= NeedUpdateInfo;

		IgGameEvent.RmHandler(OnGameEvent);

	}

	

	/// <summary>
	/// Signature matches onChangeMoney; the amount and currency are ignored, since any change only
	/// marks the screen dirty.
	/// </summary>
	private void NeedUpdateInfo(int p, IgCurrency c) {

		needUpdateInfo = true;

	}

	

	/// <summary>
	/// Only energy events mark the screen dirty; every other game event is ignored.
	/// </summary>
	private void OnGameEvent(IgGameEvent e)

	{

		IgGameEvent.EnergyEvent ee = e as IgGameEvent.EnergyEvent;

		if (ee == null)

			return;

		

		needUpdateInfo = true;

	}

	

	/// <summary>
	/// Does nothing without the money/gems panel. Otherwise it puts a backdrop up, queues the panel
	/// to open on currency c once this screen hides, routes both shops' close back through
	/// BackFromMoneyShop, and hides with toBank true so the pause menu is not told to leave.
	/// </summary>
	private void ShowBank(IgCurrency c)

	{

		if (!IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated)

			return;

		

		ShowBackground();

		

		onHide = ()=>

		{

			IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.StandartShow();

			IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.OnCurrencyClick(c);

		};

		

		// Whichever shop closes, control returns here to restore this screen.
		IgSingletonMonoBehaviour<IgMoneyShop>.instance.onClose = BackFromMoneyShop;

		IgSingletonMonoBehaviour<IgExchangeUI>.instance.onClose = BackFromMoneyShop;

		

		IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onCoinsShopClick = 

			()=> ToShop(IgCurrency.Money);

		IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onGemsShopClick = 

			()=> ToShop(IgCurrency.Gems);

		

		IgSingletonMonoBehaviour<IgGamePauseMenu>.i.HideBack();

		HideSpecial(true);

	}

	

	/// <summary>
	/// Clears every callback ShowBank installed, so later shop closes do not reopen this screen;
	/// HideBackground then calls Show when its transition ends.
	/// </summary>
	private void BackFromMoneyShop()

	{

		if (IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated && IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.i.isShow)

			IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.i.StandartHide();

		IgSingletonMonoBehaviour<IgMoneyShop>.instance.onClose = null;

		IgSingletonMonoBehaviour<IgExchangeUI>.instance.onClose = null;

		IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onCoinsShopClick = null;

		IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onGemsShopClick = null;



		HideBackground();

	}

	

	/// <summary>
	/// Borrows the unit info scene's back panel and camera as a backdrop. The camera goes just
	/// under the combat UI camera, so a combat camera depth of 5 gives 4.999 and it draws beneath.
	/// </summary>
	private void ShowBackground()

	{

		if (!IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)

			return;

		

		backgroundPanel = IgSingletonMonoBehaviour<IgUnitInfoScene>.i.BackPanel;

		backgroundPanel.SetDuration(0.3f);

		// The panel is first set hidden, then shown, so the show always starts from a known state.
		RalreVoManager.SetStatePanel(backgroundPanel, false, true);

		RalreVoManager.SetStatePanel(backgroundPanel, true, false);



		// The global background is deactivated while the borrowed one is up; AfterHideBackground
		// reactivates it.
		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated && IgSingletonMonoBehaviour<IgBackground>.i.isShown)

			IgSingletonMonoBehaviour<IgBackground>.i.gameObject.SetActiveRecursively(false);



		backCameraDepth = IgSingletonMonoBehaviour<IgUnitInfoScene>.i.backCamera.depth;

		IgSingletonMonoBehaviour<IgUnitInfoScene>.i.backCamera.depth = IgSingletonMonoBehaviour<IgCombatUI>.i.camera.depth - 0.001f;

		IgSingletonMonoBehaviour<IgUnitInfoScene>.i.backCamera.enabled = true;

	}

	

	private void HideBackground()

	{

		// AfterHideBackground runs once the backdrop panel finishes hiding.
		RalreVoManager.SetStatePanels(new []{ backgroundPanel }, false, false, AfterHideBackground);

	}

	

	private void AfterHideBackground()

	{

		// Restores the camera saved in ShowBackground before showing this screen and the pause
		// menu's back again.
		IgSingletonMonoBehaviour<IgUnitInfoScene>.i.backCamera.depth = backCameraDepth;

		IgSingletonMonoBehaviour<IgUnitInfoScene>.i.backCamera.enabled = false;

		

		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated && IgSingletonMonoBehaviour<IgBackground>.i.isShown)

			IgSingletonMonoBehaviour<IgBackground>.i.gameObject.SetActiveRecursively(true);

		

		Show();

		IgSingletonMonoBehaviour<IgGamePauseMenu>.i.ShowBack();

	}

	

	/// <summary>
	/// Switches from the combat UI camera to the unit info GUI camera, which Show reverses. Gems
	/// opens IgMoneyShop and Money opens IgExchangeUI, first hiding the other shop; any other
	/// currency only switches cameras.
	/// </summary>
	private void ToShop(IgCurrency curr)

	{

		if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated && IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)

		{

			IgSingletonMonoBehaviour<IgCombatUI>.i.camera.enabled = false;

			IgSingletonMonoBehaviour<IgUnitInfoScene>.i.guiCamera.enabled = true;

		}



		switch (curr)

		{

			case IgCurrency.Gems:

				if (IgSingletonMonoBehaviour<IgExchangeUI>.i.isShow)

					IgSingletonMonoBehaviour<IgExchangeUI>.i.Hide(false);

				IgSingletonMonoBehaviour<IgMoneyShop>.instance.Show();

				break;

			case IgCurrency.Money:

				if (IgSingletonMonoBehaviour<IgMoneyShop>.i.isShow)

					IgSingletonMonoBehaviour<IgMoneyShop>.i.Hide(false);

				IgSingletonMonoBehaviour<IgExchangeUI>.instance.Show();

				break;

		}

	}

	

	/// <summary>
	/// Does nothing at full energy or with no gasoline. Otherwise one gasoline becomes one empty
	/// gasoline and one energy: energy 3/5 with 2 gasoline gives 4/5 with 1. The profile is saved,
	/// then the fill animation runs.
	/// </summary>
	private void OnUseGasoline()

	{

		bool has_max_energy = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() >= IgSingletonClassic<IgEnergyManager>.i.GetMaxEnergy();

		int count = IgSingletonClassic<IgPlayerProfile>.i.GetAvailableShopItemCount(IgDatabase.ShopItem.i_gasoline);

		

		if (has_max_energy || count <= 0)

			return;



		IgSingletonClassic<IgPlayerProfile>.i.SpentShopItem(IgDatabase.ShopItem.i_gasoline, 1);

		IgSingletonClassic<IgPlayerProfile>.i.AddShopItem(IgDatabase.ShopItem.i_gasoline_empty, 1);

		IgSingletonClassic<IgEnergyManager>.i.AddEnergy(1);



		IgSingletonClassic<IgPlayerProfile>.i.Save();

		needUpdateInfo = true;



		StartCoroutine(GasolineEffect());

	}

	

	/// <summary>
	/// Does nothing at full energy. If the price can't be paid, mission mode opens the bank; the
	/// menu hides this screen, opens the currency panel through onHide and reopens here when the
	/// shop closes. If it can be paid, a failed spend changes nothing, else max energy is restored.
	/// </summary>
	private void OnBuyEnergy()

	{

		if (IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() >= IgSingletonClassic<IgEnergyManager>.i.GetMaxEnergy())

			return;

		

		IgCurrencyConverter.Price price = IgCurrencyConverter.GetEnergyPrice();



		if (!IgCurrencyConverter.CheckCurrency(price))

		{

			if (IsMissionMode())

			{

				ShowBank(price.curr);

			}

			else 

			{

				if (IgSingletonMonoBehaviour<IgMainMenu_Logic>.isInstantiated && IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated)

				{

					IgSingletonMonoBehaviour<IgMainMenu_Logic>.i.onShopClose = ()=> Show();

					onHide = ()=> IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.i.OnCurrencyClick(price.curr);

					Hide();

				}

			}

		}

		else 

		{

			if (!IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.BuyEnergy))

				return;

			

			// Mission for statistics is looked up in order: the running game's params, then the
			// loader's parameters, then the energy panel's stored mission, which is cleared so it
			// is reported once; it stays null if none is found.
			IgDatabase.Mission mission = null;

			if (IgSingletonMonoBehaviour<IgGame>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.i.missionParams != null)

				mission = IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission;

			if (mission == null && IgSingletonMonoBehaviour<IgGame>.isInstantiated && IgMissionLoader.ParametersExists)

				mission = IgMissionLoader.Parameters.mission;

			if (mission == null && IgSingletonMonoBehaviour<IgEnergyPanel>.isInstantiated)

			{

				mission = IgSingletonMonoBehaviour<IgEnergyPanel>.i.storedMission;

				IgSingletonMonoBehaviour<IgEnergyPanel>.i.storedMission = null;

			}

			IgStatistics.EnergyEvent(true, mission);

			IgSingletonClassic<IgEnergyManager>.i.RestoreMaxEnergy();

			needUpdateInfo = true;

		}

	}

	

	/// <summary>
	/// While recovering, the timer shows whole minutes and seconds: RecoveryTime 125.4 rounds to
	/// 125, shown as "2:05". During the gasoline effect the redraw below is skipped, and
	/// needUpdateInfo stays set until it ends.
	/// </summary>
	private void LateUpdate()

	{

		if (!IsShow)

			return;



		if (IgSingletonClassic<IgEnergyManager>.i.IsRecovering)

		{

			int time = Mathf.RoundToInt(IgSingletonClassic<IgEnergyManager>.i.RecoveryTime);

			timer.Text = string.Format("{0}:{1:D2}", time / 60, time % 60);

		}

	

		if (GasolineEffectPlaying)

			return;

		

		if (needUpdateInfo && !updatePanel.IsTransitioning)

		{

			// The same "> 0" test that UpdateDescriptionAndButtons stores in stored_has_energy.
			bool has_energy = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() > 0;

			

			// The text is refreshed in place. When has_energy flips, the update panel is animated
			// instead. The test waits for any running transition, but needUpdateInfo is cleared
			// further down in the same frame either way.
			if (has_energy == stored_has_energy)

				UpdateDescriptionAndButtons();

			else if (has_energy != stored_has_energy)

				RalreVoManager.UpdateStatePanel(updatePanel, UpdateDescriptionAndButtons);

		}

		

		// Cars and currency counters are redrawn whenever the flag is set, even when the
		// description waited for a transition.
		if (needUpdateInfo)

		{

			needUpdateInfo = false;

			UpdateCars();



			if (IsMissionMode())

			{

				// With this constant true, the coins text always goes to coins_count.
				const bool use_full_head = true;

				

				SpriteText coins = use_full_head ? this.coins_count : this.coins_only_count;

				int money = IgSingletonClassic<IgPlayerProfile>.i.money;

				// Large amounts show in thousands, truncated: money 1234567 shows "1234 k" and
				// gems 1500 shows "1 k".
				if (money > 999999)

					coins.Text = (money / 1000).ToString() + " k";

				else

					coins.Text = money.ToString();

				

				int gems = IgSingletonClassic<IgPlayerProfile>.i.gems;

				if (gems > 999)

					this.gems_count.Text = (gems / 1000).ToString() + " k";

				else

					this.gems_count.Text = gems.ToString();

			}

		}

	}

	

	private void UpdateCars()

	{

		UpdateCars(cars, timer, sound_car, cars_panel);

	}

	

	/// <summary>
	/// Static, with every part as a parameter, so any set of icons can be driven. With max 5 and
	/// energy 3, indices 0–2 get car_on and 3–4 car_off. The loop also stops at the array length.
	/// </summary>
	public static void UpdateCars(IgAutoSetupIcon[] _cars, SpriteText _timer, AudioSource _sound_car, UIPanel _cars_panel)

	{

		int max_energy = IgSingletonClassic<IgEnergyManager>.i.GetMaxEnergy();

		int energy = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy();

		if (energy >= max_energy)

			_timer.Text = "0:00";

		

		for (int i=0; i<max_energy && i<_cars.Length; i++)

		{

			if (i < energy)

			{

				// Animation and sound follow only when SetupIcon(car_on) returns true and the
				// panel is not mid-transition; a sound already playing is not restarted.
				if (_cars[i].SetupIcon(car_on))

				{

					if (!_cars_panel.IsTransitioning)

					{

						if (_cars[i].animation != null)

							_cars[i].animation.Play();

						if (_sound_car != null && !_sound_car.isPlaying)

							RalreVoManager.PlayGUIAudioSource(_sound_car);

					}

				}

			}

			else

				_cars[i].SetupIcon(car_off);

		}

	}

	

	/// <summary>
	/// Runs Start if needed and ignores repeat calls. It resizes the cars because max energy may
	/// have changed. Mission mode shows the money panel; the menu shows the coins-only and back
	/// panels, the shared background and device back handling. It also swaps cameras back from
	/// ToShop.
	/// </summary>
	public void Show()

	{

		if (!wasStarted)

			Start();

		

		if (IsShow)

			return;

		

		IsShow = true;

		

		RalreVoManager.SetStatePanels(general_panels, true, false);



		ResizeCarsElements();



		RalreVoManager.SetStatePanel(cars_panel, true, false);



		if (IsMissionMode())

		{

			RalreVoManager.SetStatePanel(money_panel, true, false);

		}

		else 

		{

			RalreVoManager.SetStatePanel(money_off_panel, true, false);

			RalreVoManager.SetStatePanels(back_panels, true, false);

			

			if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)

				IgSingletonMonoBehaviour<IgBackground>.i.Show(gameObject, OnBackButton, true);

			// Removed in HideSpecial's completion callback; since Show returns early while shown,
			// it is added once per show.
			IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack += OnBackButton;

		}

		

		// The description is filled before the update panel is set hidden and then shown, so it
		// appears with current text.
		UpdateDescriptionAndButtons();

		RalreVoManager.SetStatePanel(updatePanel, false, true);

		RalreVoManager.SetStatePanel(updatePanel, true, false);



		SetBackDelegate();



        if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated && IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)

        {

            IgSingletonMonoBehaviour<IgCombatUI>.i.camera.enabled = true;

            IgSingletonMonoBehaviour<IgUnitInfoScene>.i.guiCamera.enabled = false;

        }

	}

	

	public void Hide()

	{

		HideSpecial(false);

	}

	

	/// <summary>
	/// toBank is true only from ShowBank, where the pause menu must stay put. After the general
	/// panels hide, the callback runs onHide once, tells the pause menu when not going to the bank,
	/// and drops the device back handler.
	/// </summary>
	private void HideSpecial(bool toBank)

	{

		if (!IsShow)

			return;

		

		IsShow = false;

		

		RalreVoManager.SetStatePanel(updatePanel, false, false);

		

		if (IsMissionMode())

		{

			RalreVoManager.SetStatePanel(money_panel, false, false);

			RalreVoManager.SetStatePanel(cars_panel, false, false);

		}

		else 

		{

			RalreVoManager.SetStatePanel(money_off_panel, false, false);

			RalreVoManager.SetStatePanels(back_panels, false, false);

			

			if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)

				IgSingletonMonoBehaviour<IgBackground>.i.Hide(gameObject);

		}

		

		RalreVoManager.SetStatePanels(general_panels, false, false, ()=>

		{

			if (onHide != null)

			{

				onHide();

				onHide = null;

			}

			

			if (!toBank && IgSingletonMonoBehaviour<IgGamePauseMenu>.isInstantiated)

				IgSingletonMonoBehaviour<IgGamePauseMenu>.i.BackFromBuyEnergy();

			

			IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack -= OnBackButton;

		});

	}

	

	/// <summary>
	/// Ignored while hidden or in mission mode, where the pause menu handles back.
	/// </summary>
	private void OnBackButton()

	{

		if (!IsShow || IsMissionMode())

			return;

		

		Hide();

	}

	

	/// <summary>
	/// BYU_ENERGY_DESC is a format string whose {0} gets: the full-energy text at full energy or
	/// when affordable with energy left, nothing when affordable at zero, or the no-money text for
	/// the price's currency. Unaffordable also relabels the button BUY_GEMS.
	/// </summary>
	private void UpdateDescriptionAndButtons()

	{

		IgCurrencyConverter.Price price = new IgCurrencyConverter.Price();

		bool max_energy = true;

		bool has_energy = true;

		

		has_energy = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() > 0;

		max_energy = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() >= IgSingletonClassic<IgEnergyManager>.i.GetMaxEnergy();

		price = IgSingletonClassic<IgEnergyManager>.i.GetEnergyRecoveryPrice();

		



		string res_desc = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.BYU_ENERGY_DESC);



		if (!max_energy)

		{

			if (IgCurrencyConverter.CheckCurrency(price))

			{

				if (has_energy)

					res_desc = string.Format(res_desc, IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.BYU_ENERGY_DESC_FULL));

				else 

					res_desc = string.Format(res_desc, string.Empty);



				energy_buy_button_text.Text = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.BUY_ENERGY_BUTTON);

			}

			else 

			{

				res_desc = string.Format(res_desc, IgSingletonClassic<IgLocalization>.i.GetString(IgCurrencyConverter.GetNoMoneyTag(price.curr, true)));



				energy_buy_button_text.Text = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.BUY_GEMS);

			}

		}

		else 

		{

			res_desc = string.Format(res_desc, IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.BYU_ENERGY_DESC_FULL));

		}



		desc.Text = res_desc;

		

		stored_has_energy = has_energy;

		

		// The price is blanked at full energy or when it is zero or below.
		if (max_energy || price.price <= 0)

		{

			price_icon.SetupEmptyIcon();

			price_count.Text = string.Empty;

		}

		else 

		{

			price_icon.SetupCurrencyIcon(price.curr);

			price_count.Text = price.price.ToString();

		}



		bool can_use_gems = true;



		// With can_use_gems true, affordability never disables the button; an unaffordable press
		// goes to the bank through OnBuyEnergy.
		RalreVoManager.SetEnableEZGUI(energy_buy_button.gameObject, !max_energy && price.price > 0 &&

			((can_use_gems) ? true : IgCurrencyConverter.CheckCurrency(price)));

		

		int gas = IgSingletonClassic<IgPlayerProfile>.i.GetAvailableShopItemCount(IgDatabase.ShopItem.i_gasoline);

		gasoline_count.Text = gas.ToString();

		// The gasoline button needs at least one gasoline and room for more energy, the same test
		// OnUseGasoline makes.
		RalreVoManager.SetEnableEZGUI(gasoline_button.gameObject, gas > 0 && !max_energy);

	}

	

	private void ResizeCarsElements()

	{

		ResizeCarsElements(ref cars, cars_panel, car_prefab, car_placement_start, car_placement_end);

	}

	

	/// <summary>
	/// Makes the icon array match max energy. Surplus icons are stopped and destroyed, through the
	/// manager when it exists or DestroyImmediate otherwise. Missing ones are made from the prefab
	/// and parented to the panel, and the panel rescans its children.
	/// </summary>
	public static void ResizeCarsElements(ref IgAutoSetupIcon[] _cars, UIPanel _cars_panel, GameObject _car_prefab, 

		GameObject _car_placement_start, GameObject _car_placement_end)

	{

		// Force panel to be on correct state

		RalreVoManager.SetStatePanel(_cars_panel, true, true);

		

		if (_cars == null)

			_cars = new IgAutoSetupIcon[0];

		int count = 1;



		count = IgSingletonClassic<IgEnergyManager>.i.GetMaxEnergy();

		

		if (_cars.Length > count)

		{

			// Surplus icons are removed from the end backwards, so the kept icons stay at indices
			// 0..count-1. Null slots are skipped, and the array is then shrunk to count.
			for (int i=_cars.Length-1; i>=count; i--)

			{

				if (_cars[i] == null)

					continue;



				if (_cars[i].animation != null && _cars[i].animation.isPlaying)

					_cars[i].animation.Stop();



				_cars_panel.RemoveChild(_cars[i].gameObject);

				if (IgSingletonMonoBehaviour<RalreVoManager>.isInstantiated)

					IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(_cars[i].gameObject);

				else

					UnityEngine.Object.DestroyImmediate(_cars[i].gameObject);

			}

			Array.Resize(ref _cars, count);

		}

		

		if (_cars.Length < count)

		{

			int start_l = _cars.Length;

			Array.Resize(ref _cars, count);

			for (int i=start_l; i<count; i++)

			{

				GameObject go = UnityEngine.Object.Instantiate(_car_prefab) as GameObject;

				_cars[i] = RalreVoManager.GetComponent<IgAutoSetupIcon>(go);

				Radical.SetParent(go.transform, _cars_panel.gameObject.transform);

			}

			_cars_panel.ScanChildren(true);

		}



		Vector3 start = _car_placement_start.transform.position;

		Vector3 end = _car_placement_end.transform.position;

		Vector3 end_start = end - start;

		// Icons are spread evenly from start to end. The divisor is at least 1, so a single icon
		// sits at start. Start x 0, end x 100 and 4 icons give step 33.33, rounded to 33, so x is
		// 0, 33, 66 and 99; z is not rounded.
		Vector3 step = end_start / Mathf.Max(_cars.Length-1, 1);

		step.x = Mathf.RoundToInt(step.x);

		step.y = Mathf.RoundToInt(step.y);

		for (int i=0; i<_cars.Length; i++)

		{

			_cars[i].gameObject.transform.parent.position = start + i * step;

			// Each animation is rewound to time 0, sampled and disabled, so the icon shows its
			// first frame until UpdateCars plays it.
			if (_cars[i].gameObject.animation != null)

			{

				_cars[i].gameObject.animation.Stop();

				foreach (AnimationState anim in _cars[i].gameObject.animation)

				{

					anim.enabled = true;

					anim.time = 0;

				}

				_cars[i].gameObject.animation.Sample();

				foreach (AnimationState anim in _cars[i].gameObject.animation)

				{

					anim.enabled = false;

				}

			}

		}



		RalreVoManager.SetStatePanel(_cars_panel, false, true);

	}



	/// <summary>
	/// True while GasolineEffect runs; LateUpdate skips its redraw meanwhile.
	/// </summary>
	public bool GasolineEffectPlaying {get;private set;}



	/// <summary>
	/// Locks input for the whole effect. The draining loop starts at height-1 and steps by 2 per
	/// frame. At height 20, k runs 0.95, 0.85 … 0.05 over 10 frames, giving TruncateTop(k) to the
	/// full sprite and TruncateBottom(1-k) to the empty one. Both are then reset and the empty
	/// sprite hidden.
	/// </summary>
	private IEnumerator GasolineEffect()

	{

		UIManager.instance.LockInput();

		GasolineEffectPlaying = true;

		yield return null;

		

		RalreVoManager.PlayGUIAudioSource(sound_gasoline);

		

		RalreVoManager.SetEnableEZGUI(gasoline_empty_sprite.gameObject, true);

		float cur_step = gasoline_sprite.height - 1;



		while (cur_step >= 0)

		{

			float k = cur_step / gasoline_sprite.height;



			gasoline_empty_sprite.TruncateBottom(1 - k);

			gasoline_sprite.TruncateTop(k);

			

			yield return null;

			cur_step -= 2;

		}

		

		yield return null;

		gasoline_empty_sprite.TruncateBottom(0);

		gasoline_sprite.TruncateTop(1);

		RalreVoManager.SetEnableEZGUI(gasoline_empty_sprite.gameObject, false);	

		

		yield return null;

		// Waits for the sound to end plus 0.3 seconds only when a clip exists and GUI volume is
		// above zero; otherwise one frame.
		if (sound_gasoline != null && sound_gasoline.clip != null && IgSingletonClassic<IgGameOptions>.i.guiSoundVolume > 0)

		{

			while (sound_gasoline.isPlaying)

			{

				yield return null;

			}

			yield return new WaitForSeconds(0.3f);

		}

		else

			yield return null;



		// Same energy test as LateUpdate: animate the update panel if has_energy flipped, else
		// refresh in place.
		bool has_energy = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() > 0;

		if (has_energy != stored_has_energy)

		{

			RalreVoManager.UpdateStatePanel(updatePanel, UpdateDescriptionAndButtons);

		}

		else 

		{

			UpdateDescriptionAndButtons();

		}

		

		stored_has_energy = has_energy;



		UIManager.instance.UnlockInput();

		GasolineEffectPlaying = false;

	}



	/// <summary>
	/// Lists each localization tag this screen can put into the button text or description, as used
	/// in UpdateDescriptionAndButtons; BYU_ENERGY_DESC is tagged 0 and the texts formatted into it
	/// 1.
	/// </summary>
	[LocalizationTag]

	private IEnumerator LocalizationTags()

	{

		yield return new IgLocalizationTagInfo(IgLocTag.BUY_ENERGY_BUTTON, energy_buy_button_text);

		yield return new IgLocalizationTagInfo(IgLocTag.BUY_GEMS, energy_buy_button_text);



		yield return new IgLocalizationTagInfo(IgLocTag.BYU_ENERGY_DESC, 0, desc);

		yield return new IgLocalizationTagInfo(IgLocTag.BYU_ENERGY_DESC_FULL, 1, desc);



		yield return new IgLocalizationTagInfo(IgLocTag.MESS_NO_GEMS_BANK, 1, desc);

		yield return new IgLocalizationTagInfo(IgLocTag.MESS_NO_COINS_BANK, 1, desc);

		yield return new IgLocalizationTagInfo(IgLocTag.MESS_NO_GEMS, 1, desc);

		yield return new IgLocalizationTagInfo(IgLocTag.MESS_NO_COINS, 1, desc);

	}

}
