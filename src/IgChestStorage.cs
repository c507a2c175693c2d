/*
 * Runs a chest storage dialog that lists the player's stored chests as buttons and lets the player
 * open or remove the selected one. A ChestState state machine picks which UIPanel group is visible
 * and which button presses take effect. Each transition hides the group being left, and in that
 * hide's completion callback fills the shared title, description, icons and texts through
 * SetInformation before showing the next group. Opening spends the price, rolls a chest item,
 * grants it, removes the chest from the profile and plays a slot animation. OnBackClick then steps
 * back through the states or closes the dialog. ShowStorage calls Start itself if Unity has not
 * yet done so.
 */
using System;
using UnityEngine;

public class IgChestStorage : MonoBehaviour
{
    /// <summary>
    /// Each value matches one panel group, and currentChestState decides what OnOpenChest,
    /// OnRemoveChest and OnBackClick do.
    /// </summary>
    public enum ChestState
    {
        STORAGE,
        RANDOM,
        OPENCONF,
        OPENEND,
        REMCONF,
        REMEND,
        NOMONEY
    }

    public string COINS_tag;
    public string GEMS_tag;
    /// <summary>
    /// Localization keys for the NOMONEY description; the gems key is used when the missing
    /// currency is gems, the coins key otherwise.
    /// </summary>
    public string COINS_BANK_tag;
    public string GEMS_BANK_tag;

    /// <summary>
    /// Invoked once after the base panels finish hiding in HideStorage, then set to null, so it
    /// must be assigned again for every show.
    /// </summary>
    public Action onCloseAction;
    bool _isShow;

    /// <summary>
    /// Lets ShowStorage run Start early; the later call from Unity then returns at once instead of
    /// creating the chest buttons and subscribing handlers a second time.
    /// </summary>
    bool wasStarted = false;

    /// <summary>
    /// Set by AddChestItemToProfile when the rolled item's shop entry has buy false; StopRandom
    /// reads it, shows the guide dialog once and clears it.
    /// </summary>
    bool gotRarItem = false;

    public bool IsShow
    {
        get { return _isShow; }
        private set { _isShow = value; }
    }

    /// <summary>
    /// Stays visible for the whole time the dialog is open; the hide callback of this group is
    /// where HideStorage runs the close callbacks.
    /// </summary>
    public UIPanel[] basePanels;
    
    /// <summary>
    /// One group per state; only the group for currentChestState is meant to be visible on top of
    /// basePanels.
    /// </summary>
    public UIPanel[] chestStoragePanels;
    public UIPanel[] chestOpenResultPanels;
    public UIPanel[] chestOpenConfirmPanels;
    public UIPanel[] chestRemoveResultPanels;
    public UIPanel[] chestRemoveConfirmPanels;
    public UIPanel[] chestRandomPanels;
    public UIPanel[] noMoneyPanels;

    public GameObject chestButtonPrefab;

    public UIPanel chestButtonsContainer;
    public ChestButton[] chestButtons;

    public RalreVoInputHelper openChestButton;
    public RalreVoInputHelper openChestConfirmButton;
    public RalreVoInputHelper removeChestButton;
    public RalreVoInputHelper removeChestButtonConfirm;
    public RalreVoInputHelper closeButton;
    public RalreVoInputHelper stopButton;

    public RalreVoInputHelper toshopButton;

    public IgChestSlotsDialog slots;

    public AudioSource soundOpenChest;
    public AudioSource soundLoseChest;

    public IgLocalized title;
    public IgLocalized description;

    public IgAutoSetupIcon iconCenter;
    public IgAutoSetupIcon iconCenterSmall;
    public SpriteText coinsTextCenter;
    /// <summary>
    /// Bound to iconCenter's object in Start; Setup(-1) clears it, and a positive value shows an
    /// item rank.
    /// </summary>
    readonly IgShopListItem.RankInfo rankInfoCenter = new IgShopListItem.RankInfo();

    public IgAutoSetupIcon iconLeft;
    public SpriteText coinsTextLeft;
    readonly IgShopListItem.RankInfo rankInfoLeft = new IgShopListItem.RankInfo();

    public IgAutoSetupIcon iconRight;
    public SpriteText coinsTextRight;

    public ChestState currentChestState = ChestState.STORAGE;
    /// <summary>
    /// -1 means no chest is selected; the open and remove handlers return early for any index
    /// outside the chestButtons range.
    /// </summary>
    int currentChestIndex = -1;
    /// <summary>
    /// Multicast delegate filled by ShowStorage and ToMoneyShop; it is called and cleared after the
    /// base panels have hidden.
    /// </summary>
    Action onHide;
    /// <summary>
    /// Recorded when NOMONEY is entered, so ToMoneyShop can open the gems shop or the coins shop to
    /// match the missing currency.
    /// </summary>
    bool moneyShopToGems;

