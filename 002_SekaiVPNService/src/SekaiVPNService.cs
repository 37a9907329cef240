/*
 * Runs a VPN engine as a child process for as long as the Windows service runs. OnStart first
 * resets the TAP adapter's IP and DNS to DHCP, then picks the engine from the first start
 * parameter, defaulting to OpenVPN. Each starter launches the process on a background task and
 * stores it in _engineProcess so that OnStop can kill it. OpenVPN takes its paths from the HKLM
 * SOFTWARE\SekaiVPN key, while OpenConnect takes them from start parameters and copies its output
 * to a log file. A fault during start goes to StartFailed, which logs it and stops the service.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;


namespace SekaiVPNService
{
    public partial class SekaiVPNService : ServiceBase
    {
        /// <summary>
        /// Written from a background task in either starter and read by OnStop; stays null when no
        /// engine started.
        /// </summary>
        Process _engineProcess = null;

        public static string EXE_PATH;

        public SekaiVPNService()
        {
            InitializeComponent();
        }

        private void StartOpenVPN()
        {
            try
            {
                // Runs off the service thread so OnStart returns quickly; faults thrown inside
                // reach StartFailed through the continuation, since the outer catch only sees
                // failures to schedule the task.
                Task.Factory.StartNew(() =>
                {
                    string EXE_PATH = "";
                    string CONFIG_PATH = "";
                    string CONFIG_EXT = "";
                    string LOG = "";

                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SekaiVPN");
                    if (key != null)
                    {
                        EXE_PATH = (string)key.GetValue("exe_path");
                        CONFIG_PATH = (string)key.GetValue("config_dir");
                        CONFIG_EXT = (string)key.GetValue("config_ext");
                        LOG = (string)key.GetValue("log_dir");
                    }

                    DirectoryInfo dir = new DirectoryInfo(CONFIG_PATH);
                    // Only files[0] is passed to the engine; when nothing matches, that index
                    // throws, faulting the task so that the continuation calls StartFailed.
                    FileInfo[] files = dir.GetFiles("*." + CONFIG_EXT);

                    ProcessStartInfo p = new ProcessStartInfo();
                    p.UseShellExecute = false;
                    p.FileName = EXE_PATH;
                    p.Arguments = "--config \"" + files[0].FullName + "\" --log \"" + LOG + "\\openvpn.log\"";
                    p.Verb = "runas";

                    try
                    {
                        // The child inherits this working directory, because the start info sets
                        // no WorkingDirectory of its own.
                        Directory.SetCurrentDirectory(CONFIG_PATH);
                        _engineProcess = Process.Start(p);
                    }
                    catch (Exception ex)
                    {
                        StartFailed(ex);
                    }
                }).ContinueWith(t => StartFailed(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
            }
        }

        private void StartOpenConnect(string[] args)
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    // Start parameters are positional: args[0] is the engine name, then
                    // executable, user, engine arguments and log file; with fewer than five
                    // entries this throws and ends in StartFailed.
                    string EXE_PATH = args[1];
                    string USER = args[2];
                    string PARAM = args[3];
                    string LOG_FILE = args[4];

                    // 初期化
                    ProcessStartInfo p = new ProcessStartInfo();
                    p.UseShellExecute = false;
                    p.RedirectStandardOutput = true;  // 標準出力をリダイレクト
                    p.RedirectStandardError = true;  // 標準エラー出力をリダイレクト
                    p.CreateNoWindow = false;

                    // openconnect の実行ファイルのパスを設定
                    p.FileName = EXE_PATH;
                    // openconnect が動作する引数を詰める
                    p.Arguments = PARAM;
                    _engineProcess = Process.Start(p);

                    // 標準出力と標準エラー出力をログファイルへ書き出す（読まないとパイプが詰まり子プロセスが止まる）
                    object logLock = new object();
                    // Each line goes to Trace and is appended to LOG_FILE; the lock stops the
                    // stdout and stderr readers from writing the file at once, and the file is
                    // reopened for every line.
                    Action<StreamReader> writeLog = (reader) => {
                        string line = null;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Trace.WriteLine(line);
                            lock (logLock)
                            {
                                StreamWriter w = File.AppendText(LOG_FILE);
                                w.WriteLine(line);
                                w.Close();
                            }
                        }
                    };
                    StreamReader stdout = _engineProcess.StandardOutput, stderr = _engineProcess.StandardError;
                    Task.Factory.StartNew(() => writeLog(stdout));
                    Task.Factory.StartNew(() => writeLog(stderr));
                }).ContinueWith(t => StartFailed(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
            }

        }

        protected override void OnStart(string[] args)
        {
            ResetInterface();
            string engine = "OpenVPN";
            if (args.Length > 0)
            {
                engine = args[0];
            }
            // An unrecognised engine name starts nothing, and the service keeps running without an
            // engine.
            switch (engine)
            {
                case "OpenVPN":
                    StartOpenVPN();
                    break;
                case "OpenConnect":
                    StartOpenConnect(args);
                    break;
            }
        }

        // 起動に失敗したときはイベントログへ書き、サービスを止める
        private void StartFailed(Exception ex)
        {
            EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            Stop();
        }

        protected override void OnStop()
        {
            try { 
                // When no engine was started _engineProcess is null and the exception is
                // swallowed, so stopping still completes.
                _engineProcess.Kill();
                _engineProcess = null;
            }
            catch (Exception ex)
            {
            }
        }

        protected void ResetInterface()
        {
            try {
                using (var classInstance = new ManagementClass("Win32_NetworkAdapter"))
                {
                    foreach (ManagementObject obj in classInstance.GetInstances())
                    {
                        // Only adapters whose AdapterTypeId reads "0" are considered; the rest are
                        // disposed and skipped.
                        if (obj["AdapterTypeId"] == null || obj["AdapterTypeId"].ToString() != "0")
                        {
                            obj.Dispose();
                        }
                        else if ("TAP-SekaiVPN Adapter V9" == obj["ProductName"].ToString())
                        {
                            string id = obj["InterfaceIndex"].ToString();
                            // netsh is launched without waiting, so the reset may still be running
                            // when the engine starts; the loop returns after the first matching
                            // adapter.
                            Process.Start("netsh", "interface ip set address " + id + " source=dhcp");
                            Process.Start("netsh", "interface ip set dns " + id + " source=dhcp");
                            return;
                        }
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
