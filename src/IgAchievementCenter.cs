using System;
using UnityEngine;

/// <summary>
/// The achievements screen of the main menu. Each show fills the list with a row (rowPrefab) per
/// achievement: its name, description and the mark "won", shown when it is won. The back button
/// closes it; onHide is called once after each close, then forgotten.
/// </summary>
public class IgAchievementCenter : IgSingletonMonoBehaviour<IgAchievementCenter>
{
	public UIPanel[] panels;
	public RalreVoInputHelper backButton;
	public UIScrollList list;
	public GameObject rowPrefab;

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
		RalreVoManager.SetStatePanels(panels, true, false);
		// The rows are made once the panels are coming in: bringing a panel in activates every
		// object under it, the marks of the achievements not won too.
		if (list != null)
		{
			FillList();
			list.ScrollListTo(0f);
		}
	}

	void FillList()
	{
		list.ClearList(true);
		IgSingletonClassic<IgAchievementsManager>.i.ForeachAchievement((info, won) =>
		{
			GameObject row = Instantiate(rowPrefab) as GameObject;
			RalreVoManager.GetComponent<IgLocalized>(row, "name").Localize(info.name);
			RalreVoManager.GetComponent<IgLocalized>(row, "description").Localize(info.description);
			RalreVoManager.GetComponent<Transform>(row, "won").gameObject.SetActive(won);
			list.AddItem(row);
		});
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
