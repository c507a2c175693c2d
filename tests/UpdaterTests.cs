/*
 * Serves a built data update from a local HTTP listener and starts the game against it twice. The
 * first start downloads it, stores the file and keeps the server's Last-Modified date in
 * PlayerPrefs. The second start sends that date as If-Modified-Since and gets 304. The stored
 * update is then gone, and no CurrentData.res exists, while the database still loads its missions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class UpdaterTests : GameDriver
{
    /// <summary>A data update as IgUpdater reads it: version, revision, one entry (offset, length, name, signature)
    /// and the entry's data. The signature is well-formed and made with no key of the game's.</summary>
    static byte[] UpdateFile(string name, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text), nameBytes = Encoding.UTF8.GetBytes(name);
        byte[] sign = Encoding.UTF8.GetBytes(Convert.ToBase64String(new byte[128]));
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(0x20140723); w.Write(1); w.Write(1);
        // Entry offset is the five ints before the name, plus two length prefixes, the name and
        // the signature: 20+4+18+4+172 = 218 for "Data/Database.json" and a 172-character Base64
        // signature.
        w.Write(5 * 4 + 4 + nameBytes.Length + 4 + sign.Length); w.Write(data.Length);
        w.Write(nameBytes.Length); w.Write(nameBytes); w.Write(sign.Length); w.Write(sign);
        w.Write(data);
        return stream.ToArray();
    }

    [Fact]
    public void AnUpdateIsDownloadedWithItsDateAskedForSinceThenAndRefusedByTheSignatureCheck()
    {
        const string date = "Wed, 23 Jul 2014 10:00:00 GMT";
        byte[] update = UpdateFile("Data/Database.json", "{}");
        // Binding port 0 lets the system pick a free port, which is released and then given to the
        // HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Start();
        // The server answers the update with its date, or 304 when asked for it since that date.
        var asked = new List<string>();
        var answer = new ManualResetEventSlim();
        Task server = Task.Run(() =>
        {
            // Exactly two requests are served, one per start, so the task completes only after the
            // second start has asked.
            for (int i = 0; i < 2; i++)
            {
                HttpListenerContext context = listener.GetContext();
                string since = context.Request.Headers["If-Modified-Since"];
                lock (asked) asked.Add(context.Request.Url.AbsolutePath + " " + since);
                // Each answer is held until the test sets the event, so the game's request stays
                // pending while frames run.
                answer.Wait();
                if (since == date)
                    context.Response.StatusCode = 304;
                else
                {
                    context.Response.AddHeader("Last-Modified", date);
                    context.Response.ContentLength64 = update.Length;
                    context.Response.OutputStream.Write(update, 0, update.Length);
                }
                context.Response.Close();
            }
        });
        // The settings text is written where IgAppSettings reads it, pointing the update URL at
        // this server; the finally block deletes it and reloads the settings.
        string settings = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", IgAppSettings.SettingsAsset + ".txt");
        File.WriteAllText(settings, IgAppSettings.MakeSettings(new Hashtable { { "gameDataUpdateURL", "http://localhost:" + port + "/updates" } }));
        string stored = System.IO.Path.Combine(dir, "UpdateData.res");
        try
        {
            // The server holds its answer until the main menu is shown: the frames go on while the request waits.
            StartGame();
            answer.Set();
            RunUntil(() => PlayerPrefs.GetString("UPDATE_RESOURCES_DATE") == date);
            Assert.Equal(update, File.ReadAllBytes(stored));

            DataWorld.Restart();
            StartGame();
            RunUntil(() => server.IsCompleted);
            RunSeconds(2f);
            // The first request carries no If-Modified-Since (empty after the space); the second
            // carries the saved date.
            Assert.Equal(new[] { "/updates/android_google.res ", "/updates/android_google.res " + date }, asked);
            Assert.False(File.Exists(stored));
            Assert.False(File.Exists(System.IO.Path.Combine(dir, "CurrentData.res")));
            Assert.NotNull(IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator("mex_p1"));
            NoExceptions();
        }
        finally
        {
            // Setting the event and closing the listener release a server task still waiting if an
            // assertion failed.
            answer.Set();
            listener.Close();
            File.Delete(settings);
            IgAppSettings.ReloadSettings();
        }
    }
}
