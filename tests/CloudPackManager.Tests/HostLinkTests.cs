/*
 * Drives the program headless and checks its link to the host program on the pipe, whose side is
 * played by the StandIns server. TestApp.HostSend pushes lines to the program, and
 * TestApp.HostLog, TestApp.Sent and /host/log read back what it wrote. HostLinkTests checks the
 * first connect, the answer to the program's own ping, a sign-in question from the host and the
 * CLOSED message on close. ClosingTests checks what closing does: hiding when "keep running" is
 * ticked, a kill from the host, the confirm box during a download, and the tray menu. Each test
 * starts a fresh program with TestApp.Start and waits on conditions with TestApp.Until.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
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
            var window = (MainWindow)TestApp.Start().MainWindow;
            window.Show();
            try
            {
                TestApp.Until(() => MainWindowViewModel.Instance.BHConnectedString == "Connected!");

                // The text is reset by hand, so the wait below can pass only once the ping's
                // answer sets it again. The awaited "Connected" lacks the "!" of the first
                // connect, which tells the two paths apart.
                MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
                PipeManager.Instance.SendMsgToBH("REQUEST_PING");
                TestApp.Until(() => MainWindowViewModel.Instance.BHConnectedString == "Connected");

                // The test signs no one in, so the host's sign-in question must be answered with
                // RESPONSE_NOSIGNIN.
                TestApp.HostSend("REQUEST_SIGNIN");
                TestApp.Until(() => TestApp.HostLog().Any(l => l.Trim() == "RESPONSE_NOSIGNIN"));
            }
            finally
            {
                window.Close();
            }
            // Runs after the finally block, so the window is closed by now and its CLOSED message
            // must already be in the host's log.
            Assert.Contains("CLOSED", TestApp.Get("/host/log"));
        }
    }

    /// <summary>How the window closes: MainWindow_Closing and MainWindow_Closed, and the tray menu's commands.</summary>
    public class ClosingTests
    {
        /// <summary>
        /// Waits for both the host link and the end of the wait overlay, so that a test's first
        /// close or command does not race the boot.
        /// </summary>
        static MainWindow OpenConnected()
        {
            var window = (MainWindow)TestApp.Start().MainWindow;
            window.Show();
            TestApp.Until(() => MainWindowViewModel.Instance.BHConnectedString == "Connected!" && !MainWindowViewModel.Instance.IsWaitVisible);
            return window;
        }

        static bool Closed(MainWindow window)
        {
            bool closed = false;
            // The handler is attached before Close, so a close that completes inside the call is
            // still seen.
            window.Closed += (s, e) => closed = true;
            window.Close();
            // The condition is already true. The flag is read only after this pass through
            // TestApp.Until.
            TestApp.Until(() => true);
            return closed;
        }

        [AvaloniaFact]
        public void Keep_running_with_the_host_connected_hides_instead_of_closing()
        {
            var window = OpenConnected();
            // With "keep running" ticked and the host connected, closing must leave the window
            // open but hidden.
            OptionViewModel.Instance.IsStartAutomatically = true;
            Assert.False(Closed(window));
            Assert.False(window.IsVisible);
            // The host's kill closes it all the same.
            bool killed = false;
            window.Closed += (s, e) => killed = true;
            // The option is still ticked, yet REQUEST_KILL from the host must still raise Closed.
            TestApp.HostSend("REQUEST_KILL");
            TestApp.Until(() => killed);

            window = OpenConnected();
            OptionViewModel.Instance.IsStartAutomatically = false;
            // The count is taken first, so the check below only needs a new CLOSED to have been
            // sent. Earlier tests may have sent CLOSED before.
            int closedBefore = TestApp.Sent("CLOSED");
            Assert.True(Closed(window));
            Assert.True(TestApp.Sent("CLOSED") > closedBefore);
        }

        [AvaloniaFact]
        public void Closing_during_a_download_asks_first_and_cleans_up_on_Ok()
        {
            var window = OpenConnected();
            // The flag is set directly and no real download runs. Only the confirm box and the
            // flag's final value are under test.
            ManagerViewModel.Instance.IsDownloading = true;
            bool closed = false;
            window.Closed += (s, e) => closed = true;

            // Cancel, or the box closed without a button, keeps the window and the download.
            foreach (var answer in new[] { Enums.ButtonResult.Cancel, Enums.ButtonResult.None })
            {
                window.Close();
                TestApp.Until(() => window.OwnedWindows.OfType<MsBoxStandardWindow>().Any());
                Assert.False(closed);
                // Setting ButtonResult on the box and then closing it stands in for a click on
                // that button. None is the box closed with no button.
                window.OwnedWindows.OfType<MsBoxStandardWindow>().Single().ButtonResult = answer;
                window.OwnedWindows.OfType<MsBoxStandardWindow>().Single().Close();
                TestApp.Until(() => !window.OwnedWindows.Any());
                Assert.False(closed);
                Assert.True(ManagerViewModel.Instance.IsDownloading);
            }

            window.Close();
            TestApp.Until(() => window.OwnedWindows.OfType<MsBoxStandardWindow>().Any());
            var box = window.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
            box.ButtonResult = Enums.ButtonResult.Ok;
            box.Close();
            TestApp.Until(() => closed);
            // Ok must both close the window and clear the download flag.
            Assert.False(ManagerViewModel.Instance.IsDownloading);
        }

        [AvaloniaFact]
        public void Tray_menu_opens_About_and_shows_or_hides_the_window()
        {
            var window = OpenConnected();
            // The tray menu's commands live on the view model held as the application's
            // DataContext.
            var tray = (AppViewModel)Application.Current.DataContext;

            tray.AboutCommand();
            Assert.True(window.FindControl<TabItem>("AboutTabItem").IsSelected);
            // ShowCPMCommand toggles the window: the first call hides it while it is shown, and
            // the second shows it again.
            tray.ShowCPMCommand();
            Assert.False(window.IsVisible);
            tray.ShowCPMCommand();
            Assert.True(window.IsVisible);
            window.Close();
        }
    }
}
