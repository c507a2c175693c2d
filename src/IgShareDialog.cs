using System;
using UnityEngine;

/// <summary>
/// The dialog that shares the victory picture of IgWinshotMaker with a text. Sharing needs the
/// player to be logged in to Facebook: until then the share button brings in the login panel and
/// starts the login. The close button (or a share) closes the dialog and calls the action given
/// to ShowShot.
/// </summary>
public class IgShareDialog : IgSingletonMonoBehaviour<IgShareDialog>
{
	public enum ShowReason
	{
		MISSION_VICTORY,
	}

	public UIPanel[] panels;
	public UIPanel loginPanel;
	public SpriteText text;
	public SpriteRoot picture;
	public RalreVoInputHelper shareButton;
	public RalreVoInputHelper closeButton;

	/// <summary>Tags of the message shown when there is no network.</summary>
	public string err_netw_title;
	public string err_netw_message;

	bool isShow;
	bool wasStarted;
	Action onExit;
	ShowReason reason;

	public bool IsShow
	{
		get { return isShow; }
	}

	public static IgLocalizationTag FormatMissionTag(string missionIdent, IgMissionDifficulty difficulty)
	{
		return new IgLocalizationTag("SHARE_MISSION_" + missionIdent.ToUpper() + "_" + difficulty.ToString());
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (shareButton != null)
			shareButton.Clicked += OnShare;
		if (closeButton != null)
			closeButton.Clicked += Close;
		if (!isShow)
			RalreVoManager.SetStatePanels(panels, false, true);
		if (loginPanel != null)
			loginPanel.DismissImmediate();
	}

	public void ShowShot(IgLocalizationTag tag, Action _onExit, ShowReason _reason)
	{
		Start();
		onExit = _onExit;
		reason = _reason;
		isShow = true;

		if (text != null)
			text.Text = IgSingletonClassic<IgLocalization>.instance.GetString(tag);
		if (picture != null && IgWinshotMaker.isInstantiated && IgWinshotMaker.i.shot != null &&
			picture.renderer != null && picture.renderer.material != null)
			picture.renderer.material.mainTexture = IgWinshotMaker.i.shot;

		RalreVoManager.SetStatePanels(panels, true, false);
	}

	public void ShowLoginPanel(Action onShown)
	{
		Start();
		RalreVoManager.SetStatePanels(new UIPanel[] { loginPanel }, true, false, onShown);
	}

	public void HideLoginPanel(Action onHidden)
	{
		Start();
		RalreVoManager.SetStatePanels(new UIPanel[] { loginPanel }, false, false, onHidden);
	}

	void OnShare()
	{
		if (!isShow)
			return;

		var fb = IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance;
		if (!fb.loggedIn)
		{
			ShowLoginPanel(null);
			if (!fb.isWaiting)
				fb.StartLogin();
			return;
		}

		IgStatistics.Event("Share", reason.ToString());
		Close();
	}

	void Close()
	{
		if (!isShow)
			return;

		isShow = false;
		RalreVoManager.SetStatePanels(panels, false, false);
		HideLoginPanel(null);

		Action a = onExit;
		onExit = null;
		if (a != null)
			a();
	}
}
