/*
 * Keeps the update record's four attributes in static properties, which Load reads from the root
 * element; IsNeedUpdate compares the stored version with the entry assembly's.
 */
using System;
using System.Reflection;
using System.Xml;

namespace SBCommon
{
    /// <summary>
    /// The provider's update information. Its format:
    /// <code>&lt;Update Version="1.2.0" DownloadUrl="https://..." Message="" MessageUrl=""/&gt;</code>
    /// </summary>
    public static class UpdateUri
    {
        public static Version version { get; private set; } = new Version(0, 0, 0);
        public static string downloadurl { get; private set; } = "";
        public static string message { get; private set; } = "";
        public static string messageurl { get; private set; } = "";

        /// <summary>True when the served version is newer than the running client's.</summary>
        public static bool IsNeedUpdate =>
            version > (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

        public static void Load(string url)
        {
            var document = new XmlDocument();
            document.Load(url);
            XmlElement update = document.DocumentElement;
            // Version.Parse throws on a missing or malformed attribute, and nothing is assigned
            // before it succeeds, so a failed Load keeps the earlier values.
            Version served = Version.Parse(update.GetAttribute("Version"));
            // A two-part "1.2" has Build -1 and is stored as 1.2.0. Any revision is dropped, so a
            // served 1.2.0 (Revision -1) is not greater than a running 1.2.0.0.
            version = new Version(served.Major, served.Minor, Math.Max(served.Build, 0));
            downloadurl = update.GetAttribute("DownloadUrl");
            message = update.GetAttribute("Message");
            messageurl = update.GetAttribute("MessageUrl");
        }
    }
}
