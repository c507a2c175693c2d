using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's guide: short explanations that come up the first time the player meets a screen
/// or a thing (each kept as a tutorial hint of the profile, so it comes only once), told as
/// phrases by a character in the battle's dialog or in the menus' dialog balloon, while arrows
/// point at the objects they speak of. The phrases of each guide are localization tags set on
/// the guide object (guides, found by id: the hint's name, or NEW_CHARACTER and LOW_FPS). No guide
/// shows while the tutorial blocks hints, and none without the guide object.
/// </summary>
public class IgGuideDialog : IgSingletonMonoBehaviour<IgGuideDialog>
{
	[Serializable]
	public class Guide
	{
		public string id;
		public string character = "CHA_Grenade_1";
		public string[] tags = new string[0];
	}

	/// <summary>
	/// The arrows that show a list can be scrolled, until the player has scrolled it once.
	/// </summary>
	public class ScrollArrows
	{
		public GameObject arrows;
		public IgPlayerProfile.TutorialHint hint;
		public bool shown;
	}

	public const string NEW_CHARACTER = "NEW_CHARACTER";
	public const string LOW_FPS = "LOW_FPS";

	public Guide[] guides = new Guide[0];
	public GameObject arrowPrefab;
	/// <summary>Seconds a menu phrase stays before a tap can take it away.</summary>
	public float phraseDelay = 0.5f;

#pragma warning disable
	public static IgSpeechBalloon.Parameters localPosition1 = new IgSpeechBalloon.Parameters
	{
		ballonMaxWidth = 400,
		ballonMinWidth = 300,
		ballonMinHeight = 100,
		ballonMaxNumberLines = 8,
		method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
		localPos = new Vector2(-250, 100)
	};

	public static IgSpeechBalloon.Parameters localPosition2 = new IgSpeechBalloon.Parameters
	{
		ballonMaxWidth = 400,
		ballonMinWidth = 300,
		ballonMinHeight = 100,
		ballonMaxNumberLines = 8,
		method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
		localPos = new Vector2(0, 100)
	};

	public static IgSpeechBalloon.Parameters localPosition3 = new IgSpeechBalloon.Parameters
	{
		ballonMaxWidth = 400,
		ballonMinWidth = 300,
		ballonMinHeight = 100,
		ballonMaxNumberLines = 8,
		method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
		localPos = new Vector2(250, 100)
	};
#pragma warning restore

	static int running;

	/// <summary>True while a guide is telling its phrases.</summary>
	public static bool isDialogLocked
	{
		get { return running > 0; }
	}

	public override void OnDestroy()
	{
		// The guides run on this object and end with it.
		running = 0;
		base.OnDestroy();
	}

	#region core

	static IgPlayerProfile Profile
	{
		get { return IgSingletonClassic<IgPlayerProfile>.i; }
	}

	static Guide Find(string id)
	{
		if (!isInstantiated || IgTutorialHacks.blockHints)
			return null;
		foreach (Guide g in instance.guides)
		{
			if (g != null && g.id == id)
				return g;
		}
		return null;
	}

	static Guide Find(IgPlayerProfile.TutorialHint hint)
	{
		return Find(hint.ToString());
	}

	static bool CanShow(IgPlayerProfile.TutorialHint hint)
	{
		return !Profile.GetHint(hint) && Find(hint) != null;
	}

	/// <summary>
	/// The guide of the hint as a coroutine, and the hint marked as shown; null when it was shown
	/// before or cannot show.
	/// </summary>
	static IEnumerator TakeGuide(IgPlayerProfile.TutorialHint hint, params GameObject[] places)
	{
		Guide g = Find(hint);
		if (g == null || !Profile.CheckHint(hint))
			return null;
		return instance.Tell(g, places);
	}

	static RadicalRoutine Show(IgPlayerProfile.TutorialHint hint, params GameObject[] places)
	{
		IEnumerator e = TakeGuide(hint, places);
		return e != null ? StartGuideCoroutine(e) : null;
	}

	IEnumerator Tell(Guide g, GameObject[] places)
	{
		running++;
		var arrows = new List<GameObject>();
		if (arrowPrefab != null && places != null)
		{
			foreach (GameObject p in places)
			{
				if (p != null)
					arrows.Add(Radical.AddChild(p, arrowPrefab.transform));
			}
		}

		try
		{
			foreach (string tag in g.tags)
			{
				CoroutineReturn w = Phrase(g, IgSingletonClassic<IgLocalization>.i.GetString(new IgLocalizationTag(tag)));
				if (w != null)
					yield return w;
			}
		}
		finally
		{
			foreach (GameObject a in arrows)
			{
				if (a != null)
					Destroy(a);
			}
			running--;
		}
	}

