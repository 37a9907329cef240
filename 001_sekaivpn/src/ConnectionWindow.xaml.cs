/*
 * Drives a VPN connection window: the user picks a region, the code picks a server for it, and it
 * starts one of three connection paths chosen by a strategy number. Positive numbers go through
 * NCMgr, -1 through its OVPN calls, and -2 runs openconnect through a Windows service whose log
 * file is tailed. Each attempt runs doConnection → StaRASEvent → ServerChoice → StartConnection.
 * The attempt ends when one of two Win32 events is signalled, one meaning connected and one
 * meaning closed. In automatic mode, a retry timer and a third event move doConnection's loop
 * through the strategy list. The fields below are shared by the UI thread, the worker tasks and
 * the timer callbacks.
 */
using Microsoft.Win32;
using SBCommon;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Xml;

namespace sekaivpn
{
    /// <summary>
    /// ConnectionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ConnectionWindow : Window
    {
        /// <summary>
        /// Counts failed attempts in automatic mode. Once it exceeds 4, which is after five
        /// failures, doConnection gives up and shows the failure dialog.
        /// </summary>
        int _retryCnt = 0;
        /// <summary>
        /// Position in _VPNSTRATEGIES for the next automatic attempt. It rises together with
        /// _retryCnt, so each listed strategy is tried once before the give-up check fires.
        /// </summary>
        int _VPNSTRATEGIES_INDEX = 0;
        /// <summary>
        /// Order in which automatic mode tries strategies. -2 takes the openconnect path, -1 the
        /// OVPN path, and positive values are passed to NCMgr.StartConnection unchanged.
        /// </summary>
        int[] _VPNSTRATEGIES = { -2, 7, -1, 3, 1 };
        /// <summary>
        /// Strategy of the attempt in progress. StopConnection and the close-event handler read it
        /// to decide which teardown and which error check to run.
        /// </summary>
        int _CURRENT_VPNSTRATEGY;
        /// <summary>
        /// One-shot timer that, 5 seconds after a non-user close in automatic mode, signals
        /// _hAutoConnectEvent to start the next attempt.
        /// </summary>
        private System.Threading.Timer? _AutoConnectionTimer = null;

        /// <summary>
        /// Button state: 0 is idle, 1 is connecting and 2 is connected. ConnectionButton_Click
        /// switches on it, and the retry timer checks it for 2.
        /// </summary>
        int _statConnect = 0;
        /// <summary>
        /// Connected time. The _timer callback adds one second to it on each tick.
        /// </summary>
        TimeSpan _elapsedts = new TimeSpan(0, 0, 0, 0);
        /// <summary>
        /// Pointer offset inside the window taken on the first move of a drag. The value 0,0 means
        /// not yet taken.
        /// </summary>
        double _preX = 0;
        double _preY = 0;
        /// <summary>
        /// True between a mouse-down on the header and the first move seen with the left button
        /// released.
        /// </summary>
        bool _InMove = false;

        /// <summary>
        /// Cancels the animated "connecting" text loop. That loop disposes it and sets it back to
        /// null when it ends, so only one loop runs at a time.
        /// </summary>
        CancellationTokenSource? _textUpdateTokenSource;
        /// <summary>
        /// Ticks once a second while connected. It is created once and then only restarted or
        /// paused with Change.
        /// </summary>
        System.Threading.Timer? _timer;
        /// <summary>
        /// Cancels the connect-waiting task when the close event fires. The task disposes it and
        /// sets it to null in its finally block.
        /// </summary>
        CancellationTokenSource? _tokenSource;
        /// <summary>
        /// The short-lived openconnect process used only to read the server certificate
        /// fingerprint.
        /// </summary>
        Process? _openconnectProcess;
        /// <summary>
        /// Failure text for the openconnect path. If it is non-empty when the close event fires,
        /// the failure dialog is shown.
        /// </summary>
        string _openconnect_err_msg = "";

        /// <summary>
        /// Set when the user presses the button during connecting or connected. It stops retries
        /// and suppresses error dialogs and error handling in the log watcher.
        /// </summary>
        bool _userCancel = false;

        Image? _connectionButtonImg;

        /// <summary>
        /// Auto-reset, initially unsignalled. It is signalled when a connection is up, and
        /// StaRASEvent replaces it with a fresh named event before each attempt.
        /// </summary>
        private nint _hRASConnectEvent = Win32API.CreateEvent(nint.Zero, false, false, null);
        /// <summary>
        /// Auto-reset. It is signalled when a connection ends or fails for any reason, including a
        /// user cancel, and it is also replaced before each attempt.
        /// </summary>
        private nint _hRASCloseEvent = Win32API.CreateEvent(nint.Zero, false, false, null);
        /// <summary>
        /// Releases doConnection's loop between automatic attempts. The retry timer signals it, and
        /// so does a user cancel in automatic mode.
        /// </summary>
        private nint _hAutoConnectEvent = Win32API.CreateEvent(nint.Zero, false, false, null);

        /// <summary>
        /// Runs the attempt loop on a background task so the UI thread is never blocked by the
        /// waits. In manual mode (VPNAUTOSET 0) it makes one attempt and leaves. In automatic mode
        /// it blocks on _hAutoConnectEvent after each start and then either stops or moves to the
        /// next strategy.
        /// </summary>
        protected void doConnection()
        {
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    // Give-up check. For example, after failures on indexes 0 to 4, _retryCnt is
                    // 5, so the dialog is shown and both counters are reset for the next click.
                    if (_retryCnt > 4)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(this, "VPN接続に失敗しました。ルーターもしくはネットワーク上でVPNの通信が制限されている可能性があります。\r\n数回VPN接続を行っても接続できない場合は、ご利用場所を変更していただくか、セカイブラウザでの接続をお試しください。",
                                            "セカイVPN",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);
                        });

