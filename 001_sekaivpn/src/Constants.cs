/*
 * Supplies the app's fixed endpoints and settings key. The server-list address is the one computed
 * value: a TESTSERVERLIST value under the current user's settings key makes it a local file URL,
 * and anything else yields the default online list.
 */
using Microsoft.Win32;
using System;

namespace sekaivpn
{
    public static class Constants
    {
        public const string OVPN_SERVER_URL = "https://www.vpn-provider.example/support/vpn/openvpn/file/";
        public static string serverlist_url
        {
            get
            {
                // A missing key leaves rk null, so GetValue throws. That and any other registry
                // failure is swallowed, and the default URL below is returned.
                try
                {
                    using RegistryKey rk = Registry.CurrentUser.OpenSubKey(SETTINGS_REGKEY);
                    Object tsu = rk.GetValue("TESTSERVERLIST");
                    if (tsu != null)
                    {
                        return @"file:///" + tsu.ToString();
                    }
                }
                catch
                {
                    ;
                }
                return @"https://www.vpn-provider.example/support/vpn/sekaivpn/serverlist.xml";
            }
        }

        public static string update_url = @"https://www.vpn-provider.example/support/vpn/sekaivpn/app_update.xml";

        public const string SETTINGS_REGKEY = @"Software\Interlink\セカイVPN\SETTINGS";

        public static string remote_addr_url = "https://www.vpn-provider.example/support/vpn/cgi-bin/remote.cgi";

        /// <summary>
        /// Equals the Win32 WAIT_TIMEOUT result returned by wait functions.
        /// </summary>
        public const uint WAIT_TIMEOUT = 258;

        public static string AuthHostURL = "https://auth.vpn-auth.example/sekai_cm/auth";
    };
}
