/// <summary>
/// The state of language switching that other code waits on.
/// </summary>
public static class IgLocalizationManager
{
	/// <summary>
	/// True while a language switch is asked for and not yet applied. IgLocalization.SwitchLanguage
	/// applies a switch within the call, so no switch is ever left pending.
	/// </summary>
	public static bool pendingSwitch;
}

/// <summary>
/// Language ids as the language list (Data/Localization/ini.json) names them and
/// IgLocalization.currentLanguage holds them.
/// </summary>
public static class IgLanguages
{
	public const string ru = "RUSSIAN";
}
