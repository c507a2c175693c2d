using UnityEngine;

/// <summary>
/// The small message window of the menus: a title, a text, Yes and No buttons and an option check
/// box, each button shown only when asked for. A button closes the window and calls the named
/// method on scriptWithMethodToInvoke; the option's method gets the box's value.
/// </summary>
public class IgMainMenu_Logic_SmallOkno : MonoBehaviour
{
	public IgLocalized title;
	public IgLocalized text;
	public IgLocalized optionText;

	public RalreVoInputHelper yesButton;
	public RalreVoInputHelper noButton;
	public RalreVoInputHelper optionButton;

	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodYes;
	public string methodNo;
	public string methodOption;

	bool active;
	bool optionValue;
	bool wasStarted;

	public bool isActive
	{
		get { return active; }
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (yesButton != null)
			yesButton.Clicked += () => Close(methodYes);
		if (noButton != null)
			noButton.Clicked += () => Close(methodNo);
		if (optionButton != null)
			optionButton.Clicked += OnOptionClick;
	}

	public void StandartShow(bool showYes, bool showNo, bool showOption,
		IgLocalizationTag titleTag, IgLocalizationTag textTag, IgLocalizationTag optionTag, bool option)
	{
		Start();

		active = true;
		optionValue = option;

		if (title != null)
			title.Localize(titleTag);
		if (text != null)
			text.Localize(textTag);
		if (optionText != null)
			optionText.Localize(showOption ? optionTag : IgLocalizationTag.space);

		SetButton(yesButton, showYes);
		SetButton(noButton, showNo);
		SetButton(optionButton, showOption);
		if (optionButton != null && showOption)
			optionButton.Tap = optionValue;
	}

	static void SetButton(RalreVoInputHelper b, bool show)
	{
		if (b == null)
			return;
		RalreVoManager.SetEnableEZGUI(b.gameObject, show);
		b.block = !show;
	}

	void OnOptionClick()
	{
		if (!active)
			return;

		optionValue = !optionValue;
		optionButton.Tap = optionValue;
		if (scriptWithMethodToInvoke != null && !string.IsNullOrEmpty(methodOption))
			scriptWithMethodToInvoke.SendMessage(methodOption, optionValue, SendMessageOptions.DontRequireReceiver);
	}

	void Close(string method)
	{
		if (!active)
			return;

		active = false;
		if (scriptWithMethodToInvoke != null && !string.IsNullOrEmpty(method))
			scriptWithMethodToInvoke.SendMessage(method, SendMessageOptions.DontRequireReceiver);
	}
}
