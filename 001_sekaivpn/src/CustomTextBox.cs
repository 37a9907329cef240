/*
 * A PasswordBox and a TextBox share one grid cell, and one of them is visible. Password writes
 * both boxes and reads the visible one. Switching Unmasked copies the visible text into both,
 * swaps visibility and moves keyboard focus across if the old box held it, with _switching marking
 * that span.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace sekaivpn
{
    /// <summary>
    /// A password box whose Password is shown masked, or as plain text while Unmasked is true.
    /// </summary>
    public class CustomTextBox : UserControl
    {
        private readonly PasswordBox _masked = new PasswordBox();
        private readonly TextBox _plain = new TextBox { Visibility = Visibility.Collapsed };
        private bool _switching;

        public CustomTextBox()
        {
            Grid grid = new Grid();
            foreach (Control box in new Control[] { _masked, _plain })
            {
                box.VerticalContentAlignment = VerticalAlignment.Center;
                // Bound to this control, so setting Foreground on it colours both boxes.
                box.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
                // Focus passing from one box to the other while Unmasked changes is no focus change of this control.
                box.GotFocus += (s, e) => e.Handled = _switching;
                box.LostFocus += (s, e) => e.Handled = _switching;
                grid.Children.Add(box);
            }
            Content = grid;
        }

        public string Password
        {
            get => Unmasked ? _plain.Text : _masked.Password;
            set
            {
                _plain.Text = value;
                _masked.Password = value;
            }
        }

        public bool Unmasked
        {
            get => _plain.Visibility == Visibility.Visible;
            set
            {
                if (value == Unmasked)
                {
                    return;
                }
                Control from = value ? _masked : _plain;
                Control to = value ? _plain : _masked;
                // Read before collapsing, since a collapsed box loses keyboard focus.
                bool focused = from.IsKeyboardFocusWithin;
                _switching = true;
                // Unmasked still reports the old state here, so the getter takes the visible box's
                // text and the setter writes it to both: "abc" typed while masked shows as "abc"
                // once unmasked.
                Password = Password;
                to.Visibility = Visibility.Visible;
                from.Visibility = Visibility.Collapsed;
                if (focused)
                {
                    // Runs only after the box is made visible, since a collapsed box cannot take
                    // focus.
                    to.Focus();
                }
                _switching = false;
            }
        }
    }
}
