/*
 * Shows the defeat panel during combat and hides the other combat controls while it is up, passing
 * itself as the owner key to each hide and disable call. Confirming on the button dismisses the
 * panel and starts mission defeat only after the dismissal finishes. Locking can hide the panel
 * without changing IsShow.
 */
using System;
using UnityEngine;

public class IgDefeatBox : IgSingletonMonoBehaviour<IgDefeatBox>
{
	[SerializeField] UIPanel panel = null;
	[SerializeField] RalreVoInputHelper button = null;
	
	public Action onDefeat;

	IgLocker panelLocker = new IgLocker();
	
	bool wasStarted = false;
	
	public bool IsShow { get; private set; }

	/// <summary>
	/// Guarded so Show can run this first when it is called before Unity's Start.
	/// </summary>
	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		IsShow = false;
		panel.DismissImmediate();
	}

	public void Show()
	{
		if (!wasStarted)
			Start();
		if (this.IsShow)
			return;
		this.IsShow = true;
		button.Clicked = OnDefeat;
		panel.BringIn();
		IgCombatUI.i.HideUnitActions(this);
		IgCombatUI.i.HideTaskPanel(this);
		IgCombatUI.i.HideCounterPanel(this);
		IgCombatUI.i.NextTurnButton.Disable(this);
		IgCombatUI.i.DisableSceneActions(this);

		// Opens the items panel and starts a coroutine that advises the phoenix item; Hide stops
		// it with StopAllCoroutines.
		var itemsPanel = IgCombatUI.i.ItemsPanel;
		itemsPanel.StandartShowHide(IgItemGamePlay.PanelState.OPENED);
		StartCoroutine(itemsPanel.ShowAdviceItem(IgDatabase.ShopItem.i_phoenix, true, true));
	}

	public void Hide()
	{
		if (!this.IsShow)
			return;
		IgCombatUI.i.CheckHideItemsPanel();

		this.IsShow = false;
		panel.Dismiss();
		IgCombatUI.i.ShowUnitActions(this);
		IgCombatUI.i.ShowTaskPanel(this);
		IgCombatUI.i.ShowCounterPanel(this);
		IgCombatUI.i.NextTurnButton.Enable(this);
		IgCombatUI.i.EnableSceneActions(this);

		StopAllCoroutines();

		IgCombatUI.i.ItemsPanel.HideItemArrow();
	}
	
	/// <summary>
	/// While locked the panel is dismissed but IsShow stays true, so the matching unlock brings it
	/// back.
	/// </summary>
	public void LockPanel(object disabler)
	{
		if (panelLocker.Lock(disabler))
		{
			if (this.IsShow)
			panel.Dismiss();
		}
	}
	
	public void UnlockPanel(object disabler)
	{
		if (panelLocker.Unlock(disabler))
		{
			if (this.IsShow)
			panel.BringIn();
		}
	}
	
	/// <summary>
	/// Defeat is triggered from the panel's onDismissed event, so it runs only after the dismissal
	/// that Hide starts has finished.
	/// </summary>
	void OnDefeat()
	{
		panel.onDismissed += delegate()
		{
			IgGame.i.DefeatMission();
		};
		this.Hide();
	}
}
