/*
 * Runs the login window. Load fills the user and password boxes from UserDataHolder, or shows gray
 * hint text, tracked by isPlaceHolder and isPlaceHolderPasswd. The login handler checks those
 * flags, validates the user name and posts id and password as a multipart form to the auth URL
 * with Digest credentials. The reply is handled on a pool thread, and every UI change goes back
 * through Dispatcher. An exact {"code":0} reply sets LOGIN, opens the connection window and hides
 * this one. The window also handles header dragging, the settings menu, the update link and close
 * confirmation. NCMgr declares the NCMgr.dll entry points for the RAS, OpenVPN and OpenConnect
 * connections.
 */
using SBCommon;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Http;

using System.Net.Security;
using System.Windows.Automation.Peers;
using System.Xml.Linq;

namespace sekaivpn
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cursor position inside the window when a drag starts. The pair (0,0) means not yet
        /// captured, and the first MouseMove fills it in.
        /// </summary>
        private double _preX;
        private double _preY;
        /// <summary>
        /// Set by a header press and cleared by a move with the left button released, so moves
        /// without a prior press are ignored.
        /// </summary>
        private bool _InMove;

        /// <summary>
        /// Clears only the visible boxes. The values stored in UserDataHolder are kept.
        /// </summary>
        public void DoLogOut()
        {
            RADUSERBOX.Text = "";
            RADPASSBOX.Password = "";
        }
        /// <summary>
        /// Darker shade shown on the settings panel while the pointer is over it; _defaultBrush
        /// restores it.
        /// </summary>
        private Brush _focusBrush = new SolidColorBrush(Color.FromArgb(255, 16, 71, 133));

        private Brush _defaultBrush = new SolidColorBrush(Color.FromArgb(255, 19, 86, 163));

        public MainWindow()
        {

            InitializeComponent();
            // Starts the tray icon in the no-status state.
            App.NotifyIcon.changeicon((int)RescueStatusCode.None);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // Hides the update row and shrinks the window by 30. The same 30 is added back below
            // when an update is pending, so the row then appears without squeezing the rest.
            this.Height -= 30;
            this.MainGrid.RowDefinitions[2].Height = new GridLength(0);

            RADUSERBOX.Text = UserDataHolder.Data.RADUSER;
            // The password is stored encoded with Util.pwdenc and decoded here for display.
            RADPASSBOX.Password = Util.pwddec(UserDataHolder.Data.RADPASS);
            SaveCheck.IsChecked = UserDataHolder.Data.SAVEINFO == 1;

            _placeHolderText = "\u3000ユーザー名";
            // Shows the hint only if the loaded user name is empty, so a saved name stays visible.
            setPlaceholder(RADUSERBOX);
            _placeHolderTextPasswd = "\u3000パスワード";
            setPlaceholderPasswd(RADPASSBOX);

            // Removes any leftover RAS phonebook entry named SekaiVPN.
            Rasapi32Utils.RasDeleteEntry(null, "SekaiVPN");

            if (UpdateUri.IsNeedUpdate)
            {
                updatepane.Visibility = Visibility.Visible;
                // ToString(3) gives major.minor.build, e.g. version 2.1.0 shows
                // "v2.1.0にアップデートしてください".
                updateLinkText.Text = "v" + UpdateUri.version.ToString(3) + "にアップデートしてください";
                this.Height += 30;
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        private void WindowsFormHost_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Requires at least 2 characters beginning with lowercase "sk". The length test must come
        /// first, or Text[1] would throw on a one-character name. Example: "sk123456" passes,
        /// "SK123456" and "s" are rejected.
        /// </summary>
        private bool Validate()
        {
            if (RADUSERBOX.Text.Length < 2)
            {
                MessageBox.Show("ユーザー名の入力に誤りがあります。\r\nユーザー名はアルファベット2文字と数字の組み合わせになります。\r\n例）sk123456", "セカイVPN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (RADUSERBOX.Text[0] != 's' || RADUSERBOX.Text[1] != 'k')
            {
                MessageBox.Show("ユーザー名の入力に誤りがあります。\r\nユーザー名はアルファベット2文字と数字の組み合わせになります。\r\n例）sk123456", "セカイVPN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Must precede Validate, because the nonempty hint text would otherwise be checked
                // as a user name.
                if (isPlaceHolder || isPlaceHolderPasswd)
                {
                    MessageBox.Show("ユーザー名またはパスワードを入力してください。", "セカイVPN", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!Validate())
                {
                    return;
                }

                // Disabled to block a second submission. The finally block in the continuation
                // enables them again.
                this.loginbutton.IsEnabled = false;
                this.RADUSERBOX.IsEnabled = false;
                this.RADPASSBOX.IsEnabled = false;


                // Stored before the request whatever the save box says. Window_Closed wipes them
                // later unless SAVEINFO is 1.
                UserDataHolder.Data.RADUSER = RADUSERBOX.Text;
                UserDataHolder.Data.RADPASS = Util.pwdenc(RADPASSBOX.Password);


                var content = new MultipartFormDataContent();
                content.Add(new StringContent(RADUSERBOX.Text), "id");
                content.Add(new StringContent(RADPASSBOX.Password), "password");

                var cache = new CredentialCache();
                // Digest credentials are scoped to the auth URL, so the handler answers that
                // host's challenge only.
                cache.Add(new Uri(Constants.AuthHostURL), "Digest", new NetworkCredential("<API_USER>", "<API_PASSWORD>", ""));

                var client = new HttpClient(new HttpClientHandler() { Credentials = cache });

                // Not awaited. The handler returns at once and the code after this call runs
                // before any reply arrives. The continuation runs on a pool thread, so it touches
                // UI only through Dispatcher.
                client.PostAsync(
                    new Uri(Constants.AuthHostURL),
                    content
                ).ContinueWith(postTask =>
                {
                    try
                    {
                        // A non-success status throws here and lands in the catch, which shows the
                        // generic "認証できません" message.
                        postTask.Result.EnsureSuccessStatusCode();
                        String response_msg = postTask.Result.Content.ReadAsStringAsync().Result;

                        SystemLog.WriteLine(response_msg);
                        // The raw body is compared as an exact string. Only {"code":0} logs in;
                        // codes 1 and 2 and any other text, including the same JSON with extra
                        // spaces, show LOGIN_AUTH_FAILED.
                        switch (response_msg)
                        {
                            case "{\"code\":1}":
                            case "{\"code\":2}":
                            default:
                                Dispatcher.BeginInvoke(new Action(() =>
                                       {
                                           MessageBox.Show(this, sekaivpn.Properties.Resources.LOGIN_AUTH_FAILED, sekaivpn.Properties.Resources.MSG_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                                       }));
                                break;

                            case "{\"code\":0}":
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                       {

                                           // Set on the UI thread before the connection window
                                           // opens, so it sees the logged-in state.
                                           UserDataHolder.Data.LOGIN = 1;
                                           App.ShowConnectionWindow();
                                           this.Hide();
                                       }));

                                    // The finally block still runs after this return. It disposes
                                    // the client and re-enables the now hidden window's inputs.
                                    return;
                                }
                        }

                    }
                    catch (Exception ex)
                    {
                        SystemLog.WriteLine(ex);
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show(this, "認証できません", sekaivpn.Properties.Resources.MSG_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }));
                        return;
                    }
                    finally
                    {
                        // Disposed only here, after the body has been read by blocking on Result
                        // on the pool thread.
                        client.Dispose();
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.loginbutton.IsEnabled = true;
                            this.RADUSERBOX.IsEnabled = true;
                            this.RADPASSBOX.IsEnabled = true;
                        }));
                    }
                });

                // Runs right after the request starts, not after the reply. When checked, it
                // rewrites the stored user and encoded password.
                if (SaveCheck.IsChecked.Value)
                {
                    if (isPlaceHolder)
                    {
                        UserDataHolder.Data.RADUSER = "";
                    }
                    else
                    {
                        UserDataHolder.Data.RADUSER = RADUSERBOX.Text;
                    }
                    if (isPlaceHolderPasswd)
                    {
                        UserDataHolder.Data.RADPASS = "";
                    }
                    else
                    {
                        UserDataHolder.Data.RADPASS = Util.pwdenc(RADPASSBOX.Password);
                    }

                }
            }
            catch (Exception excep)
            {
                // Failures while building or sending the request are only logged.
                SystemLog.WriteLine(excep);
            }
        }

        private void closelbl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // App.ExitThrough skips the confirmation. Otherwise answering No cancels the close.
            if (!App.ExitThrough)
            {
                System.Threading.Thread.Sleep(200);
                if (MessageBox.Show("セカイVPNを終了しますか？", "セカイVPN", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
                {
                    // 本当に終了しない。
                    e.Cancel = true;
                    return;
                }
            }
            // Closing this window also closes the connection window, if one exists.
            ConnectionWindow cw = App.ConnectionWindow();
            if(cw != null)
            {
                cw.Close();
            }
            
        }

        private void MenuItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        // menu items click

        private void MenuItem_Click_Settings(object sender, RoutedEventArgs e)
        {
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        private void HeaderPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Resets the captured offset so the next move records a fresh start point.
            this._preX = 0;
            this._preY = 0;
            this._InMove = true;
        }

        private void HeaderPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this._InMove)
                return;

            // ボタンが押されてなかったら動かさない
            if (e.LeftButton == MouseButtonState.Released)
            {
                this._InMove = false;
                this._preX = 0;
                this._preY = 0;
                return;
            }

            // Example: pressing at (100,20) in the window sets pre to (100,20). A later cursor at
            // (110,25) moves the window right 10 and down 5. The cursor then sits at (100,20)
            // again, so the window follows it.
            if (this._preX == 0 && this._preY == 0)
            {
                this._preX = e.GetPosition(this).X;
                this._preY = e.GetPosition(this).Y;
            }

            double _X = Left + (e.GetPosition(this).X - this._preX);
            double _Y = Top + (e.GetPosition(this).Y - this._preY);
            this.Left = _X;
            this.Top = _Y;
        }

        private void minimizelbl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void SettingsPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {

            // A left click opens the panel's context menu, which otherwise needs a right click.
            SettingsPanel.ContextMenu.IsOpen = true;
        }

        private void minimizelbl_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void minimizelbl_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void closelbl_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void closelbl_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void SettingsPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            this.SettingsPanel.Background = _focusBrush;
        }

        private void SettingsPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            this.SettingsPanel.Background = _defaultBrush;
        }

        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // 既定のブラウザを起動する
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });

            e.Handled = true;
        }

        private void ShowPasswd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // While the hint is shown, the box must stay unmasked to be readable, so the
                // checkbox is applied only to a real password. Any exception is ignored.
                if (!isPlaceHolderPasswd)
                {
                    RADPASSBOX.Unmasked = ShowPasswd.IsChecked.Value;
                }
            }
            catch
            {

            }
        }

        private void MenuItem_Click_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// True while RADUSERBOX shows the gray hint rather than user input. Login reads it to
        /// reject empty input.
        /// </summary>
        private bool isPlaceHolder;
        private void RADUSERBOX_GotFocus(object sender, RoutedEventArgs e)
        {
            removePlaceHolder((TextBox)sender);
        }

        private void RADUSERBOX_LostFocus(object sender, RoutedEventArgs e)
        {
            setPlaceholder((TextBox)sender);
        }

        private string _placeHolderText;

        private void setPlaceholder(TextBox sender)
        {
            // Applies only to an empty box, so typed text survives losing focus.
            if (string.IsNullOrEmpty(sender.Text))
            {
                sender.Text = _placeHolderText;
                sender.Foreground = Brushes.Gray;
                isPlaceHolder = true;
            }
        }

        private void removePlaceHolder(TextBox sender)
        {
            // Clears the box only when it holds the hint, so real input is kept when focus
            // returns.
            if (isPlaceHolder)
            {
                sender.Text = "";
                sender.Foreground = Brushes.Black;
                isPlaceHolder = false;
            }
        }

        private bool isPlaceHolderPasswd;
        private void RADPASSBOX_GotFocus(object sender, RoutedEventArgs e)
        {
            removePlaceHolderPasswd((CustomTextBox)sender);
        }

        private void RADPASSBOX_LostFocus(object sender, RoutedEventArgs e)
        {
            setPlaceholderPasswd((CustomTextBox)sender);
        }

        private string _placeHolderTextPasswd;

        private void setPlaceholderPasswd(CustomTextBox sender)
        {
            if (String.IsNullOrEmpty(sender.Password))
            {
                RADPASSBOX.Password = "";
                // Unmasked so the hint is shown as text rather than as mask characters.
                sender.Unmasked = true;
                sender.Password = _placeHolderTextPasswd;
                sender.Foreground = Brushes.Gray;
                isPlaceHolderPasswd = true;
            }
        }

        private void removePlaceHolderPasswd(CustomTextBox sender)
        {
            if (isPlaceHolderPasswd)
            {
                // Restores masking to match the show-password checkbox once real input begins.
                sender.Unmasked = ShowPasswd.IsChecked.Value;
                sender.Password = "";
                sender.Foreground = Brushes.Black;
                isPlaceHolderPasswd = false;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Unless saving is on, the stored user name and password are blanked when the
                // window closes.
                if(UserDataHolder.Data.SAVEINFO != 1)
                {
                    UserDataHolder.Data.RADUSER = "";
                    UserDataHolder.Data.RADPASS = "";
                }
                App.CloseConnectionWindow();
            }
            catch(Exception err)
            {
                SystemLog.WriteLine(err);
            }
        }

        private void MenuItem_Click_Version(object sender, RoutedEventArgs e)
        {
            new VersionWindow { Owner = this }.ShowDialog();
        }

        private void UpdateLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The download URL opens in the default browser only after the user confirms.
                if (System.Windows.MessageBox.Show("セカイVPN接続アプリのアップデートがあります。\r\nダウンロードURLを表示しますか？", "セカイVPN", System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo(UpdateUri.downloadurl) { UseShellExecute = true });
                }
            }
            catch (Exception err)
            {
                SystemLog.WriteLine(err);
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void SaveCheck_Click(object sender, RoutedEventArgs e)
        {
            // Stored as 1 for checked and 0 otherwise. Load and Window_Closed test it against 1.
            UserDataHolder.Data.SAVEINFO = SaveCheck.IsChecked.Value? 1 : 0;
        }
    }

    /// <summary>
    /// P/Invoke declarations for NCMgr.dll. They use UTF-16 strings and the cdecl convention.
    /// SetLastError makes the native error code readable through Marshal.GetLastWin32Error.
    /// </summary>
    class NCMgr
    {
        /// <summary>
        /// Values are passed as dwVpnStrategy to StartConnection.
        /// </summary>
        public enum VpnStrategy : int
        {
            VS_PptpOnly = 1,    /* PPTPだけを使用 */
            VS_L2tpOnly = 3,    /* L2TP だけを使う */
            VS_Ikev2Only = 7,   /* IKEv2だけを使う */
        };

        /// <summary>
        /// The two IntPtr parameters take native event handles for connect and close notification.
        /// </summary>
        [DllImport("NCMgr.dll", EntryPoint = "StartConnection", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartConnection(string server, string user, string pass, Int32 dwVpnStrategy, IntPtr hRASConnEvent, IntPtr hRASCloseEvent);
        [DllImport("NCMgr.dll", EntryPoint = "StopConnection", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopConnection();
        [DllImport("NCMgr.dll", EntryPoint = "GetRASConnStatus", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetRASConnStatus();
        [DllImport("NCMgr.dll", EntryPoint = "GetRASErrorCode", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetRASErrorCode();
        [DllImport("NCMgr.dll", EntryPoint = "StartOVPNConnection", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartOVPNConnection(string server, string user, string pass, IntPtr hRASConnEvent, IntPtr hRASCloseEvent);
        [DllImport("NCMgr.dll", EntryPoint = "StopOVPNConnection", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopOVPNConnection();
        [DllImport("NCMgr.dll", EntryPoint = "SetServiceACL", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetServiceACL();

        /// <summary>
        /// The native side writes the message into the caller's StringBuilder. szBuff should be its
        /// capacity.
        /// </summary>
        [DllImport("NCMgr.dll", EntryPoint = "GetOVPNErrMsg", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetOVPNErrMsg(System.Text.StringBuilder lpszErrorString, int szBuff);

        [DllImport("NCMgr.dll", EntryPoint = "StartOpenConnect", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartOpenConnect(string server, string user, string pass, IntPtr hRASConnEvent, IntPtr hRASCloseEvent);
        [DllImport("NCMgr.dll", EntryPoint = "StopOpenConnect", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopOpenConnect();
    }
}
