using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.Versioning;

namespace SBCommon
{
    public static class Config
    {
        /// <summary>
        /// The user's application-data folder of this program, ending with a directory separator.
        /// </summary>
        public static string AppSettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Interlink", "セカイVPN") + Path.DirectorySeparatorChar;

        /// <summary>
        /// The default web browser's program, as the shell's http association names it, or null.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static string BrowserPath
        {
            get
            {
                try
                {
                    string progId = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice")?.GetValue("ProgId")?.ToString() ?? "http";
                    string command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command")?.GetValue("")?.ToString();
                    if (string.IsNullOrEmpty(command))
                    {
                        return null;
                    }
                    // "C:\Program Files\browser.exe" --single-argument %1 → C:\Program Files\browser.exe
                    if (command.StartsWith("\""))
                    {
                        return command.Substring(1, command.IndexOf('"', 1) - 1);
                    }
                    int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    return exe < 0 ? command.Split(' ')[0] : command.Substring(0, exe + 4);
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