                        // The button is reset here from the worker thread. ChangeConnButtonImg
                        // marshals the change to the UI thread itself.
                        ChangeConnButtonImg(0);
                        _retryCnt = 0;
                        _VPNSTRATEGIES_INDEX = 0;
                        break;
                    }

                    ChangeConnButtonImg(1);

                    // The event handles and both watcher tasks must exist before StartConnection
                    // runs, or an early signal from the connection code would have no waiter.
                    StaRASEvent();
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Re-enables the button that ConnectionButton_Click disabled, so the user
                        // can cancel while the attempt runs.
                        ConnectionButton.IsEnabled = true;
                    });
                    Thread.Sleep(500);

                    // Strategy choice: manual mode uses the configured strategy. Automatic mode
                    // reuses the last one that worked if ISLASTSUCCESS is 1, and otherwise takes
                    // the next entry in the list.
                    if (UserDataHolder.Data.VPNAUTOSET == 0)
                    {
                        _CURRENT_VPNSTRATEGY = UserDataHolder.Data.VPNSTRATEGY;
                    }
                    else
                    {
                        if (UserDataHolder.Data.ISLASTSUCCESS == 1)
                        {
                            _CURRENT_VPNSTRATEGY = UserDataHolder.Data.LASTACCESSVPN;
                        }
                        else
                        {
                            _CURRENT_VPNSTRATEGY = _VPNSTRATEGIES[_VPNSTRATEGIES_INDEX];


                        }

                    }
                    System.Console.WriteLine("StartCOnnection : " + _CURRENT_VPNSTRATEGY.ToString());

                    // Wraps the index back to 0 once it passes the end of the list. This only
                    // affects the following pass.
                    if (_VPNSTRATEGIES_INDEX >= _VPNSTRATEGIES.Length)
                    {
                        _VPNSTRATEGIES_INDEX = 0;
                    }

                    // Remembers whether this attempt reused the last successful strategy, so a
                    // failure can tell which follow-up to take.
                    int bOldIsLastSuccess = UserDataHolder.Data.ISLASTSUCCESS;

                    // Sets UserDataHolder.Data.SSHOST for the chosen strategy. StartConnection
                    // reads it.
                    ServerChoice(_CURRENT_VPNSTRATEGY);

                    StartConnection(_CURRENT_VPNSTRATEGY);
                    if (UserDataHolder.Data.VPNAUTOSET == 0)
                    {
                        break;
                    }
                    // Blocks until the retry timer fires after a failure or the user cancels. A
                    // successful connection does not signal this event, so the loop waits here for
                    // as long as the connection stays up.
                    Win32API.WaitForSingleObject(_hAutoConnectEvent, Win32API.INFINITE);
                    if (_userCancel == true)
                    {
                        UserDataHolder.Data.ISLASTSUCCESS = 1;
                        ChangeConnButtonImg(0);
                        break;
                    }

                    // If the reused last-success strategy failed, the list restarts from the first
                    // entry with a fresh count. Otherwise the next strategy is counted as one more
                    // failure.
                    if (bOldIsLastSuccess == 1)
                    {
                        UserDataHolder.Data.ISLASTSUCCESS = 0;
                        _VPNSTRATEGIES_INDEX = 0;
                        _retryCnt = 0;
                    }
                    else
                    {
                        _retryCnt++;
                        _VPNSTRATEGIES_INDEX++;
                    }
                }
            });

        }
        public ConnectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the selected region's name and flag. A region name missing from the switch leaves
        /// the flag empty. Any exception is logged, a dialog is shown, App.ExitThrough is set and
        /// this window is hidden.
        /// </summary>
        public void UpdateRegion()
        {
            try
            {
                String Region = Regions.GetRegionByIndex(UserDataHolder.Data.SELECTION);
                ImageSource? flagSource = null;
                switch (Region)
                {
                    case "日本":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_jpn.png"));
                        break;
                    case "韓国":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_kr.png"));
                        break;
                    case "台湾":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_tw.png"));
                        break;

                    case "アメリカ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_us.png"));
                        break;
                    case "ドイツ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ger.png"));
                        break;
                    case "イギリス":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_eng.png"));
                        break;
                    case "フランス":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_fra.png"));
                        break;

                    case "ベトナム":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_vn.png"));
                        break;
                    case "タイ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_th.png"));
                        break;
                    case "インドネシア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_id.png"));
                        break;
                    case "カナダ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_can.png"));
                        break;
                    case "ブラジル":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_bra.png"));
                        break;
                    case "アルゼンチン":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_arg.png"));
                        break;
                    case "メキシコ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_mex.png"));
                        break;
                    case "オランダ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_nld.png"));
                        break;
                    case "スウェーデン":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_swe.png"));
                        break;
                    case "スイス":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_che.png"));
                        break;
                    case "ベルギー":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_bel.png"));
                        break;
                    case "デンマーク":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_dnk.png"));
                        break;
                    case "ノルウェー":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_nor.png"));
                        break;
                    case "ポーランド":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_pol.png"));
                        break;
                    case "アイルランド":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_irl.png"));
                        break;
                    case "ロシア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_rus.png"));
                        break;
                    case "チェコ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_cze.png"));
                        break;
                    case "イタリア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ita.png"));
                        break;
                    case "スペイン":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_esp.png"));
                        break;
                    case "フィンランド":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_fin.png"));
                        break;
                    case "オーストリア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_aut.png"));
                        break;
                    case "スロバキア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_svk.png"));
                        break;
                    case "ブルガリア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_bgr.png"));
                        break;
                    case "ハンガリー":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_hun.png"));
                        break;
                    case "ルーマニア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_rou.png"));
                        break;
                    case "ポルトガル":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_prt.png"));
                        break;
                    case "ルクセンブルグ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_lux.png"));
                        break;
                    case "ウクライナ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ukr.png"));
                        break;
                    case "ギリシャ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_grc.png"));
                        break;
                    case "アイスランド":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_isl.png"));
                        break;
                    case "クロアチア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_hrv.png"));
                        break;
                    case "オーストラリア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_aus.png"));
                        break;

                    case "シンガポール":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_sgp.png"));
                        break;
                    case "香港":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_hkg.png"));
                        break;
                    case "マカオ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_mac.png"));
                        break;
                    case "ニュージーランド":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_nzl.png"));
                        break;
                    case "フィリピン":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_phl.png"));
                        break;
                    case "マレーシア":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_mys.png"));
                        break;
                    case "南アフリカ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_zaf.png"));
                        break;
                    case "インド":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ind.png"));
                        break;
                    case "アラブ首長国連邦":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_are.png"));
                        break;
                    case "イスラエル":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_isr.png"));
                        break;
                    case "トルコ":
                        flagSource = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_tur.png"));
                        break;

                }
                // The text is set even when no flag matched, so an unknown region still shows its
                // name.
                CountryText.Text = Region;


                CountryFlag.Source = flagSource;
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
                MessageBox.Show(this, "セカイVPNに必要なファイルが破損しております。\r\nOKボタンをクリックすると修復方法のサイトが開きます。", "セカイVPN", MessageBoxButton.OK);
                App.ExitThrough = true;
                CloseWindow();

            }
        }

        /// <summary>
        /// Picks one server for the selected region and writes it to SSHOST and CurrentSelectHost.
        /// Strategy -2 picks from ServerList.OCServerNode, and every other strategy from
        /// ServerList.ServerNode. It returns false, and clears the host and port, when no server
        /// lists the region.
        /// </summary>
        bool ServerChoice(int vpnstrategy)
        {
            try
            {
                List<XmlNode> SRVLISTNORMAL = new List<XmlNode>();
                List<XmlNode> SRVLISTCHECK = new List<XmlNode>();
                List<XmlNode> SRVLISTSTOP = new List<XmlNode>();

                // Region number to match against each server's comma-separated Region attribute.
                int bRegionIdx = Regions.GetRegionNoByIndex(UserDataHolder.Data.SELECTION);
                XmlNodeList serverNode = ServerList.ServerNode;
                if (vpnstrategy == -2)
                {
                    serverNode = ServerList.OCServerNode;
                }
                foreach (XmlNode node in serverNode)
                {
                    // Status 0 servers are skipped. Statuses 1, 2 and 3 go into three preference
                    // buckets, and any other value matches no bucket and is dropped.
                    int status = int.Parse(node.Attributes.GetNamedItem("Status").Value);
                    if (status == 0)
                    {
                        continue;
                    }
                    // A server listing the same region twice, as in "5,5", is added to its bucket
                    // twice. That doubles its chance in the random pick.
                    string[] regions = node.Attributes.GetNamedItem("Region").Value.Split(',');
                    foreach (string region in regions)
                    {
                        int regnum = int.Parse(region);
                        if (regnum == bRegionIdx)
                        {
                            if (1 == status)
                            {
                                SRVLISTNORMAL.Add(node);
                            }
                            else if (2 == status)
                            {
                                SRVLISTCHECK.Add(node);
                            }
                            else if (3 == status)
                            {
                                SRVLISTSTOP.Add(node);
                            }

                        }
                    }
                }
                // The first non-empty bucket wins. For example, one status-2 server and three
                // status-3 servers means the status-2 server is always chosen.
                List<XmlNode>? targetlist = null;
                if (SRVLISTNORMAL.Count > 0)
                {
                    targetlist = SRVLISTNORMAL;
                }
                else if (SRVLISTCHECK.Count > 0)
                {
                    targetlist = SRVLISTCHECK;
                }
                else if (SRVLISTSTOP.Count > 0)
                {
                    targetlist = SRVLISTSTOP;
                }
                if (targetlist == null)
                {
                    UserDataHolder.Data.SSHOST = "";
                    UserDataHolder.Data.SSPORT = 0;
                    UserDataHolder.CurrentSelectHost = UserDataHolder.Data.SSHOST;
                    UserDataHolder.CurrentStatus = 0;
                    return false;
                }

                int count = targetlist.Count;
                // Picks uniformly from the chosen bucket. Random.Next(0, count) returns a number
                // from 0 to count-1.
                Random random = new Random(DateTime.Now.GetHashCode());
                int value = random.Next(0, count);
                try
                {
                    XmlNode node = targetlist[value];
                    UserDataHolder.Data.SSHOST = node.Attributes.GetNamedItem("Server").Value;
                    UserDataHolder.CurrentSelectHost = UserDataHolder.Data.SSHOST;
                    // The chosen server's status is kept in UserDataHolder.CurrentStatus.
                    // ChangeConnButtonImg passes it to the tray icon once the connection is up.
                    UserDataHolder.CurrentStatus = int.Parse(node.Attributes.GetNamedItem("Status").Value);


                }
                catch (Exception ex)
                {
                    SystemLog.WriteLine(ex);
                }

                return true;
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Sets up the window once. It shows the region, shows the automatic or manual label
        /// (manual mode also hides the progress panel), and can trigger an automatic start. It also
        /// adds the update and notice rows after a short delay.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            UpdateRegion();
            IsAutoText.Text = "自動";
            if (UserDataHolder.Data.VPNAUTOSET == 0)
            {
                IsAutoText.Text = "手動" + UserDataHolder.Data.VPNSTRATEGYNAME;
                ProgressPanel.Visibility = Visibility.Hidden;
            }
            if (1 == UserDataHolder.Data.AUTOSTART)
            {
                // The click is queued with BeginInvoke so it runs after initialization has
                // finished and the controls exist.
                Dispatcher.BeginInvoke(() =>
                {
                    ConnectionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, ConnectionButton));
                });
            }

            // The update row is hidden by default and is given 30 pixels only when an update is
            // reported.
            MainGrid.RowDefinitions[2].Height = new GridLength(0);

            Task.Factory.StartNew(() =>
            {

                // Waits a second on a background task before reading UpdateUri. The UI changes are
                // then sent back through the Dispatcher because they touch controls.
                Thread.Sleep(1000);
                if (UpdateUri.IsNeedUpdate)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        MainGrid.RowDefinitions[2].Height = new GridLength(30);
                        updateLinkText.Text = "v" + UpdateUri.version.ToString(3) + "にアップデートしてください";
                        // The window grows by each row's height so the existing layout keeps its
                        // size.
                        this.Height += 30;

                    });

                }

                if (UpdateUri.message.Length > 0)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        messageText.Text = "お知らせ:" + UpdateUri.message;
                        this.Height += 50;
                    });

                }
            });
        }

        private void minimizelbl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;

        }
        /// <summary>
        /// Starts a window drag from the custom header. Clearing the offset makes the first move
        /// take a fresh pointer position.
        /// </summary>
        private void HeaderPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _preX = 0;
            _preY = 0;
            _InMove = true;
        }

        /// <summary>
        /// Moves the window by how far the pointer has moved from where it was grabbed. The drag
        /// ends once a move arrives with the left button up.
        /// </summary>
        private void HeaderPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (_InMove == false)
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Released)
            {
                _InMove = false;
                _preX = 0;
                _preY = 0;
                return;
            }
            if (0 == _preX && 0 == _preY)
            {
                _preX = e.GetPosition(this).X;
                _preY = e.GetPosition(this).Y;
            }
            // The pointer position is relative to the window, which moves with it, so the
            // difference from the grab point is the step to apply. For example, grabbed at (10,5)
            // with the pointer now at (14,5), the window moves 4 pixels right.
            double ax = this.Left + (e.GetPosition(this).X - _preX);
            double ay = this.Top + (e.GetPosition(this).Y - _preY);
            this.Left = ax;
            this.Top = ay;
        }

        private void SettingsPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SettingsPanel.ContextMenu.IsOpen = true;

        }
        /// <summary>
        /// Updates every UI element tied to the connection state synchronously on the UI thread, so
        /// it can be called from worker threads. Status 0 is idle, 1 is connecting and 2 is
        /// connected, and any other value changes only _statConnect and the image.
        /// </summary>
        private void ChangeConnButtonImg(int status)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                _statConnect = status;
                BitmapImage buttonImage = new BitmapImage();
                switch (status)
                {
                    case 0:
                        // Stops the dot animation. Its task clears _textUpdateTokenSource itself.
                        if (_textUpdateTokenSource != null)
                        {
                            _textUpdateTokenSource.Cancel();
                        }
                        buttonImage.BeginInit();
                        buttonImage.UriSource = new Uri("pack://application:,,,/ico/connect/connect_button_gray.png");
                        buttonImage.EndInit();
                        ServerInfoPanel.IsEnabled = true;
                        SettingsPanel.IsEnabled = true;
                        connectionText.Text = "未接続";
                        connectionBar.Background = new SolidColorBrush(Color.FromArgb(255, 187, 187, 187));
                        // Resets the tray icon and clears the shared connected flag.
                        App.NotifyIcon.changeicon((int)RescueStatusCode.None);

                        UserDataHolder.IsConnection = false;
                        if (UserDataHolder.Data.VPNAUTOSET == 1)
                        {
                            ProgressPanel.Visibility = Visibility.Hidden;
                        }
                        break;
                    case 1:

                        buttonImage.BeginInit();
                        buttonImage.UriSource = new Uri("pack://application:,,,/ico/connect/connect_button_orange.png");
                        buttonImage.EndInit();
                        ServerInfoPanel.IsEnabled = false;
                        SettingsPanel.IsEnabled = false;
                        connectionBar.Background = new SolidColorBrush(Color.FromArgb(255, 255, 155, 0));
                        // The attempt number and dot animation appear only during automatic trials
                        // of the list. Reusing the last success or manual mode shows plain text.
                        if (UserDataHolder.Data.VPNAUTOSET == 1 && UserDataHolder.Data.ISLASTSUCCESS == 0)
                        {
                            ProgressPanel.Visibility = Visibility.Visible;
                            // Shows the one-based attempt number. For example, index 2 shows "3".
                            progressText.Text = (_VPNSTRATEGIES_INDEX + 1).ToString();
                            if (_textUpdateTokenSource == null)
                            {
                                _textUpdateTokenSource = new CancellationTokenSource();
                                Task.Factory.StartNew(() =>
                                {
                                    int cnt = 1;
                                    // The dots cycle 1, 2, 3 and then 0 dots, one step a second.
                                    // For example, after three dots cnt becomes 4, it is reset to
                                    // 0 on the next pass, and then it goes back to 1.
                                    while (_textUpdateTokenSource.IsCancellationRequested is false)
                                    {

                                        if (cnt > 3)
                                        {
                                            cnt = 0;
                                        }
                                        Dispatcher.Invoke(new Action(() =>
                                        {
                                            connectionText.Text = "接続中";
                                            for (int i = 0; i < cnt; i++)
                                            {
                                                connectionText.Text += ".";
                                            }
                                            cnt++;
                                        }));
                                        Thread.Sleep(1000);
                                    }
                                    // The loop itself disposes and clears the source after the
                                    // cancel, so the next connecting state can start a new loop.
                                    _textUpdateTokenSource.Dispose();
                                    _textUpdateTokenSource = null;
                                });
                            }
                            else
                            {
                                connectionText.Text = "接続中...";
                            }
                        }
                        else
                        {
                            connectionText.Text = "接続中";

                        }
                        break;
                    case 2:
                        if (_textUpdateTokenSource != null)
                        {
                            _textUpdateTokenSource.Cancel();
                        }
                        buttonImage.BeginInit();
                        buttonImage.UriSource = new Uri("pack://application:,,,/ico/connect/connect_button_green.png");
                        buttonImage.EndInit();
                        ServerInfoPanel.IsEnabled = false;
                        SettingsPanel.IsEnabled = false;
                        connectionText.Text = "接続中";
                        connectionBar.Background = new SolidColorBrush(Color.FromArgb(255, 118, 197, 0));
                        // The tray icon reflects the chosen server's status from ServerChoice.
                        App.NotifyIcon.changeicon(UserDataHolder.CurrentStatus);

                        UserDataHolder.IsConnection = true;
                        if (UserDataHolder.Data.VPNAUTOSET == 1)
                        {
                            ProgressPanel.Visibility = Visibility.Hidden;
                        }
                        break;
                    default:
                        break;
                }
                // Relies on connectionButton_Initialized having stored the button image before any
                // state change.
                _connectionButtonImg.Source = buttonImage;
            }));
        }
        /// <summary>
        /// Sets the IP text from any thread. An empty string clears it.
        /// </summary>
        private void ChangeIPAddr(string ipaddr)
        {
            Dispatcher.BeginInvoke(() =>
            {
                IPAddrText.Text = ipaddr;
            });

        }
        private void UpdateTime(string time)
        {
            Dispatcher.BeginInvoke(() =>
            {
                TimeText.Text = time;
            });

        }
        /// <summary>
        /// Starts one connection attempt for the given strategy and returns without waiting for the
        /// result. Success and failure are reported only through _hRASConnectEvent and
        /// _hRASCloseEvent.
        /// </summary>
        private void StartConnection(int vpnstrategy)
        {
            // A TESTHOST registry value replaces the host picked by ServerChoice.
            object? hosts = Registry.CurrentUser.OpenSubKey("Software\\Interlink\\セカイVPN\\SETTINGS")?.GetValue("TESTHOST");
            if (hosts != null)
            {
                UserDataHolder.Data.SSHOST = hosts.ToString();
            }
            if (vpnstrategy > 0)
            {
                NCMgr.StartConnection(
                   UserDataHolder.Data.SSHOST,
                   UserDataHolder.Data.RADUSER,
                   Util.pwddec(UserDataHolder.Data.RADPASS),
                   vpnstrategy,
                   _hRASConnectEvent,
                   _hRASCloseEvent
                    );
            }
            else if (vpnstrategy == -1)
            {
                // The OVPN path first checks its configuration and runs Util.CreateProcessAsUAC
                // when the check returns false.
                var result = Util.CheckOVPNConfig();
                if (result == false)
                {
                    Util.CreateProcessAsUAC();

                }

                NCMgr.StartOVPNConnection(
                    UserDataHolder.Data.SSHOST,
                    UserDataHolder.Data.RADUSER,
                    Util.pwddec(UserDataHolder.Data.RADPASS),
                    _hRASConnectEvent,
                    _hRASCloseEvent);

            }
            else if (vpnstrategy == -2)
            {
                // The openconnect path has two steps. It first probes the server to learn its
                // certificate fingerprint, then passes a full command line to the service and
                // tails the shared log file for progress.
                try
                {

                    _openconnect_err_msg = "";
                    string LOG_FILE;

                    FileInfo selfinfo = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);
                    String OpenConnectPath = selfinfo.Directory + "\\Openconnect\\.libs\\openconnect.exe";
                    String OpenConnectLibsPath = selfinfo.Directory + "\\Openconnect\\.libs";
                    LOG_FILE = Config.AppSettingsPath + "log\\openconnect.log";

                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;
                    processInfo.RedirectStandardError = false;
                    processInfo.CreateNoWindow = true;
                    processInfo.FileName = OpenConnectPath;

                    processInfo.ArgumentList.Add("-u");
                    processInfo.ArgumentList.Add(UserDataHolder.Data.RADUSER ?? "");
                    processInfo.ArgumentList.Add("-a");
                    processInfo.ArgumentList.Add(Util.pwddec(UserDataHolder.Data.RADPASS) ?? "");
                    processInfo.ArgumentList.Add("--authenticate");
                    processInfo.ArgumentList.Add("https://" + UserDataHolder.Data.SSHOST + ":443/");

                    string servercert = "";

                    try
                    {
                        File.Delete(LOG_FILE);

                        _openconnectProcess = Process.Start(processInfo);
                        StreamReader probeOutput = _openconnectProcess.StandardOutput;
                        // EndOfStream can block until data arrives, so it is checked on a pool
                        // thread to keep the read loop asynchronous.
                        Func<StreamReader, Task<bool>> EndOfStreamAsync = async (sr) =>
                        {
                            bool sts = false;
                            await Task.Run(() =>
                            {
                                sts = sr.EndOfStream;
                            });
                            return sts;
                        };

                        // Reads the probe's standard output line by line, copies each line to the
                        // log, and stops at the first line that carries the fingerprint.
                        Func<Task> act = async () =>
                        {
                            while (!await EndOfStreamAsync.Invoke(probeOutput))
                            {


                                string line = await probeOutput.ReadLineAsync();
                                Trace.WriteLine(line);
                                StreamWriter file = File.AppendText(LOG_FILE);
                                file.WriteLine(line);
                                file.Close();
                                if (line.Contains("FINGERPRINT="))
                                {
                                    // A line with FINGERPRINT='x' gives x, the text between the
                                    // first two single quotes.
                                    var arr = line.Split(new Char[] { '\'' });

                                    servercert = arr[1];
                                    break;
                                }
                                else if (line.Contains("--servercert"))
                                {
                                    line = line.Trim();
                                    // A trimmed line of the form A:B gives "sha256:B". Only the
                                    // text between the first and second colons is kept.
                                    var arr = line.Split(new Char[] { ':' });

                                    servercert = "sha256:" + arr[1];
                                    break;
                                }

                                await Task.Delay(1);
                            }
                        };
                        // The probe gets at most 20 seconds. It is then killed whether or not a
                        // fingerprint was found.
                        act().Wait(20000);

                        _openconnectProcess.Kill();
                        _openconnectProcess.Close();
                        _openconnectProcess = null;

                        // Without a fingerprint the attempt fails at once through the close event.
                        if (servercert.Length <= 0)
                        {
                            _openconnect_err_msg = "FINGETPRING取得失敗";
                            Win32API.SetEvent(_hRASCloseEvent);
                            return;
                        }
                        // Quotes user, password, fingerprint and URL so that spaces or quotes keep
                        // each one a single argument. The script path is wrapped in plain quotes.
                        String openconnectArgs = "-u " + QuoteArgument(UserDataHolder.Data.RADUSER) + " -a " + QuoteArgument(Util.pwddec(UserDataHolder.Data.RADPASS)) + " --dump-http-traffic --servercert " + QuoteArgument(servercert) + " -s \"" + OpenConnectLibsPath + "\\vpnc-script-win.js\" " + QuoteArgument("https://" + UserDataHolder.Data.SSHOST + ":443/");

                        // Any running instance of the service is stopped first, with a 10-second
                        // wait, so it can be started again with the new arguments.
                        ServiceController sc = new ServiceController("SekaiVPNService");
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }

                        // Passes the mode, executable path, library path, argument string and log
                        // path as service start arguments. If it is not running within 10 seconds,
                        // a TimeoutException goes to the handler below.
                        sc.Start(new String[] { "OpenConnect", OpenConnectPath, OpenConnectLibsPath, openconnectArgs, LOG_FILE });
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));

                        // Watches the service and the log file until the connection ends. Each
                        // pass re-reads the file from the start and skips the read_line_cnt lines
                        // already handled, so each line passes through the checks once.
                        Task.Factory.StartNew(() =>
                        {

                            int read_line_cnt = 0;
                            bool is_connected = false;
                            while (true)
                            {
                                sc.Refresh();
                                if (sc.Status == ServiceControllerStatus.Stopped)
                                {
                                    // A stop caused by the user's cancel ends the watch quietly.
                                    // The cancel has already signalled the close event.
                                    if (_userCancel) break;
                                    _openconnect_err_msg = "接続エラー。";
                                    Win32API.SetEvent(_hRASCloseEvent);
                                    return;
                                }
                                using FileStream logFs = File.Open(LOG_FILE, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
                                using StreamReader logsr = new StreamReader(logFs);

                                if (logsr.Peek() > 0)
                                {
                                    string? line;
                                    int now_read_line_cnt = 0;
                                    while (((line = logsr.ReadLine()) != null))
                                    {
                                        now_read_line_cnt++;
                                        if (read_line_cnt >= now_read_line_cnt)
                                        {
                                            continue;
                                        }
                                        read_line_cnt++;

                                        Trace.WriteLine(line);
                                        // The disconnect line is kept as the error text. Only
                                        // "exiting." or a failure line ends the watch.
                                        if (line.Contains("Disconnecting."))
                                        {
                                            _openconnect_err_msg = line;

                                        }
                                        if (line.Contains("exiting."))
                                        {
                                            Win32API.SetEvent(_hRASCloseEvent);
                                            return;
                                        }
                                        if (line.Contains("Failed to reconnect"))
                                        {
                                            _openconnect_err_msg = "接続エラー。";
                                            Win32API.SetEvent(_hRASCloseEvent);
                                            return;
                                        }
                                        // The connection counts as up only when an "Internal
                                        // Address:" line has appeared before "Route configuration
                                        // done.". It is then signalled after a 5-second pause.
                                        if (line.Contains("Internal Address:"))
                                        {
                                            is_connected = true;
                                        }
                                        if (line.Contains("Route configuration done."))
                                        {
                                            if (is_connected)
                                            {
                                                Thread.Sleep(5000);
                                                Win32API.SetEvent(_hRASConnectEvent);

                                            }

                                        }



                                    }

                                }
                                else
                                {
                                    // When the log has no content yet, the watcher waits a second
                                    // before polling again.
                                    Thread.Sleep(1000);
                                }



                            }

                        });
                    }

                    catch (System.ServiceProcess.TimeoutException ex)
                    {
                        SystemLog.WriteLine("service process timed out.");
                        _openconnect_err_msg = "service process timed out.";
                        Win32API.SetEvent(_hRASCloseEvent);
                    }

                    catch (Exception ex)
                    {
                        SystemLog.WriteLine("service error.");
                        _openconnect_err_msg = "service error.";
                        Win32API.SetEvent(_hRASCloseEvent);
                    }



                }
                catch (Exception ex)
                {

                }
            }
        }
        /// <summary>
        /// Quotes a value as one Windows command-line argument. Backslashes stay literal unless
        /// they come before a quote or the closing quote, and there they are doubled. Null and
        /// empty values become a pair of quotes. For example, a b\ becomes "a b\\" and a"b becomes
        /// "a\"b".
        /// </summary>
        private static string QuoteArgument(string? value)
        {
            value ??= "";
            // Values with no whitespace or quote are returned unchanged, so a plain path like
            // C:\x\ keeps its single trailing backslash.
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '\r', '"' }) < 0)
            {
                return value;
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // n backslashes before a quote become 2n+1, so the quote itself is escaped.
                    // For example, \" becomes \\\".
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Tears down whichever connection _CURRENT_VPNSTRATEGY started. It does not signal the
        /// close event, so for the -2 path the close is reported by the service stopping.
        /// </summary>
        private void StopConnection()
        {
            if (_CURRENT_VPNSTRATEGY > 0)
            {
                NCMgr.StopConnection();
            }
            else if (_CURRENT_VPNSTRATEGY == -1)
            {
                NCMgr.StopOVPNConnection();
            }
            else if (_CURRENT_VPNSTRATEGY == -2)
            {

                _openconnect_err_msg = "";
                if (_openconnectProcess != null)
                {
                    _openconnectProcess.Close();
                    _openconnectProcess = null;
                }
                ServiceController sc = new ServiceController("SekaiVPNService");
                if (sc.CanStop)
                {
                    sc.Stop();
                }
            }
        }
        /// <summary>
        /// Starts an attempt from the idle state. In the other states it cancels: it sets
        /// _userCancel before stopping so that the watchers and doConnection treat the resulting
        /// close as the user's.
        /// </summary>
        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("raise ConnectionButton_Click status: " + _statConnect);
            switch (_statConnect)
            {
                case 0:
                    _userCancel = false;
                    _retryCnt = 0;
                    // Disabled until doConnection's loop turns it back on, which blocks double
                    // starts.
                    ConnectionButton.IsEnabled = false;
                    doConnection();
                    break;
                case 1:
                case 2:

                    Console.WriteLine("1");
                    _userCancel = true;
                    Console.WriteLine("2");

                    Console.WriteLine("3");
                    if (_AutoConnectionTimer != null)
                    {
                        Console.WriteLine("4");
                        // A pending retry is cancelled so it cannot start a new attempt after the
                        // cancel.
                        _AutoConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _AutoConnectionTimer.Dispose();
                        _AutoConnectionTimer = null;
                    }
                    Console.WriteLine("5");
                    StopConnection();
                    Console.WriteLine("6");
                    Console.WriteLine("7");

                    // Signals the close event directly, so the UI resets even if the connection
                    // code never reports a close.
                    Win32API.SetEvent(_hRASCloseEvent);
                    Console.WriteLine("8");
                    if (UserDataHolder.Data.VPNAUTOSET == 1)
                    {
                        // Releases doConnection's wait. The loop then sees _userCancel and exits.
                        Win32API.SetEvent(_hAutoConnectEvent);
                    }
                    break;
                default:
                    break;
            }

        }

        private void connectionButton_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Prepares one attempt. It replaces both event handles with fresh named auto-reset events,
        /// then starts two tasks: one waits for a connect signal and brings up the connected UI,
        /// and the other waits for a close signal and handles cleanup, retry or error reporting.
        /// </summary>
        void StaRASEvent()
        {
            Console.WriteLine("StaRASEvent");
            if (IntPtr.Zero != _hRASConnectEvent)
            {
                Win32API.CloseHandle(_hRASConnectEvent);
                _hRASConnectEvent = IntPtr.Zero;
            }
            _hRASConnectEvent = Win32API.CreateEvent(IntPtr.Zero, false, false, "_hRASConnectEvent");
            if (IntPtr.Zero != _hRASCloseEvent)
            {
                Win32API.CloseHandle(_hRASCloseEvent);
                _hRASCloseEvent = IntPtr.Zero;
            }
            _hRASCloseEvent = Win32API.CreateEvent(IntPtr.Zero, false, false, "_hRASCloseEvent");
            // Connect waiter: it waits up to the timeout for _hRASConnectEvent. After that it
            // checks for cancellation between every step, so a close that arrives mid-way ends the
            // task through OperationCanceledException.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (_tokenSource == null)
                    {
                        _tokenSource = new CancellationTokenSource();
                    }
                    if (_tokenSource != null)
                    {
                        SystemLog.WriteLine("ThrowIfCancellationRequested");
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }
                    Console.WriteLine("RASConnectEvent set");


                    // The wait time is RASCONNECTION_TIMEOUT from the registry, in milliseconds,
                    // and defaults to 60000. A value that cannot be converted keeps the default.
                    object? oevt = Registry.CurrentUser.OpenSubKey("Software\\Interlink\\セカイVPN\\SETTINGS")?.GetValue("RASCONNECTION_TIMEOUT");
                    uint dwtimeout = 60000;
                    if (oevt != null)
                    {
                        try
                        {
                            dwtimeout = Convert.ToUInt32(oevt);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    uint waitResult = Win32API.WaitForSingleObject(_hRASConnectEvent, dwtimeout);
                    Win32API.CloseHandle(_hRASConnectEvent);
                    _hRASConnectEvent = IntPtr.Zero;

                    Console.WriteLine("RASConnectEvent recv");
                    // On timeout the connection is stopped, and the close path is left to report
                    // the result.
                    if (waitResult == Constants.WAIT_TIMEOUT)
                    {
                        Console.WriteLine("RASConnectEvent WAIT TIMEOUT");
                        SystemLog.WriteLine("Connect Event WAIT TIMEOUT");
                        StopConnection();
                        return;
                    }

                    // In automatic mode, this strategy is remembered so the next doConnection pass
                    // reuses it first.
                    if (UserDataHolder.Data.VPNAUTOSET == 1)
                    {
                        UserDataHolder.Data.ISLASTSUCCESS = 1;
                        UserDataHolder.Data.LASTACCESSVPN = _CURRENT_VPNSTRATEGY;
                    }
                    if (_tokenSource != null)
                    {
                        SystemLog.WriteLine("ThrowIfCancellationRequested");
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }
                    // For NCMgr strategies the connection is confirmed by GetRASConnStatus
                    // returning 1. If it does not, the connection is stopped without showing the
                    // connected state.
                    if (0 < _CURRENT_VPNSTRATEGY)
                    {
                        if (NCMgr.GetRASConnStatus() != 1)
                        {
                            NCMgr.StopConnection();
                            return;
                        }
                    }
                    if (_tokenSource != null)
                    {
                        SystemLog.WriteLine("ThrowIfCancellationRequested");
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }
                    ChangeConnButtonImg(2);
                    if (_tokenSource != null)
                    {
                        SystemLog.WriteLine("ThrowIfCancellationRequested");
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }
                    if (_timer == null)
                    {

                        // The timer is created paused and reused across connections. Each tick
                        // adds one second and shows the running total.
                        TimerCallback cb = new TimerCallback((value) =>
                        {
                            _elapsedts = _elapsedts.Add(new TimeSpan(0, 0, 1));
                            UpdateTime(_elapsedts.ToString());
                        });
                        _timer = new System.Threading.Timer(cb, null, Timeout.Infinite, Timeout.Infinite);
                    }
                    _elapsedts = new TimeSpan(0, 0, 0, 0);
                    // Before the first tick the time field shows the current clock time. Change(0,
                    // 1000) then starts the ticks, and the first tick replaces it with 00:00:01.
                    UpdateTime(DateTime.Now.ToString());
                    _timer.Change(0, 1000);

                    if (_tokenSource != null)
                    {
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }


                    try
                    {
                        HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(Constants.remote_addr_url);
                        HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();
                        Stream resStream = httpRes.GetResponseStream();

                        StreamReader sr = new StreamReader(resStream, Encoding.UTF8);
                        string res = sr.ReadToEnd();
                        // Splits the response on colons and line breaks and shows the second
                        // piece. For example, a body of the form name:value shows value.
                        char[] ss = { ':', '\r', '\n' };

                        string[] sp = res.Split(ss);
                        if (sp.Length >= 2)
                        {

                            String ipaddr = sp[1];
                            ChangeIPAddr(ipaddr);
                        }
                        sr.Close();
                        resStream.Close();
                        httpRes.Close();
                    }
                    catch (Exception ex)
                    {
                        SystemLog.WriteLine(ex);
                        // If the address lookup fails, the connection is torn down.
                        StopConnection();
                        return;
                    }
                    if (_tokenSource != null)
                    {
                        SystemLog.WriteLine("ThrowIfCancellationRequested");
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }
                    return;


                }
                catch (OperationCanceledException e)
                {
                    // A cancel means the close handler has taken over, so only the address is
                    // cleared here.
                    SystemLog.WriteLine(SystemLog.LOG_LEVEL.LEVEL_INFO, e);
                    ChangeIPAddr("");
                }
                catch (Exception ex)
                {
                    SystemLog.WriteLine(ex);
                }
                finally
                {
                    if (_tokenSource != null)
                    {
                        _tokenSource.Dispose();
                    }
                    _tokenSource = null;
                }
            });
            // Close waiter: it blocks until the close event and then unwinds the attempt. A
            // non-user close in automatic mode sets the retry timer and returns. Otherwise it
            // shows the strategy's error dialog if an error is recorded and resets the button.
            Task.Factory.StartNew(() =>
            {
                Console.WriteLine("RASCloseEvent set");

                Win32API.WaitForSingleObject(_hRASCloseEvent, Win32API.INFINITE);
                Win32API.CloseHandle(_hRASCloseEvent);
                _hRASCloseEvent = IntPtr.Zero;
                Console.WriteLine("RASCloseEvent recv");
                // Cancels the connect waiter and wakes it through its event if it is still
                // waiting, so it exits instead of waiting out its timeout.
                if (_tokenSource != null)
                {
                    _tokenSource.Cancel();
                }

                if (IntPtr.Zero != _hRASConnectEvent)
                {
                    Win32API.SetEvent(_hRASConnectEvent);

                }

                // A user cancel marks the last strategy as successful in automatic mode. A
                // non-user close in automatic mode shows the connecting state again and clears it.
                if (_userCancel)
                {
                    ChangeConnButtonImg(0);
                    if (UserDataHolder.Data.VPNAUTOSET == 1)
                    {
                        UserDataHolder.Data.ISLASTSUCCESS = 1;
                    }

                }
                else if (UserDataHolder.Data.VPNAUTOSET == 1)
                {
                    ChangeConnButtonImg(1);
                    UserDataHolder.Data.ISLASTSUCCESS = 0;
                }
                ChangeIPAddr("");
                if (_timer != null)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);

                }

                UpdateTime("00:00:00");
                // Automatic retry: after 5 seconds the callback signals _hAutoConnectEvent unless
                // a connection is already up. It sets _statConnect to 0 first, and doConnection's
                // loop then starts the next strategy.
                if (UserDataHolder.Data.VPNAUTOSET == 1 && _userCancel == false)
                {

                    TimerCallback cb = new TimerCallback((value) =>
                    {
                        Console.WriteLine("retry timer Callback start");

                        _AutoConnectionTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                        if (_statConnect != 2)
                        {
                            Console.WriteLine("do retry");
                            _statConnect = 0;
                            Win32API.SetEvent(_hAutoConnectEvent);
                        }
                        else
                        {
                            Console.WriteLine("既に開始していたのでリトライしない");
                        }

                    });
                    if (_AutoConnectionTimer == null)
                    {
                        Console.WriteLine("5秒後の再接続タイマー起動");
                        _AutoConnectionTimer = new System.Threading.Timer(cb, null, 5000, Timeout.Infinite);


                    }
                    else
                    {
                        Console.WriteLine("5秒後の再接続タイマー起動2");
                        _AutoConnectionTimer.Change(5000, Timeout.Infinite);
                    }
                    return;

                }

                // NCMgr attempts report failure through GetRASErrorCode. A zero code on a non-user
                // close is replaced with a fixed nonzero code so the dialog still appears.
                if (_CURRENT_VPNSTRATEGY > 0)
                {
                    uint lastError = NCMgr.GetRASErrorCode();
                    if (_userCancel == false && lastError == 0)
                    {
                        lastError = 926;
                    }
                    if (lastError > 0)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(
                            "VPN接続に失敗しました。プロトコルを変更して再接続してください。突然接続できなくなった場合は、" +
                            " 設定から「設定を初期化」ボタンをクリックしてください。",
                            "セカイVPN",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        });
                    }

                }
                else if (_CURRENT_VPNSTRATEGY == -1)
                {
                    // The OVPN error text is read into a 1024-character buffer. Any non-empty text
                    // shows the dialog.
                    int buflen = 1024;
                    StringBuilder errbuf = new StringBuilder(buflen);
                    NCMgr.GetOVPNErrMsg(errbuf, buflen);
                    if (errbuf.ToString().Length > 0)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(
                            "VPN接続に失敗しました。プロトコルを変更して再接続してください。突然接続できなくなった場合は、" +
                            " 設定から「設定を初期化」ボタンをクリックしてください。",
                            "セカイVPN",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        });
                    }
                }
                else if (_CURRENT_VPNSTRATEGY == -2)
                {
                    // The -2 path stops the probe process and the service, each inside its own
                    // handler, so a failure in one does not skip the other.
                    try
                    {
                        if (_openconnectProcess != null)
                        {
                            _openconnectProcess.Close();
                            _openconnectProcess = null;
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    try
                    {
                        ServiceController sc = new ServiceController("SekaiVPNService");
                        if (sc.CanStop)
                        {
                            sc.Stop();

                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    if (_openconnect_err_msg.Length > 0)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(
                            "VPN接続に失敗しました。プロトコルを変更して再接続してください。突然接続できなくなった場合は、" +
                            " 設定から「設定を初期化」ボタンをクリックしてください。",
                            "セカイVPN",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        });
                    }
                }
                ChangeConnButtonImg(0);
            });


        }


        /// <summary>
        /// After the modal settings dialog closes, the label is refreshed because the automatic or
        /// manual mode may have changed.
        /// </summary>
        private void MenuItem_Click_Settings(object sender, RoutedEventArgs e)
        {

            SettingsWindow settingsWindow = new SettingsWindow();


            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
            if (UserDataHolder.Data.VPNAUTOSET == 1)
            {
                IsAutoText.Text = "自動";
            }
            else
            {
                IsAutoText.Text = "手動" + UserDataHolder.Data.VPNSTRATEGYNAME;

            }
        }
        /// <summary>
        /// Hides this window and brings the main window to the front. Setting Topmost on and then
        /// off raises it without leaving it always on top.
        /// </summary>
        public void CloseWindow()
        {
            this.Visibility = Visibility.Hidden;
            App.Current.MainWindow.Visibility = Visibility.Visible;
            App.Current.MainWindow.Topmost = true;
            App.Current.MainWindow.Topmost = false;
            App.Current.MainWindow.WindowState = WindowState.Normal;
        }
        /// <summary>
        /// Lets other threads close the app through the UI thread.
        /// </summary>
        public void TerminateWindow()
        {
            Dispatcher.BeginInvoke(() =>
            {
                closelbl_MouseDown(null, null);
            });
        }
        /// <summary>
        /// Closes the main window. The VPN and the timer are stopped only if that close cleared
        /// App.Current.MainWindow.
        /// </summary>
        private void closelbl_MouseDown(object? sender, MouseButtonEventArgs? e)
        {
            App.Current.MainWindow.Close();
            if (null == App.Current.MainWindow)
            {
                StopConnection();
                if (_timer != null)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }
        private void MenuItem_Click_Close(object sender, RoutedEventArgs e)
        {
            App.Current.MainWindow.Close();
            if (null == App.Current.MainWindow)
            {
                StopConnection();
                if (_timer != null)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        private void MenuItem_Click_Version(object sender, RoutedEventArgs e)
        {

            VersionWindow versionWindow = new VersionWindow();
            versionWindow.Owner = this;
            versionWindow.ShowDialog();
        }

        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerSelectWindow serverSelectWindow = new ServerSelectWindow();
                serverSelectWindow.Owner = this;
                serverSelectWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Stores the button image that ChangeConnButtonImg swaps on each state change.
        /// </summary>
        private void connectionButton_Initialized(object sender, EventArgs e)
        {
            _connectionButtonImg = (Image)sender;
        }

        /// <summary>
        /// Asks before opening the download URL with the shell. A failure to launch is reported in
        /// a dialog.
        /// </summary>
        private void UpdateLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

            if (MessageBox.Show("セカイVPNのアップデートがあります。\r\nダウンロードURLを表示しますか？", "セカイVPN", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    var url = new System.Diagnostics.ProcessStartInfo(UpdateUri.downloadurl)
                    {
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(url);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Error: " + ex.Message);
                    MessageBox.Show("アップデートURLを開くことができませんでした。\r\n" + ex.Message, "セカイVPN", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens the notice URL with the shell and marks the navigation handled so the hyperlink
        /// does not navigate on its own.
        /// </summary>
        private void MessageLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var url = new System.Diagnostics.ProcessStartInfo(UpdateUri.messageurl)
            {
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(url);
            e.Handled = true;
        }
    }
}
