using System;
using System.Text;

/// <summary>
/// Stand-in for the Google Analytics client: nothing is sent here. An event reports through its
/// callback that it was not sent, so callers that wait for a confirmed send try again later.
/// </summary>
public class IgGoogleAnalytics : IgSingletonClassic<IgGoogleAnalytics>
{
	public string playerId
	{
		get { return IgStatsRecorder.GetUid(); }
	}

	public void StartSession()
	{
	}

	public void EndSession()
	{
	}

	/// <summary>
	/// True while events are still being sent; nothing is ever in flight here.
	/// </summary>
	public bool IsProcessing()
	{
		return false;
	}

	public void Event(string category, string action, string label, int value = 0, Action<bool> onSent = null)
	{
		if (onSent != null)
			onSent(false);
	}

	/// <summary>
	/// An event label from name/value pairs: { "a", "1", "b", "2" } gives "a=1;b=2".
	/// </summary>
	public static string MakeLabel(string[] prms)
	{
		var label = new StringBuilder();
		for (int i = 0; i + 1 < prms.Length; i += 2)
		{
			if (label.Length > 0)
				label.Append(';');
			label.Append(prms[i]).Append('=').Append(prms[i + 1]);
		}
		return label.ToString();
	}
}
