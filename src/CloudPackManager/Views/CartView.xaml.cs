using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    /// <summary>The Cart page: the packs added from the Store, each with its Buy button.</summary>
    public class CartView : UserControl
    {
        public CartView()
        {
            AvaloniaXamlLoader.Load(this);
            // A row's Buy button carries the pack's library name in its Tag.
            AddHandler(Button.ClickEvent, (s, e) => MainWindow.Instance.OnBuyCartClick((e.Source as Button)?.Tag as string));
        }
    }
}
