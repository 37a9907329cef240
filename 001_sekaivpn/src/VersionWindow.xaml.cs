using System.Reflection;
using System.Windows;

namespace sekaivpn
{
    /// <summary>
    /// VersionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class VersionWindow : Window
    {
        public VersionWindow()
        {
            InitializeComponent();
            // Assembly versions have four parts, so ToString(3) gives major.minor.build, e.g.
            // 1.2.0.
            VersionText.Text = "バージョン " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
