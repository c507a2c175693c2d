using UnityEngine;

/// <summary>
/// The pause menu's list of the challenges of the running mission: one row per tracked challenge
/// (its name), with the challenge points bar.
/// </summary>
public class IgChallengeActiveList : IgSingletonMonoBehaviour<IgChallengeActiveList>
{
	public UIPanel panel;
	public IgChallengeBarClass bar;
	public IgLocalized[] rows = new IgLocalized[0];

	public bool IsShow { get; private set; }

	public void ShowChallengeActiveList()
	{
		IsShow = true;
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		int n = 0;
		for (int q = 0; q < profile.currentChallengesCount && n < rows.Length; ++q)
		{
			IgChallengeInfo info = IgSingletonClassic<IgChallengesManager>.i.GetChallengeInfo(profile.GetCurrentChallenge(q));
			if (info != null && info.currentManaged)
				rows[n++].Localize(info.name);
		}
		for (; n < rows.Length; ++n)
			rows[n].LocalizeSpace();
		if (bar != null)
			bar.ShowSlider(profile.challengePoints, profile.challengePoints);
		RalreVoManager.SetStatePanel(panel, true, false);
	}

	public void HideChallengeActiveList()
	{
		IsShow = false;
		RalreVoManager.SetStatePanel(panel, false, false);
	}
}
