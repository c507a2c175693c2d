// Stand-in for the Unity engine: WWW, AssetBundle and Caching. No request leaves the machine:
// a request to a server is done at once with an error; a file:// URL reads the local file. There are no
// asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public sealed class WWW : IDisposable
    {
        readonly string m_Url;
        byte[] m_Bytes = new byte[0];
        string m_Error;
        readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>();

        public WWW(string url) { m_Url = url; Fetch(); }
        /// <summary>
        /// The post data and headers are ignored, and every constructor goes through the same
        /// Fetch. In Unity they make the request a POST carrying that body and those headers.
        /// </summary>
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
        public string error { get { return m_Error; } }
        public byte[] bytes { get { return m_Bytes; } }
        public int size { get { return m_Bytes.Length; } }
        public Dictionary<string, string> responseHeaders { get { return m_ResponseHeaders; } }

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

        // No bundles exist here.
        public AssetBundle assetBundle { get { return null; } }

        public void Dispose() { }

        /// <summary>
        /// The version and crc are ignored, and nothing is cached, unlike Unity, which keeps
        /// downloaded bundles in its cache by version.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }
        public static WWW LoadFromCacheOrDownload(string url, int version, uint crc) { return new WWW(url); }

        public static string EscapeURL(string s) { return s == null ? null : WebUtility.UrlEncode(s); }
        /// <summary>
        /// The encoding argument is ignored, and WebUtility always encodes as UTF-8. That matches
        /// Unity's default, but not a call that passes another encoding.
        /// </summary>
        public static string EscapeURL(string s, Encoding e) { return EscapeURL(s); }
        public static string UnEscapeURL(string s) { return s == null ? null : WebUtility.UrlDecode(s); }
        public static string UnEscapeURL(string s, Encoding e) { return UnEscapeURL(s); }
    }

    public sealed class AssetBundle : Object
    {
        AssetBundle() { }

        public bool Contains(string name) { return false; }
        public Object Load(string name) { return null; }
        public Object Load(string name, Type type) { return null; }
        public T Load<T>(string name) where T : Object { return null; }
        public Object[] LoadAll() { return new Object[0]; }
        public Object[] LoadAll(Type type) { return new Object[0]; }
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class Caching
    {
        public static bool enabled = true;

        public static bool CleanCache() { return true; }
    }
}
