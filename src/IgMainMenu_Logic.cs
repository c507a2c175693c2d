/*
 * Switches the menu between the main demo screen, the missions and team views, the coins and gems
 * shops and the item shop. LateUpdate does the one-time wiring on the first frame and picks the
 * opening screen. After that, each transition hides the current view, locks input and raises
 * isFading, then uses Invoke to show the next view after a delay and to lower isFading after 0.8
 * s. state records the screen on display, stateMainBack records whichever of missions or team the
 * player was last on, and backToState records where a currency shop returns to. Callbacks from
 * sub-panels and shops lead back into these transition methods.
 */
using System;
using UnityEngine;

public class IgMainMenu_Logic : IgSingletonMonoBehaviour<IgMainMenu_Logic> {
	/// <summary>
	/// Delay in seconds before the incoming view is shown, so the outgoing view can hide first;
	/// input stays locked for the longer 0.8 s.
	/// </summary>
	const float time_fading_const = 0.4f;
	public IgTeam_Logic teamLogic;
	public IgMissions_Logic missionsLogic;
	public IgDemoMainMenu_Logic demoLogic;
	public GameObject notification_place;
	IgNotificationUI notification;
	public UIPanel[] noMainPanels;
	public Action onShopClose;
	public enum SCREEN {
		MAIN,
		MISSIONS,
		TEAM,
		COINS_SHOP,
		GEMS_SHOP,
		ITEMS_SHOP,
	};
	/// <summary>
	/// Only ever MISSIONS or TEAM; ShowItemShop and HideItemShop read it to know which view to hide
	/// and later restore.
	/// </summary>
	SCREEN stateMainBack = SCREEN.MISSIONS;
	public SCREEN state;
	/// <summary>
	/// Screen a coins or gems shop returns to when it closes; moving from one shop to the other
	/// keeps the earlier value.
	/// </summary>
	public SCREEN backToState;
	/// <summary>
	/// Lets LateUpdate run its setup once, on the first frame, after Start has run.
	/// </summary>
	bool wasStarted;
	void Start() {
		
		IgDebug.Timer("menu").Checkpoint("Start Bgn");
		IgDatabase dbs = IgDatabase.instance;
		IgPlayerProfile profile = IgPlayerProfile.instance;
		IgLocalization local = IgLocalization.instance;
		IgAchievementsManager achive = IgAchievementsManager.instance;
		IgChallengesManager.i.UpdateProfileChallengesList();
		IgUpdater.i.Request();
		
		IgDebug.Timer("menu").Checkpoint("Start End");
		IgAudioManager.i.EnableSfxSounds();
	}
	
	void LateUpdate() {
		if (wasStarted) return;
		wasStarted = true;
		if (IgMainMenu_Logic_MoneyGemsPanel.isInstantiated) {
			IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick =
				() => {
					ShowShop(IgCurrency.Money);
				};
			IgMainMenu_Logic_MoneyGemsPanel.instance.onGemsShopClick =
				() => {
					ShowShop(IgCurrency.Gems);
				};
		}
		demoLogic.Start();
		demoLogic.OnClickPlay = GoToMissions;
		// Takes the first IgNotificationUI under notification_place, inactive ones included; the
		// [0] throws if there is none.
		notification = notification_place.GetComponentsInChildren<IgNotificationUI>(true)[0];
		notification.Disable(this);
		// Subscribes to new achievements, then queues any already earned but not yet shown;
		// OnDestroy removes this handler.
		IgAchievementsManager.i.onAchievement += AchievementNotification;
		IgAchievementsManager.i.ForeachUnshown(AchievementNotification);
		if (IgChallengePanel.isInstantiated) {
			IgChallengePanel.instance.ChangeStateCallBack = ChallengeButtonClick;
		}
		IgLoadingUI.i.onDismissed += () => {
			IgLoadingUI.i.SwitchArtMode(false);
		};
		// With no mission parameters, or before the first tutorial is complete, the menu opens on
		// the main screen; otherwise it opens straight on missions, sets the same callbacks
		// GoToMissions sets and enables notifications after 1.4 s.
		if (IgMissionLoader.Parameters == null || !IgPlayerProfile.i.IsFirstTutorialComplete()) {
			state = SCREEN.MAIN;
			IgLoadingUI.instance.Invoke("Dismiss", 0.9f);
			demoLogic.Invoke("Show", 0.9f);
			HideNoMainGeneralElements(true, true);
			teamLogic.HideTeam();
			missionsLogic.HideMissions();
		} else {
			state = SCREEN.MISSIONS;
			stateMainBack = SCREEN.MISSIONS;
			demoLogic.wasfirst = true;
			IgLoadingUI.instance.Invoke("Dismiss", 0.9f);
			HideNoMainGeneralElements(true, true);
			teamLogic.HideTeam();
			demoLogic.Hide();
			missionsLogic.MissionsNextClick = GoToTeam;
			missionsLogic.MissionBackClick = BackFromMissions;
			missionsLogic.Invoke("ShowMissions", 0.9f);
			Invoke("ShowNoMainGeneralElements", 0.9f);
			Invoke("EnableNotifications", 1.4f);
		}
		if (IgGameOptions.isInstantiated && IgGameOptions.i.saveInICloud) {
			Invoke("LoginToGameService", 0.9f);
		}
		if (!IgAudioManager.instance.isPlaying) {
			IgAudioManager.instance.Play(IgAudioManager.TypeSound.Menu);
		}
	}

