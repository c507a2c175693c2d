/*
 * Button helper that opens URL on click when the network is reachable, and otherwise shows a
 * localized no-internet message box. SetURL assigns Clicked rather than adding to it, so only the
 * latest URL is used. With useFacebookId, the link goes through IgUtils.FacebookApplicationLink
 * instead of Util.OpenURL.
 */
using UnityEngine;

public class IgWWWInputHelper : RalreVoInputHelper
{
	public bool useFacebookId = false;
    public string URL = string.Empty;
	
	[LocalizationTag]
	public string title = IgLocTag.GUI_NOINTERNET_TITLE.tag;
	[LocalizationTag]
	public string message = IgLocTag.GUI_NOINTERNET_MESSAGE.tag;

	protected override void Start()
	{
		base.Start();
		
		SetURL(URL);
	}
	
	public void SetURL(string url)
	{
		URL = url;
		Clicked = delegate {
			if (CheckReachability(new IgLocalizationTag(title), new IgLocalizationTag(message)))
			{
				if (!useFacebookId) Util.OpenURL(URL);
				else IgUtils.FacebookApplicationLink(URL);
			}
		};
	}
	
	public static bool CheckReachability(IgLocalizationTag _title, IgLocalizationTag _message)
	{
		// Only NotReachable blocks the action; a carrier or local network connection counts as
		// reachable.
		if (Application.internetReachability == NetworkReachability.NotReachable)
		{
			IgUtils.SystemMessageBoxOK(
				IgLocalization.i.GetString(_title),
				IgLocalization.i.GetString(_message));
			return false;
		}
		return true;
	}
}
