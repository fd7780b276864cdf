/*
 * Loads the window's markup on construction, then keeps the first instance in First.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace CloudPackManager.Views
{
    public class WindowMain : Window
    {
        public static WindowMain First;

        public WindowMain()
        {
            InitializeComponent();

            // Later instances leave the first binding untouched, so lookups keep returning the
            // earliest window.
            if (First == null)
            {
                First = this;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
