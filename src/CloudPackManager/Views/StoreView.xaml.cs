using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CloudPackManager.ViewModels;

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
            ListBoxItems.SelectionChanged += ListboxItems_SelectionChanged;
            this.FindControl<Button>("btnApck").Click += BtnApck_Click;
            this.FindControl<Button>("btnBpck").Click += BtnBpck_Click;
        }

        /// <summary>Another pack or edition stops a running preview.</summary>
        public void ListboxItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StoreViewModel.Instance.SelectedItem = ListBoxItems.SelectedItem as CPItemViewModel;
            MainWindow.Instance?.StopPreviewPlayback();
        }

        public void BtnApck_Click(object sender, RoutedEventArgs e)
        {
            SelectVersion(0);
        }

        public void BtnBpck_Click(object sender, RoutedEventArgs e)
        {
            SelectVersion(1);
        }

        /// <summary>Only a pack with editions (Child_Items) has a version to choose.</summary>
        void SelectVersion(int version)
        {
            if (StoreViewModel.Instance.SelectedItem?.PacksItem.Child_Items.Count > 0)
            {
                StoreViewModel.Instance.SelectedVersion = version;
                MainWindow.Instance?.StopPreviewPlayback();
            }
        }
    }
}
