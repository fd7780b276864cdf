/*
 * Checks how the program starts on Avalonia's headless platform. TestApp.Start reruns App's start
 * with the given arguments and returns the desktop lifetime, and its MainWindow shows which window
 * opened. The boot tests show the window and then wait through TestApp.Until for lines in the host
 * log. They compare counts taken before and after booting, because that log keeps lines from
 * earlier tests. Two tests change shared state, the check URL variable and the copied news.xml,
 * and restore it in finally blocks so later tests see the usual setup.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CloudPackManager.Views;
using Xunit;

namespace CloudPackManager.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public void Start_opens_MainWindow_with_its_pages()
        {
            var desktop = TestApp.Start();

            var window = Assert.IsType<MainWindow>(desktop.MainWindow);
            // Each tab's header is the text of its first TextBlock in logical order. Take(1)
            // inside string.Concat turns a tab with no TextBlock into an empty string instead of
            // throwing, so the sequence comparison below reports that tab.
            var headers = window.FindControl<TabControl>("SideBar").Items.Cast<TabItem>()
                .Select(t => string.Concat(t.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text).Take(1)));
            Assert.Equal(new[] { "Manager", "Store", "Sign In", "Options", "About", "Contact", "Cart", "Admin" }, headers);
        }

        [AvaloniaFact]
        public void Start_without_connection_shows_the_offline_box_and_no_main_window()
        {
            // Points the start's connection check at an address it cannot reach, so App's start
            // takes the offline path. The finally block restores the URL that TestApp set, or
            // every later test would also start offline.
            System.Environment.SetEnvironmentVariable("CPM_CHECK_URL", "http://127.0.0.1:9/");
            try
            {
                var opened = new System.Collections.Generic.List<Window>();
                // With no main window, the box can't be reached through a main window's
                // OwnedWindows, so a class handler on WindowOpenedEvent collects every window that
                // opens.
                Window.WindowOpenedEvent.AddClassHandler<Window>((w, e) => opened.Add(w));
                var desktop = TestApp.Start();

                Assert.Null(desktop.MainWindow);
                // Exactly one standard message box must open, and its text is matched only by its
                // prefix.
                var box = Assert.Single(opened.OfType<MsBoxStandardWindow>());
                Assert.Contains(box.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text.StartsWith("The Internet looks to be disconnect"));
                box.Close();
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("CPM_CHECK_URL", TestApp.BaseUrl + "/");
            }
        }

        [AvaloniaFact]
        public void Start_for_the_host_opens_WindowMain()
        {
            // The --from-bh argument, read by Program.ReadArguments, makes App open WindowMain in
            // place of MainWindow.
            var desktop = TestApp.Start("--from-bh");

            Assert.IsType<WindowMain>(desktop.MainWindow);
            // Assistant.IsFromBH is static and outlives this test, so it is cleared here for code
            // that doesn't go through TestApp.Start.
            Assistant.IsFromBH = false;
        }
    
        [Fact]
        public void macOS_start_sets_the_activation_policy_from_auto_launch()
        {
            // What App.DoWork does on macOS, run against the MonoMac stand-in.
            MonoMac.AppKit.NSApplication.Init();
            // Assigning the delegate is what sets the policy. AppDelegate(true) gives Accessory,
            // and AppDelegate(false) gives Regular and also makes the current application active.
            MonoMac.AppKit.NSApplication.SharedApplication.Delegate = new AppDelegate(true);
            Assert.Equal(MonoMac.AppKit.NSApplicationActivationPolicy.Accessory, MonoMac.AppKit.NSApplication.SharedApplication.ActivationPolicy);

            MonoMac.AppKit.NSApplication.SharedApplication.Delegate = new AppDelegate(false);
            Assert.Equal(MonoMac.AppKit.NSApplicationActivationPolicy.Regular, MonoMac.AppKit.NSApplication.SharedApplication.ActivationPolicy);
            Assert.True(MonoMac.AppKit.NSRunningApplication.CurrentApplication.Active);
        }
    
        /// <summary>
        /// Shows MainWindow, then waits for a new INIT_COMPLETED in the host log or for any owned
        /// window, such as a message box that opens in place of finishing init. The count is taken
        /// before Show, since lines from earlier runs stay in the log.
        /// </summary>
        static MainWindow Boot()
        {
            var window = (MainWindow)TestApp.Start().MainWindow;
            int inits = TestApp.Sent("INIT_COMPLETED");
            window.Show();
            TestApp.Until(() => TestApp.Sent("INIT_COMPLETED") > inits || window.OwnedWindows.Any());
            return window;
        }

        [AvaloniaFact]
        public void Boot_fetches_the_master_db_news_and_catalogue_and_tells_the_host()
        {
            // These counts are taken before booting, so only lines sent by this boot satisfy the
            // wait below.
            int masters = TestApp.Sent("RESPONSE_MASTERDB_DOWNLOADED"), asks = TestApp.Sent("REQUEST_EXISTCPINBHDB");
            var window = Boot();
            TestApp.Until(() => TestApp.Sent("RESPONSE_MASTERDB_DOWNLOADED") > masters && TestApp.Sent("REQUEST_EXISTCPINBHDB") > asks);

            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Assistant.GetWorkingPath(), "master_new.db")));
            Assert.True(ViewModels.ManagerViewModel.Instance.NewsPanelVisible);
            Assert.Equal("CloudPacks News", ViewModels.ManagerViewModel.Instance.News_Title);
            Assert.Contains(ViewModels.StoreViewModel.Instance.Items, x => x.PacksItem.SKU == "WHO-0001");
            window.Close();
        }

        [AvaloniaFact]
        public void Boot_with_a_kill_notice_shows_it_and_closes()
        {
            // news.xml is TestApp's copy of the data files that the running server reads, so
            // rewriting it changes the news this boot fetches. The original text is kept so
            // finally can write it back.
            string news = System.IO.Path.Combine(TestApp.Data, "news.xml"), text = System.IO.File.ReadAllText(news);
            // A title that begins with "kill:" is a kill notice. The rest of it, " This build is
            // retired" with its leading space, becomes the box's ContentHeader, and the news panel
            // stays hidden.
            System.IO.File.WriteAllText(news, text.Replace("<title>CloudPacks News</title>", "<title>kill: This build is retired</title>"));
            try
            {
                var window = Boot();
                bool closed = false;
                window.Closed += (s, e) => closed = true;
                // Waits for both the box and the host connection, so the close below happens in
                // the state where a plain close would only hide the window.
                TestApp.Until(() => window.OwnedWindows.OfType<MsBoxStandardWindow>().Any() && ViewModels.MainWindowViewModel.Instance.BHConnectedString == "Connected!");
                // With "Keep Running in Background" and the host connected, an ordinary close only hides.
                ViewModels.OptionViewModel.Instance.IsStartAutomatically = true;
                var box = window.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
                Assert.Equal(" This build is retired", ((ViewModels.MsBoxStandardViewModel)box.DataContext).ContentHeader);
                Assert.False(ViewModels.ManagerViewModel.Instance.NewsPanelVisible);
                box.Close();
                // Closing the box must still close the window, despite the setting turned on
                // above.
                TestApp.Until(() => closed);
            }
            finally
            {
                // Turned off again before anything else, so a later window's close really closes.
                ViewModels.OptionViewModel.Instance.IsStartAutomatically = false;
                System.IO.File.WriteAllText(news, text);
            }
        }
    }
}
