using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace SBCommon
{
    public static class Util
    {
        /// <summary>
        /// Encodes the password for the user data (Base64 of its UTF-8 bytes).
        /// </summary>
        public static string pwdenc(string password) =>
            string.IsNullOrEmpty(password) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(password));

        public static string pwddec(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return "";
            }
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        /// <summary>
        /// Whether the service SekaiVPNService, which runs the OpenVPN engine, is installed.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static bool CheckOVPNConfig()
        {
            try
            {
                return ServiceController.GetServices().Any(s => s.ServiceName == "SekaiVPNService");
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Installs the service: runs SekaiVPNService.exe /i from the client's folder, elevated through UAC, and waits for it.
        /// </summary>
        public static void CreateProcessAsUAC()
        {
            try
            {
                var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SekaiVPNService.exe"), "/i")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                };
                using (Process process = Process.Start(info))
                {
                    process?.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
            }
        }
    }
}
