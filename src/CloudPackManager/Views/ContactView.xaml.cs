using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CloudPackManager.ViewModels;
using ReactiveUI;

namespace CloudPackManager.Views
{
    public class ContactView : UserControl
    {
        public ContactView()
        {
            AvaloniaXamlLoader.Load(this);
            // The catalogue is read after start and again by Refresh CPM DB, so the pack list is re-read whenever the page is shown.
            AttachedToVisualTree += (s, e) => EmailViewModel.Instance.RaisePropertyChanged(nameof(EmailViewModel.Packs));
        }
    }
}
