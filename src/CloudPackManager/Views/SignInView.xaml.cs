using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    public class SignInView : UserControl
    {
        public SignInView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
