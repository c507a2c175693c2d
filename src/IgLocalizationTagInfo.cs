using System.Collections;
using UnityEngine;

/// <summary>
/// Marks what takes part in localization: a string field that holds a tag, a parameter that takes
/// one (named after the field it is shown in, see LocalizationField), or a method that lists the
/// tags a component shows (yielding IgLocalizationTagInfo, IgLocalizationFieldInfo or tags).
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Method | System.AttributeTargets.Parameter)]
public class LocalizationTag : System.Attribute
{
	/// <summary>
	/// The unit ids whose tags the listing methods report; null when no listing is under way, and
	/// the methods then report nothing.
	/// </summary>
	public static string[] usedUnits;

	public string field;

	public LocalizationTag()
	{
	}

	public LocalizationTag(string field)
	{
		this.field = field;
	}
}

/// <summary>
/// Names a text field, so that the tags passed to parameters marked LocalizationTag with the same
/// name are known to be shown in it.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Field)]
public class LocalizationField : System.Attribute
{
	public string name;

	public LocalizationField(string name)
	{
		this.name = name;
	}
}

/// <summary>
/// A tag that a component shows, with the text components it is shown in and how its text is
/// made (plain, or formatted with parameters or arguments).
/// </summary>
public class IgLocalizationTagInfo
{
	public enum Type
	{
		Normal = 0,
		Conditional = 1, //!< shown only in some cases
	}

	public IgLocalizationTag tag;
	public Type type = Type.Normal;
	public IgLocalizationTagMode mode = IgLocalizationTagMode.Normal;
	public Hashtable parameters;
	public object[] args;
	/// <summary>0 for a text that holds {0} slots, 1 for a text put into such a slot.</summary>
	public int slot;
	public Component[] components;

	public IgLocalizationTagInfo(IgLocalizationTag tag, params Component[] components)
	{
		this.tag = tag;
		this.components = components;
	}

	public IgLocalizationTagInfo(IgLocalizationTag tag, int slot, params Component[] components)
		: this(tag, components)
	{
		this.slot = slot;
	}

	public IgLocalizationTagInfo(IgLocalizationTag tag, Type type, params Component[] components)
		: this(tag, components)
	{
		this.type = type;
	}

	public IgLocalizationTagInfo(IgLocalizationTag tag, Component component, object argument)
		: this(tag, component)
	{
		this.mode = IgLocalizationTagMode.Format;
		this.args = new object[] { argument };
	}

	public IgLocalizationTagInfo(IgLocalizationTag tag, IgLocalizationTagMode mode, Hashtable parameters, params Component[] components)
		: this(tag, components)
	{
		this.mode = mode;
		this.parameters = parameters;
	}
}

/// <summary>
/// A text field named as in LocalizationField, the component that shows it and how the tags given
/// to it are expanded.
/// </summary>
public class IgLocalizationFieldInfo
{
	public string name;
	public Component component;
	public IgLocalizationTagMode mode;

	public IgLocalizationFieldInfo(string name, Component component, IgLocalizationTagMode mode)
	{
		this.name = name;
		this.component = component;
		this.mode = mode;
	}
}

/// <summary>
/// The grammatical case that a localized name is asked in (IgLocalized.Localize). The tables hold
/// each text in one form only, so no case is defined and a name shows as written.
/// </summary>
public enum LocalizedCase
{
}
