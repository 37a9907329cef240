/*
 * The service's start and stop run against real engine programs through a subclass that exposes
 * the protected OnStart and OnStop. The OpenConnect tests pass "OpenConnect", a program path, a
 * folder, the program's arguments and a log path. The OpenVPN test passes nothing and writes its
 * settings under HKLM\SOFTWARE\SekaiVPN first. WaitForLog polls a log file until a text appears.
 * The tests need /usr/sbin/openconnect, /usr/sbin/openvpn and /bin/sh.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SekaiVPNService.Tests
{
    // Calls OnStart and OnStop as the service host (mono-service, or Windows' service control manager) does.
    class Host : global::SekaiVPNService.SekaiVPNService
    {
        public void StartService(params string[] args) => OnStart(args);
        public void StopService() => OnStop();
    }

    public class ServiceTests
    {
        static string TempDir()
        {
            // Each call makes a fresh GUID-named folder.
            string dir = Path.Combine(Path.GetTempPath(), "sekaivpn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string WaitForLog(string file, string text)
        {
            // 100 tries of 200 ms give the engine about 20 seconds.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(file))
                {
                    string log = File.ReadAllText(file);
                    if (log.Contains(text))
                        return log;
                }
                Thread.Sleep(200);
            }
            // Returning whatever was logged lets a failing Assert.Contains show the text.
            return File.Exists(file) ? File.ReadAllText(file) : "(no log file)";
        }

        [Fact]
        public void OpenConnectEngineLogsItsOutputAndStopsWithTheService()
        {
            // A listener that accepts and stays silent keeps openconnect waiting in its TLS handshake.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string dir = TempDir();
            string log = Path.Combine(dir, "openconnect.log");
            var host = new Host();
            try
            {
                host.StartService("OpenConnect", "/usr/sbin/openconnect", dir, "--user test https://127.0.0.1:" + port + "/", log);
                // Poll takes microseconds, so this waits 20 seconds; a listening socket becomes
                // readable when a connection is pending.
                Assert.True(listener.Server.Poll(20000000, SelectMode.SelectRead), "openconnect did not connect");
                // Accepting completes the TCP connection, but nothing is ever sent back.
                using (Socket client = listener.AcceptSocket())
                {
                    Assert.Contains("Connected to 127.0.0.1:" + port, WaitForLog(log, "Connected to"));

                    host.StopService();
                    // The end of openconnect closes its connection: its TLS greeting is read, then the end.
                    client.ReceiveTimeout = 10000;
                    var buffer = new byte[4096];
                    // Receive returns 0 when the peer closes; if that takes over 10 seconds, the
                    // timeout throws and fails the test.
                    while (client.Receive(buffer) > 0) { }
                }
            }
            finally
            {
                // Also runs after the earlier stop, so a passing test stops the service twice.
                host.StopService();
                listener.Stop();
            }
        }

        [Fact]
        public void OpenConnectEngineLogsStandardErrorSoALongOneDoesNotStopTheEngine()
        {
            // More status output on standard error than a pipe holds, then a line on standard output.
            string dir = TempDir();
            string log = Path.Combine(dir, "openconnect.log");
            string script = Path.Combine(dir, "engine.sh");
            // 2000 lines of about 42 bytes make about 84 KB, more than a 64 KiB Linux pipe holds,
            // so unread standard error would block the script before "connected". The sleep keeps
            // it running until stop.
            File.WriteAllText(script, "i=0; while [ $i -lt 2000 ]; do echo \"status $i ..............................\" >&2; i=$((i+1)); done\necho connected\nsleep 30\n");
            var host = new Host();
            try
            {
                host.StartService("OpenConnect", "/bin/sh", dir, script, log);
                string text = WaitForLog(log, "connected");
                Assert.Contains("connected", text);
                // The last status line proves all of standard error reached the log.
                Assert.Contains("status 1999 ", text);
            }
            finally
            {
                host.StopService();
            }
        }

        [Fact]
        public void OpenVPNEngineRunsTheConfigFromTheRegistrySettings()
        {
            string dir = TempDir();
            string config = Path.Combine(dir, "config");
            Directory.CreateDirectory(config);
            // dev null creates no real interface, and lport 0 binds any free port.
            File.WriteAllText(Path.Combine(config, "test.ovpn"), "dev null\nsecret static.key\ncipher AES-256-CBC\nlport 0\n");
            // Waiting makes sure the key file exists before the service starts openvpn.
            System.Diagnostics.Process.Start("/usr/sbin/openvpn", "--genkey secret \"" + Path.Combine(config, "static.key") + "\"").WaitForExit();
            RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\SekaiVPN");
            key.SetValue("exe_path", "/usr/sbin/openvpn");
            key.SetValue("config_dir", config);
            key.SetValue("config_ext", "ovpn");
            key.SetValue("log_dir", dir);
            key.Close();
            var host = new Host();
            try
            {
                // Called with no arguments, so the engine settings come from the registry values
                // written above.
                host.StartService();
                // The service names the log file log_dir + "\\openvpn.log", one file name here.
                Assert.Contains("link local (bound)", WaitForLog(dir + "\\openvpn.log", "link local (bound)"));
            }
            finally
            {
                host.StopService();
                // With false, a missing key raises no error.
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\SekaiVPN", false);
            }
        }

        [Fact]
        public void ServiceInstallAnswersHelpAndRefusesUnknownArguments()
        {
            // --help returns true and the unknown /x returns false.
            Assert.True(Program.ServiceInstall("--help"));
            Assert.False(Program.ServiceInstall("/x"));
        }
    }
}
