using System.Windows.Controls;
using System.Windows.Media;

namespace sekaivpn
{
    /// <summary>
    /// The button of the login and server windows, in the header's blue.
    /// </summary>
    public class NiButton : Button
    {
        public NiButton()
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 19, 86, 163));
            Foreground = Brushes.White;
            MinWidth = 80;
        }
    }
}
