using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CloudPackManager.ViewModels;

namespace CloudPackManager.Views
{
    public class AdminView : UserControl
    {
        public AdminView()
        {
            AvaloniaXamlLoader.Load(this);
            // Each search field filters its list as keys are typed in it.
            this.FindControl<TextBox>("txtSearchUser").KeyUp += (s, e) => AdminViewModel.Instance.UpdateUsersList(((TextBox)s).Text ?? "");
            this.FindControl<TextBox>("txtSearchMan").KeyUp += (s, e) => AdminViewModel.Instance.UpdateUnPurchasedList(((TextBox)s).Text ?? "");
        }
    }
}
