using SBCommon;
using System.Collections.Generic;
using System.Windows;

namespace sekaivpn
{
    /// <summary>
    /// SettingsWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The strategies that ConnectionWindow knows, by the value it passes to StartConnection, with their names.
        /// </summary>
        private static readonly KeyValuePair<int, string>[] Strategies =
        {
            new(-2, "OpenConnect"), new(7, "IKEv2"), new(-1, "OpenVPN"), new(3, "L2TP"), new(1, "PPTP"),
        };

        public SettingsWindow()
        {
            InitializeComponent();
            StrategyBox.ItemsSource = Strategies;
            ShowSettings();
        }

        private void ShowSettings()
        {
            UserData data = UserDataHolder.Data;
            AutoRadio.IsChecked = data.VPNAUTOSET == 1;
            ManualRadio.IsChecked = data.VPNAUTOSET != 1;
            StrategyBox.SelectedValue = data.VPNSTRATEGY;
            // Manual mode always has a protocol: with none chosen it would connect nothing.
            if (StrategyBox.SelectedIndex < 0)
            {
                StrategyBox.SelectedIndex = 0;
            }
            AutoStartCheck.IsChecked = data.AUTOSTART == 1;
        }

        private void Strategy_Checked(object sender, RoutedEventArgs e)
        {
            StrategyBox.IsEnabled = ManualRadio.IsChecked == true;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            UserData data = UserDataHolder.Data;
            data.VPNAUTOSET = AutoRadio.IsChecked == true ? 1 : 0;
            if (data.VPNAUTOSET == 0)
            {
                var strategy = (KeyValuePair<int, string>)StrategyBox.SelectedItem;
                data.VPNSTRATEGY = strategy.Key;
                data.VPNSTRATEGYNAME = strategy.Value;
            }
            data.AUTOSTART = AutoStartCheck.IsChecked == true ? 1 : 0;
            Close();
        }

        /// <summary>
        /// 設定を初期化: the settings of this window go back to their first-run values.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            UserData first = new UserData();
            UserData data = UserDataHolder.Data;
            data.VPNAUTOSET = first.VPNAUTOSET;
            data.VPNSTRATEGY = first.VPNSTRATEGY;
            data.VPNSTRATEGYNAME = first.VPNSTRATEGYNAME;
            data.AUTOSTART = first.AUTOSTART;
            ShowSettings();
        }
    }
}
