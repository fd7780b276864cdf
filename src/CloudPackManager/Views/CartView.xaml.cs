using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    public class CartView : UserControl
    {
        public CartView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
