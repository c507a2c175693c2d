using System;

public partial class IgNoMoneyMessage
{
	/// <summary>
	/// As the five-argument form, with the No action run at once.
	/// </summary>
	public void ShowMessage(IgCurrency curr, Action _onYes, bool _waitYes, Action _onNo)
	{
		ShowMessage(curr, _onYes, _waitYes, _onNo, false);
	}

	public void ShowMessage(IgLocalizationTag currentTag, Action _onYes, bool _waitYes, Action _onNo)
	{
		ShowMessage(currentTag, _onYes, _waitYes, _onNo, false);
	}

	/// <summary>
	/// Takes the message and its blocking background away; the back key handler stays until
	/// OnDestroy.
	/// </summary>
	public void Hide()
	{
		isShow = false;
		parentPanel.Dismiss();
		blockPanel.Dismiss();
	}
}