    /// <summary>
    /// Creates one prefab instance per ChestButton at its placement, registers it with the
    /// container, wires its clicks to UpdateTap, subscribes the dialog buttons and starts every
    /// panel group hidden.
    /// </summary>
    void Start()
    {
        if (wasStarted)
        {
            return;
        }
        wasStarted = true;

        for (int i = 0; i < chestButtons.Length; ++i)
        {
            GameObject go = Radical.AddChild(chestButtons[i].placement, chestButtonPrefab.transform);
            chestButtonsContainer.AddSubjects(go);
            chestButtons[i].Initialization(go);
            // The index passed is the one set by SetInfo; until then it is -1, and UpdateTap's
            // range check ignores the click.
            chestButtons[i].onClick += UpdateTap;
        }

        rankInfoCenter.Initialization(iconCenter.gameObject);
        rankInfoLeft.Initialization(iconLeft.gameObject);

        //Подписка на кнопки
        stopButton.Clicked += OnBackClick;
        // Stop and close both go to OnBackClick, whose effect depends on the current state.
        closeButton.Clicked += OnBackClick;
        openChestButton.Clicked += OnOpenChest;
        // The same handler serves the first press and the confirming press; the state it finds
        // decides whether it asks for confirmation or opens the chest.
        openChestConfirmButton.Clicked += OnOpenChest;
        removeChestButton.Clicked += OnRemoveChest;
        removeChestButtonConfirm.Clicked += OnRemoveChest;
        toshopButton.Clicked += ToMoneyShop;

        RalreVoManager.SetStatePanels(basePanels, false, true);
        RalreVoManager.SetStatePanels(chestStoragePanels, false, true);
        RalreVoManager.SetStatePanels(chestOpenResultPanels, false, true);
        RalreVoManager.SetStatePanels(chestOpenConfirmPanels, false, true);
        RalreVoManager.SetStatePanels(chestRemoveResultPanels, false, true);
        RalreVoManager.SetStatePanels(chestRemoveConfirmPanels, false, true);
        RalreVoManager.SetStatePanels(chestRandomPanels, false, true);
        RalreVoManager.SetStatePanels(noMoneyPanels, false, true);
    }

    /// <summary>
    /// Refreshes every button from the profile loot slot with the same index; while the dialog is
    /// hidden it does nothing.
    /// </summary>
    void UpdateChestInfo()
    {
        if (!IsShow)
        {
            return;
        }

        //записать в кнопочки данные
        for (int i = 0; i < chestButtons.Length; ++i)
        {
            chestButtons[i].SetInfo(i);
        }
    }

    /// <summary>
    /// Selects one chest and highlights only that button; an index out of range (including -1)
    /// leaves the selection as it is.
    /// </summary>
    void UpdateTap(int indx)
    {
        if (!IsShow)
        {
            return;
        }

        if (indx < 0 || indx >= chestButtons.Length)
        {
            return;
        }

        // Selecting the already selected chest is a no-op, so callers that must reapply the
        // highlight reset currentChestIndex to -1 first.
        if (indx == currentChestIndex)
        {
            return;
        }

        currentChestIndex = indx;

        for (int i = 0; i < chestButtons.Length; ++i)
        {
            chestButtons[i].SetTap(i == currentChestIndex);
        }
    }

    public void ShowStorage(Action _onHide)
    {
        if (IsShow)
        {
            return;
        }
        if (!wasStarted)
        {
            Start();
        }

        // Added to onHide rather than replacing it; the whole delegate is cleared once the dialog
        // has hidden.
        onHide += _onHide;
        IsShow = true;

        currentChestState = ChestState.STORAGE;

        // Must come after IsShow is set, since UpdateChestInfo does nothing while hidden; the
        // index is reset so UpdateTap is not skipped when the best slot equals the old selection.
        UpdateChestInfo();
        currentChestIndex = -1;
        UpdateTap(IgChestStorageButton.GetBetterLootIndex());

        if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
        {
            // The background's callback goes through OnFadeAction, so it acts like a back press.
            IgSingletonMonoBehaviour<IgBackground>.i.Show(this, OnFadeAction);
        }

        RalreVoManager.SetStatePanels(basePanels, true, false);
        RalreVoManager.SetStatePanels(chestStoragePanels, true, false);

        if (IgSingletonMonoBehaviour<IgNotificationUI>.isInstantiated)
        {
            // Notifications stay disabled while the dialog is open; HideStorage enables them
            // again.
            IgSingletonMonoBehaviour<IgNotificationUI>.i.Disable(this);
        }
    }

