using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    /// <summary>The payment window for one pack: EULA, card and Pay.</summary>
    public class PayWithCardWindow : Window
    {
        public PayWithCardWindow()
        {
            AvaloniaXamlLoader.Load(this);
            this.FindControl<Button>("btnClose").Click += (s, e) => Close();
        }
    }
}
