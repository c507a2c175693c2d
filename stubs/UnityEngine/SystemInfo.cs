// Stand-in for the Unity engine: SystemInfo describes the machine the program runs on.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public sealed class SystemInfo
    {
        static string deviceId;

        /// <summary>A stable id of this machine (from /etc/machine-id, else the machine and user name), as 40 hex digits.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (deviceId == null)
                {
                    string seed = null;
                    try { if (File.Exists("/etc/machine-id")) seed = File.ReadAllText("/etc/machine-id").Trim(); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    if (string.IsNullOrEmpty(seed)) seed = Environment.MachineName + "/" + Environment.UserName;
                    byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    deviceId = sb.ToString();
                }
                return deviceId;
            }
        }

        /// <summary>
        /// A fixed "PC" in this stub; Unity gives the hardware's model.
        /// </summary>
        public static string deviceModel { get { return "PC"; } }
        public static string deviceName { get { return Environment.MachineName; } }
        /// <summary>
        /// Always Desktop here, unlike Unity, which gives Handheld on phones and tablets.
        /// </summary>
        public static DeviceType deviceType { get { return DeviceType.Desktop; } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
    }
}
