/*
 * A button that steps through the available languages on each click and shows the current language
 * id, lowercased, as its state. OnEnable calls Start when it has not run yet, so the button and
 * language list exist before the state is set.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgOptionsLanguageButton : MonoBehaviour
{
	RalreVoInputHelper button;
	bool wasStarted = false;
	List<IgLocalization.LangDesc> languages;

	void Start()
	{
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;

		// Takes the first RalreVoInputHelper under this object, including inactive ones; it throws
		// if there is none.
		button = gameObject.GetComponentsInChildren<RalreVoInputHelper>(true)[0];
		button.Clicked += ChangeLanguage;
		languages = IgSingletonClassic<IgLocalization>.instance.availableLanguages;
		button.State = IgSingletonClassic<IgLocalization>.instance.currentLanguage.ToLower();
	}

	void OnEnable()
	{
		if (!wasStarted)
		{
			Start();
		}
		button.State = IgSingletonClassic<IgLocalization>.instance.currentLanguage.ToLower();
	}

	void ChangeLanguage()
	{
		int current = 0;

		for (int i = 0; i < languages.Count; i++)
		{
			if (languages[i].id.ToLower() == IgSingletonClassic<IgLocalization>.instance.currentLanguage.ToLower())
			{
				current = i;
				break;
			}
		}

		// Wraps around: with three languages, index 2 goes to 0. If the current language is not in
		// the list, current stays 0 and the switch goes to index 1.
		current = (current + 1) % languages.Count;
		IgSingletonClassic<IgLocalization>.instance.SwitchLanguage(languages[current].id);
		
		button.State = IgSingletonClassic<IgLocalization>.instance.currentLanguage.ToLower();
	}
}
