using System;
using UnityEngine;

/// <summary>
/// The credits: the list rolls up at scrollSpeed from its top while shown, up to its end; the back
/// button closes it, and HideCreditsCallBack is called once, then forgotten.
/// </summary>
public class IgCredits : IgSingletonMonoBehaviour<IgCredits>
{
	public UIPanel[] panels;
	public UIScrollList list;
	public RalreVoInputHelper backButton;
	/// <summary>Part of the list scrolled per second.</summary>
	public float scrollSpeed = 0.02f;

	public Action HideCreditsCallBack;

	bool isShow;
	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (backButton != null)
			backButton.Clicked += HideCredits;
		if (!isShow)
			RalreVoManager.SetStatePanels(panels, false, true);
	}

	public void ShowCredits()
	{
		Start();
		if (isShow)
			return;

		isShow = true;
		if (list != null)
			list.ScrollListTo(0f);
		RalreVoManager.SetStatePanels(panels, true, false);
	}

	public void HideCredits()
	{
		if (!isShow)
			return;

		isShow = false;
		RalreVoManager.SetStatePanels(panels, false, false);

		Action a = HideCreditsCallBack;
		HideCreditsCallBack = null;
		if (a != null)
			a();
	}

	void Update()
	{
		if (!isShow || list == null)
			return;

		if (list.ScrollPosition >= 1f)
			return;
		list.ScrollListTo(Mathf.Min(1f, list.ScrollPosition + scrollSpeed * IgUtils.RealTimeStep()));
	}
}
