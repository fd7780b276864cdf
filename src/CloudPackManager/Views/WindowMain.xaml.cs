/*
 * Loads the window's markup on construction, then binds this instance into AvaloniaLocator.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace CloudPackManager.Views
{
    public class WindowMain : Window
    {
        public WindowMain()
        {
            InitializeComponent();

            // Later instances leave the first binding untouched, so lookups keep returning the
            // earliest window.
            if (AvaloniaLocator.Current.GetService<WindowMain>() == null)
            {
                AvaloniaLocator.CurrentMutable.Bind<WindowMain>().ToConstant(this);
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
