using System;
using UnityEngine;

/// <summary>
/// The menus' challenge button and the panel it opens with the current challenges. CurrentState
/// tells whether the panel is out (SHOW) or in (HIDE); each click of the button turns it over and
/// then tells ChangeStateCallBack the new state, so the screen can hide or bring back what the
/// panel covers.
/// </summary>
public class IgChallengePanel : IgSingletonMonoBehaviour<IgChallengePanel>
{
	public enum StateOther
	{
		HIDE,
		SHOW
	}

	public UIPanel buttonPanel;
	public RalreVoInputHelper button;
	public UIPanel challengePanel;
	public IgLocalized[] rows = new IgLocalized[0];

	public Action<StateOther> ChangeStateCallBack;

	StateOther state = StateOther.HIDE;
	bool wasStarted;

	public StateOther CurrentState
	{
		get { return state; }
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (button != null)
			button.Clicked += OnButtonClick;
		if (challengePanel != null && state == StateOther.HIDE)
			challengePanel.DismissImmediate();
	}

	void OnButtonClick()
	{
		if (state == StateOther.HIDE)
			ShowChallengePanel();
		else
			HideChallengePanel();

		if (ChangeStateCallBack != null)
			ChangeStateCallBack(state);
	}

	void ShowChallengePanel()
	{
		state = StateOther.SHOW;
		FillRows();
		if (button != null)
			button.Tap = true;
		RalreVoManager.SetStatePanel(challengePanel, true, false);
	}

	void FillRows()
	{
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		int n = 0;
		for (int q = 0; q < profile.currentChallengesCount && n < rows.Length; ++q)
		{
			IgChallengeInfo info = IgSingletonClassic<IgChallengesManager>.i.GetChallengeInfo(profile.GetCurrentChallenge(q));
			if (info != null)
				rows[n++].Localize(info.name);
		}
		for (; n < rows.Length; ++n)
			rows[n].LocalizeSpace();
	}

	public void HideChallengePanel(bool immediate = false)
	{
		Start();
		state = StateOther.HIDE;
		if (button != null)
			button.Tap = false;
		RalreVoManager.SetStatePanel(challengePanel, false, immediate);
	}

	public void ShowChallengeButton()
	{
		Start();
		RalreVoManager.SetStatePanel(buttonPanel, true, false);
	}

	public void HideChallengeButton()
	{
		Start();
		RalreVoManager.SetStatePanel(buttonPanel, false, false);
	}
}
