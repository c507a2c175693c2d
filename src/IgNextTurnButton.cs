using System;
using UnityEngine;

/// <summary>
/// The end-turn button of the battle screen. Pressing it opens a confirmation balloon; tapping the
/// balloon runs balloonAction (ending the turn unless a script put another action there, as the
/// tutorials do to offer skipping). The button is hidden while any disabler holds it. The skip
/// button of the enemy's turn sits beside it.
/// </summary>
public class IgNextTurnButton : MonoBehaviour
{
	public UIPanel panel;
	public RalreVoInputHelper button;

	public UIPanel confirmationPanel;
	public RalreVoInputHelper confirmationButton;

	public UIPanel skipAiPanel;

	[NonSerialized]
	public Action balloonAction;

	readonly IgLocker disabled = new IgLocker();
	bool wasStarted = false;
	bool confirmationShown = false;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (button != null)
			button.Clicked = ShowConfirmation;
		if (confirmationButton != null)
			confirmationButton.Clicked = OnConfirm;
		if (confirmationPanel != null)
			confirmationPanel.DismissImmediate();
		if (skipAiPanel != null)
			skipAiPanel.DismissImmediate();
	}

	public void Disable(object disabler)
	{
		if (!disabled.Lock(disabler))
			return;

		HideConfirmation();
		if (panel != null)
			panel.Dismiss();
	}

	public void Enable(object disabler)
	{
		if (!disabled.Unlock(disabler))
			return;

		if (panel != null)
			panel.BringIn();
	}

	void ShowConfirmation()
	{
		// While a tutorial holds the turn, a press that would end it opens nothing (a script's own action still does).
		if (disabled || confirmationShown || (balloonAction == null && IgTutorialHacks.blockNextTurn))
			return;

		confirmationShown = true;
		if (confirmationPanel != null)
			confirmationPanel.BringIn();
	}

	public void HideConfirmation()
	{
		if (!wasStarted)
			Start();
		if (!confirmationShown)
			return;

		confirmationShown = false;
		if (confirmationPanel != null)
			confirmationPanel.Dismiss();
	}

	void OnConfirm()
	{
		if (!confirmationShown)
			return;

		HideConfirmation();
		if (balloonAction != null)
			balloonAction();
		else if (IgSingletonMonoBehaviour<IgGame>.isInstantiated)
			IgSingletonMonoBehaviour<IgGame>.i.OnNextTurn();
	}

	public void HideSkipAiButton()
	{
		if (skipAiPanel != null)
			skipAiPanel.Dismiss();
	}
}
