/*
 * Shows the regions from Regions.RegionsNode as rows of a name and a flag, and saves the user's
 * pick as a list index. The constructor walks the nodes in order, matches each Japanese region
 * name exactly to pick a packed flag image, and binds the list to ListView1 once. The select
 * button writes ListView1.SelectedIndex into UserDataHolder.Data.SELECTION, using 0 when nothing
 * is chosen. It then has any open ConnectionWindow refresh its region and closes. CheckItem and
 * changeicon turn SELECTION back into a region number with GetRegionNoByIndex, so the rows must
 * keep RegionsNode's order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using SBCommon;

namespace sekaivpn
{
    /// <summary>
    /// ServerSelectWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ServerSelectWindow : Window
    {
        /// <summary>
        /// One row of the list: a flag image, possibly null, and the region name as Title. The
        /// values sit in private fields and are exposed as public properties, the form WPF data
        /// binding can read.
        /// </summary>
        public class ServerItemData
        {
            //ImageData属性
            private BitmapImage _ImageData;

            //Title属性
            private string _Title;

            /// <summary>
            /// コンストラクタ。クラスを初期化します。
            /// </summary>
            public ServerItemData(BitmapImage imgdata, string title)
            {
                // Stored as given; a null image comes from a region name the switch does not know.
                _ImageData = imgdata;
                _Title = title;
            }

            /// <summary>
            /// ImageData属性を取得または設定します。
            /// </summary>
            public BitmapImage ImageData
            {
                get { return _ImageData; }
                set { _ImageData = value; }
            }

            /// <summary>
            /// Title属性を取得または設定します。
            /// </summary>
            public string Title
            {
                get { return _Title; }
                set { _Title = value; }
            }
        }

        /// <summary>
        /// Every row is rebuilt, with new BitmapImage objects, each time the window is created;
        /// nothing is cached between openings.
        /// </summary>
        public ServerSelectWindow()
        {
            // InitializeComponent loads the XAML and creates ListView1, so it has to run before
            // ItemsSource is set.
            InitializeComponent();

            //生成したデータ格納用リストの宣言
            List<ServerItemData> Items = new List<ServerItemData>();

            // Rows are added in RegionsNode order with no sorting or filtering, so row N is node
            // N; this is what lets SELECTION be a plain index. Items is a plain List, so changes
            // made to it after binding would not reach the ListView.
            foreach (XmlNode reg in Regions.RegionsNode)
            {
                // Each node must carry a Region attribute. When it is missing, GetNamedItem
                // returns null, reading Value throws, and the constructor stops.
                string region_name = reg.Attributes.GetNamedItem("Region").Value;

                // Each row starts with no image: a region name that matches no case shows none.
                BitmapImage? bitmapimgdata = null;

                // Matching is an exact, case-sensitive string compare, so a name that differs in
                // spelling or spacing gets no flag. Adding a region means adding a case here with
                // its image.
                switch (region_name)
                {
                    // Each case builds a pack URI into the application's own resources under
                    // ico/connect/flag. The PNG must be compiled into the assembly as a resource,
                    // or the image cannot be loaded.
                    case "日本":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_jpn.png"));
                        break;
                    case "韓国":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_kr.png"));
                        break;
                    case "台湾":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_tw.png"));
                        break;
                    case "アメリカ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_us.png"));
                        break;
                    case "ドイツ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ger.png"));
                        break;
                    case "イギリス":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_eng.png"));
                        break;
                    case "フランス":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_fra.png"));
                        break;
                    case "ベトナム":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_vn.png"));
                        break;
                    case "タイ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_th.png"));
                        break;
                    case "インドネシア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_id.png"));
                        break;
                    case "カナダ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_can.png"));
                        break;
                    case "ブラジル":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_bra.png"));
                        break;
                    case "アルゼンチン":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_arg.png"));
                        break;
                    case "メキシコ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_mex.png"));
                        break;
                    case "オランダ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_nld.png"));
                        break;
                    case "スウェーデン":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_swe.png"));
                        break;
                    case "スイス":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_che.png"));
                        break;
                    case "ベルギー":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_bel.png"));
                        break;
                    case "デンマーク":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_dnk.png"));
                        break;
                    case "ノルウェー":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_nor.png"));
                        break;
                    case "ポーランド":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_pol.png"));
                        break;
                    case "アイルランド":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_irl.png"));
                        break;
                    case "ロシア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_rus.png"));
                        break;
                    case "チェコ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_cze.png"));
                        break;
                    case "イタリア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ita.png"));
                        break;
                    case "スペイン":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_esp.png"));
                        break;
                    case "フィンランド":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_fin.png"));
                        break;
                    case "オーストリア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_aut.png"));
                        break;
                    case "スロバキア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_svk.png"));
                        break;
                    case "ブルガリア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_bgr.png"));
                        break;
                    case "ハンガリー":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_hun.png"));
                        break;
                    case "ルーマニア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_rou.png"));
                        break;
                    case "ポルトガル":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_prt.png"));
                        break;
                    case "ルクセンブルグ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_lux.png"));
                        break;
                    case "ウクライナ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ukr.png"));
                        break;
                    case "ギリシャ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_grc.png"));
                        break;
                    case "アイスランド":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_isl.png"));
                        break;
                    case "クロアチア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_hrv.png"));
                        break;
                    case "オーストラリア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_aus.png"));
                        break;
                    case "シンガポール":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_sgp.png"));
                        break;
                    case "香港":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_hkg.png"));
                        break;
                    case "マカオ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_mac.png"));
                        break;
                    case "ニュージーランド":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_nzl.png"));
                        break;
                    case "フィリピン":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_phl.png"));
                        break;
                    case "マレーシア":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_mys.png"));
                        break;
                    case "南アフリカ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_zaf.png"));
                        break;
                    case "インド":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_ind.png"));
                        break;
                    case "アラブ首長国連邦":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_are.png"));
                        break;
                    case "イスラエル":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_isr.png"));
                        break;
                    case "トルコ":
                        bitmapimgdata = new BitmapImage(new Uri("pack://application:,,,/ico/connect/flag/flg_tur.png"));
                        break;
                }

                //生成したデータを格納
                Items.Add(new ServerItemData(bitmapimgdata, region_name));
            }

            //リストにItemsの要素を表示するように設定
            ListView1.ItemsSource = Items;
        }

        /// <summary>
        /// 選択ボタンクリック時
        /// </summary>
        private void close_Click(object sender, RoutedEventArgs e)
        {
            //	選択されたサーバー名を取得する
            UserDataHolder.Data.SELECTION = ListView1.SelectedIndex;

            // SelectedIndex is -1 when no row is selected, and that -1 was just stored. It is
            // replaced by 0, so closing without a choice selects the first region.
            if (ListView1.SelectedIndex < 0)
                UserDataHolder.Data.SELECTION = 0; //	サーバーが選択せず閉じた時

            // Before login (from the tray) there is no ConnectionWindow to update.
            App.ConnectionWindow()?.UpdateRegion();
            // Closing returns control to whoever called ShowDialog, such as the tray menu handler.
            Close();
        }
    }
}
