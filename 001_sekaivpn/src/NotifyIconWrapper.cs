/*
 * Puts the app's icon in the Windows notification area, with a right-click menu for connection
 * status, the server and settings dialogs, the FAQ link and exit. Each time the menu opens, it
 * reads UserDataHolder.IsConnection. If connected, it shows the selected region and locks the
 * server list and settings items; otherwise it resets them. changeicon takes a status code, swaps
 * the tray icon and shows a balloon naming the region. Double-clicking the icon brings the
 * connection window to the front, or the main window when there is no connection window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Xml;
using sekaivpn.Properties;
using SBCommon;
using Application = System.Windows.Application;

namespace sekaivpn
{
    /// <summary>
    /// 通知領域アイコンを管理
    /// </summary>
    public class NotifyIconWrapper : Component
    {
        // ツールストリップメニューサーバー
        private class ServerListMenuItem : ToolStripMenuItem
        {
            /// <summary>
            /// Server address read from the node's host attribute; it is set only in the
            /// constructor and read through Host.
            /// </summary>
            private string _host;

            public XmlNode _serverListItem;

            public string Host => _host;

            /// <summary>
            /// The name attribute becomes both Name and Text, host goes to Host, and status picks
            /// the indicator image. A missing name, host or status attribute makes GetNamedItem
            /// return null, so reading Value then throws.
            /// </summary>
            public ServerListMenuItem(XmlNode item)
            {
                _serverListItem = item;
                base.Name = item.Attributes.GetNamedItem("name").Value;
                Text = item.Attributes.GetNamedItem("name").Value;
                _host = item.Attributes.GetNamedItem("host").Value;
                string text = item.Attributes.GetNamedItem("status").Value;
                // Status "0" gives a gray light and disables the item; "1" to "3" give green,
                // yellow and orange. Any other value leaves the item enabled with no image.
                switch (text)
                {
                    case "0":
                        Image = Resources.gray_light;
                        Enabled = false;
                        break;
                    case "1":
                        Image = Resources.green_light;
                        break;
                    case "2":
                        Image = Resources.yellow_light;
                        break;
                    case "3":
                        Image = Resources.orange_light;
                        break;
                }
            }
        }

        /// <summary>
        /// Owns the NotifyIcon and the ContextMenuStrip, since InitializeComponent creates both
        /// with it; Dispose releases them through it.
        /// </summary>
        private IContainer components;
        private NotifyIcon SBnotifyIcon;
        private ToolStripMenuItem toolStripMenuItem_Settings;
        private ToolStripMenuItem toolStripMenuItem_TroubleShooting;
        private ToolStripMenuItem toolStripMenuItem_RegionList;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem toolStripMenuItem_CurrentConnection;
        private ContextMenuStrip SBcontextMenuStrip;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem toolStripMenuItem_Exit;
        private ToolStripSeparator toolStripSeparator4;

        /// <summary>
        /// InitializeComponent must run first, because the menu item fields are null until it sets
        /// them. An exception is written to SystemLog and construction still completes.
        /// </summary>
        public NotifyIconWrapper()
        {
            try
            {
                InitializeComponent();
                toolStripMenuItem_RegionList.Click += ToolStripMenuItem_RegionList_Click;
                toolStripMenuItem_Settings.Click += ToolStripMenuItem_Settings_Click;
                toolStripMenuItem_TroubleShooting.Click += ToolStripMenuItem_TroubleShooting_Click;
                toolStripMenuItem_Exit.Click += ToolStripMenuItem_Exit_Click;
            }
            catch (Exception ex)
            {
                SBCommon.SystemLog.WriteLine(ex);
            }
        }

        /// <summary>
        /// サーバーリストメニュー押下
        /// </summary>
        private void ToolStripMenuItem_RegionList_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks this handler until the server selection window closes, where
            // close_Click stores the chosen index.
            new ServerSelectWindow
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            }.ShowDialog();
        }

        private void ToolStripMenuItem5_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// サーバーリストメニューアイテムをクリア
        /// </summary>
        public void ClearServerListItem() =>
            toolStripMenuItem_RegionList.DropDownItems.Clear();

        /// <summary>
        /// チェック時の表示
        /// </summary>
        private void CheckItem()
        {
            try
            {
                // SELECTION is a list index: converted to the region number first, as changeicon does.
                string regionName = Regions.GetRegionName(Regions.GetRegionNoByIndex(UserDataHolder.Data.SELECTION));
                // While connected, the status line shows the region name, and the server list and
                // settings items are disabled so neither can be changed.
                toolStripMenuItem_CurrentConnection.Text = "ステータス：接続中(" + regionName + ")";
                toolStripMenuItem_RegionList.Enabled = false;
                toolStripMenuItem_Settings.Enabled = false;
            }
            catch (Exception ex)
            {
                SBCommon.SystemLog.WriteLine(ex);
            }
        }

        /// <summary>
        /// 未チェック時の表示
        /// </summary>
        private void UnCheckItem()
        {
            try
            {
                // Re-enables the two items CheckItem disables, so every menu opening leaves them
                // in one of two consistent states.
                toolStripMenuItem_CurrentConnection.Text = "ステータス：未接続";
                toolStripMenuItem_RegionList.Enabled = true;
                toolStripMenuItem_Settings.Enabled = true;
            }
            catch (Exception ex)
            {
                SBCommon.SystemLog.WriteLine(ex);
            }
        }


        /// <summary>
        /// 設定押下
        /// </summary>
        private void ToolStripMenuItem_Settings_Click(object sender, EventArgs e)
        {
            new SettingsWindow
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            }.ShowDialog();
        }

        /// <summary>
        /// トラブルシューティング（FAQ）押下
        /// </summary>
        private void ToolStripMenuItem_TroubleShooting_Click(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute makes the shell open the URL with its default handler instead of
                // trying to run it as an executable.
                Process.Start(new ProcessStartInfo(Resources.TroubleShootURL) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 終了
        /// </summary>
        private void ToolStripMenuItem_Exit_Click(object sender, EventArgs e)
        {
            // With no ConnectionWindow, the main window is closed; otherwise shutdown goes through
            // the connection window's TerminateWindow.
            ConnectionWindow connectWindow = App.ConnectionWindow();

            if (connectWindow == null)
            {
                Application.Current.MainWindow.Close();
            }
            else
            {
                connectWindow.TerminateWindow();
            }
        }

        /// <summary>
        /// Adds itself to the given container before building the controls. Only the parameterless
        /// constructor attaches the menu Click handlers, so with this one only the handlers wired
        /// in InitializeComponent respond.
        /// </summary>
        public NotifyIconWrapper(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        /// <summary>
        /// 右クリック展開時
        /// </summary>
        private void SBcontextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            try
            {
                // Recomputed from UserDataHolder.IsConnection on every opening, so the text and
                // enabled state match the connection at that moment.
                if (UserDataHolder.IsConnection)
                {
                    CheckItem();
                }
                else
                {
                    UnCheckItem();
                }
            }
            catch (Exception ex)
            {
                SBCommon.SystemLog.WriteLine(ex);
            }
        }

        /// <summary>
        /// シングルクリック
        /// </summary>
        private void SBnotifyIcon_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 通知領域アイコン Double-Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SBnotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                Win32API.FindWindow(null, "セカイVPN");
                // The chosen window is made visible, then set Topmost and cleared again so it
                // rises above other windows without staying pinned. Finally WindowState returns to
                // Normal, which undoes minimized or maximized.
                if (App.ConnectionWindow() == null)
                {
                    Application.Current.MainWindow.Visibility = System.Windows.Visibility.Visible;
                    Application.Current.MainWindow.Topmost = true;
                    Application.Current.MainWindow.Topmost = false;
                    Application.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
                }
                else
                {
                    App.ConnectionWindow().Visibility = System.Windows.Visibility.Visible;
                    App.ConnectionWindow().Topmost = true;
                    App.ConnectionWindow().Topmost = false;
                    App.ConnectionWindow().WindowState = System.Windows.WindowState.Normal;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// コンテキストメニューダブルクリック
        /// </summary>
        private void SBcontextMenuStrip_MouseDoubleClick(object sender, MouseEventArgs e)
        {
        }


        /// <summary>
        /// 接続成功を通知
        /// </summary>
        /// <param name="status">シェル接続ステータス</param>
        public void changeicon(int status)
        {
            // Correct, Caution and Error select green, yellow and red icons; any other value gets
            // the app icon.
            switch (status)
            {
                case (int)RescueStatusCode.Correct:
                    this.SBnotifyIcon.Icon = Resources.icon_green;
                    break;
                case (int)RescueStatusCode.Caution:
                    this.SBnotifyIcon.Icon = Resources.icon_yellow;
                    break;
                case (int)RescueStatusCode.Error:
                    this.SBnotifyIcon.Icon = Resources.icon_red;
                    break;
                default:
                    this.SBnotifyIcon.Icon = Resources.app_ico;
                    break;
            }

            // Every status except None shows the connected balloon, so Caution and Error show it
            // too. The region is found as in CheckItem, and 1000 is the timeout in milliseconds.
            if (status != (int)RescueStatusCode.None)
            {
                //接続完了時のバルーン文
                string regionName = Regions.GetRegionName(Regions.GetRegionNoByIndex(UserDataHolder.Data.SELECTION));
                this.SBnotifyIcon.BalloonTipText = "接続に成功しました（" + regionName + "）";
                this.SBnotifyIcon.BalloonTipTitle = "セカイVPN";
                this.SBnotifyIcon.ShowBalloonTip(1000);
            }
        }

        /// <summary>
        /// Disposing components releases the tray icon and the context menu created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the menu in display order: a disabled status line, then the server list,
        /// settings, FAQ and exit, with separators between groups. The status line starts as
        /// disconnected and changes only on Opening. Layout is suspended while the items are added
        /// and resumed without an immediate relayout.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NotifyIconWrapper));
            SBnotifyIcon = new System.Windows.Forms.NotifyIcon(components);
            SBcontextMenuStrip = new System.Windows.Forms.ContextMenuStrip(components);
            toolStripMenuItem_CurrentConnection = new System.Windows.Forms.ToolStripMenuItem();
            toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            toolStripMenuItem_RegionList = new System.Windows.Forms.ToolStripMenuItem();
            toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            toolStripMenuItem_Settings = new System.Windows.Forms.ToolStripMenuItem();
            toolStripMenuItem_TroubleShooting = new System.Windows.Forms.ToolStripMenuItem();
            toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            toolStripMenuItem_Exit = new System.Windows.Forms.ToolStripMenuItem();
            SBcontextMenuStrip.SuspendLayout();
            // 
            // SBnotifyIcon
            // 
            SBnotifyIcon.ContextMenuStrip = SBcontextMenuStrip;
            SBnotifyIcon.Icon = (System.Drawing.Icon)resources.GetObject("SBnotifyIcon.Icon");
            SBnotifyIcon.Text = "セカイVPN";
            SBnotifyIcon.Visible = true;
            SBnotifyIcon.Click += SBnotifyIcon_Click;
            SBnotifyIcon.MouseDoubleClick += SBnotifyIcon_MouseDoubleClick;
            // 
            // SBcontextMenuStrip
            // 
            SBcontextMenuStrip.Items.AddRange(new ToolStripItem[]
            {
                toolStripMenuItem_CurrentConnection, toolStripSeparator2, toolStripMenuItem_RegionList,
                toolStripSeparator1, toolStripMenuItem_Settings, toolStripMenuItem_TroubleShooting, toolStripSeparator4, toolStripMenuItem_Exit
            });
            SBcontextMenuStrip.Name = "SBcontextMenuStrip";
            SBcontextMenuStrip.Size = new System.Drawing.Size(248, 132);
            SBcontextMenuStrip.Opening += SBcontextMenuStrip_Opening;
            SBcontextMenuStrip.MouseDoubleClick += SBcontextMenuStrip_MouseDoubleClick;
            // 
            // toolStripMenuItem_CurrentConnection
            // 
            toolStripMenuItem_CurrentConnection.Enabled = false;
            toolStripMenuItem_CurrentConnection.Font = new System.Drawing.Font("メイリオ", 9F);
            toolStripMenuItem_CurrentConnection.Name = "toolStripMenuItem_CurrentConnection";
            toolStripMenuItem_CurrentConnection.Size = new System.Drawing.Size(247, 22);
            toolStripMenuItem_CurrentConnection.Text = "ステータス：未接続";
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(244, 6);
            // 
            // toolStripMenuItem_RegionList
            // 
            toolStripMenuItem_RegionList.Font = new System.Drawing.Font("メイリオ", 9F);
            toolStripMenuItem_RegionList.Name = "toolStripMenuItem_RegionList";
            toolStripMenuItem_RegionList.Size = new System.Drawing.Size(247, 22);
            toolStripMenuItem_RegionList.Text = "接続先サーバー";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(244, 6);
            // 
            // toolStripMenuItem_Settings
            // 
            toolStripMenuItem_Settings.Font = new System.Drawing.Font("メイリオ", 9F);
            toolStripMenuItem_Settings.Name = "toolStripMenuItem_Settings";
            toolStripMenuItem_Settings.Size = new System.Drawing.Size(247, 22);
            toolStripMenuItem_Settings.Text = "設定";
            // 
            // toolStripMenuItem_TroubleShooting
            // 
            toolStripMenuItem_TroubleShooting.Font = new System.Drawing.Font("メイリオ", 9F);
            toolStripMenuItem_TroubleShooting.Name = "toolStripMenuItem_TroubleShooting";
            toolStripMenuItem_TroubleShooting.Size = new System.Drawing.Size(247, 22);
            toolStripMenuItem_TroubleShooting.Text = "トラブルシューティング（FAQ)";
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new System.Drawing.Size(244, 6);
            // 
            // toolStripMenuItem_Exit
            // 
            toolStripMenuItem_Exit.Font = new System.Drawing.Font("メイリオ", 9F);
            toolStripMenuItem_Exit.Name = "toolStripMenuItem_Exit";
            toolStripMenuItem_Exit.Size = new System.Drawing.Size(247, 22);
            toolStripMenuItem_Exit.Text = "セカイVPNを終了";
            SBcontextMenuStrip.ResumeLayout(false);
        }
    }
}
