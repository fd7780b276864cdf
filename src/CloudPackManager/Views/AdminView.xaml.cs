using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    public class AdminView : UserControl
    {
        public AdminView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