	CoroutineReturn Phrase(Guide g, string text)
	{
		if (string.IsNullOrEmpty(text))
			return null;
		if (IgCombatUI.isInstantiated && IgCombatUI.i.Dialog != null)
			return IgCombatUI.i.Dialog.AddPhrase(g.character, text, true);
		if (RalreVoDialog.isInstantiated)
			return RalreVoDialog.i.AddPhrase(text, phraseDelay);
		return null;
	}

	public static RadicalRoutine StartGuideCoroutine(IEnumerator routine)
	{
		RadicalRoutine r = RadicalRoutine.Create(routine);
		if (isInstantiated)
			r.trackedObject = instance;
		r.Run();
		return r;
	}

	#endregion

	#region scroll arrows

	public static ScrollArrows CreateScrollArrows(UISlider slider, GameObject prefab, IgPlayerProfile.TutorialHint hint)
	{
		if (slider == null || prefab == null)
			return null;

		var sa = new ScrollArrows();
		sa.hint = hint;
		sa.arrows = Radical.AddChild(slider.gameObject, prefab.transform);
		// The first scroll of the list records the hint, and the arrows go for good.
		slider.AddValueChangedDelegate(obj => {
			if (Profile.GetHint(sa.hint))
				return;
			Profile.SetHint(sa.hint);
			SetScrollArrows(sa, sa.shown);
		});
		SetScrollArrows(sa, false);
		return sa;
	}

	public static void SetScrollArrows(ScrollArrows sa, bool show)
	{
		if (sa == null || sa.arrows == null)
			return;

		sa.shown = show;
		bool on = show && !Profile.GetHint(sa.hint);
		sa.arrows.SetRenderableRecursively(on);
		if (sa.arrows.animation != null)
		{
			if (on)
				sa.arrows.animation.Play();
			else
				sa.arrows.animation.Stop();
		}
	}

	#endregion

	#region availability

	/// <summary>The money shop opens once the first tutorial mission is complete.</summary>
	public static bool IsMoneyShopOpen()
	{
		return Profile.IsFirstTutorialComplete();
	}

	/// <summary>The skill and item info opens when the tutorial has shown it.</summary>
	public static bool IsSkillInfoAvailable()
	{
		return Profile.GetHint(IgPlayerProfile.TutorialHint.UNBLOCKED_SKILL_INFO);
	}

	#endregion

	#region menus

	public static void ShowMissionsAbout(GameObject packsPlace, GameObject missionListPlace, GameObject descriptionPlace)
	{
		Show(IgPlayerProfile.TutorialHint.MISSIONS_ABOUT, packsPlace, missionListPlace, descriptionPlace);
	}

	public static void ShowChestsInfo()
	{
		Show(IgPlayerProfile.TutorialHint.UNIT_INFO_CHESTS);
	}

	public static void ShowMissionComplete(string missionId)
	{
		Show(IgPlayerProfile.TutorialHint.MISSIONS_SELECT_COMP);
	}

	/// <summary>
	/// The first visit of the team screen: the guide points at the team's icons, the icons fly to
	/// the stand, the rest is told, and onEnd runs. When the guide does not show, the icons only
	/// fly.
	/// </summary>
	public static void ShowCarouselAbout(GameObject[] teamIcons, Action<Action> flyIcons, Action onEnd)
	{
		IgPlayerProfile.TutorialHint hint = IgPlayerProfile.TutorialHint.TEAM_CAROUSEL;
		Guide g = Find(hint);
		if (g == null || !Profile.CheckHint(hint))
		{
			if (flyIcons != null)
				flyIcons(null);
			return;
		}
		StartGuideCoroutine(instance.CarouselAbout(g, teamIcons, flyIcons, onEnd));
	}

	IEnumerator CarouselAbout(Guide g, GameObject[] teamIcons, Action<Action> flyIcons, Action onEnd)
	{
		yield return Tell(g, teamIcons);

		bool landed = flyIcons == null;
		if (flyIcons != null)
			flyIcons(() => landed = true);
		while (!landed)
			yield return null;

		if (onEnd != null)
			onEnd();
	}

	public static void ShowCarouselFixedAbout(GameObject lockedPlace, List<GameObject> unitPlaces, GameObject secondaryIcons,
		GameObject generalIcons, IgInfoArc infoArc, GameObject blockedSign)
	{
		var places = new List<GameObject>();
		places.Add(lockedPlace);
		if (unitPlaces != null)
			places.AddRange(unitPlaces);
		places.Add(secondaryIcons);
		places.Add(generalIcons);
		places.Add(blockedSign);
		Show(IgPlayerProfile.TutorialHint.TEAM_CAROUSEL_FIXED, places.ToArray());
	}

