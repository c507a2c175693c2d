/*
 * A coroutine that serves one HTTP request on a TCP port and captures its header text. It starts a
 * listener on all interfaces, calls onStartListening only after Start succeeds, then polls once
 * per frame until a client is pending or stillProcessing turns false. The accepted client is
 * handled on a worker thread, which stores the headers in the caller's Result and replies with
 * resultPage. The listener is stopped afterwards.
 */
using UnityEngine;
using System.Collections;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class IgPortListener {
	public class Result {
		public string request;
	}

	private class Parameters {
		public TcpClient client;

		public string resultPage;
		public IgPortListener.Result result;

		public Parameters() {}
	}

	public static IEnumerator Process(
		int port,
		string resultPage,
		System.Action onStartListening,
		System.Func<bool> stillProcessing,
		IgPortListener.Result result
	) {
		TcpListener listener;

		try {
			listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
		} catch (SocketException) {
			// If binding fails, the coroutine ends quietly: onStartListening is not called and
			// result stays untouched.
			yield break;
		}

		onStartListening();

		// wait for connection or disabling of listener
		while (!listener.Pending() && stillProcessing()) {
			yield return null;
		}

		// Only one connection is accepted per call.
		if (stillProcessing()) {
			Thread thread = new Thread(ClientThread);
			Parameters p = new Parameters();
			p.client = listener.AcceptTcpClient();
			p.resultPage = resultPage;
			p.result = result;
			thread.Start(p);

			// The worker thread is polled once per frame. If processing is cancelled first, the
			// client is closed so the worker ends before Join runs.
			while (thread.IsAlive && stillProcessing()) {
				yield return null;
			}

			if (thread.IsAlive) {
				p.client.Close();
			}

			thread.Join();
		}
		
		try {
			listener.Stop();
		} catch (SocketException) {
		}
	}

	/// <summary>
	/// Stream errors end the thread without reaching Process. This includes errors caused by
	/// Process closing the client.
	/// </summary>
	private static void ClientThread(object stateInfo) {
		try {
			new Client(stateInfo as Parameters);
		} catch (System.IO.IOException) {
		} catch (System.ObjectDisposedException) {
		} catch (System.InvalidOperationException) {
		}
	}

	private class Client {
		public Client(Parameters parameters) {
			string request = string.Empty;
			byte[] buffer = new byte[1024];
			int count;
			// Read blocks the worker thread, not the frame loop.
			while ((count = parameters.client.GetStream().Read(buffer, 0, buffer.Length)) > 0) {
				request += Encoding.ASCII.GetString(buffer, 0, count);
				// end of headers
				int i = request.IndexOf("\r\n\r\n"); 
				if (i >= 0) {
					// Only the request line and headers are kept, without the blank line; any body
					// is dropped.
					request = request.Substring(0, i);
					break;
				}

				// prevent dos (>4 kb of headers)
				if (request.Length > 4 * 1024) {
					break;
				}
			}

			// This is written on the worker thread, and Process waits for the thread before
			// finishing.
			parameters.result.request = request;

			// responce
			string msg = "HTTP/1.1 200 OK\n"
						+ "Content-Type: text/html\n"
						+ "Content-Length: " + parameters.resultPage.Length + "\n"
						+ "\n"
						+ parameters.resultPage;
			// ASCII uses one byte per character, so the Content-Length taken from the string
			// length matches the bytes sent.
			byte[] msgBuffer = Encoding.ASCII.GetBytes(msg);
			parameters.client.GetStream().Write(msgBuffer, 0, msgBuffer.Length);
			parameters.client.Close();
		}
	}
}
