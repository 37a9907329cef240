/*
 * Appends one line per call to log\system.log under the settings folder, giving local time, the
 * level's enum name in brackets, then the text. Strings log at LEVEL_INFO and exceptions at
 * LEVEL_ERROR. Every overload ends in the private writer, which swallows any failure, so logging
 * never throws into its caller.
 */
using System;
using System.IO;

namespace SBCommon
{
    /// <summary>
    /// The program's own log: log\system.log under Config.AppSettingsPath, beside openconnect.log.
    /// </summary>
    public static class SystemLog
    {
        public enum LOG_LEVEL
        {
            LEVEL_INFO,
            LEVEL_ERROR,
        }

        private static readonly object _lock = new object();

        public static void WriteLine(string message) => WriteLine(LOG_LEVEL.LEVEL_INFO, message);

        public static void WriteLine(Exception ex) => WriteLine(LOG_LEVEL.LEVEL_ERROR, ex);

        /// <summary>
        /// A null exception gives a null message, which the concatenation writes as nothing after
        /// the level.
        /// </summary>
        public static void WriteLine(LOG_LEVEL level, Exception ex) => WriteLine(level, ex?.ToString());

        private static void WriteLine(LOG_LEVEL level, string message)
        {
            try
            {
                string dir = Path.Combine(Config.AppSettingsPath, "log");
                Directory.CreateDirectory(dir);
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(dir, "system.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