	/// <summary>
	/// Points at the icons of the characters that mask lists, new to the player; not a hint, so it
	/// comes every time there are new characters.
	/// </summary>
	public static void ShowNewCharacterDialog(UIScrollList list, IgTeamIconList.TeamIconButton[] icons, int[] mask)
	{
		Guide g = Find(NEW_CHARACTER);
		if (g == null || icons == null || mask == null || mask.Length == 0)
			return;

		var places = new List<GameObject>();
		foreach (int i in mask)
		{
			if (i >= 0 && i < icons.Length && icons[i] != null && icons[i].border != null)
				places.Add(icons[i].border.gameObject);
		}
		if (list != null && mask[0] >= 0 && mask[0] < icons.Length && icons[mask[0]].container != null)
			list.ScrollToItem(icons[mask[0]].container, list.positionEaseDuration);

		StartGuideCoroutine(instance.Tell(g, places.ToArray()));
	}

	public static void ShowRarItem()
	{
		Show(IgPlayerProfile.TutorialHint.RAR_ITEM);
	}

	public static void ShowShop()
	{
		Show(IgPlayerProfile.TutorialHint.UNIT_INFO_SHOP);
	}

	public static void ShowUnitInfoUpgrade(IgUnitInfo info)
	{
		Show(IgPlayerProfile.TutorialHint.UNIT_INFO_UPGRADE_CHRACTERISTICS, info != null ? info.gameObject : null);
	}

	public static void ShowAmmunitionInfo()
	{
		Show(IgPlayerProfile.TutorialHint.UNIT_INFO_EQUIPMENT_INFO);
	}

	public static void ShowLowCoins(RalreVoInputHelper button, Collider collider)
	{
		Show(IgPlayerProfile.TutorialHint.MONEY_LOWCOINS_SHOW, button != null ? button.gameObject : null);
	}

	public static void ShowLowGems(RalreVoInputHelper button, Collider collider)
	{
		Show(IgPlayerProfile.TutorialHint.MONEY_LOWGEMS_SHOW, button != null ? button.gameObject : null);
	}

	/// <summary>
	/// The first look at the challenge points bar; it also stops the pause menu's challenge button
	/// from blinking.
	/// </summary>
	public static void ShowChallengesInfo(IgChallengeBarClass bar, Camera camera)
	{
		Show(IgPlayerProfile.TutorialHint.CHALLENGE_PAUSEINFO, bar != null ? bar.gameObject : null);
	}

	#endregion

	#region battle

	public static IEnumerator ShowItemsPanelImpl()
	{
		IEnumerator e = TakeGuide(IgPlayerProfile.TutorialHint.ITEMS_PANEL);
		if (e != null)
			yield return e;
	}

	/// <summary>
	/// Told each time it is asked for: the game options decide when low frame rates need it.
	/// </summary>
	public static IEnumerator ShowLowFPSHint()
	{
		Guide g = Find(LOW_FPS);
		if (g != null)
			yield return instance.Tell(g, null);
	}

	public static void ShowSpawnIndications(IgAutoSpawn.PreparedSpawn[] spawns)
	{
		if (spawns == null || Array.TrueForAll(spawns, s => s == null))
			return;
		Show(IgPlayerProfile.TutorialHint.SPAWN_INDICATOR);
	}

	public static bool NeedShowBonusDialog()
	{
		return CanShow(IgPlayerProfile.TutorialHint.BONUS_LOOT);
	}

	public static void ShowBonusDialog(GameObject bonus)
	{
		Show(IgPlayerProfile.TutorialHint.BONUS_LOOT);
	}

	static IgPlayerProfile.TutorialHint PickupHint(IgSkill skill)
	{
		switch (skill != null && skill.raw != null ? skill.raw.bonus : IgDatabase.Skill.BonusType.NONE)
		{
		case IgDatabase.Skill.BonusType.HEALTH:
			return IgPlayerProfile.TutorialHint.BONUS_LOOT_HP;
		case IgDatabase.Skill.BonusType.AP:
			return IgPlayerProfile.TutorialHint.BONUS_LOOT_AP;
		default:
			return IgPlayerProfile.TutorialHint.BONUS_LOOT;
		}
	}

	public static bool NeedShowPickupBonusDialog(IgSkill skill)
	{
		return CanShow(PickupHint(skill));
	}

	public static void ShowPickupBonusDialog(IgSkill skill)
	{
		Show(PickupHint(skill));
	}

	public static bool NeedShowDestroyBonusDialog()
	{
		return CanShow(IgPlayerProfile.TutorialHint.BONUS_DESTROY);
	}

	public static void ShowDestroyBonusDialog(IgSkill skill)
	{
		Show(IgPlayerProfile.TutorialHint.BONUS_DESTROY);
	}

	#endregion
}
