/*
 * Decides from the command line whether to register the Windows service, remove it, print usage,
 * or hand control to the service controller. Main offers args[0] to ServiceInstall and runs the
 * service class through ServiceBase.Run only when that returns false. Install and uninstall first
 * check IsServiceExists against SERVICENAME, then run the installer helper on the executable in
 * the base directory. Errors print to the error stream and set exit code 1.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration.Install;
using Microsoft.Win32;

namespace SekaiVPNService
{
    static class Program
    {
        /// <summary>
        /// Must equal the name set by the installer and the designer, or the existence checks
        /// before install and uninstall never find the registered service.
        /// </summary>
        public const string SERVICENAME = "SekaiVPNService";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main(string[] args)
        {
            try {
                // A recognised switch, even one whose install failed, ends the process here
                // without starting the service; any other first argument falls through.
                if (args.Length > 0 && ServiceInstall(args[0])){
                    return;
                }

                ServiceBase[] ServicesToRun = new ServiceBase[] 
                {
                    new SekaiVPNService() 
                };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception e) {
                Console.Error.WriteLine(e);
                Environment.ExitCode = 1;
            }
        }

        public static bool ServiceInstall(string arg) {
            try {
                // Lowercased, so "/I" and "--HELP" match like their lowercase forms.
                string cmd = arg.ToLower();
                string svcPath = System.AppDomain.CurrentDomain.BaseDirectory;
                svcPath = System.IO.Path.Combine(svcPath, "SekaiVPNService.exe");
                if (cmd == "/i") {  // サービス登録
                    if (IsServiceExists(Program.SERVICENAME)) {
                        Console.WriteLine("既にインストールされています。");
                    }
                    else {
                        ManagedInstallerClass.InstallHelper(new[] { svcPath });
                    }
                    return true;
                }
                else if (cmd == "/u") {  // サービス削除
                    if (IsServiceExists(Program.SERVICENAME) == false) {
                        Console.WriteLine("サービスがインストールされていません。");
                    }
                    else {
                        ManagedInstallerClass.InstallHelper(new[] { "/u", svcPath });
                    }
                    return true;
                }
                else if (cmd == "--help") {
                    Console.WriteLine("usage: SekaiVPNService.exe /i ... install SekaiVPN service.\n SekaiVPNService.exe /u ... uninstall SekaiVPN service.\n");
                    return true;
                }
                else {
                    return false;
                }

            }
            catch (Exception e) {
                // 登録・削除の失敗を知らせ、サービスとしては起動しない
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
                return true;
            }
        }

        public static bool IsServiceExists(String name) {
            try {
                // Names are compared exactly and case-sensitively; if enumeration throws, the
                // result is false, so /u reports not installed and /i attempts an install.
                ServiceController[] services = ServiceController.GetServices();
                foreach (var service in services) {
                    if (service.ServiceName == name) {
                        return true;
                    }
                }
            }
            catch (Exception e) {
            }
            return false;
        }
    }
}
