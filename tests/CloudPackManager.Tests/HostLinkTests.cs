using System.Linq;
using Avalonia;
using Avalonia.Headless.XUnit;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using Xunit;

namespace CloudPackManager.Tests
{
    public class HostLinkTests
    {
        [AvaloniaFact]
        public void Host_link_connects_answers_pings_and_commands()
        {
            TestApp.Desktop.MainWindow = null;
            Application.Current.OnFrameworkInitializationCompleted();
            var window = (MainWindow)TestApp.Desktop.MainWindow;
            window.Show();
            try
            {
                TestApp.Until(() => MainWindowViewModel.Instance.BHConnectedString == "Connected!");

                MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
                PipeManager.Instance.SendMsgToBH("REQUEST_PING");
                TestApp.Until(() => MainWindowViewModel.Instance.BHConnectedString == "Connected");

                TestApp.HostSend("REQUEST_SIGNIN");
                TestApp.Until(() => TestApp.Get("/host/log").Split('\n').Any(l => l.Trim() == "RESPONSE_NOSIGNIN"));
            }
            finally
            {
                window.Close();
            }
            Assert.Contains("CLOSED", TestApp.Get("/host/log"));
        }
    }
}