	void LoginToGameService() {
		StartCoroutine(IgGooglePlayGameService.i.LoginOnStart());
	}

	/// <summary>
	/// Count of running transitions: each transition adds one and schedules OutFade to remove it
	/// 0.8 s later. While it is non-zero, new transitions and the cloud dialog are refused.
	/// </summary>
	int isFading;

	void OutFade() {
		isFading--;
	}
	void BackFromTeam() {
		// Ignores clicks during a running transition so that two fades never overlap.
		if (isFading != 0) return;
		state = SCREEN.MISSIONS;
		stateMainBack = SCREEN.MISSIONS;
		UIManager.instance.LockInput();
		isFading++;
		teamLogic.HideTeam();
		missionsLogic.Invoke("ShowMissions", time_fading_const);
		UIManager.instance.Invoke("UnlockInput", 0.8f);
		Invoke("OutFade", 0.8f);
		if (IgChallengePanel.isInstantiated) {
			IgChallengePanel.instance.HideChallengePanel(true);
		}
	}
	void GoToTeam() {
		if (isFading != 0) return;
		state = SCREEN.TEAM;
		stateMainBack = SCREEN.TEAM;
		UIManager.instance.LockInput();
		isFading++;
		// Re-registered on every visit so the team view's back action leads back to missions.
		teamLogic.backFromTeam = BackFromTeam;
		missionsLogic.HideMissions();
		teamLogic.Invoke("ShowTeam", time_fading_const);
		UIManager.instance.Invoke("UnlockInput", 0.8f);
		Invoke("OutFade", 0.8f);
		if (IgChallengePanel.isInstantiated) {
			IgChallengePanel.instance.HideChallengePanel(true);
		}
	}
	void GoToMissions() {
		if (isFading != 0) return;
		state = SCREEN.MISSIONS;
		stateMainBack = SCREEN.MISSIONS;
		UIManager.instance.LockInput();
		isFading++;
		missionsLogic.MissionsNextClick = GoToTeam;
		missionsLogic.MissionBackClick = BackFromMissions;
		demoLogic.Hide();
		missionsLogic.Invoke("ShowMissions", time_fading_const);
		Invoke("ShowNoMainGeneralElements", time_fading_const);
		UIManager.instance.Invoke("UnlockInput", 0.8f);
		Invoke("OutFade", 0.8f);
		Invoke("EnableNotifications", 0.8f);
	}
	/// <summary>
	/// Hides missions here, because ReturnToMain leaves hiding the current view to its caller.
	/// </summary>
	void BackFromMissions() {
		if (isFading != 0) return;
		missionsLogic.HideMissions();
		ReturnToMain();
	}

	/// <summary>
	/// Shared tail for every return to main; callers check isFading and hide their own view first.
	/// stateMainBack is kept, so the item shop still knows the last missions-or-team view.
	/// </summary>
	private void ReturnToMain() {
		state = SCREEN.MAIN;
		UIManager.instance.LockInput();
		isFading++;
		demoLogic.Invoke("Show",time_fading_const);
		HideNoMainGeneralElements(true, true);
		UIManager.instance.Invoke("UnlockInput", 0.8f);
		Invoke("OutFade", 0.8f);
		// Notifications are disabled on main and re-enabled by GoToMissions or
		// EnableNotifications.
		notification.Disable(this);
	}

