// Stand-in for the Unity engine: WWW, WWWForm, AssetBundle and Caching. No request leaves the machine:
// a request to a server is done at once with an error; a file:// URL reads the local file. There are no
// asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public sealed class WWWForm
    {
        readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();
        readonly List<KeyValuePair<string, byte[]>> m_Files = new List<KeyValuePair<string, byte[]>>();
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();

        public void AddField(string fieldName, string value) { m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
        public void AddField(string fieldName, string value, Encoding e) { AddField(fieldName, value); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        public void AddBinaryData(string fieldName, byte[] contents) { AddBinaryData(fieldName, contents, null, null); }
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) { AddBinaryData(fieldName, contents, fileName, null); }
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            m_Files.Add(new KeyValuePair<string, byte[]>(fieldName, contents ?? new byte[0]));
        }

        public Dictionary<string, string> headers
        {
            get
            {
                if (!m_Headers.ContainsKey("Content-Type")) m_Headers["Content-Type"] = "application/x-www-form-urlencoded";
                return m_Headers;
            }
        }

        // The fields url-encoded, as a form without files is sent.
        public byte[] data
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (var f in m_Fields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(WWW.EscapeURL(f.Key)).Append('=').Append(WWW.EscapeURL(f.Value));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
    }

    public sealed class WWW : IDisposable
    {
        readonly string m_Url;
        byte[] m_Bytes = new byte[0];
        string m_Error;
        readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>();

        public WWW(string url) { m_Url = url; Fetch(); }
        public WWW(string url, WWWForm form) { m_Url = url; Fetch(); }
        public WWW(string url, byte[] postData) { m_Url = url; Fetch(); }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers) { m_Url = url; Fetch(); }
        public WWW(string url, byte[] postData, System.Collections.Hashtable headers) { m_Url = url; Fetch(); }

        void Fetch()
        {
            if (string.IsNullOrEmpty(m_Url))
            {
                m_Error = "Empty URL";
                return;
            }
            if (m_Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                string path = Uri.UnescapeDataString(m_Url.Substring("file://".Length));
                if (path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1); // file:///C:/...
                try
                {
                    m_Bytes = File.ReadAllBytes(path);
                }
                catch (Exception e)
                {
                    m_Error = "Couldn't open file " + path + ": " + e.Message;
                }
                return;
            }
            m_Error = "Cannot connect to destination host";
        }

        public string url { get { return m_Url; } }
        public bool isDone { get { return true; } }
        public float progress { get { return 1f; } }
        public float uploadProgress { get { return 1f; } }
        public int bytesDownloaded { get { return m_Bytes.Length; } }
        public string error { get { return m_Error; } }
        public byte[] bytes { get { return m_Bytes; } }
        public int size { get { return m_Bytes.Length; } }
        public Dictionary<string, string> responseHeaders { get { return m_ResponseHeaders; } }
        public ThreadPriority threadPriority { get; set; }

        public string text
        {
            get
            {
                if (m_Bytes.Length == 0) return "";
                string s = Encoding.UTF8.GetString(m_Bytes);
                return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
            }
        }

        public Texture2D texture
        {
            get
            {
                Texture2D t = new Texture2D(2, 2);
                t.LoadImage(m_Bytes);
                return t;
            }
        }

        public Texture2D textureNonReadable { get { return texture; } }

        public void LoadImageIntoTexture(Texture2D tex) { if (tex != null) tex.LoadImage(m_Bytes); }

        // No bundles exist here.
        public AssetBundle assetBundle { get { return null; } }
        public AudioClip audioClip { get { return null; } }
        public AudioClip GetAudioClip(bool threeD) { return null; }
        public AudioClip GetAudioClip(bool threeD, bool stream) { return null; }

        public void Dispose() { }

        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }
        public static WWW LoadFromCacheOrDownload(string url, int version, uint crc) { return new WWW(url); }

        public static string EscapeURL(string s) { return s == null ? null : WebUtility.UrlEncode(s); }
        public static string EscapeURL(string s, Encoding e) { return EscapeURL(s); }
        public static string UnEscapeURL(string s) { return s == null ? null : WebUtility.UrlDecode(s); }
        public static string UnEscapeURL(string s, Encoding e) { return UnEscapeURL(s); }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get { return null; } }
    }

    public sealed class AssetBundle : Object
    {
        AssetBundle() { }

        public Object mainAsset { get { return null; } }

        public bool Contains(string name) { return false; }
        public Object Load(string name) { return null; }
        public Object Load(string name, Type type) { return null; }
        public T Load<T>(string name) where T : Object { return null; }
        public Object[] LoadAll() { return new Object[0]; }
        public Object[] LoadAll(Type type) { return new Object[0]; }
        public void Unload(bool unloadAllLoadedObjects) { }

        public static AssetBundle CreateFromFile(string path) { return null; }
    }

    public static class Caching
    {
        public static long maximumAvailableDiskSpace = long.MaxValue;
        public static int expirationDelay = 150 * 24 * 3600;
        public static bool enabled = true;

        public static long spaceFree { get { return maximumAvailableDiskSpace; } }
        public static long spaceOccupied { get { return 0; } }
        public static bool ready { get { return true; } }

        public static bool CleanCache() { return true; }
        public static bool IsVersionCached(string url, int version) { return false; }
        public static bool MarkAsUsed(string url, int version) { return false; }
        public static bool Authorize(string name, string domain, long size, string signature) { return true; }
    }
}
