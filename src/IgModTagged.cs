/// <summary>
/// Interface for objects that report their IgModTag through the ModTag method.
/// </summary>
public interface IgModTagged {
	IgModTag ModTag ();
}