    public void HideStorage()
    {
        if (!IsShow)
        {
            return;
        }

        IsShow = false;

        if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
        {
            IgSingletonMonoBehaviour<IgBackground>.i.Hide(this);
        }
        // The close callbacks wait for the base panels to finish hiding. Both delegates are
        // cleared after being invoked, so each fires at most once per hide. If the main menu is on
        // the items shop screen, the shop is told afterwards that the chest dialog closed.
        RalreVoManager.SetStatePanels(basePanels, false, false, () =>
            {
                if (onHide != null)
                {
                    onHide();
                }
                onHide = null;
                if (onCloseAction != null)
                {
                    onCloseAction();
                }
                onCloseAction = null;
                if (IgSingletonMonoBehaviour<IgMainMenu_Logic>.isInstantiated && 
                    IgSingletonMonoBehaviour<IgMainMenu_Logic>.i.state == IgMainMenu_Logic.SCREEN.ITEMS_SHOP && 
                    IgSingletonMonoBehaviour<IgShopItemButton>.isInstantiated)
                {
                    IgSingletonMonoBehaviour<IgShopItemButton>.i.shop.AfterCloseChest();
                }
            }
        );
        // The state groups are hidden without callbacks; only the basePanels hide drives the close
        // sequence.
        RalreVoManager.SetStatePanels(chestStoragePanels, false, false);
        RalreVoManager.SetStatePanels(chestOpenResultPanels, false, false);
        RalreVoManager.SetStatePanels(chestOpenConfirmPanels, false, false);
        RalreVoManager.SetStatePanels(chestRemoveResultPanels, false, false);
        RalreVoManager.SetStatePanels(chestRemoveConfirmPanels, false, false);
        RalreVoManager.SetStatePanels(noMoneyPanels, false, false);

        if (IgSingletonMonoBehaviour<IgNotificationUI>.isInstantiated)
        {
            IgSingletonMonoBehaviour<IgNotificationUI>.i.Enable(this);
        }
    }

    /// <summary>
    /// Adds the shop redirect to onHide and then hides, so the coins or gems shop opens only after
    /// the dialog has fully closed; it does nothing if the money panel singleton does not exist.
    /// </summary>
    void ToMoneyShop()
    {
        if (!IsShow)
        {
            return;
        }
        if (!IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated)
        {
            return;
        }
        onHide += () =>
            {
                if (moneyShopToGems)
                {
                    IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.i.onGemsShopClick();
                }
                else
                {
                    IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.i.onCoinsShopClick();
                }
            };
        HideStorage();
    }

    /// <summary>
    /// Acts only with a valid selection in STORAGE or OPENCONF. If the player cannot pay it goes to
    /// NOMONEY. A chest not priced in Money goes from STORAGE to OPENCONF. Otherwise it pays,
    /// rolls, grants and starts the animation.
    /// </summary>
    void OnOpenChest()
    {
        if (currentChestIndex < 0 || currentChestIndex >= chestButtons.Length)
        {
            return;
        }

        if (currentChestState != ChestState.STORAGE && currentChestState != ChestState.OPENCONF)
        {
            return;
        }

        IgCurrencyConverter.Price price = chestButtons[currentChestIndex].price;
        IgDatabase.Loot loot = chestButtons[currentChestIndex].loot;
        // The group currently on screen, which is hidden before the next one is shown.
        UIPanel[] panel = currentChestState == ChestState.STORAGE ? chestStoragePanels : chestOpenConfirmPanels;

        if (!IgCurrencyConverter.CheckCurrency(price))
        {
            currentChestState = ChestState.NOMONEY;
            // Chooses the shop ToMoneyShop will open: gems when the price is in gems, coins for
            // any other currency.
            moneyShopToGems = price.curr == IgCurrency.Gems;
            RalreVoManager.SetStatePanels(panel, false, false, ()=>
                    {
                        SetInformation(ChestState.NOMONEY, null, loot, price);
                        RalreVoManager.SetStatePanels(noMoneyPanels, true, false);
                    }
            );
            return;
        }

        // On the second press the state is already OPENCONF, so this check passes and the chest
        // opens; Money-priced chests never ask for confirmation.
        if (currentChestState == ChestState.STORAGE && price.curr != IgCurrency.Money)
        {
            currentChestState = ChestState.OPENCONF;
            RalreVoManager.SetStatePanels(chestStoragePanels, false, false, ()=>
                {
                    SetInformation(ChestState.OPENCONF, null, loot, price);
                    RalreVoManager.SetStatePanels(chestOpenConfirmPanels, true, false);
                }
            );
            return;
        }

        // Currency is spent and the state becomes RANDOM before the roll, so a second press
        // meanwhile fails the state check at the top.
        IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.OpenChest);
        currentChestState = ChestState.RANDOM;

        int limit = int.MaxValue;

        bool forceBetterItem = false;

        // One-time tutorial case: the hint is cleared right away, and only this roll is capped at
        // the player's maximum available unit level and forced toward a better item.
        if (IgSingletonClassic<IgPlayerProfile>.i.GetHint(IgPlayerProfile.TutorialHint.OPEN_CHEST_AFTER_DEFEAT))
        {
            IgSingletonClassic<IgPlayerProfile>.i.SetHint(IgPlayerProfile.TutorialHint.OPEN_CHEST_AFTER_DEFEAT, false);
            limit = IgSingletonClassic<IgPlayerProfile>.i.MaxAvailableUnitLevel();
            forceBetterItem = true;
        }

