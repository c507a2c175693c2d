/// <summary>
/// Interface for objects that apply localization through a single Localize call.
/// </summary>
interface IgLocalize
{
	void Localize ();
}
