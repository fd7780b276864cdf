using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CloudPackManager.ViewModels;

namespace CloudPackManager.Views
{
    public class AboutView : UserControl
    {
        public AboutView()
        {
            AvaloniaXamlLoader.Load(this);
            // The quote button opens the Contact page (tab 5), where the quote mail is written.
            this.FindControl<Button>("btnQuote").Click += (s, e) => MainWindowViewModel.Instance.SelTab = 5;
        }
    }
}
