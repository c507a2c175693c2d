using System;
using UnityEngine;

/// <summary>
/// The achievements screen of the main menu. The back button closes it; onHide is called once
/// after each close, then forgotten.
/// </summary>
public class IgAchievementCenter : IgSingletonMonoBehaviour<IgAchievementCenter>
{
	public UIPanel[] panels;
	public RalreVoInputHelper backButton;
	public UIScrollList list;

	public Action onHide;

	bool isShow;
	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (backButton != null)
			backButton.Clicked += HideAchievementCenter;
		if (!isShow)
			RalreVoManager.SetStatePanels(panels, false, true);
	}

	public void ShowAchievementCenter()
	{
		Start();
		if (isShow)
			return;

		isShow = true;
		if (list != null)
			list.ScrollListTo(0f);
		RalreVoManager.SetStatePanels(panels, true, false);
	}

	public void HideAchievementCenter()
	{
		if (!isShow)
			return;

		isShow = false;
		RalreVoManager.SetStatePanels(panels, false, false);

		Action a = onHide;
		onHide = null;
		if (a != null)
			a();
	}
}