	void BackFromTeamToMain() {
		if (isFading != 0) return;
		teamLogic.HideTeam();
		if (IgChallengePanel.isInstantiated) {
			IgChallengePanel.instance.HideChallengePanel();
		}
		ReturnToMain();
	}
	void BackFromShopToMain() {
		if (isFading != 0) return;
		ReturnToMain();
	}
	/// <summary>
	/// ShowShop and ShowItemShop pass hidemoneypanel false so the money/gems panel stays up.
	/// hideChest false would show the chest button, but every call here passes true.
	/// </summary>
	void HideNoMainGeneralElements(bool hidemoneypanel, bool hideChest) {
		for (int i = 0; i < noMainPanels.Length; i++) {
            noMainPanels[i].Dismiss();
		}
		if (IgMainMenu_Logic_MoneyGemsPanel.isInstantiated && hidemoneypanel) {
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartHide();
		}
		if (IgEnergyPanel.isInstantiated) {
			IgEnergyPanel.i.Hide();
		}
		if (IgChallengePanel.isInstantiated) {
			IgChallengePanel.instance.HideChallengeButton();
			IgChallengePanel.instance.HideChallengePanel();
		}
		if (IgChestStorageButton.isInstantiated) {
			if (hideChest) {
				IgChestStorageButton.i.Hide();
			} else {
				IgChestStorageButton.i.Show();
			}
		}
		if (IgShopItemButton.isInstantiated) {
			IgShopItemButton.i.StandartHide();
		}
	}

	void ShowNoMainGeneralElements() {
		for (int i = 0; i < noMainPanels.Length; i++) {
			// Panels named "btn" are dismissed on hide but are not brought back here.
			if (noMainPanels[i].name != "btn") {
				noMainPanels[i].BringIn();
			}
		}
		if (IgMainMenu_Logic_MoneyGemsPanel.isInstantiated) {
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartShow();
		}
		if (IgChallengePanel.isInstantiated) {
			IgChallengePanel.instance.ShowChallengeButton();
		}
		if (IgChestStorageButton.isInstantiated) {
			IgChestStorageButton.i.Show();
		}
		if (IgShopItemButton.isInstantiated) {
			IgShopItemButton.i.StandartShow();
		}
		if (IgEnergyPanel.isInstantiated) {
			IgEnergyPanel.i.Show();
		}
	}
	/// <summary>
	/// Gems opens IgMoneyShop and Money opens IgExchangeUI; if that shop is missing or already
	/// open, objShop stays null and the method returns before changing anything.
	/// </summary>
	void ShowShop(IgCurrency curr) {
		if (isFading != 0) return;
		SCREEN newState = state;
		MonoBehaviour objShop = null;
		switch (curr) {
		case IgCurrency.Gems:
			if (IgMoneyShop.isInstantiated && state != SCREEN.GEMS_SHOP) {
				// Example: opening coins from TEAM sets backToState to TEAM; opening gems from
				// there keeps TEAM, so closing gems goes back to the team view.
				backToState = state != SCREEN.COINS_SHOP ? state : backToState;
				newState = SCREEN.GEMS_SHOP;
				objShop = IgMoneyShop.instance;
				IgMoneyShop.instance.onClose = BackFromMoneyShop;
			}
			break;
		case IgCurrency.Money:
			if (IgExchangeUI.isInstantiated && state != SCREEN.COINS_SHOP) {
				backToState = state != SCREEN.GEMS_SHOP ? state : backToState;
				newState = SCREEN.COINS_SHOP;
				objShop = IgExchangeUI.instance;
				IgExchangeUI.instance.onClose = BackFromMoneyShop;
			}
			break;
		default:
			return;
		}
		if (objShop == null) return;
		IgNotificationUI.instance.Disable(this);
		UIManager.instance.LockInput();
		isFading++;
		// Hides whatever is showing now. At this point state still holds the old screen and newState
		// holds the target.
		switch(state) {
		case SCREEN.TEAM:
			teamLogic.HideTeam();
			break;
		case SCREEN.MISSIONS:
			missionsLogic.HideMissions();
			break;
		case SCREEN.COINS_SHOP:
			IgExchangeUI.i.Hide(false);
			break;
		case SCREEN.GEMS_SHOP:
			IgMoneyShop.i.Hide(false);
			break;
		case SCREEN.ITEMS_SHOP:
			IgShopItemButton.i.shop.StandartHide(true, false);
			break;	
		}
		objShop.Invoke("Show", time_fading_const);
		// state changes only after the switch above has hidden the old screen.
		state = newState;
		UIManager.instance.Invoke("UnlockInput", 0.8f);
		Invoke("OutFade", 0.8f);
		HideNoMainGeneralElements(false, true);
	}
	/// <summary>
	/// Waits for the current view's panel to finish dismissing; ImmediateShowItemShop then opens
	/// the shop.
	/// </summary>
	public void ShowItemShop() {
		HideNoMainGeneralElements(false, true);
		if (stateMainBack == SCREEN.MISSIONS) {
			missionsLogic.allpackspanel.onDismissed += ImmediateShowItemShop;
			missionsLogic.HideMissions();
		}
		else if (stateMainBack == SCREEN.TEAM) {
			teamLogic.iconList.parentPanel.onDismissed += ImmediateShowItemShop;
			teamLogic.HideTeam();
		}
	}
	void ImmediateShowItemShop() {
		state = SCREEN.ITEMS_SHOP;
		// HideItemShop is passed as the shop's close callback.
		IgShopItemButton.i.shop.StandartShow(HideItemShop);
	}
	public void HideItemShop() {
		// Returns to whichever of missions or team was hidden for the item shop; GoToMissions and
		// GoToTeam also restore that view's callbacks.
		state = stateMainBack;
		if (state == SCREEN.MISSIONS) {
			Invoke("ShowNoMainGeneralElements", time_fading_const);
			GoToMissions();
		}
		else if (state == SCREEN.TEAM) {
			Invoke("ShowNoMainGeneralElements", time_fading_const);
			GoToTeam();
		}
	}
	/// <summary>
	/// Close callback for both currency shops, routed by backToState. MAIN goes through
	/// ReturnToMain, and ITEMS_SHOP reopens the item shop without a transition.
	/// </summary>
	public void BackFromMoneyShop() {
		IgNotificationUI.instance.Enable(this);
		{
			switch (backToState) {
			case SCREEN.MAIN:
				BackFromShopToMain();
				break;
			case SCREEN.MISSIONS:
				GoToMissions();
				Invoke("ShowNoMainGeneralElements", time_fading_const);
				break;
			case SCREEN.TEAM:
				GoToTeam();
				Invoke("ShowNoMainGeneralElements", time_fading_const);
				break;
			case SCREEN.ITEMS_SHOP:
				Invoke("ImmediateShowItemShop", time_fading_const);
				break;
			default:
				break;
			}
		}
		Invoke("OnShopClose", time_fading_const);
	}

