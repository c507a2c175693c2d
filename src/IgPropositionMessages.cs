using System;
using UnityEngine;

/// <summary>
/// The invitations of the main menu to visit the game's pages (Facebook, VK, Google+, Tumblr,
/// Twitter, YouTube). Every showEvery-th call of Show asks for the next page after the one asked
/// last, skipping the pages the player answered; "yes" opens the page, and "yes" or "no" stops
/// that page from being asked again, "later" only closes the message. Nothing is asked without a
/// network.
/// </summary>
public class IgPropositionMessages : IgSingletonMonoBehaviour<IgPropositionMessages>
{
	[Serializable]
	public class Proposition
	{
		public IgPlayerProfile.TutorialHint skipHint;
		public string titleTag;
		public string textTag;
		public string url;
	}

	public Proposition[] propositions = new Proposition[0];
	public int showEvery = 3;
	public string yesTag;
	public string noTag;
	public string laterTag;

	public static void Show(MonoBehaviour host)
	{
		if (!isInstantiated || host == null)
			return;
		instance.ShowNext(host);
	}

	void ShowNext(MonoBehaviour host)
	{
		if (propositions == null || propositions.Length == 0)
			return;
		if (Application.internetReachability == NetworkReachability.NotReachable)
			return;

		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		profile.showPropositionCount = profile.showPropositionCount + 1;
		if (profile.showPropositionCount < Mathf.Max(1, showEvery))
			return;

		for (int k = 1; k <= propositions.Length; ++k)
		{
			int idx = ((profile.lastPropositionMessage + k) % propositions.Length + propositions.Length) % propositions.Length;
			Proposition p = propositions[idx];
			if (p == null || profile.GetHint(p.skipHint))
				continue;

			profile.showPropositionCount = 0;
			profile.lastPropositionMessage = idx;
			Ask(host, p);
			return;
		}
	}

	void Ask(MonoBehaviour host, Proposition p)
	{
		var loc = IgSingletonClassic<IgLocalization>.i;
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		IgUtils.SystemMessageButtons3(
			loc.GetString(new IgLocalizationTag(p.titleTag)),
			loc.GetString(new IgLocalizationTag(p.textTag)),
			null, host,
			loc.GetString(new IgLocalizationTag(yesTag)), delegate {
				Util.OpenURL(p.url);
				profile.SetHint(p.skipHint);
			},
			loc.GetString(new IgLocalizationTag(noTag)), delegate {
				profile.SetHint(p.skipHint);
			},
			loc.GetString(new IgLocalizationTag(laterTag)), null);
	}
}
