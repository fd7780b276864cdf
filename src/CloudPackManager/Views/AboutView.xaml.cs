using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    public class AboutView : UserControl
    {
        public AboutView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
