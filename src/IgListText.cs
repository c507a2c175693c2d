using UnityEngine;

/// <summary>
/// A long text shown in a scroll list: the text's "/br" marks break it into paragraphs, and the
/// list is moved back to its top whenever the text changes.
/// </summary>
public class IgListText : MonoBehaviour
{
	public SpriteText textField;
	public UIScrollList scrollList;

	string current = string.Empty;

	/// <summary>
	/// The string last set, before its breaks were applied.
	/// </summary>
	public string Text
	{
		get { return current; }
	}

	public void SetString(string s)
	{
		current = s ?? string.Empty;

		if (textField != null)
			textField.Text = current.Replace("/br", "\n");

		if (scrollList != null)
			scrollList.ScrollListTo(0f);
	}

	public void SetTag(IgLocalizationTag tag)
	{
		SetString(IgSingletonClassic<IgLocalization>.instance.GetString(tag));
	}
}
