using SBCommon;
using System;
using System.Windows;

namespace sekaivpn
{
    /// <summary>
    /// The start: settings, server list and update information, the tray icon, then the login window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The tray icon; it exists before the login window.</summary>
        public static NotifyIconWrapper NotifyIcon { get; private set; } = null!;

        /// <summary>True when the program is closing through its own exit path, without the exit prompt.</summary>
        public static bool ExitThrough = false;

        private static ConnectionWindow? _connectionWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            UserDataHolder.Load();
            try
            {
                ServerList.Load(Constants.serverlist_url);
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
            }
            try
            {
                UpdateUri.Load(Constants.update_url);
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
            }
            NotifyIcon = new NotifyIconWrapper();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            UserDataHolder.Save();
            NotifyIcon.Dispose();
            base.OnExit(e);
        }

        /// <summary>Shows the connection window, creating it if there is none.</summary>
        public static void ShowConnectionWindow()
        {
            if (_connectionWindow == null)
            {
                _connectionWindow = new ConnectionWindow();
                _connectionWindow.Closed += (s, e) => _connectionWindow = null;
            }
            _connectionWindow.Show();
            _connectionWindow.Activate();
        }

        /// <summary>The connection window, or null.</summary>
        public static ConnectionWindow? ConnectionWindow() => _connectionWindow;

        public static void CloseConnectionWindow() => _connectionWindow?.Close();
    }
}
