using UnityEngine;

/// <summary>
/// The advice line of the main menu: each StandartShow brings in the next advice of the list, in
/// the colour of the menu's title.
/// </summary>
public class IgMainMenuAdvice : MonoBehaviour
{
	public UIPanel panel;
	public SpriteText text;
	/// <summary>The localization tags of the advices, shown in turn.</summary>
	public string[] adviceTags = new string[0];

	int next;
	bool shown;

	public bool isShow
	{
		get { return shown; }
	}

	public Color textColor
	{
		get { return text != null ? text.Color : Color.white; }
		set
		{
			if (text != null)
				text.SetColor(value);
		}
	}

	void Start()
	{
		if (!shown && panel != null)
			panel.DismissImmediate();
	}

	public void StandartShow()
	{
		if (adviceTags == null || adviceTags.Length == 0)
			return;

		next %= adviceTags.Length;
		if (text != null)
			text.Text = IgSingletonClassic<IgLocalization>.instance.GetString(new IgLocalizationTag(adviceTags[next]));
		next++;

		shown = true;
		if (panel != null)
			panel.BringIn();
	}

	public void StandartHide()
	{
		shown = false;
		if (panel != null)
			panel.Dismiss();
	}
}
