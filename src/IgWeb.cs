using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// The web request to the game's servers (data updates, store lists), made with the .NET HTTP client: a GET
/// (its callers send no data or headers). It runs as a task from the constructor on; Wait() is the
/// coroutine that yields frames until it has ended, so the frame loop goes on meanwhile. A failed request or an answer other than 2xx
/// (304: not newer than ifModifiedSince) sets error.
/// </summary>
public class IgWeb
{
	static readonly HttpClient client = new HttpClient();

	public readonly string url;
	readonly Task task;

	public byte[] bytes { get; private set; }
	public string error { get; private set; }
	/// <summary>
	/// The HTTP status code; 0 when no answer came.
	/// </summary>
	public int errorCode { get; private set; }
	/// <summary>
	/// The answer's headers, their names in upper case (LAST-MODIFIED).
	/// </summary>
	public NameValueCollection responseHeaders { get; private set; }

	/// <summary>
	/// ifModifiedSince, when set, asks the server to answer 304 if the data is not newer.
	/// </summary>
	public IgWeb(string url, byte[] postData, Dictionary<string, string> headers, string ifModifiedSince)
	{
		this.url = url;
		task = Send(ifModifiedSince);
	}

	async Task Send(string ifModifiedSince)
	{
		try
		{
			var request = new HttpRequestMessage(HttpMethod.Get, url);
			if (!string.IsNullOrEmpty(ifModifiedSince))
				request.Headers.TryAddWithoutValidation("If-Modified-Since", ifModifiedSince);
			using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
			{
				var received = new NameValueCollection();
				foreach (var header in response.Headers.Concat(response.Content.Headers))
					received.Add(header.Key.ToUpperInvariant(), string.Join(", ", header.Value));
				responseHeaders = received;
				errorCode = (int)response.StatusCode;
				bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
					error = errorCode + " " + response.ReasonPhrase;
			}
		}
		catch (Exception e)
		{
			error = e.Message;
		}
	}

	public IEnumerator Wait()
	{
		while (!task.IsCompleted)
			yield return null;
	}
}
