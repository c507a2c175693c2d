using System;
using UnityEngine;

/// <summary>
/// The title screen of the game's help: one button per help page and a back button. A page opened
/// from here comes back to this screen when it closes; a page opened right after a tutorial
/// (ShowAfterTutorial) closes the whole help. Leaving the help calls mainMenu once.
/// </summary>
public class IgGuideTitle : IgSingletonMonoBehaviour<IgGuideTitle>
{
	[Serializable]
	public class Page
	{
		public RalreVoInputHelper button;
		public IgGuideHud hud;
	}

	public UIPanel[] panels;
	public RalreVoInputHelper backButton;
	public Page[] pages = new Page[0];

	/// <summary>Called once when the help is left, then forgotten.</summary>
	public Action mainMenu;

	bool isShow;
	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (backButton != null)
			backButton.Clicked += () => StandartHide(true);

		foreach (var p in pages)
		{
			if (p == null || p.button == null || p.hud == null)
				continue;
			Page page = p;
			p.button.Clicked += () => OpenPage(page);
		}

		if (!isShow)
			RalreVoManager.SetStatePanels(panels, false, true);
	}

	public static void FlurryEvent()
	{
		IgStatistics.Event("GUI Help");
	}

	public void StandartShow()
	{
		Start();
		isShow = true;
		RalreVoManager.SetStatePanels(panels, true, false);
	}

	/// <summary>
	/// With toMainMenu set the help is left and mainMenu is called; otherwise only this screen
	/// goes, for a page to open over it.
	/// </summary>
	public void StandartHide(bool toMainMenu)
	{
		Start();
		isShow = false;
		RalreVoManager.SetStatePanels(panels, false, false);

		if (!toMainMenu)
			return;

		Action a = mainMenu;
		mainMenu = null;
		if (a != null)
			a();
	}

	/// <summary>
	/// A page is opened straight after a tutorial: this screen stays out of sight.
	/// </summary>
	public void ShowAfterTutorial()
	{
		Start();
		isShow = false;
		RalreVoManager.SetStatePanels(panels, false, true);
	}

	void OpenPage(Page page)
	{
		if (!isShow)
			return;

		StandartHide(false);
		page.hud.StandartShow(false);
	}
}
