using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    /// <summary>The Store page: the catalogue list, the selected pack and its buttons.</summary>
    public class StoreView : UserControl
    {
        public ListBox ListBoxItems;

        public StoreView()
        {
            AvaloniaXamlLoader.Load(this);
            ListBoxItems = this.FindControl<ListBox>("lstItems");
        }

        public void ListboxItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public void BtnApck_Click(object sender, RoutedEventArgs e)
        {
        }

        public void BtnBpck_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
