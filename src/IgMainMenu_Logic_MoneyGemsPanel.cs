/*
 * Singleton panel that shows the player's coins and gems, raises shop callbacks from its buttons,
 * and triggers low-currency tutorial dialogs. Start subscribes to IgPlayerProfile.onChangeMoney
 * and OnDestroy unsubscribes; wasStarted lets StandartShow run Start early without a second
 * subscription. Spending refreshes the counters at once, but gains are deferred to LateUpdate,
 * which waits while the chest storage is in the RANDOM or OPENCONF state or input is blocked.
 */
using UnityEngine;
using System;

public class IgMainMenu_Logic_MoneyGemsPanel : IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>
{
	public SpriteText coins_count;
	public SpriteText gems_count;
	public RalreVoInputHelper btn_coins;
	public RalreVoInputHelper btn_gems;
	public UIPanel parentPanel;
	
	private bool wasStarted;
	public bool isShow {get; private set;}
	
	public Action onCoinsShopClick;
	public Action onGemsShopClick;
	
	/// <summary>
	/// Ignored while the panel is hidden.
	/// </summary>
	public void OnCurrencyClick(IgCurrency curr)
	{
		if (!isShow) return;
		if (curr == IgCurrency.Gems)
			if (onGemsShopClick != null) onGemsShopClick();
		if (curr == IgCurrency.Money)
			if (onCoinsShopClick != null) onCoinsShopClick();
	}
	
	public void Start()
	{
		if (wasStarted)
			return;
		
		wasStarted = true;
		
		IgPlayerProfile.instance.onChangeMoney += NeedUpdateInfo;
		IgPlayerProfile.instance.onChangeMoney += CheckTutorial;
		
		// The button handlers call the shop callbacks whether or not the panel is shown.
		btn_coins.Clicked += delegate { 
			if (onCoinsShopClick != null) onCoinsShopClick();
		}; 
		btn_gems.Clicked += delegate { 
			if (onGemsShopClick != null) onGemsShopClick();
		};
		
		RalreVoManager.SetEnableEZGUI(btn_coins, true);
		
		// The panel starts hidden, with no dismiss animation.
		parentPanel.DismissImmediate();
	}
	
	public override void OnDestroy()
	{
		if (IgPlayerProfile.isInstantiated)
		{
			IgPlayerProfile.instance.onChangeMoney -= NeedUpdateInfo;
			IgPlayerProfile.instance.onChangeMoney -= CheckTutorial;
		}
		
		base.OnDestroy();
	}
	
	private void NeedUpdateInfo(int val, IgCurrency curr)
	{
		// A zero change is ignored. Decreases refresh at once; increases only set the flag for
		// LateUpdate.
		if (val == 0) return;
		if (val < 0)
		{
			UpdateInfo();
		}
		else
		{
			needUpdateInfo = true;
		}
	}
	private bool needUpdateInfo = false;
	
	private void LateUpdate()
	{
		if (!needUpdateInfo)
			return;
		// Returning here leaves the flag set, so the refresh is retried next frame.
		if (IgChestStorageButton.isInstantiated && IgChestStorageButton.i.storage != null)
		{
			if (IgChestStorageButton.i.storage.currentChestState == IgChestStorage.ChestState.RANDOM ||
				IgChestStorageButton.i.storage.currentChestState == IgChestStorage.ChestState.OPENCONF)
				return;
		}
		if (UIManager.IsInstantiated && UIManager.instance.blockInput)
			return;
		
		UpdateInfo();
	}
	