        // Holds an id only when at least two recent items from this chest all match and the first
        // is not empty. Example: ["a","a","a"] gives "a", ["a","b"] gives an empty string, and a
        // single entry gives an empty string because Length must exceed 1.
        string fixForceItemId = string.Empty;
        string[] _lastLootedItems = IgSingletonClassic<IgStats>.i.GetLastItemsFromChest(loot.id);
        if (_lastLootedItems != null && _lastLootedItems.Length > 1 && !string.IsNullOrEmpty(_lastLootedItems[0]))
        {
            fixForceItemId = _lastLootedItems[0];
            for (int i = 1; i < _lastLootedItems.Length; ++i)
            {
                if (fixForceItemId != _lastLootedItems[i])
                {
                    fixForceItemId = string.Empty;
                    break;
                }
            }
        }
        IgDatabase.ChestItem chestItem = loot.GetRandomItem(limit, forceBetterItem, fixForceItemId);
        // The roll is passed by ref, so this call can replace it before anything is granted.
        IgCurrencyConverter.CheckFirstOpenChest(loot, ref chestItem);
        // The reward is granted and the chest slot removed before the animation, so the profile
        // already holds the result whatever the player does while it plays.
        AddChestItemToProfile(chestItem, loot, currentChestIndex);
        RalreVoManager.SetStatePanels(panel, false, false, ()=>
            {
                SetInformation(ChestState.OPENEND, chestItem, loot, price);
                RalreVoManager.SetStatePanels(chestRandomPanels, true, false);
                StartRandom(chestItem, loot);
                // The close button is disabled during the animation; OnBackClick enables it again
                // when the stop button ends the RANDOM state.
                RalreVoManager.SetEnableEZGUI(closeButton.gameObject, false, true);
            }
        );
    }

    void StartRandom(IgDatabase.ChestItem chestItem, IgDatabase.Loot loot)
    {
        // The slots object is activated before StandartShow, which receives the already chosen
        // item id and the chest id to animate toward.
        Util.SetActiveSafe(slots.gameObject, true);
        slots.StandartShow(chestItem.id, loot.id);
    }

    /// <summary>
    /// Ends the slot animation; if the granted item was flagged as rare, the guide dialog is shown
    /// once and the flag is cleared.
    /// </summary>
    void StopRandom()
    {
        slots.StandartHide();
        if (gotRarItem)
        {
            gotRarItem = false;
            IgGuideDialog.ShowRarItem();
        }
    }

    /// <summary>
    /// Two steps: from STORAGE it only shows the removal confirmation, and from REMCONF it removes
    /// the selected chest.
    /// </summary>
    void OnRemoveChest()
    {
        if (currentChestIndex < 0 || currentChestIndex >= chestButtons.Length)
        {
            return;
        }

        if (currentChestState != ChestState.STORAGE && currentChestState != ChestState.REMCONF)
        {
            return;
        }

        IgDatabase.Loot loot = chestButtons[currentChestIndex].loot;
        IgCurrencyConverter.Price price = chestButtons[currentChestIndex].price;

        if (currentChestState == ChestState.STORAGE)
        {
            currentChestState = ChestState.REMCONF;
            RalreVoManager.SetStatePanels(chestStoragePanels, false, false, ()=>
            {
                SetInformation(ChestState.REMCONF, null, loot, price);
                RalreVoManager.SetStatePanels(chestRemoveConfirmPanels, true, false);
            }
            );
            return;
        }
        
        // An item is rolled only for display in the REMEND result; RemoveLootFromProfile grants
        // nothing.
        IgDatabase.ChestItem chestItem = loot.GetRandomItem(int.MaxValue, false, string.Empty);
        // Passed by ref, so this call can change which item the removal result shows.
        IgCurrencyConverter.CheckFirstRemoveChest(loot.id, ref chestItem);
        RemoveLootFromProfile(currentChestIndex);
        currentChestState = ChestState.REMEND;
        RalreVoManager.SetStatePanels(chestRemoveConfirmPanels, false, false, ()=>
            {
                SetInformation(ChestState.REMEND, chestItem, loot, price);
                RalreVoManager.SetStatePanels(chestRemoveResultPanels, true, false);
                RalreVoManager.PlayGUIAudioSource(soundLoseChest);
            }
        );
    }

    /// <summary>
    /// In RANDOM it ends the animation and shows the open result. In STORAGE, or when no chests are
    /// left, it closes the dialog. Any other state hides its group and returns to STORAGE.
    /// </summary>
    void OnBackClick()
    {
        if (!IsShow)
        {
            return;
        }

        if (currentChestState == ChestState.RANDOM)
        {
            StopRandom();
            currentChestState = ChestState.OPENEND;
            RalreVoManager.SetStatePanels(chestRandomPanels, false, false, () =>
                {
                    RalreVoManager.SetEnableEZGUI(closeButton.gameObject, true, true);
                    RalreVoManager.SetStatePanels(chestOpenResultPanels, true, false);
                    // Close is enabled again here, and the open sound plays only once the result
                    // panels begin to show.
                    RalreVoManager.PlayGUIAudioSource(soundOpenChest);
                }
            );
            return;
        }

        UIPanel[] panel = null;
        int count = IgSingletonClassic<IgPlayerProfile>.i.GetLootCount();
        // After the last chest is opened or removed, back closes the dialog instead of returning
        // to an empty storage view.
        if (count == 0 || currentChestState == ChestState.STORAGE)
        {
            HideStorage();
            return;
        }

        switch (currentChestState)
        {
            case ChestState.NOMONEY:
            {
                panel = noMoneyPanels;
                break;
            }
            case ChestState.OPENCONF:
            {
                panel = chestOpenConfirmPanels;
                break;   
            }
            case ChestState.OPENEND:
            {
                panel = chestOpenResultPanels;
                break;   
            }
            case ChestState.REMCONF:
            {
                panel = chestRemoveConfirmPanels;
                break;   
            }
            case ChestState.REMEND:
            {
                panel = chestRemoveResultPanels;
                break;   
            }
            case ChestState.RANDOM:
                StopRandom();
                panel = chestRandomPanels;
                break;
        }

        // The state becomes STORAGE at once, before the fade-out ends, so another back press
        // during the transition closes the dialog.
        currentChestState = ChestState.STORAGE;
        RalreVoManager.SetStatePanels(panel, false, false, ()=>
            {
                // SetInformation gets nulls here; its STORAGE branch only clears the widgets and
                // never reads them.
                SetInformation(ChestState.STORAGE, null, null, null);
                UpdateChestInfo();
                // If the selected slot is now empty (its chest was opened or removed), the best
                // remaining chest is selected; resetting to -1 stops UpdateTap from skipping it.
                if (currentChestIndex < 0 || currentChestIndex >= chestButtons.Length || 
                    string.IsNullOrEmpty(IgSingletonClassic<IgPlayerProfile>.i.loot(currentChestIndex)))
                {
                    currentChestIndex = -1;
                    UpdateTap(IgChestStorageButton.GetBetterLootIndex());
                }

                RalreVoManager.SetStatePanels(chestStoragePanels, true, false);
            }
        );
    }

    /// <summary>
    /// Callback for the background shown in ShowStorage, handled the same way as a back press.
    /// </summary>
    void OnFadeAction()
    {
        OnBackClick();
    }

    /// <summary>
    /// Returns item_level + 1, so level 0 shows as rank 1; an unknown id returns 0, while the
    /// callers clear a rank with -1.
    /// </summary>
    static int GetItemRank(string itemId)
    {
        IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(itemId);
        if (shopItem == null)
        {
            return 0;
        }
        return shopItem.item_level+1;
    }

    /// <summary>
    /// Every branch assigns each shared widget (title, description, four icons, three texts, two
    /// rank infos), so nothing from the previous state remains on screen. Every branch except
    /// STORAGE/RANDOM reads lo, pr or ci, so those must be set for it.
    /// </summary>
    void SetInformation(ChestState st, IgDatabase.ChestItem ci, IgDatabase.Loot lo, IgCurrencyConverter.Price pr)
    {
        switch (st)
        {
            case ChestState.STORAGE:
            case ChestState.RANDOM:
            {
                title.LocalizeSpace();
                description.LocalizeSpace();
                iconLeft.SetupEmptyIcon();
                iconRight.SetupEmptyIcon();
                iconCenter.SetupEmptyIcon();
                rankInfoLeft.Setup(-1);
                rankInfoCenter.Setup(-1);
                iconCenterSmall.SetupEmptyIcon();
                coinsTextLeft.Text = string.Empty;
                coinsTextRight.Text = string.Empty;
                coinsTextCenter.Text = string.Empty;
            }
                break;

            case ChestState.OPENCONF:
            case ChestState.REMCONF:
            {
                bool __isGUI_OPEN_CHEST = st == ChestState.OPENCONF;
                title.Localize(__isGUI_OPEN_CHEST ? IgLocTag.GUI_OPEN_CHEST : IgLocTag.GUI_REMOVECHEST);
                description.Localize(IgDatabase.GetChestDescTag(lo.id));
                iconLeft.SetupEmptyIcon();
                iconRight.SetupEmptyIcon();

                iconCenter.SetupChestIcon(lo.id);
                rankInfoLeft.Setup(-1);
                rankInfoCenter.Setup(-1);

                // A price of 0 shows no cost icon or number.
                if (pr.price == 0)
                {
                    iconCenterSmall.SetupEmptyIcon();
                    coinsTextCenter.Text = string.Empty;
                }
                else
                {
                    iconCenterSmall.SetupCurrencyIcon(pr.curr);
                    coinsTextCenter.Text = pr.price.ToString();
                }

                coinsTextLeft.Text = string.Empty;
                coinsTextRight.Text = string.Empty;
            }
                break;

            case ChestState.NOMONEY:
            {
                title.LocalizeSpace();

                iconLeft.SetupEmptyIcon();
                iconRight.SetupEmptyIcon();
                iconCenterSmall.SetupEmptyIcon();
                coinsTextLeft.Text = string.Empty;
                coinsTextRight.Text = string.Empty;

                if (pr.curr == IgCurrency.Gems)
                {
                    description.Localize(new IgLocalizationTag(GEMS_BANK_tag));
                }
                else
                {
                    description.Localize(new IgLocalizationTag(COINS_BANK_tag));
                }

                if (pr.curr == IgCurrency.Gems)
                {
                    iconCenter.SetupIcon("GEMS_SMALL");
                }
                else
                {
                    // The coin icon size follows the price through GetCoinsTag's thresholds.
                    iconCenter.SetupIcon(GetCoinsTag(pr.price));
                }

                rankInfoLeft.Setup(-1);
                rankInfoCenter.Setup(-1);

                // Shows the shortfall rather than the price: a 50-gem chest with 20 gems in the
                // profile shows 30.
                coinsTextCenter.Text = (pr.price - IgSingletonClassic<IgPlayerProfile>.i.GetCurrency(pr.curr)).ToString();
            }
                break;

            case ChestState.OPENEND:
            case ChestState.REMEND:
            {
                bool __isOPENEND = st == ChestState.OPENEND;
                // Coins and item id are computed for every type; CalculateLootChestType on the
                // rolled item's id picks which of them are shown.
                int coins = IgSingletonClassic<IgDatabase>.i.GetChestCoins(ci, lo);
                string item = IgSingletonClassic<IgDatabase>.i.GetChestItem(ci, lo);
                IgDatabase.LootChestType type = IgSingletonClassic<IgDatabase>.instance.CalculateLootChestType(ci.id);
                switch (type)
                {
                    // A type without its own case is shown as a coins reward.
                    default:
                    case IgDatabase.LootChestType.COINS:
                        {
                            iconCenter.SetupIcon(GetCoinsTag(coins));
                            // The "+ " prefix marks a gain on the open result; the removal result
                            // shows the bare number.
                            coinsTextCenter.Text = (__isOPENEND ? "+ " : string.Empty) + coins.ToString();

                            title.Localize(__isOPENEND ? IgLocTag.GUI_OPENCHEST_COINS_TITLE : IgLocTag.GUI_REMOVECHEST);
                            description.Localize(__isOPENEND ? IgLocTag.GUI_OPENCHEST_COINS : IgLocTag.GUI_REMOVECHEST_COINS);

                            iconLeft.SetupEmptyIcon();
                            iconRight.SetupEmptyIcon();
                            iconCenterSmall.SetupEmptyIcon();
                            coinsTextLeft.Text = string.Empty;
                            coinsTextRight.Text = string.Empty;
                            rankInfoLeft.Setup(-1);
                            rankInfoCenter.Setup(-1);
                        }
                        break;
                        
                    case IgDatabase.LootChestType.GEMS:
                        {
                            iconCenter.SetupIcon("GEMS_SMALL");
                            int count = 0;
                            // Only the two chest ids in these cases map to a configured gem count;
                            // any other id leaves count at 0 in this display.
                            switch (lo.id)
                            {
                                case "chest_green":
                                    count = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_green_gems;
                                    break;
                                case "chest_gold":
                                    count = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_gold_gems;
                                    break;
                            }

                            coinsTextCenter.Text = (__isOPENEND ? "+ " : string.Empty) + count.ToString();

                            title.Localize(__isOPENEND ? IgLocTag.GUI_OPENCHEST_GEMS_TITLE : IgLocTag.GUI_REMOVECHEST);
                            description.Localize(__isOPENEND ? IgLocTag.GUI_OPENCHEST_GEMS : IgLocTag.GUI_REMOVECHEST_GEMS);
                            iconLeft.SetupEmptyIcon();
                            iconRight.SetupEmptyIcon();
                            iconCenterSmall.SetupEmptyIcon();
                            coinsTextLeft.Text = string.Empty;
                            coinsTextRight.Text = string.Empty;
                            rankInfoLeft.Setup(-1);
                            rankInfoCenter.Setup(-1);
                        }
                        break;

                    case IgDatabase.LootChestType.ITEM:
                    {   
                        iconCenter.SetupIcon(item);
                        rankInfoCenter.Setup(GetItemRank(item));
                        rankInfoLeft.Setup(-1);
                        coinsTextCenter.Text = string.Empty;
                        // When opening, the item's name is the title; removal uses the generic
                        // removal title.
                        title.Localize(__isOPENEND ? IgDatabase.GetItemNameTag(item) : IgLocTag.GUI_REMOVECHEST);

                        if (__isOPENEND)
                        {
                            // Opening shows the item's raw skill description. Removal fills the
                            // localized template's {0} with the item's localized name.
                            description.SetText(IgSkillDescription.GetSkillRawDescString(item));
                        }
                        else
                        {
                            string descTag = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_REMOVECHEST_ITEM);
                            descTag = string.Format(descTag, IgSingletonClassic<IgLocalization>.i.GetString(IgDatabase.GetItemNameTag(item)));
                            description.SetText(descTag);
                        }

                        iconLeft.SetupEmptyIcon();
                        iconRight.SetupEmptyIcon();
                        iconCenterSmall.SetupEmptyIcon();
                        coinsTextLeft.Text = string.Empty;
                        coinsTextRight.Text = string.Empty;
                        break;
                    }
                    // Coins and an item together: the item with its rank on the left, the coins on
                    // the right, and the center left empty.
                    case IgDatabase.LootChestType.C_ITEM:
                    {   
                        iconLeft.SetupIcon(item);
                        coinsTextLeft.Text = string.Empty;
                        iconRight.SetupIcon(GetCoinsTag(coins));
                        coinsTextRight.Text = (__isOPENEND ? "+ " : string.Empty) + coins.ToString();

                        title.Localize(__isOPENEND ? IgDatabase.GetItemNameTag(item) : IgLocTag.GUI_REMOVECHEST);
                        
                        if (__isOPENEND)
                        {
                            description.Localize(IgLocTag.GUI_OPENCHEST_C_ITEM);
                        }
                        else
                        {
                            string descTag = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_REMOVECHEST_C_ITEM);
                            descTag = string.Format(descTag, IgSingletonClassic<IgLocalization>.i.GetString(IgDatabase.GetItemNameTag(item)));
                            description.SetText(descTag);
                        }

                        iconCenter.SetupEmptyIcon();
                        rankInfoLeft.Setup(GetItemRank(item));
                        rankInfoCenter.Setup(-1);
                        coinsTextCenter.Text = string.Empty;
                        iconCenterSmall.SetupEmptyIcon();
                        break;
                    }
                }
            }
                break;
        }
    }

    /// <summary>
    /// The thresholds are inclusive: 10000 gives COINS_SMALL, 10001 gives COINS_MED, 25000 gives
    /// COINS_LARGE, and anything above 30000 gives COINS_XL. Zero and negative counts give
    /// COINS_SMALL.
    /// </summary>
    public static string GetCoinsTag(int count)
    {
        if (count <= 10000)
        {
            return "COINS_SMALL";
        }
        if (count <= 20000)
        {
            return "COINS_MED";
        }
        if (count <= 30000)
        {
            return "COINS_LARGE";
        }
        if (count <= 60000)
        {
            return "COINS_XL";
        }
        return "COINS_XL";
    }

    /// <summary>
    /// Grants the reward through the static overload and flags items whose shop entry has buy
    /// false. It then fires ChestOpen with the slot's loot id and removes the slot. The event is
    /// built before RemoveLoot so that loot(indx) still returns the opened chest. money is reported
    /// only for Money rewards and is 0 for gems and items.
    /// </summary>
    public void AddChestItemToProfile(IgDatabase.ChestItem ci, IgDatabase.Loot lo, int indx)
    {
        IgCurrencyConverter.Price price;
        string item;
        AddChestItemToProfile(ci, lo, out price, out item);
        if (!string.IsNullOrEmpty(item))
        {
            IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(item);
            if (shopItem != null && !shopItem.buy)
            {
                gotRarItem = true;
            }
        }
        IgGameEvent.Fire(new IgGameEvent.ChestOpen()
            {
                id = IgSingletonClassic<IgPlayerProfile>.i.loot(indx), 
                lootId = lo.id, 
                money = price.curr == IgCurrency.Money ? price.price : 0, 
                item = item
            }
        );
        IgSingletonClassic<IgPlayerProfile>.i.RemoveLoot(indx);
    }

    /// <summary>
    /// Applies the reward to the profile and reports it. price holds Money and the coin count for
    /// COINS and C_ITEM, or Gems and the count for GEMS. For ITEM it stays a new default Price.
    /// item holds the id for ITEM and C_ITEM and is empty otherwise.
    /// </summary>
    public static void AddChestItemToProfile(IgDatabase.ChestItem ci, IgDatabase.Loot lo, out IgCurrencyConverter.Price price, out string item)
    {
        price = new IgCurrencyConverter.Price();
        item = string.Empty;
        int coins = IgSingletonClassic<IgDatabase>.i.GetChestCoins(ci, lo);
        string itemId = IgSingletonClassic<IgDatabase>.i.GetChestItem(ci, lo);
        IgDatabase.LootChestType type = IgSingletonClassic<IgDatabase>.instance.CalculateLootChestType(ci.id);
        switch (type)
        {
            default:
            case IgDatabase.LootChestType.COINS:
                price.curr = IgCurrency.Money;
                price.price = coins;
                IgSingletonClassic<IgPlayerProfile>.i.AddMoney(coins);
                break;
            case IgDatabase.LootChestType.GEMS:
                int count = 0;
                // A null loot, or any chest id other than the two configured ones, grants 1 gem.
                if (lo != null)
                {
                    switch (lo.id)
                    {
                        default:
                            count = 1;
                            break;
                        case "chest_green":
                            count = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_green_gems;
                            break;
                        case "chest_gold":
                            count = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_gold_gems;
                            break;
                    }
                }
                else
                {
                    count = 1;
                }
                price.curr = IgCurrency.Gems;
                price.price = count;
                IgSingletonClassic<IgPlayerProfile>.instance.AddGems(count);
                break;
            case IgDatabase.LootChestType.ITEM:
                item = itemId;
                // The item is added to the profile only if it exists in the shop database, but its
                // id is still returned in item either way.
                if (IgSingletonClassic<IgDatabase>.i.FindShopItemById(itemId) != null)
                {
                    IgSingletonClassic<IgPlayerProfile>.instance.AddShopItem(item);
                }
                break;
            case IgDatabase.LootChestType.C_ITEM:
                item = itemId;
                if (IgSingletonClassic<IgDatabase>.i.FindShopItemById(itemId) != null)
                {
                    IgSingletonClassic<IgPlayerProfile>.instance.AddShopItem(item);
                }

                // C_ITEM grants both the item and the coins.
                price.curr = IgCurrency.Money;
                price.price = coins;
                IgSingletonClassic<IgPlayerProfile>.instance.AddMoney(coins);
                break;
        }
        
    }

    /// <summary>
    /// Fires ChestLoss before RemoveLoot so the event can still read the chest id in that slot,
    /// then empties the slot.
    /// </summary>
    public static void RemoveLootFromProfile(int indx)
    {
        IgGameEvent.Fire(new IgGameEvent.ChestLoss()
            {
                id = IgSingletonClassic<IgPlayerProfile>.i.loot(indx),
                removed = true     
            }
        );
        IgSingletonClassic<IgPlayerProfile>.instance.RemoveLoot(indx);
    }

    /// <summary>
    /// One chest slot of the storage row. Initialization receives the prefab instance that Start
    /// created at placement and forwards its button clicks to onClick, passing the slot index.
    /// </summary>
    [Serializable]
    [ComponentsAllToGet]
    public class ChestButton : IgPrefabClassConstructor
    {
        public GameObject placement;

        /// <summary>
        /// Set by SetInfo for the slot's chest and read by OnOpenChest and OnRemoveChest; both are
        /// null when the slot is empty.
        /// </summary>
        [HideInInspector]
        public IgCurrencyConverter.Price price;
        [HideInInspector]
        public IgDatabase.Loot loot;

        RalreVoInputHelper button;
        [HideInInspector]
        public IgLocalized chestName;

        IgAutoSetupIcon chestIcon;
        IgAutoSetupIcon currIcon;
        SpriteText priseText;
        /// <summary>
        /// -1 until SetInfo runs, so earlier clicks carry an index that UpdateTap rejects.
        /// </summary>
        int _ind = -1;

        [GameObjectToGet]
        GameObject noChestObject;

        public System.Action<int> onClick;

        /// <summary>
        /// Runs the base setup on the created instance first, then subscribes the click forwarder;
        /// the base result is returned unchanged.
        /// </summary>
        public override bool Initialization(GameObject parent)
        {
            bool painited = base.Initialization(parent);

            button.Clicked += () =>
                {
                    if (onClick != null)
                    {
                        onClick(_ind);
                    }
                };

            return painited;
        }

        /// <summary>
        /// An empty slot blocks its button, shows noChestObject and clears loot and price. A chest
        /// with a zero price shows no price icon or text.
        /// </summary>
        public void SetInfo(int ind)
        {
            _ind = ind;
            string id = IgSingletonClassic<IgPlayerProfile>.i.loot(ind);
            bool hasChest = !string.IsNullOrEmpty(id);
            button.block = !hasChest;
            chestName.Localize(hasChest ? IgDatabase.GetChestNameTag(id) : IgLocalizationTag.space);
            RalreVoManager.SetEnableEZGUI(noChestObject, !hasChest);
            chestIcon.SetupChestIcon(hasChest ? id : IgAutoSetupIcon.empty_tag);
            loot = hasChest ? IgSingletonClassic<IgDatabase>.i.GetLootByIndex(id) : null;
            price = hasChest ? IgCurrencyConverter.GetChestOpenPrice(loot) : null;
            if (price == null || price.price == 0)
            {
                currIcon.SetupEmptyIcon();
                priseText.Text = string.Empty;
            }
            else
            {
                currIcon.SetupCurrencyIcon(price.curr);
                priseText.Text = price.price.ToString();
            }
        }

        /// <summary>
        /// Only this button's highlight changes; UpdateTap calls it on every button so that just
        /// one stays highlighted.
        /// </summary>
        public void SetTap(bool tap)
        {
            button.Tap = tap;
        }
    }
}
