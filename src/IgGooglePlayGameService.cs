using System.Collections;

/// <summary>
/// Stand-in for the Google Play games sign-in: there is no such service here, so the player is
/// never signed in.
/// </summary>
public class IgGooglePlayGameService : IgSingletonClassic<IgGooglePlayGameService>
{
	public bool loggedIn
	{
		get { return false; }
	}

	/// <summary>
	/// The sign-in tried when the game starts; it ends at once without signing in.
	/// </summary>
	public IEnumerator LoginOnStart()
	{
		yield break;
	}
}
