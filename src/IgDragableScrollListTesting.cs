/*
 * A concrete list that, on Start, creates count items, makes every visible button draggable and
 * gives each the same icon.
 */
using UnityEngine;

public class IgDragableScrollListTesting : IgDragableScrollList<IgDragableScrollListTesting.TestButton>
{
	public int count = 0;

	public override void Start()
	{
		if (wasStarted)
			return;

		base.Start();

		ResizeList(count);
		SetDragable();
		SetInfo();
	}

	/// <summary>
	/// Only visible buttons become draggable. Unlike the base version, this one does not call
	/// Start.
	/// </summary>
	protected override void SetDragable()
	{
		for (int i = 0; i < allButtons.Length; i++)
		{
			allButtons[i].SetDragable(!allButtons[i].IsHidden);
		}
	}

	private void SetInfo()
	{
		for (int i = 0; i < allButtons.Length; i++)
		{
			if (allButtons[i].IsHidden)
				continue;

			allButtons[i].SetInfo("i_medikit_1");
		} 
	}

	[ComponentsAllToGet]
	public class TestButton : IgDragableScrollList<IgDragableScrollListTesting.TestButton>.ButtonElement
	{
		public IgAutoSetupIcon icon;

		/// <summary>
		/// A button being hidden also has its icon cleared.
		/// </summary>
		public override void SetVisibility(bool hide)
		{
			base.SetVisibility(hide);

			if (!hide)
				return;

			icon.SetupEmptyIcon();
		}

		public void SetInfo(string id)
		{
			if (IsHidden)
				return;

			icon.SetupIcon(id);
		}
	}
}
