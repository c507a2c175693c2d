/// <summary>
/// A localization tag with the format arguments of its text, as shown in balloons, tooltips and
/// dialogs. It keeps the tag, not the text, so a line written to the mission log reads in the
/// language current when it is shown.
/// </summary>
public class IgLocString
{
	public IgLocalizationTag tag;
	public object[] args;

	public IgLocString(IgLocalizationTag tag, params object[] args)
	{
		this.tag = tag;
		this.args = args;
	}

	/// <summary>
	/// The text of the tag in the current language with the arguments put into its {0}, {1} ...
	/// slots; an empty or space tag gives an empty text.
	/// </summary>
	public string text
	{
		get
		{
			if (string.IsNullOrEmpty(tag.tag))
				return string.Empty;
			string s = IgSingletonClassic<IgLocalization>.i.GetString(tag);
			if (args == null || args.Length == 0)
				return s;
			return string.Format(s, args);
		}
	}
}
