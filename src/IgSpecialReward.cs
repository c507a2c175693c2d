/*
 * Shows reward pop-ups one after another and credits the rewards to the player. Each public entry
 * point builds a list of IgDatabase.SpecialReward and hands it to Show, which starts a coroutine
 * that instantiates the prefab for each reward, fills in its title and icon, and waits for that
 * panel to be dismissed before moving on. The static isShow flag stays raised for the whole run,
 * so ShowSpecialRewards will not start a second sequence while one is on screen or while another
 * blocking dialog is up.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using I2;

public static class IgSpecialReward
{
	public static readonly Vector3 mainmenupos = new Vector3(0,0,-98f);
	public static readonly Vector3 combatpos = new Vector3(0,0,302f);

	public static bool isShow { get; private set; }

	/// <summary>
	/// True when ShowSpecialRewards must not start: a sequence is already running, or a message
	/// box, message dialog, cloud-restore dialog or guide dialog lock is active. A singleton that
	/// was never instantiated counts as not showing.
	/// </summary>
	static bool isBlocked
	{
		get
		{
			if(isShow) return true;

			if(IgSingletonMonoBehaviour<IgMessageBox>.isInstantiated && IgSingletonMonoBehaviour<IgMessageBox>.i.isActive)
				return true;

			if(IgSingletonMonoBehaviour<IgMessageBoxDialog>.isInstantiated && IgSingletonMonoBehaviour<IgMessageBoxDialog>.i.IsShow)
				return true;

			if(IgSingletonMonoBehaviour<IgCloudRestoreDialog>.isInstantiated && IgSingletonMonoBehaviour<IgCloudRestoreDialog>.i.IsActivated)
				return true;

			if(IgGuideDialog.isDialogLocked)
				return true;

			return false;
		}
	}

	public static void ShowSpecialRewards(GameObject prefabSpecialReward)
	{
		ShowSpecialRewards(prefabSpecialReward,Vector3.zero);
	}

	/// <summary>
	/// Offers every database reward that is available and not yet recorded in the player profile.
	/// For each one shown, its id is stored in the profile before the reward is added, so later
	/// calls skip it. With nothing left to offer, Show returns at once and no coroutine runs.
	/// </summary>
	public static void ShowSpecialRewards(GameObject prefabSpecialReward, Vector3 pos)
	{
		if(isBlocked)
			return;

		var db = IgSingletonClassic<IgDatabase>.i;

		var rewards = db.specialRewards;

		if(rewards == null || rewards.Count == 0)
			return;

		var avrewards = new List<IgDatabase.SpecialReward>();

		for(int i = 0; i < rewards.Count; i++)
		{
			if(rewards[i] == null || !rewards[i].IsAvailable())
				continue;

			if(IgSingletonClassic<IgPlayerProfile>.i.HasSpecialReward(rewards[i].id))
				continue;

			avrewards.Add(rewards[i]);
		}

		Show(prefabSpecialReward,avrewards,pos,null,r=>
		{
			IgSingletonClassic<IgPlayerProfile>.i.SetSpecialReward(r.id);

			AddReward(r);
		});
	}

	public static string GetCurrencyTag(IgCurrency c)
	{
		return c == IgCurrency.Gems ? "gems" : "coins";
	}

	/// <summary>
	/// Shows one ad hoc reward of the given type and count and skips the isBlocked check.
	/// addImmediate decides when the reward is credited: true credits it before any display, false
	/// credits it when its panel is brought in, and null never credits it here.
	/// </summary>
	public static void ShowSpecialReward(
		GameObject prefabSpecialReward,
		string _type, int _count,
		Action onFinish, Action onShow,
		Vector3 pos,
		bool? addImmediate)
	{
		var rewards = new List<IgDatabase.SpecialReward>();

		rewards.Add(new IgDatabase.SpecialReward(){type = _type, count = _count});

		if(addImmediate != null && (bool)addImmediate)
			AddReward(rewards[0]);

		Show(prefabSpecialReward,rewards,pos,onFinish,r=>
		{
			if(onShow != null)
				onShow();

			if(addImmediate != null && !(bool)addImmediate)
				AddReward(r);
		});
	}

	/// <summary>
	/// Currency rewards go through the currency converter with their currency price. Any other type
	/// is added to the profile as a shop item with its count.
	/// </summary>
	static void AddReward(IgDatabase.SpecialReward r)
	{
		if(r.IsCurrency())
			IgCurrencyConverter.AddCurrency(r.GetCurrencyPrice());
		else
			IgSingletonClassic<IgPlayerProfile>.i.AddShopItem(r.type, r.count);
	}

	/// <summary>
	/// With no prefab or an empty list, onFinish runs at once and nothing is shown. This also skips
	/// onShow and any crediting tied to it.
	/// </summary>
	static void Show(GameObject prefabSpecialReward, List<IgDatabase.SpecialReward> avrewards, Vector3 pos,Action onFinish, Action<IgDatabase.SpecialReward> onShow)
	{
		if(prefabSpecialReward == null || avrewards.Count == 0)
		{
			if(onFinish != null)
				onFinish();

			return;
		}

		var r = RadicalRoutine.Create(ShowSpecialRewardsCoroutine(prefabSpecialReward,avrewards,pos,onFinish,onShow));

		r.dontSerialize = true;

		r.Run();
	}

	static IEnumerator ShowSpecialRewardsCoroutine(
		GameObject prefabSpecialReward,
		List<IgDatabase.SpecialReward> rewards,
		Vector3 pos,
		Action onFinish,
		Action<IgDatabase.SpecialReward> onShow)
	{
		isShow = true;

		bool showed = false;

		foreach(var r in rewards)
		{
			// Each panel is spawned 100 units lower on z than pos.
			GameObject summary = GameObject.Instantiate (prefabSpecialReward, pos+new Vector3(0,0,-100), Quaternion.identity) as GameObject;

			var tex = summary.GetComponent<IgSpecialRewardSummary>().Find<SpriteText>("title1");

			if(r.IsCurrency())
			{
				tex.Text = String.Format("You've Earned\n{0} {1}!",r.count,GetCurrencyTag(r.GetCurrencyPrice().curr).ToUpper());
			}
			else
			{
				tex.Text = String.Format("You've Earned\n a reward item!");
			}

			var spr_icon = summary.GetComponent<IgSpecialRewardSummary>().Find<IgAutoSetupIcon>("item_icon");

			spr_icon.SetupIcon(IgGameManager.ParseSpriteType(r.type));

			UIPanel sum_p = summary.GetComponent<UIPanel> ();

			// The panel stays inactive for one frame after its text and icon are set, and is then
			// activated and brought in.
			summary.SetActive (false);

			AudioSource audioSource = summary.GetComponent<AudioSource>();

			yield return null;

			// showed is reset for each reward and set by this panel's onDismissed, which ends the
			// wait below.
			showed = false;

			sum_p.onDismissed += () => showed = true;

			summary.SetActive(true);
			sum_p.BringIn();

			if(onShow != null)
				onShow(r);

			if(audioSource != null)
				RalreVoManager.PlayGUIAudioSource(audioSource);

			// wait for the switch of the language
			var t = 0f;

			// Waits at most about 10 seconds of frame time for a pending language switch, then
			// logs a warning and carries on.
			while(IgLocalizationManager.pendingSwitch && t < 10f)
			{
				t += Time.deltaTime;
				yield return null;
			}

			if(t >= 10f)
				Debug.LogWarning("IgSpecialReward :: cannot wait switching of language - "+r.type);

			while(!showed)
				yield return null;
		}

		// onFinish runs before isShow is cleared, so a ShowSpecialRewards call made inside
		// onFinish still finds the sequence blocked and returns.
		if(onFinish != null)
			onFinish();

		isShow = false;
	}
}