	private void UpdateInfo()
	{
		needUpdateInfo = false;
		
		string money;
		// Large values are shown in whole thousands through integer division: 1234567 coins give
		// "1234 k", and 1500 gems give "1 k".
		if (IgPlayerProfile.instance.money > 999999)
			money = (IgPlayerProfile.instance.money / 1000) + " k";
		else 
			money = IgPlayerProfile.instance.money.ToString();
		
		// Size 46 is tried first; size 36 is used when CheckTextFit reports a value above 1 for
		// the string.
		coins_count.SetCharacterSize(46);
		if (coins_count.CheckTextFit(money)>1)
			coins_count.SetCharacterSize(36);
		coins_count.Text = money;
		
		if (IgPlayerProfile.instance.gems > 999)
			gems_count.Text = (IgPlayerProfile.instance.gems / 1000) + " k";
		else 
			gems_count.Text = IgPlayerProfile.instance.gems.ToString();
		
		
		// Both buttons are blocked unless IgGuideDialog.IsMoneyShopOpen returns true.
		btn_coins.block = btn_gems.block = !IgGuideDialog.IsMoneyShopOpen();
		
	}
	
	/// <summary>
	/// For each currency, nothing happens once its _SHOW hint is set. Before that, the low hint is
	/// set when the balance reaches low_coins or low_gems. Afterwards, amounts spent accumulate in
	/// the check counter, and once it reaches the check threshold, the dialog points at the button
	/// while the panel is shown and the exchange UI is not. For example, with low_coins_check 500,
	/// spends of 300 then 250 reach 550 and show it. The else branch handles every currency other
	/// than Money.
	/// </summary>
	private void CheckTutorial(int m, IgCurrency curr)
	{
		if (!IgGuideDialog.IsMoneyShopOpen())
			return;
		
		if (curr == IgCurrency.Money)
		{
			if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEY_LOWCOINS_SHOW))
			{
				return;
			}
			else if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEY_LOWCOINS))
			{
				if (m<0)
					IgPlayerProfile.instance.AddHintValue(IgPlayerProfile.TutorialHintValue.MONEY_LOWCOINS_CHECK, -m);
			}
			else if (IgPlayerProfile.instance.money >= IgDatabase.instance.GetGeneralVariables().low_coins)
				IgPlayerProfile.instance.SetHint(IgPlayerProfile.TutorialHint.MONEY_LOWCOINS);
			
			if (!isShow) return;
			if (IgExchangeUI.i.isShow) return;
			if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEY_LOWCOINS) && 
				IgPlayerProfile.instance.GetHintValue(IgPlayerProfile.TutorialHintValue.MONEY_LOWCOINS_CHECK)>=IgDatabase.instance.GetGeneralVariables().low_coins_check )
			{
				IgGuideDialog.ShowLowCoins(btn_coins, btn_coins.gameObject.collider);
			}
		}
		else
		{
			if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEY_LOWGEMS_SHOW))
			{
				return;
			}
			else if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEY_LOWGEMS))
			{
				if (m<0)
					IgPlayerProfile.instance.AddHintValue(IgPlayerProfile.TutorialHintValue.MONEY_LOWGEMS_CHECK, -m);
			}
			else if (IgPlayerProfile.instance.gems >= IgDatabase.instance.GetGeneralVariables().low_gems)
				IgPlayerProfile.instance.SetHint(IgPlayerProfile.TutorialHint.MONEY_LOWGEMS);
			
			
			if (!isShow) return;
			if (IgExchangeUI.i.isShow) return;
			if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.MONEY_LOWGEMS) && 
				IgPlayerProfile.instance.GetHintValue(IgPlayerProfile.TutorialHintValue.MONEY_LOWGEMS_CHECK)>=IgDatabase.instance.GetGeneralVariables().low_gems_check )
			{
				IgGuideDialog.ShowLowGems(btn_gems, btn_gems.gameObject.collider);
			}
		}
		
	}
	
	/// <summary>
	/// Start is called here because StandartShow may run before Unity's own Start.
	/// </summary>
	public void StandartShow()
	{
		if (!wasStarted)
			Start();
		
		isShow = true;
		UpdateInfo();
		parentPanel.BringIn();
	}
	
	public void StandartHide()
	{
		isShow = false;
		parentPanel.Dismiss();
	}
	
}
