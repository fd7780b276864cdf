using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    public class ContactView : UserControl
    {
        public ContactView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
