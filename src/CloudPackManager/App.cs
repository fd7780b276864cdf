/*
 * Decides at framework start-up whether the app opens at all. The desktop main window is built and
 * Avalonia's initialization is finished only when a connectivity probe succeeds; otherwise a
 * warning box is shown and no main window is assigned. On macOS, the native NSApplication is set
 * up and given an AppDelegate before the window is chosen. The IsFromBH flag picks between the two
 * main window types.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using CloudPackManager.DTO;
using CloudPackManager.Enums;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using System.Runtime.InteropServices;
using MonoMac.AppKit;

namespace CloudPackManager
{
    public class App : Application
    {
        public static Window MainWindow;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            DoWork();
        }

        private void DoWork()
        {
            bool InternetConnection = Assistant.IsInternetConnected2();
            if (InternetConnection == true)
            {
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // NSApplication.Init has to run before SharedApplication is touched, and
                        // the AppDelegate constructor sets the activation policy from
                        // IsAutoLaunch.
                        NSApplication.Init();
                        NSApplication.SharedApplication.Delegate = new AppDelegate(Assistant.IsAutoLaunch);
                    }
                    if (Assistant.IsFromBH == true)
                        desktop.MainWindow = new WindowMain();
                    else
                        desktop.MainWindow = new MainWindow
                        {
                            DataContext = new MainWindowViewModel(),
                            ShowInTaskbar = true
                        };
                }
                // Reached only in the connected branch, so an offline start never runs the base
                // initialization.
                base.OnFrameworkInitializationCompleted();
            }
            else
            {
                MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams()
                {
                    ButtonDefinitions = Enums.ButtonEnum.Ok,
                    ContentTitle = "CloudPacks",
                    ContentHeader = "The Internet looks to be disconnectly currently and the CPM will now Quit.",
                    ContentMessage = "Relaunch the CPM once it's back up and re-connected!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).Show();
            }
        }
    }
}
