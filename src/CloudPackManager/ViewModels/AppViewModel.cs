/*
 * Handles two window commands against the MainWindow instance: selecting the sidebar's About tab,
 * and toggling the window between shown and hidden.
 */
using CloudPackManager.Views;
using Avalonia.Controls.Shapes;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Visuals;

namespace CloudPackManager.ViewModels
{
    public class AppViewModel
    {
        public void AboutCommand()
        {
            MainWindow.Instance.FindControl<TabControl>("SideBar").SelectedIndex = 0;
            MainWindow.Instance.FindControl<TabItem>("AboutTabItem").IsSelected = true;
        }
        public void ShowCPMCommand()
        {
            // Shows the window when it is hidden and hides it otherwise, so repeated calls
            // alternate between the two.
            if(MainWindow.Instance.IsVisible == false)
                MainWindow.Instance.Show();
            else MainWindow.Instance.Hide();
        }
    }
}
