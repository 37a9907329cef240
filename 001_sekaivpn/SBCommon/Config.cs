using System;
using System.IO;

namespace SBCommon
{
    public static class Config
    {
        /// <summary>
        /// The user's application-data folder of this program, ending with a directory separator.
        /// </summary>
        public static string AppSettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Interlink", "セカイVPN") + Path.DirectorySeparatorChar;
    }
}
