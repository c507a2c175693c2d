using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

/// <summary>
/// Stand-in for the web request to the game's servers (data updates, store lists). This build has
/// no server connection: every request finishes at once with an error and no data.
/// </summary>
public class IgWeb
{
	public readonly string url;

	public byte[] bytes { get; private set; }
	public string error { get; private set; }
	/// <summary>
	/// The HTTP status code; 0 when no answer came.
	/// </summary>
	public int errorCode { get; private set; }
	public NameValueCollection responseHeaders { get; private set; }

	/// <summary>
	/// ifModifiedSince, when set, asks the server to answer 304 if the data is not newer.
	/// </summary>
	public IgWeb(string url, byte[] postData, Dictionary<string, string> headers, string ifModifiedSince)
	{
		this.url = url;
	}

	public IEnumerator Wait()
	{
		error = "No connection to " + url;
		errorCode = 0;
		bytes = null;
		responseHeaders = null;
		yield break;
	}
}