	/// <summary>
	/// One-shot: the action is cleared after it runs, so a caller must set it again for each shop
	/// opening.
	/// </summary>
	void OnShopClose() {
		if (onShopClose != null) {
			onShopClose();
		}
		onShopClose = null;
	}

	void ChallengeButtonClick(IgChallengePanel.StateOther st) {
		switch(state) {
		case SCREEN.MISSIONS:
			missionsLogic.ChallengeClick();
			break;
		case SCREEN.TEAM:
			teamLogic.ChallengeClick();
			break;
		}
	}
	
	/// <summary>
	/// False during any transition. Otherwise main and team defer to their idle flags, missions and
	/// both currency shops allow the dialog, and the item shop does not.
	/// </summary>
	public bool canShowCloudDialog {
		get {
			if (isFading != 0) return false;
			switch (state) {
			case SCREEN.MAIN:
				return demoLogic.isIdle;
			case SCREEN.MISSIONS:
				return true;
			case SCREEN.TEAM:
				return teamLogic.isIdle;
			case SCREEN.COINS_SHOP:
			case SCREEN.GEMS_SHOP:
				return true;
			default:
				return false;
			}
		}
	}
	
	/// <summary>
	/// After a profile change, missions and team go back to main. The currency shops get
	/// backToState MAIN and BackFromMoneyShop as onClose before they are hidden, so their close
	/// lands on main.
	/// </summary>
	public void UpdateMenuAfterProfileChange() {
		teamLogic.OnChangeProfile();
		switch (state) {
		case SCREEN.MAIN:
			demoLogic.ReturnToMainState();
			break;
		case SCREEN.MISSIONS:
			BackFromMissions();
			break;
		case SCREEN.TEAM:
			BackFromTeamToMain();
			break;
		case SCREEN.GEMS_SHOP:
			backToState = SCREEN.MAIN;
			IgMoneyShop.instance.onClose = BackFromMoneyShop;
			IgMoneyShop.instance.Hide(true);
			break;
		case SCREEN.COINS_SHOP:
			backToState = SCREEN.MAIN;
			IgExchangeUI.instance.onClose = BackFromMoneyShop;
			IgExchangeUI.instance.Hide(true);
			break;
		}

	}
	
	void EnableNotifications() {
		notification.Enable(this);
	}
	void AchievementNotification(IgAchievementInfo a) {
		// The achievement is marked shown by its idx only when the notification invokes this
		// callback.
		notification.Add(a, () => { IgAchievementsManager.i.SetShown(a.idx); });
	}
	public override void OnDestroy() {
		// Removes the handler added in LateUpdate.
		IgAchievementsManager.i.onAchievement -= AchievementNotification;
		base.OnDestroy();
	}
}
