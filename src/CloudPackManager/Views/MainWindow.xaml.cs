/*
 * Runs the desktop companion's main window and acts as the hub between the store UI, the remote
 * servers and the host application (BH) on the other end of a named pipe. At startup, background
 * workers fetch the master DB, news, the settings DB and artwork, create the client pipe, and then
 * initialise the view models and sign-in before INIT_COMPLETED is sent to the host. Host messages
 * arrive as ":::"-delimited commands and are dispatched on the UI thread in OnServerMessage, which
 * drives sign-in sharing, localize (download), release, preview and add-to-database flows. Shared
 * fields such as IsBHConnected, last_ping_state, DownloadManager, now_playing_state and isClosable
 * carry connection, download and playback state between those handlers, the UI click handlers and
 * the closing logic.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using CloudPackManager.Models;
using CloudPackManager.ViewModels;
using CloudPackManager.Services;
using System.IO;
using System.Collections.Generic;
using CloudPackManager.Enums;
using CloudPackManager.DTO;
using System.Timers;
using System.Diagnostics;
using CloudPackManager.Pipe;
using Newtonsoft.Json;
using Avalonia.Platform;
using System.ServiceModel.Syndication;
using Avalonia.Input;
using Avalonia.Threading;
using System.ComponentModel.DataAnnotations;
using System.Resources;
using System.Text.Json;
using System.Reactive.Disposables;

#nullable disable

namespace CloudPackManager.Views
{
    /// <summary>
    /// Window whose methods are called both from its own events and, through the static Instance,
    /// from other views and view models. Most host replies are matched to requests only by command
    /// name and SKU, so the same SKU strings must be used on both sides.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// One-shot 10-second timer that re-arms itself in its own handler. It is started only
        /// after CreateClientPipe succeeds, so no ping is sent before a pipe exists.
        /// </summary>
        private System.Timers.Timer Ping_Timer;
        /// <summary>
        /// Pending-pong flag. A tick sets it to true after sending a ping, and RESPONSE_PONG or
        /// OnConnected clears it. If it is still true on the next tick, no pong arrived within
        /// about 10 seconds and the status shows Disconnected.
        /// </summary>
        bool last_ping_state = false;
        /// <summary>
        /// True while the host link is up. OnConnected, REQUEST_SIGNIN and RESPONSE_SIGNEDIN set
        /// it; OnDisconnected and CloseAllPipe clear it. It decides whether add, view and preview
        /// requests go to the host or are refused or handled locally.
        /// </summary>
        bool IsBHConnected = false;
        /// <summary>
        /// Set at the end of the constructor and used elsewhere as the owner for modal dialogs and
        /// as the entry point for other views.
        /// </summary>
        public static MainWindow Instance;
        /// <summary>
        /// Used only for downloads that the host requests through REQUEST_LOCALIZE. Its Tag holds
        /// the SKU so the closing handler can report which pack was stopped.
        /// </summary>
        DownloadManager DownloadManager = null;
        /// <summary>
        /// News feed fetched during Init. A title starting with "kill:" or "update:" is shown as a
        /// blocking dialog instead of in the news panel.
        /// </summary>
        private SyndicationFeed _News;
        /// <summary>
        /// Ensures card details are fetched from the server only once per process, on the first buy
        /// attempt.
        /// </summary>
        public bool isLoadedCardInfo;
        /// <summary>
        /// Preview playback state used by OnPreviewClick: 0 stopped, 1 paused, 2 playing. Host
        /// replies RESPONSE_NOWPLAYING and RESPONSE_NOWSTOPPING also set it, keeping it in step
        /// with what the host is actually doing.
        /// </summary>
        private int now_playing_state;
        private object lock_object = new object();
        public ManualResetEvent mre = new ManualResetEvent(false);
        public MainWindow()
        {
            // Failures while loading XAML are only logged, so construction continues and the view
            // model and event wiring below still run.
            try
            {
                Assistant.LogToFile("Boot-1");
                if (Assistant.IsMacOS())
                    this.FontFamily = "Helvetica Neue";
                Assistant.LogToFile("Boot-1A");
                InitializeComponent();
                Assistant.LogToFile("Boot-1B");
            }
            catch (Exception e)
            {
                Assistant.LogToFile(e.StackTrace);
            }
            DataContext = new MainWindowViewModel();
            // Starts minimized on non-macOS platforms; MainWindow_Opened restores Normal once
            // initialisation has been kicked off.
            if (!Assistant.IsMacOS())
                WindowState = WindowState.Minimized;
            Assistant.LogToFile("Boot-2");

            Opened += MainWindow_Opened;
            Closed += MainWindow_Closed;
            Closing += MainWindow_Closing;

            // The same cancel logic also serves the host's REQUEST_LOCALIZE_STOP command, which
            // calls this handler with null arguments.
            this.FindControl<Button>("btnCancelDownloading").Click += BtnCancelDownloading_Click;

            // Any tab switch stops a running preview, so audio never keeps playing for a store
            // item that is no longer on screen.
            this.FindControl<TabControl>("SideBar").SelectionChanged += Tab_SelectionChanged;
            Assistant.LogToFile("Boot-3");

            if (Ping_Timer == null)
            {
                Ping_Timer = new System.Timers.Timer();
                // With AutoReset off, the handler starts the timer again at its end, even after an
                // exception. Ticks therefore never overlap, and each one is spaced 10 seconds
                // after the previous one finished.
                Ping_Timer.AutoReset = false;
                Ping_Timer.Interval = 10000;
                Ping_Timer.Elapsed += (object ss, ElapsedEventArgs ee) =>
                {
                    try
                    {
                        // The ping is sent first; the check below judges the ping from the
                        // previous tick, not this one.
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_PING.ToString());

                        if(!last_ping_state)    //Connected previously
                        {
                            last_ping_state = true; //Remained 10 seconds. It means BH doesn't respond even if I sent Ping.
                        }
                        else    //Disconnected
                        {
                            MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
                        }

                    }
                    catch (Exception e)
                    {
                        // A send failure is treated the same as a missing pong.
                        MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
                        Assistant.LogToFile(e.Message);
                    }
                    Ping_Timer.Start();
                };
            }

            Instance = this;
            // The tray menu's commands act on this window, so its icon shows only once the window exists.
            TrayIcon.GetIcons(Application.Current)[0].IsVisible = true;
            // With auto-launch, the opened logic runs directly from the constructor. The
            // isFirstOpened guard keeps Init from running a second time when the real Opened event
            // fires later.
            if(Assistant.IsAutoLaunch)
            {
                MainWindow_Opened(this, null);
            }
        }

        /// <summary>
        /// Acts only on a host-requested localize. Downloads started from the Manager tab are
        /// cancelled through ManagerView instead, in the closing handler.
        /// </summary>
        private void BtnCancelDownloading_Click(object sender, RoutedEventArgs e)
        {
            if(DownloadManager != null && DownloadManager.IsDwonloading)
            {
                MainWindowViewModel.Instance.ProgressTitle = "Canceling downloading...";
                DownloadManager.Stop();
            }
        }

        /// <summary>
        /// Handles three busy states in order: a Manager-tab download that is running or paused, a
        /// host-requested localize, and a host link that should keep the app alive hidden. Each
        /// busy state asks for confirmation before discarding partial files. Closing is refused
        /// without a prompt while isClosable is set or the app starts automatically.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // A paused download still counts as busy because its partial files would be left
            // behind.
            if (MainWindowViewModel.Instance.IsDownloadPaused || ManagerViewModel.Instance.IsDownloading)
            {
                //If OK then cancel and remove, else then cancel
                //on owner window should be set.
                Assistant.LogToFile("MainWindow_Closing: 01");
                if(isClosable || OptionViewModel.Instance.IsStartAutomatically)
                {
                    e.Cancel = true;
                    return;
                }

                // The close waits for the answer: it is closed again below once the download is cleaned up.
                e.Cancel = true;
                var result = await CloudPackManager.MessageBoxManager
                   .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                   {
                       ButtonDefinitions = ButtonEnum.OkCancel,
                       ContentTitle = "CloudPack Manager",
                       ContentHeader = "Are you sure to cancel the current Downloading?",
                       ContentMessage = "If pressing OK button then it will be remove all the items downloaded already.",
                       Style = Style.DarkMode,
                       Icon = CloudPackManager.Enums.Icon.Warning
                   }).ShowDialog(this);

                // Cancel, or the box closed without a button, keeps the window open and the download untouched.
                if (result != ButtonResult.Ok)
                {
                    e.Cancel = true;
                    return;
                }

                // Cancels the token shared with the Manager-tab file download before the
                // view-level cancel runs.
                if(MainWindowViewModel.Instance.FileDownloadCancel != null)
                {
                    MainWindowViewModel.Instance.FileDownloadCancel.Cancel();
                }

                // A paused download is resumed first and given 1.5 seconds before it is cancelled,
                // so CancelDownload and the follow-up cleanup act on a running download.
                if (MainWindowViewModel.Instance.IsDownloadPaused)
                {
                    ManagerView.Instance.PauseResumeDownload();
                    Thread.Sleep(1500);
                }

                // A localize that finished while the box was open stays on disk: only a running one is removed.
                if (ManagerViewModel.Instance.IsDownloading)
                {
                    ManagerView.Instance.CancelDownload();
                    ManagerView.Instance.DoworkAfterCancelDownloading();
                }

                // Clears both flags so a later close attempt does not prompt again.
                ManagerViewModel.Instance.IsDownloading = false;
                MainWindowViewModel.Instance.IsDownloadPaused = false;
                Close();
            }
            else if (DownloadManager != null && DownloadManager.IsDwonloading)
            {
                Assistant.LogToFile("MainWindow_Closing: 02");
                //If OK then cancel and remove (inform BH), else then cancel
                //on owner window should be set.
                if (isClosable || OptionViewModel.Instance.IsStartAutomatically)
                {
                    e.Cancel = true;
                    return;
                }

                // The close waits for the answer: it is closed again below once the download is cleaned up.
                e.Cancel = true;
                var result = await CloudPackManager.MessageBoxManager
                   .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                   {
                       ButtonDefinitions = ButtonEnum.OkCancel,
                       ContentTitle = "Download in Progress!",
                       ContentHeader = "Stop the current Localizing Process?",
                       ContentMessage = "Pressing the 'OK' will be remove all the files downloaded already from this CloudPack",
                       Style = Style.DarkMode,
                       Icon = CloudPackManager.Enums.Icon.Warning
                   }).ShowDialog(this);

                if (result != ButtonResult.Ok)
                {
                    e.Cancel = true;
                    return;
                }

                // Order matters: the download is stopped before the host is told and before the
                // partial folder is deleted, so no worker writes into a folder that is being
                // removed.
                DownloadManager.Stop();
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE_STOP.ToString() + ":::" + (string)DownloadManager.Tag);
                Assistant.DeleteFiles(DownloadManager.DestPath, true);
                // Dropping the manager makes REQUEST_ISDOWNLOADING and later close attempts treat
                // the app as idle.
                DownloadManager = null;
                Close();
            }
            else if (isClosable)
            {
                Assistant.LogToFile("MainWindow_Closing: 03");
                e.Cancel = false;
            }
            else if (OptionViewModel.Instance.IsStartAutomatically ||
                     Assistant.IsFromBH)
            {
                // When the app starts automatically or was launched by the host and the link is
                // up, closing only hides the window so the host can keep using it. Without a link,
                // the close proceeds.
                if (IsBHConnected)
                {
                    Assistant.LogToFile("MainWindow_Closing: 05");
                    e.Cancel = true;
                    Hide();
                }
            }
            Assistant.LogToFile("MainWindow_Closing: 06");
        }

        private void Tab_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            StopPreviewPlayback();
        }

        /// <summary>
        /// Runs after the window is gone: it ends the web session, tells the host, stops pinging
        /// and tears down the pipes. CLOSED must be sent before CloseAllPipe, which removes the
        /// connection it travels on.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Logout failures are swallowed so the rest of the shutdown still runs.
                if (CloudPackManager.Services.WPServer.Instance.IsSignIn)
                    CloudPackManager.Services.WPServer.Instance.Logout();
            }
            catch { }

            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.CLOSED.ToString());

            if (Ping_Timer != null)
            {
                Ping_Timer.Stop();
                Ping_Timer.Close();
            }

            CloseAllPipe();
        }

        /// <summary>
        /// Starts the main boot chain on a background worker: news, settings DB, server init and
        /// pipe, then artwork, view-model init, sign-in and the final UI checks. INIT_COMPLETED is
        /// sent only at the end of that chain. Once the pipe exists, a second worker fetches the
        /// master DB and reports RESPONSE_MASTERDB_DOWNLOADED to the host.
        /// </summary>
        private void Init()
        {
            BackgroundWorker bw_AdminDownload = new BackgroundWorker();
            bw_AdminDownload.DoWork += (ss, ee) =>
            {
                Assistant.LogToFile("Boot-xxx: start downloading master db");
                CloudPacksServer.Instance.DownloadMasterDB();
            };
            bw_AdminDownload.RunWorkerCompleted += (ss, ee) =>
            {
                Assistant.LogToFile("Boot-xxx: completed downloading master db");
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_MASTERDB_DOWNLOADED.ToString());
            };

            BackgroundWorker bw = new BackgroundWorker();
            // The settings DB must exist before the pipe is created, because sign-in data read
            // later in the completion handler comes from it.
            bw.DoWork += (ss, ee) =>
            {
                Assistant.LogToFile("Boot-5");
                _News = CloudPacksServer.Instance.DownloadNews("");
                Assistant.LogToFile("Boot-6");
                DatabaseManager.Instance.CreateSettingDB();
                Assistant.LogToFile("Boot-7");
                CloudPacksServer.Instance.Init();
                // The pipe is created on this worker thread; its callbacks then marshal to the UI
                // thread themselves.
                CreateClientPipe();   
                // The master DB is fetched once the pipe exists, so that the host hears when it is done.
                bw_AdminDownload.RunWorkerAsync();
            };
            bw.RunWorkerCompleted += (ss, ee) =>
            {
                // Artwork is fetched on a further worker so the UI can be shown before images
                // arrive. Its completion re-initialises the Store and Manager view models so they
                // pick up the images.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (s, e) =>
                {
                    CloudPacksServer.Instance.DownloadImageZipFromCloudPacks(false);
                    Assistant.LogToFile("Boot-11");
                    CloudPacksServer.Instance.DownloadImages();
                    Assistant.LogToFile("Boot-12");
                    CloudPacksServer.Instance.DownloadIcons();
                };
                bw.RunWorkerCompleted += (s, e) =>
                {
                    StoreViewModel.Instance.Init();
                    ManagerViewModel.Instance.Init();


                    // Asks the host which packs it already has; the RESPONSE_EXISTCPINBHDB reply
                    // disables those items in the Manager list.
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());
                    _ = Dispatcher.UIThread.InvokeAsync(new Action(() =>
                    {
                        if (Assistant.IsStoreView)
                        {
                            this.FindControl<TabControl>("SideBar").SelectedIndex = 1;
                            this.FindControl<TabItem>("StoreTabItem").IsSelected = true;

                            // Repeats the store navigation done earlier at boot, now that the
                            // items have been rebuilt with their artwork.
                            scrollAndSelectStoreItem(Assistant.SelectedSKU);
                        }
                    }), DispatcherPriority.MaxValue);
                };
                bw.RunWorkerAsync();

                Assistant.LogToFile("Boot-8");
                // First Store init, run right away without images so the store tab is usable
                // early.
                StoreViewModel.Instance.Init();

                // Saved credentials are used directly only when no host is connected. With a host,
                // the host is asked for its session instead (REQUEST_SIGNIN), so both sides end up
                // signed in as the same user.
                if (SignInViewModel.Instance.IsKeepMe)
                {
                    Assistant.LogToFile("Boot-9");
                    if (!IsBHConnected)
                    {
                        Assistant.LogToFile("OnSignIn-1");
                        if (SignInViewModel.Instance.Email != "" && SignInViewModel.Instance.Password != "")
                            OnSignIn();
                        Assistant.LogToFile("Boot-9a");
                    }
                    else
                    {
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_SIGNIN.ToString());
                        Assistant.LogToFile("Boot-9b");
                    }
                }

                // The remaining boot steps touch controls and dialogs, so they run on the UI
                // thread.
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                      {
                          HideProgressWindow();

                          Assistant.LogToFile("Boot-10");
                          if(_News != null)
                          {
                              // A "kill:" or "update:" prefix turns the news into a blocking
                              // dialog. The prefix length (5 or 7 characters) is cut off for the
                              // header, so "update: New build" shows " New build".
                              if(_News.Title.Text.ToLower().StartsWith("kill:") || _News.Title.Text.ToLower().StartsWith("update:"))
                              {
                                  Assistant.LogToFile("Boot-10a");
                                  string title = _News.Title.Text;

                                  if (_News.Title.Text.ToLower().StartsWith("kill:")) title = title.Substring(5);
                                  else title = title.Substring(7);

                                  await CloudPackManager.MessageBoxManager
                                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                                    {
                                        ButtonDefinitions = ButtonEnum.Ok,
                                        ContentTitle = "CloudPack Manager",
                                        ContentHeader = title,
                                        ContentMessage = _News.Description.Text,
                                        Style = Style.DarkMode,
                                        Icon = CloudPackManager.Enums.Icon.Warning
                                    }).ShowDialog(Instance);
                                  // After a "kill:" notice is acknowledged, the app closes.
                                  if (_News.Title.Text.ToLower().StartsWith("kill:"))
                                  {
                                      // Marked like REQUEST_KILL, so that keep-running does not only hide it.
                                      isClosable = true;
                                      Close();
                                  }
                              }
                              else
                              {
                                  Assistant.LogToFile("Boot-10b");
                                  // Ordinary news fills the Manager news panel: the feed title and
                                  // description, then one entry per feed item.
                                  ManagerViewModel.Instance.NewsPanelVisible = true;
                                  ManagerViewModel.Instance.News_Title = _News.Title.Text;
                                  ManagerViewModel.Instance.News_Description = _News.Description.Text;

                                  foreach (var item in _News.Items)
                                  {
                                      ManagerView.Instance.AddNews(item.Title.Text, item.Summary.Text);
                                  }
                              }
                          }
                          if (Assistant.IsStoreView)
                          {
                              this.FindControl<TabControl>("SideBar").SelectedIndex = 1;
                              this.FindControl<TabItem>("StoreTabItem").IsSelected = true;

                              scrollAndSelectStoreItem(Assistant.SelectedSKU);
                          }

                          // Warns only when a default path is set and exists and GetFreeSpace
                          // returns less than 5, which the dialog text presents as 5GB.
                          if (DatabaseManager.Instance.Options != null && !string.IsNullOrEmpty(DatabaseManager.Instance.Options.default_path) && Directory.Exists(DatabaseManager.Instance.Options.default_path) &&
                              Assistant.GetFreeSpace(DatabaseManager.Instance.Options.default_path, 1) < 5)
                          {
                              var result = await CloudPackManager.MessageBoxManager
                              .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                              {
                                  ButtonDefinitions = ButtonEnum.Ok,
                                  ContentTitle = "Space is Running Low!",
                                  ContentHeader = "Your Available Space is currently under 5GB.",
                                  ContentMessage = "Please change the 'Default Path' on the Options Page to a location with more capacity as soon as possible.",
                                  Style = Style.DarkMode,
                                  Icon = CloudPackManager.Enums.Icon.Warning
                              }).ShowDialog(Instance);
                          }

                          // Tells the host that boot has finished. It is sent after the news and
                          // free-space dialogs have been closed, because those dialogs are
                          // awaited.
                          PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.INIT_COMPLETED.ToString());
                      }, DispatcherPriority.MaxValue);
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Switches to the Store tab and selects the item for a SKU, either a top-level item or one
        /// found only among its child items. SKUs of length 0 or 1 just switch tabs.
        /// </summary>
        private void scrollAndSelectStoreItem(string sku, int delay = 1000)
        {
            this.FindControl<TabItem>("StoreTabItem").IsSelected = true;
            var storeview = this.FindControl<StoreView>("viewStoreView");
            if (sku.Length > 1 && StoreViewModel.Instance != null && StoreViewModel.Instance.Items != null)
            {
                // A version-B SKU may appear only as a child item, so a miss here falls through to
                // the search over children, which selects the parent item instead.
                var item = StoreViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
                if (item == null)
                {
                    //There is no sku from whole library names (Maybe Version B) then find from version A library names
                    foreach (var i in StoreViewModel.Instance.Items)
                    {
                        if (i.PacksItem.Child_Items != null && i.PacksItem.Child_Items.Count > 0)
                        {
                            var item2 = i.PacksItem.Child_Items.Where(x => x.SKU == sku).FirstOrDefault();
                            if (item2 != null)
                            {
                                item = i;
                                break;
                            }
                        }
                    }
                }

                if (item != null)
                {
                    //store view is read only (so need to click it instead of binding)
                    storeview.ListBoxItems.SelectedItem = item;
                    // The selection handler is called directly because setting SelectedItem from
                    // code does not go through the view's click path.
                    storeview.ListboxItems_SelectionChanged(null, null);
                    storeview.ListBoxItems.ScrollIntoView(item);

                    // A one-shot timer of delay milliseconds scrolls again and then presses the
                    // version button matching the SKU suffix. For example, "ABC12B" triggers
                    // BtnBpck_Click and "ABC12A" triggers BtnApck_Click.
                    System.Timers.Timer cp = new System.Timers.Timer();
                    cp.AutoReset = false;
                    cp.Interval = delay;
                    cp.Elapsed += (object ss, ElapsedEventArgs ee) =>
                    {
                        try
                        {
                            // Timer callbacks run off the UI thread, so the control work is
                            // dispatched.
                            _ = Dispatcher.UIThread.InvokeAsync(new Action(() =>
                            {
                                storeview.ListBoxItems.ScrollIntoView(item);

                                if (sku.EndsWith("A")) storeview.BtnApck_Click(null, null);
                                else if (sku.EndsWith("B")) storeview.BtnBpck_Click(null, null);
                            }), DispatcherPriority.MaxValue);
                        }
                        catch (Exception) { }
                    };
                    cp.Start();
                }
            }
        }

        /// <summary>
        /// Sets only the wait header and shows the overlay; the content text is always the fixed
        /// "Please Wait...".
        /// </summary>
        public void ShowProgressWindow(string header, string content)
        {
            MainWindowViewModel.Instance.WaitHeader = header;
            MainWindowViewModel.Instance.WaitContent = "Please Wait...";
            MainWindowViewModel.Instance.IsWaitVisible = true;
        }
        public void HideProgressWindow()
        {
            MainWindowViewModel.Instance.IsWaitVisible = false;
        }

        bool isFirstOpened = false;
        /// <summary>
        /// One-time start-up on the first Opened event or the constructor's auto-launch call. It
        /// shows the wait overlay, picks the starting tab from the saved keep-me credentials, and
        /// then starts Init.
        /// </summary>
        private void MainWindow_Opened(object sender, EventArgs e)
        {
            if (!isFirstOpened)
            {
                Assistant.LogToFile("Boot-4");
                // Registers code-page encodings, which .NET Core does not provide by default,
                // before any work that may need them.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                ShowProgressWindow("Initializing...", "Please Wait...");
                // When no credentials are saved, the window starts on tab index 2; with saved
                // credentials it only shows a signing-in message.
                if (SignInViewModel.Instance.IsKeepMe)
                {
                    if (SignInViewModel.Instance.Email != "" && SignInViewModel.Instance.Password != "")
                        ManagerViewModel.Instance.SignInState = "Signing in to CloudPacks . . . ";
                    else
                        MainWindowViewModel.Instance.SelTab = 2;
                }
                else
                {
                    MainWindowViewModel.Instance.SelTab = 2;
                }
                ManagerViewModel.Instance.SelectedFilterId = 0;
                Init();
                if (!Assistant.IsMacOS())
                    WindowState = WindowState.Normal;

                // A window that the host launched automatically stays hidden until the host sends
                // REQUEST_VISIBLE or the user presses F12.
                if (Assistant.IsFromBH && Assistant.IsAutoLaunch)
                    this.Hide();

                // F12 toggles the window's visibility, which gives a way to reveal a window that was
                // hidden for the host. It is registered once, however often the window opens.
                KeyDown += (s, b) =>
                {
                    if(b.Key == Key.F12)
                    {
                        Assistant.LogToFile("F12 pressed");
                        if(IsVisible)
                        {
                            Hide();
                            return;
                        }
                        Show();
                    }
                };
            }
            isFirstOpened = true;
            Focusable = true;
            Focus();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Besides closing the pipes, it marks the host as gone so host-dependent actions are
        /// refused afterwards.
        /// </summary>
        void CloseAllPipe()
        {
            PipeManager.Instance.CloseAllPipe();
            IsBHConnected = false;
        }

        /// <summary>
        /// Set to true by REQUEST_KILL and an acknowledged "kill:" notice, and reset to false on every new connection.
        /// </summary>
        bool isClosable = false; //To prevent to close when it is signed in from BH.

        /// <summary>
        /// A new connection clears the kill flag and any pending ping, so the next timer tick
        /// judges the fresh link.
        /// </summary>
        public void OnConnected(NamedPipeConnection<string, string> connection)
        {
            isClosable = false;
            IsBHConnected = true;
            last_ping_state = false;
            MainWindowViewModel.Instance.BHConnectedString = "Connected!";
        }
        /// <summary>
        /// Re-enables every Manager item because the host's list of already-added packs can no
        /// longer be known.
        /// </summary>
        public void OnDisconnected(NamedPipeConnection<string, string> connection)
        {
            _ = Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                IsBHConnected = false;
                MainWindowViewModel.Instance.BHConnectedString = "Disconnected!";
                ManagerViewModel.Instance.EnableAllCPItems();
                Assistant.LogToFile("OnDisconnected");
            }), DispatcherPriority.MaxValue);

        }

        /// <summary>
        /// Parses host messages of the form "COMMAND:::arg1:::arg2" and handles them on the UI
        /// thread. Split keeps empty fields, so "CMD:::" gives ["CMD", ""] while a bare "CMD" gives
        /// one token. Commands are matched against BH_LM_COMMAND names through ToString(), so both
        /// sides must use the same enum names. Most branches read tokens[1] and later without
        /// checking the count.
        /// </summary>
        public void OnServerMessage(NamedPipeConnection<string, string> connection, string message)
        {
            _ = Dispatcher.UIThread.InvokeAsync(new Action(() =>
                {
                    string[] tokens = message.Split(new string[] { ":::" }, StringSplitOptions.None);

                    if (tokens.Length == 0) return;

                    string action = tokens[0];

                    if (action == BH_LM_COMMAND.CHANGED_LOCAL_PATH.ToString())
                    {
                        // The previous path is captured before it is overwritten so its cache
                        // files can be cleaned up afterwards.
                        string old_local_path = OptionViewModel.Instance.DefaultPath;

                        if (tokens[1] != string.Empty)
                        {
                            DatabaseManager.Instance.Options.default_path = tokens[1];
                            OptionViewModel.Instance.DefaultPath = tokens[1];

                            // The new path is persisted before the Option view refreshes the tabs,
                            // so the refresh reads the new value.
                            DatabaseManager.Instance.UpdateUserOptionData();

                            //Remove wf cache file and refresh Manager && Store tabs
                            OptionView.Instance.DoAfterLocalPathChanged(old_local_path);
                        }
                        else //set for none.
                        {
                            DatabaseManager.Instance.Options.default_path = "";
                            DatabaseManager.Instance.UpdateUserOptionData();
                            // The empty setting is stored as "", while the UI shows the
                            // placeholder "(not set)".
                            OptionViewModel.Instance.DefaultPath = "(not set)";

                            //Remove wf cache file and refresh Manager && Store tabs
                            if (old_local_path != string.Empty)
                            {
                                Assistant.RemoveAllWfCacheFiles(new DirectoryInfo(old_local_path), ".wf");
                            }
                        }
                    }
                    else if(action == BH_LM_COMMAND.REQUEST_GOTO_STORE.ToString())
                    {
                        string sku = tokens[1];
                        _ = Dispatcher.UIThread.InvokeAsync(new Action(() =>
                        {
                            // Uses a delay value of 100 because the store is already loaded when
                            // the host asks for navigation.
                            scrollAndSelectStoreItem(sku,100);
                        }), DispatcherPriority.MaxValue);
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_KILL.ToString())
                    {
                        // When the app was not launched by the host, the window is restored before
                        // closing.
                        if(!Assistant.IsFromBH)
                        {
                            Instance.Show();
                            Instance.WindowState = WindowState.Normal;
                        }
                        Assistant.LogToFile("REQUEST_KILL");
                        // Marks the close as host-requested so the closing handler's third branch
                        // lets it through.
                        isClosable = true;
                        Close();
                        return;
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_VISIBLE.ToString())
                    {
                        Assistant.LogToFile("REQUEST_VISIBLE");
                        Instance.Show();
                        Instance.WindowState = WindowState.Normal;
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_HIDDEN.ToString())
                    {
                        // Hiding is honoured only when the app starts automatically or was
                        // launched by the host. Otherwise the user would be left with no visible
                        // window from a normal launch.
                        if (OptionViewModel.Instance.IsStartAutomatically ||
                               Assistant.IsFromBH)
                        {
                            Instance.Hide();
                        }
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_ISKEEPME.ToString())
                    {
                        //0:::user_id:::password
                        if (tokens.Length == 1)
                        {
                            // A bare command with no fields means the host has no saved login; any
                            // extra field turns keep-me on.
                            SignInViewModel.Instance.SetKeepMe(false);
                        }
                        else
                        {
                            SignInViewModel.Instance.SetKeepMe(true);
                        }
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_ISMAINTANCEEXPIRED.ToString())
                    {
                        // The dialog is not awaited, so the handler returns at once and the
                        // message box stays open independently.
                        MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "CloudPack Manager",
                            ContentHeader = "Your Support Plan is Expired!",
                            ContentMessage = "With an Expired Support Plan you can still 'Add' CloudPacks that have been Localized (Downloaded) already. So do that first and try again.  8)" +
                            "\r\n\r\nFYI: CloudPack Streaming requires an active Support Plan cuz the bandwidth to Stream uncompressed audio costs us money and it ain't cheap! ;-)" +
                            "\n\r\n\rhttps://support.example/index.php/product/support-plan-extension/",
                            Style = Style.DarkMode,
                            Icon = CloudPackManager.Enums.Icon.Warning
                        }).ShowDialog(Instance);
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_DIFFVERSION.ToString())
                    {
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_NOSIGNIN.ToString())
                    {
                        // The host has no session, so this app signs in with its own saved
                        // credentials if keep-me is on. OnSignIn then sends RESPONSE_SIGNEDIN back
                        // to share the session.
                        if (SignInViewModel.Instance.IsKeepMe)
                        {
                            Assistant.LogToFile("OnSignIn-2");
                            if (SignInViewModel.Instance.Email != "" && SignInViewModel.Instance.Password != "")
                                OnSignIn();
                        }
                    }
                    else if(action == BH_LM_COMMAND.RESPONSE_SIGNEDOUT.ToString())
                    {
                            // Signs out locally only if signed in. SignOut also sends
                            // RESPONSE_SIGNEDOUT back, which the host receives after it has
                            // already signed out.
                            if (WPServer.Instance.IsSignIn)
                            {
                                SignOut();
                                MainWindowViewModel.Instance.IsVisibleAdminTab = false;
                            }
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_SIGNEDIN.ToString())
                    {
                            // Adopts the host's session without contacting the login server.
                            // Fields arrive in the order email, password, id, username, email,
                            // then optionally first name, last name, business name and nonce, the
                            // same order this window sends in its own RESPONSE_SIGNEDIN.
                            IsBHConnected = true;
                            WPServer.Instance.IsSignIn = true;
                            if (WPServer.Instance.Token == null)
                                WPServer.Instance.Token = new SignInInfo();
                            SignInViewModel.Instance.Email = tokens[1];
                            SignInViewModel.Instance.Password = tokens[2];
                            WPServer.Instance.Token.id = tokens[3];
                            WPServer.Instance.Token.username = tokens[4];
                            WPServer.Instance.Token.email = tokens[5];

                            // The optional fields are read only when present, so an older sender
                            // with six tokens still works and leaves the rest unchanged.
                            if (tokens.Length > 6)
                                WPServer.Instance.Token.first_name = tokens[6];
                            if (tokens.Length > 7)
                                WPServer.Instance.Token.last_name = tokens[7];
                            if (tokens.Length > 8)
                                WPServer.Instance.Token.business_name = tokens[8];
                            if (tokens.Length > 9)
                                WPServer.Instance.Token.nonce = tokens[9];

                            // Same post-sign-in sequence as OnSignIn. NeedToRunAfterSignedIn must
                            // run before SyncDBWithOnlineDB because it creates or updates the
                            // Setting whose User_Id the sync reads.
                            Assistant.CreateUserDirectory(WPServer.Instance.Token.id);
                            DatabaseManager.Instance.CreateUserDB(WPServer.Instance.Token.id);
                            NeedToRunAfterSignedIn(WPServer.Instance.Token);
                            CloudPacksServer.Instance.StoreFreeCPToDB();
                            WPServer.Instance.SyncDBWithOnlineDB(SignInViewModel.Instance.Setting.User_Id);

                            ManagerViewModel.Instance.Init();
                            OptionViewModel.Instance.Init();

                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_SIGNIN.ToString())
                    {
                        Assistant.LogToFile("RESPONSE_SIGNEDIN-1");
                        IsBHConnected = true;
                        // Replies with the full session in the field order that the
                        // RESPONSE_SIGNEDIN parser above expects, or with RESPONSE_NOSIGNIN so the
                        // host can sign itself in.
                        if (ManagerViewModel.Instance.IsLoggedIn)
                        {
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_SIGNEDIN.ToString()
                                                            + ":::" + SignInViewModel.Instance.Email
                                                            + ":::" + SignInViewModel.Instance.Password
                                                            + ":::" + WPServer.Instance.Token.id
                                                            + ":::" + WPServer.Instance.Token.username
                                                            + ":::" + WPServer.Instance.Token.email
                                                            + ":::" + WPServer.Instance.Token.first_name
                                                            + ":::" + WPServer.Instance.Token.last_name
                                                            + ":::" + WPServer.Instance.Token.business_name
                                                            + ":::" + WPServer.Instance.Token.nonce
                                                            );
                        }
                        else
                        {
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_NOSIGNIN.ToString());
                        }
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_PONG.ToString())
                    {
                        // Clears the pending-ping flag so the next timer tick does not mark the
                        // link as down.
                        last_ping_state = false;
                        MainWindowViewModel.Instance.BHConnectedString = "Connected";
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_EXISTCPINBHDB.ToString())
                    {
                        // Every token after the command names an item the host already holds; each
                        // one is passed to DisableCPItem. For example,
                        // "RESPONSE_EXISTCPINBHDB:::x:::y" enables all items and then disables x
                        // and y.
                        if (tokens.Length >= 2)
                        {
                            ManagerViewModel.Instance.EnableAllCPItems(); //First Enable all then disable the exsiting cp items.
                            for (int i = 1; i < tokens.Length; i++)
                            {
                                ManagerViewModel.Instance.DisableCPItem(tokens[i]);
                            }
                        }
                        else
                        {
                            // An empty list means the host holds nothing, so everything is
                            // enabled.
                            ManagerViewModel.Instance.EnableAllCPItems();
                        }

                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_REMOVEDDBINBH.ToString())
                    {
                        // Keeps the Manager list in step with the host: removing a pack there
                        // makes it addable here again, and adding one disables it.
                        ManagerViewModel.Instance.EnableCPItem(tokens[1]);
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_ADDEDDBINBH.ToString())
                    {
                        ManagerViewModel.Instance.DisableCPItem(tokens[1]);
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_ADDTODBFROMDOWNLOADED.ToString())
                    {
                        //First add it to DB because DownloadPath has changed before sending this msg.
                        var item = ManagerViewModel.Instance.Items.Where(x => x.Library_Name == tokens[1]).FirstOrDefault();
                        if (item != null)
                        {
                            AddToDB(item);
                        }
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_NOWPLAYING.ToString())
                    {
                        // Playback state follows the host's reports rather than the request sent,
                        // so the button text matches what is really playing.
                        now_playing_state = 2;
                        StoreViewModel.Instance.PlayPreviewButtonText = "Stop Preview";
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_NOWSTOPPING.ToString())
                    {
                        now_playing_state = 0;
                        StoreViewModel.Instance.PlayPreviewButtonText = "Play Preview";
                    }
                    else if (action == BH_LM_COMMAND.RESPONSE_VIEWINBH.ToString())
                    {
                        StoreViewModel.Instance.ViewInElveZoText = "Sent to ElveZo!";
                        StoreViewModel.Instance.ViewInElveZoTextColor = new SolidColorBrush(0xFFAFB898);
                        // Ends the processing state that OnViewInElveZoClick started. The "Sent"
                        // text also blocks further clicks, because that handler returns early
                        // while the text starts with "Sent".
                        MainWindowViewModel.Instance.IsViewInBHProcessing = false;
                        StoreViewModel.Instance.IsEnabledViewInElveZo = true;
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_CREATENEWDATABASE.ToString())
                    {
                        // After the host creates a new database it holds no packs, so all items
                        // are re-enabled and those flagged AddToNewDB are added again one by one.
                        ManagerViewModel.Instance.EnableAllCPItems();

                        var additem = ManagerViewModel.Instance.Items.Where(x => x.AddToNewDB == true).ToList();

                        foreach (var item in additem)
                        {
                            AddToDB(item);
                        }

                    }
                    else if(action == BH_LM_COMMAND.CLOSED.ToString())
                    {

                    }
                    else if (action == BH_LM_COMMAND.REQUEST_ISDOWNLOADING.ToString())
                    {
                        // Reports busy if either the Manager-tab download or a host localize is
                        // running. Otherwise the reply depends on the SKU's remaining download
                        // count: a missing item or a count of 0 gives RESPONSE_ISDOWNLOADING_0
                        // (with the library name when known), and a count such as 2 gives
                        // RESPONSE_ISDOWNLOADING_NO with the name and SKU.
                        if(ManagerViewModel.Instance.IsDownloading)
                        {
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_YES.ToString());
                        }
                        else if(DownloadManager != null && DownloadManager.IsDwonloading)
                        {
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_YES.ToString());
                        }
                        else
                        {
                            string sku = tokens[1];
                            var item = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();

                            if (item == null || item.download_count == 0)
                            {
                                if (item != null)
                                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_0.ToString() + ":::" + item.library_name);
                                else
                                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_0.ToString() + ":::" );
                            }
                            else if(item != null)
                            {
                                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ISDOWNLOADING_NO.ToString() + ":::" + item.library_name + ":::" + sku);
                            }
                                
                        }
                    }
                    else if(action == BH_LM_COMMAND.REQUEST_LOCALIZE_STOP.ToString())
                    {
                        BtnCancelDownloading_Click(null, null);
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_LOCALIZE.ToString())
                    {
                        // Downloads every sound of a pack for the host into
                        // default_path/library_name. It stops silently when the SKU is unknown,
                        // when the pack's .db cannot be fetched (empty path), or when its sound DB
                        // context cannot be created.
                        string sku = tokens[1];
                        var item = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();

                        if (item == null) return;

                        string dbfullpath = CloudPacksServer.Instance.DownloadDBFromCloudPacks(sku);

                        if (dbfullpath == "") return;

                        if (!DatabaseManager.Instance.CreateSoundDBContext(dbfullpath)) return;

                        string downloadpath = Path.Combine(DatabaseManager.Instance.Options.default_path, item.library_name);

                        // A previous manager, finished or not, is simply replaced; only one host
                        // localize is tracked at a time.
                        if (DownloadManager != null) DownloadManager = null;

                        //BH doesn't need verfifcation for file integrity 
                        DownloadManager = new DownloadManager(4, downloadpath, false);
                        DownloadManager.Tag = sku;

                        List<string> remote = new List<string>();
                        List<string> local = new List<string>();

                        // For each sound row, the stored folder is decrypted to a URL, turned into
                        // a relative path for this SKU and sanitised, and that directory is
                        // created. The remote and local lists stay index-aligned: entry i is
                        // url/filename and the directory it goes into.
                        foreach (var s in DatabaseManager.Instance.SoundItems)
                        {
                            string url = Encryption.Decrypt(s.folder);
                            string path = Assistant.GetPathFromUrl(url, sku);
                            string dest = Path.Combine(downloadpath, Assistant.ReplaceInvalidChars(path));

                            if (!Directory.Exists(dest))
                                Directory.CreateDirectory(dest);

                            string remote_path = url + "/" + s.filename;

                            remote.Add(remote_path);
                            local.Add(dest);
                        }
                        // The event handlers are attached after PrepareDownload but before Start,
                        // so no event from the run is missed.
                        DownloadManager.PrepareDownload(remote, local);
                        DownloadManager.DownloadStarting += () =>
                        {
                            MainWindowViewModel.Instance.ProgressTitle = "Downloading for BH PeekTree...";
                            MainWindowViewModel.Instance.IsBHProgress = true;
                            MainWindowViewModel.Instance.ProgressBHValue = 0;
                            MainWindowViewModel.Instance.IsLocalizing = true;
                        };
                        DownloadManager.DownloadTotalProgress += (int percent) =>
                        {
                            MainWindowViewModel.Instance.ProgressBHValue = percent;
                            // Every percent update is forwarded to the host as
                            // RESPONSE_LOCALIZE_PROGRESS:::sku:::percent.
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE_PROGRESS.ToString()
                                                            + ":::" + sku
                                                            + ":::" + percent.ToString());
                        };
                        DownloadManager.DownloadCompleted += (bool isCancel) =>
                        {
                            // On success, the pack's path, file count and remaining download count
                            // are updated: the count is decremented, for example from 3 to 2. The
                            // change is written to the local DB and to the server, and the host
                            // gets RESPONSE_LOCALIZE:::sku:::path. On cancel, the host is told to
                            // stop and the partial folder is removed.
                            if (!isCancel)
                            {
                                Assistant.Log("Download Completed");
                                var cpitem = ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
                                if (cpitem != null)
                                {
                                    cpitem.PacksItem.downloadpath = downloadpath;
                                    // The file count stored here is what IsMissing later compares
                                    // against when judging missing files.
                                    cpitem.PacksItem.total_file_count = DatabaseManager.Instance.SoundItems.Count;
                                    cpitem.PacksItem.download_count--;
                                    DatabaseManager.Instance?.UpdateCPItemInDB(cpitem.PacksItem);
                                    WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, cpitem.PacksItem.SKU, "", cpitem.PacksItem.download_count.ToString(), "");
                                    ManagerViewModel.Instance.RemainingState = cpitem.PacksItem.download_count.ToString();

                                    string simpath = Assistant.TruncatePath(downloadpath);
                                    cpitem.Tag = "  " + simpath;
                                    cpitem.TagTip = downloadpath;
                                    cpitem.TagImg = MainWindowViewModel.Instance.StatusImg;
                                    cpitem.Status = CPItemStatus.Normal;
                                    cpitem.IsVisibleTagImg = true;

                                    // The button and path widgets are updated only when the
                                    // finished pack is the one currently selected in the Manager
                                    // tab.
                                    if (cpitem == ManagerViewModel.Instance.SelectedItem)
                                    {
                                        ManagerViewModel.Instance.DownloadButtonText = "Localized";
                                        ManagerViewModel.Instance.SelectedPath = downloadpath;
                                        ManagerViewModel.Instance.WidthForSelectedPath = 240;
                                        ManagerViewModel.Instance.IsMoveEnabled = true;
                                        ManagerViewModel.Instance.IsMoveVisible = true;
                                        ManagerViewModel.Instance.IsReleaseEnabled = true;
                                        ManagerViewModel.Instance.IsRemoveEnabled = false;
                                        ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                                        ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                                        ManagerViewModel.Instance.IsDownloadEnabled = false;
                                    }
                                }
                                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE.ToString() + ":::" + sku + ":::" + downloadpath);
                            }
                            else
                            {
                                Assistant.Log("Download Cancelled");
                                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE_STOP.ToString() + ":::" + sku);
                                Assistant.RemoveAll(new DirectoryInfo(downloadpath));
                            }
                            // The progress flags are reset on both success and cancel.
                            MainWindowViewModel.Instance.IsBHProgress = false;
                            MainWindowViewModel.Instance.ProgressBHValue = 0;
                            MainWindowViewModel.Instance.IsLocalizing = false;
                        };

                        DownloadManager.Start();

                    }
                    else if (action == BH_LM_COMMAND.REQUEST_RELEASE_MISSING_OK.ToString())
                    {
                        // The host has confirmed a release even though files are missing. The path
                        // check still applies, and the download count is not refunded.
                        string sku = tokens[1];
                        string downloadpath = tokens[2];

                        var item = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();
                        if (item == null) return;

                        // The host may delete only the folder recorded for this SKU; any other
                        // path is ignored.
                        if (!IsStoredDownloadPath(sku, downloadpath)) return;

                        ReleaseDownloadCP(sku, downloadpath, true);
                    }
                    else if (action == BH_LM_COMMAND.REQUEST_RELEASE.ToString())
                    {
                        string sku = tokens[1];
                        string downloadpath = tokens[2];

                        var item = DatabaseManager.Instance.Items.Where(x => x.SKU == sku).FirstOrDefault();
                        if (item == null) return;

                        if (!IsStoredDownloadPath(sku, downloadpath)) return;

                        int total_file_count = item.total_file_count;
                        // IsMissing judges the folder against the recorded file count. If many
                        // files or the whole location are missing, the host is asked to confirm
                        // through RESPONSE_RELEASE_MISSING, and the release continues only after
                        // REQUEST_RELEASE_MISSING_OK.
                        DownloadMissingState state = Assistant.IsMissing(downloadpath, total_file_count, 0.1, 0.7);
                        if (state == DownloadMissingState.FileManyMissing || state == DownloadMissingState.LocationMissing)
                        {
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_RELEASE_MISSING.ToString() + ":::" + sku + ":::" + downloadpath);
                            return;
                        }

                        ReleaseDownloadCP(sku, downloadpath);
                    }
                }), DispatcherPriority.MaxValue);
        }

        /// <summary>
        /// Returns true only when the given path and the Manager item's recorded download path
        /// resolve to the same folder. Both are made absolute, trailing separators are trimmed and
        /// case is ignored, so "D:\Packs\Lib\" matches "d:\packs\lib". An empty or unknown path, or
        /// one that GetFullPath rejects, gives false.
        /// </summary>
        private static bool IsStoredDownloadPath(string sku, string downloadpath)
        {
            var cpitem = ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
            string stored = cpitem?.PacksItem.downloadpath;
            if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(downloadpath)) return false;
            try
            {
                string a = Path.GetFullPath(stored).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(downloadpath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a localized pack on a background worker and reverts its item to the purchased,
        /// not-downloaded state. It then replies RESPONSE_RELEASE:::sku:::BaseUrl+sku so the host
        /// switches to the online source.
        /// </summary>
        public void ReleaseDownloadCP(string sku, string downloadpath, bool isMissing = false)
        {
            string remoteurl = CloudPacksServer.Instance.BaseUrl + sku;

            BackgroundWorker bw = new BackgroundWorker();
            bw.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs e) =>
            {
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_RELEASE.ToString() + ":::" + sku + ":::" + remoteurl);
            };
            bw.DoWork += (object s, DoWorkEventArgs e) =>
            {
                // Files are deleted before the record is cleared, so a failure during deletion
                // leaves the record pointing at the folder.
                Assistant.DeleteFiles(downloadpath, false);
                var _download_item = ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
                if (_download_item != null)
                {
                    _download_item.PacksItem.downloadpath = "";
                    // A normal release refunds one download, for example 1 becomes 2. A release
                    // confirmed with missing files does not refund.
                    if(!isMissing)
                        _download_item.PacksItem.download_count++;

                    DatabaseManager.Instance?.UpdateCPItemInDB(_download_item.PacksItem);
                    WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, _download_item.PacksItem.SKU, "", _download_item.PacksItem.download_count.ToString(), "");
                    ManagerViewModel.Instance.RemainingState = _download_item.PacksItem.download_count.ToString();
                    // The tag reverts to the purchase date taken from the user's purchased-items
                    // list.
                    var date = CloudPackManager.Services.WPServer.Instance.Purchased_Items.cloudpacks.Where(x => x.SKU == _download_item.PacksItem.SKU).FirstOrDefault()?.date_purchased;
                    _download_item.Tag = date == null ? "Free" : "Purchased: " + date.Value.ToShortDateString();
                    _download_item.TagTip = "";
                    _download_item.IsVisibleTagImg = false;

                    // The selected item's controls return to the "Localize" state so it can be
                    // downloaded again.
                    if (_download_item == ManagerViewModel.Instance.SelectedItem)
                    {
                        ManagerViewModel.Instance.SelectedPath = "";
                        ManagerViewModel.Instance.IsMoveVisible = false;
                        ManagerViewModel.Instance.IsReleaseEnabled = false;
                        ManagerViewModel.Instance.IsRemoveEnabled = false;
                        ManagerViewModel.Instance.RemainingState = _download_item.PacksItem.download_count.ToString();
                        ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                        ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                        ManagerViewModel.Instance.IsDownloadEnabled = true;
                        ManagerViewModel.Instance.DownloadButtonText = "Localize";
                    }
                }
            };
            bw.RunWorkerAsync();
        }

        public void OnPipeException(Exception ex)
        {
            Assistant.LogToFile(ex.Message);
        }

        /// <summary>
        /// Pinging starts only when the pipe was created; otherwise the timer stays idle and the
        /// status is never set by pings.
        /// </summary>
        void CreateClientPipe()
        {
            if (PipeManager.Instance.CreateClientPipe(OnConnected, OnDisconnected, OnServerMessage, OnPipeException))
            {
                last_ping_state = false;
                Ping_Timer.Start();
            }
        }
        /// <summary>
        /// The tab is selected both by index and through its TabItem.
        /// </summary>
        public void OnGoToCart()
        {
            this.FindControl<TabControl>("SideBar").SelectedIndex = 6;
            this.FindControl<TabItem>("CartTabItem").IsSelected = true;
        }
        /// <summary>
        /// The cart count is kept as a string and incremented by parsing, so "2" becomes "3" on
        /// both the main window and the store view. The buy button is then disabled and shows the
        /// price: a version-B item uses the price of its first child.
        /// </summary>
        public void OnAddToCart()
        {
            var item = CloudPackManager.ViewModels.StoreViewModel.Instance.SelectedItem;

            if (item != null && CloudPackManager.ViewModels.CartViewModel.Instance.AddItem(item))
            {
                int val = Convert.ToInt32(MainWindowViewModel.Instance.CartCount);
                val++;
                MainWindowViewModel.Instance.CartCount = val.ToString();
                StoreViewModel.Instance.CartCount = val.ToString();
                StoreViewModel.Instance.IsVisibleCartCount = true;

                CartViewModel.Instance.OnPropertyChanged();

                if (!item.IsVersionB)
                {
                    StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(item.PacksItem);
                    StoreViewModel.Instance.IsEnableBuyButton = false;
                }
                else
                {
                    StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(item.PacksItem.Child_Items[0]);
                    StoreViewModel.Instance.IsEnableBuyButton = false;
                }
            }
        }

        /// <summary>
        /// Requires a signed-in user and a cart item matching the name. Card details are fetched
        /// once per process before the modal payment window opens for that item.
        /// </summary>
        public async void OnBuyCartClick(string name)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                Assistant.LogToFile("OBC-2");
                var result_a = await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = "Please Sign In First!",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                return;
            }

            var item = CloudPackManager.ViewModels.CartViewModel.Instance.GetItemFromName(name);

            if (item == null) return;

            if(!isLoadedCardInfo)
            {
                WPServer.Instance.GetCardInfo(WPServer.Instance.Token.id);
                isLoadedCardInfo = true;
            }
            await new PayWithCardWindow { DataContext = new PayWithCardViewModel(item), WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog(this);
        }

        /// <summary>
        /// Store-tab purchase of the selected item. It checks sign-in and selection, loads card
        /// details once, and waits for the payment window to close. Any exception is logged and
        /// shown in a dialog.
        /// </summary>
        public async void OnBuyClick()
        {
            try
            {
                Assistant.LogToFile("OBC-1");
                if (!WPServer.Instance.IsSignIn)
                {
                    Assistant.LogToFile("OBC-2");
                    var result_a = await CloudPackManager.MessageBoxManager
                        .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "CloudPack Manager",
                            ContentMessage = "Please Sign In First!",
                            Style = Style.DarkMode,
                            Icon = CloudPackManager.Enums.Icon.Warning
                        }).ShowDialog(Instance);
                    return;
                }
                Assistant.LogToFile("OBC-3");
                var item = StoreViewModel.Instance.SelectedItem;
                Assistant.LogToFile("OBC-4");
                if (item == null)
                {
                    Assistant.LogToFile("OBC: item == Null");
                    var result_a = await CloudPackManager.MessageBoxManager
                        .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "CloudPack Manager",
                            ContentMessage = "Please Select a Store Item!",
                            Style = Style.DarkMode,
                            Icon = CloudPackManager.Enums.Icon.Warning
                        }).ShowDialog(Instance);
                    return;
                }
                Assistant.LogToFile("OBC-5");
                if (!isLoadedCardInfo)
                {
                    WPServer.Instance.GetCardInfo(WPServer.Instance.Token.id);
                    isLoadedCardInfo = true;
                }


                Assistant.LogToFile("OBC-6");
                PayWithCardWindow wnd = new PayWithCardWindow { DataContext = new PayWithCardViewModel(item) };
                Assistant.LogToFile("OBC-7");
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                await wnd.ShowDialog(this);
                Assistant.LogToFile("OBC- Finished!");
            }
            catch (Exception ex)
            {
                Assistant.LogToFile("OBC-ERROR: " + ex.ToString());
                var result_a = await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = ex.Message,
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                Assistant.LogToFile(ex.Message);
            }
        }

        /// <summary>
        /// Copies the session into the sign-in panel, marks the Manager as logged in, and stores
        /// the settings row. The password is saved only when keep-me is set, otherwise as "".
        /// </summary>
        void NeedToRunAfterSignedIn(SignInInfo info)
        {
            SignInViewModel.Instance.IsSignInVisible = false;
            SignInViewModel.Instance.UserIDText = "ID : " + info.id;
            SignInViewModel.Instance.UserNameText = "User : " + info.username;
            SignInViewModel.Instance.FullNameText = "First/Last Name : " + info.first_name + " " + info.last_name;
            SignInViewModel.Instance.BusinessNameText = "Business : " + info.business_name;
            SignInViewModel.Instance.UserEmailText = "Email : " + info.email;
            ManagerViewModel.Instance.IsLoggedIn = true;

            string pw = SignInViewModel.Instance.Password;
            if (!SignInViewModel.Instance.IsKeepMe) pw = "";

            // The first sign-in creates the settings row with default download path and theme;
            // later sign-ins update only the user, keep-me flag, email and password.
            if (SignInViewModel.Instance.Setting == null)
            {
                SignInViewModel.Instance.Setting = new SettingModel
                {
                    User_Id = info.id,
                    Signed_In = SignInViewModel.Instance.IsKeepMe,
                    Last_User = SignInViewModel.Instance.Email,
                    Password = pw,
                    Last_Download_Path = "",
                    Last_Theme_Color = "0",
                };
            }
            else
            {
                SignInViewModel.Instance.Setting.User_Id = info.id;
                SignInViewModel.Instance.Setting.Signed_In = SignInViewModel.Instance.IsKeepMe;
                SignInViewModel.Instance.Setting.Last_User = SignInViewModel.Instance.Email;
                SignInViewModel.Instance.Setting.Password = pw;
            }
            DatabaseManager.Instance.UpdateSettingsTable(SignInViewModel.Instance.Setting);
        }

        /// <summary>
        /// Signs in against the web server with the entered email and password. On success it
        /// prepares the user directory, user DB and options before filling in the session details.
        /// It returns false when the server returns no session.
        /// </summary>
        bool SignIn()
        {
            var info = WPServer.Instance.SignIn(SignInViewModel.Instance.Email, SignInViewModel.Instance.Password);
            if (info != null)
            {
                Assistant.CreateUserDirectory(WPServer.Instance.Token.id);
                DatabaseManager.Instance.CreateUserDB(WPServer.Instance.Token.id);
                OptionViewModel.Instance.Init();

                NeedToRunAfterSignedIn(info);
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Interactive or keep-me sign-in. On success the session is pushed to the host, free packs
        /// are stored, the local DB is synced with the online one, the view models are rebuilt, and
        /// the host is asked which packs it already holds. Failures show the server's LastError or
        /// the exception message.
        /// </summary>
        public async void OnSignIn()
        {
            ManagerViewModel.Instance.SignInState = "Signing In!  Please Wait . . .";
            try
            {
                if (SignInViewModel.Instance.Email != "" && SignInViewModel.Instance.Password != "")
                {
                    if (SignIn())
                    {
                        Assistant.LogToFile("RESPONSE_SIGNEDIN-2");
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_SIGNEDIN.ToString()
                                                        + ":::" + SignInViewModel.Instance.Email
                                                        + ":::" + SignInViewModel.Instance.Password
                                                        + ":::" + WPServer.Instance.Token.id
                                                        + ":::" + WPServer.Instance.Token.username
                                                        + ":::" + WPServer.Instance.Token.email
                                                        + ":::" + WPServer.Instance.Token.first_name
                                                        + ":::" + WPServer.Instance.Token.last_name
                                                        + ":::" + WPServer.Instance.Token.business_name
                                                        + ":::" + WPServer.Instance.Token.nonce
                                                        );

                        CloudPacksServer.Instance.StoreFreeCPToDB();
                        WPServer.Instance.SyncDBWithOnlineDB(SignInViewModel.Instance.Setting.User_Id);

                        ManagerViewModel.Instance.Init();
                        OptionViewModel.Instance.Init();

                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());
                    }
                    else
                    {
                        await CloudPackManager.MessageBoxManager
                            .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                            {
                                ButtonDefinitions = ButtonEnum.Ok,
                                ContentTitle = "CloudPack Manager",
                                ContentMessage = WPServer.Instance.LastError,
                                Style = Style.DarkMode,
                                Icon = CloudPackManager.Enums.Icon.Warning
                            }).ShowDialog(Instance);
                    }
                }
                else
                {
                    await CloudPackManager.MessageBoxManager
                        .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "CloudPack Manager",
                            ContentMessage = "Email or Password is Empty!",
                            Style = Style.DarkMode,
                            Icon = CloudPackManager.Enums.Icon.Warning
                        }).ShowDialog(Instance);
                }
            }
            catch (Exception ex)
            {
                await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = ex.Message,
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                Assistant.LogToFile(ex.Message);
            }
        }

        /// <summary>
        /// Logs out of the web server. Only if that succeeds are the Manager's selection and
        /// controls reset and the host told RESPONSE_SIGNEDOUT. It returns false and changes
        /// nothing when logout fails.
        /// </summary>
        public bool SignOut()
        {
            if (WPServer.Instance.Logout())
            {
                SignInViewModel.Instance.IsSignInVisible = true;
                ManagerViewModel.Instance.IsLoggedIn = false;
                ManagerViewModel.Instance.SelectedItem = null;
                ManagerViewModel.Instance.IsDownloadEnabled = false;
                ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                ManagerViewModel.Instance.IsMoveVisible = false;
                ManagerViewModel.Instance.SelectedTitle = "";
                ManagerViewModel.Instance.SelectedTitle2 = "";
                ManagerViewModel.Instance.SelectedTitle3 = "";
                ManagerViewModel.Instance.SignInState = "Not Logged In!";
                OptionViewModel.Instance.IsSignedIn = false;
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_SIGNEDOUT.ToString());
                // The password is kept in memory only when keep-me is on, so the next launch can
                // sign in again.
                if (!SignInViewModel.Instance.IsKeepMe)
                    SignInViewModel.Instance.Password = "";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Signs out only after a Yes confirmation and also hides the admin tab.
        /// </summary>
        public async void OnSignOut()
        {
            try
            {
                var result = await CloudPackManager.MessageBoxManager
                                .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                                {
                                    ButtonDefinitions = ButtonEnum.YesNo,
                                    ContentTitle = "CloudPack Manager",
                                    ContentMessage = "Are you sure you want to log out?",
                                    Style = Style.DarkMode,
                                    Icon = CloudPackManager.Enums.Icon.Question
                                }).ShowDialog(Instance);

                if (result == ButtonResult.Yes)
                {
                    SignOut();
                    MainWindowViewModel.Instance.IsVisibleAdminTab = false;
                }
            }
            catch (Exception ex)
            {
                await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = ex.Message,
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                Assistant.LogToFile(ex.Message);
            }
        }

        public void OnForgotPasswordClick()
        {
            Assistant.OpenUrl("https://support.example/index.php/my-account/");
        }

        /// <summary>
        /// Saves the selected Manager pack's bonus zip (the "B.zip" file under its source names) to
        /// a user-chosen file, then opens the containing folder. An empty result from the download
        /// means nothing was saved.
        /// </summary>
        public async void OnBonusClick()
        {
            CPItemViewModel selItem = ManagerViewModel.Instance.SelectedItem;
            if (selItem == null) return;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.InitialFileName = Assistant.ReplaceInvalidChars(selItem.Library_Name) + " Bonus Downloads.zip";
            string destFile = await dlg.ShowAsync(this);
            if (!string.IsNullOrWhiteSpace(destFile))
            {
                string file = CloudPacksServer.Instance.DownloadFileFromUri(CloudPacksServer.Instance.MakeUrl(selItem.SourceNames, "B.zip"), destFile);
                if (file != "")
                {
                    Assistant.OpenUrl(System.IO.Path.GetDirectoryName(file));
                }
            }
        }

        /// <summary>
        /// Saves the selected store item's extras zip. The default name is the sanitised title
        /// followed directly by "Extras.zip", so "Rain" becomes "RainExtras.zip".
        /// </summary>
        public async void OnExtrasClick()
        {
            CPItemViewModel selItem = StoreViewModel.Instance.SelectedItem;
            if (selItem == null) return;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.InitialFileName = Assistant.ReplaceInvalidChars(selItem.Title) + "Extras.zip";
            string destFile = await dlg.ShowAsync(this);
            if (!string.IsNullOrWhiteSpace(destFile))
            {
                string file = CloudPacksServer.Instance.DownloadZipFromCloudPacks(selItem.SourceNames, destFile);
                if (file != "")
                {
                    Assistant.OpenUrl(System.IO.Path.GetDirectoryName(file));
                }
            }
        }

        /// <summary>
        /// Asks the host to add a pack without the user-facing checks that OnAddToDB makes.
        /// Host-driven flows such as REQUEST_ADDTODBFROMDOWNLOADED and REQUEST_CREATENEWDATABASE
        /// use it. The dialogs here are not awaited.
        /// </summary>
        public void AddToDB(CPItemViewModel item)
        {
            if (!IsBHConnected)
            {
                CloudPackManager.MessageBoxManager
                  .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                  {
                      ButtonDefinitions = ButtonEnum.Ok,
                      ContentTitle = "CloudPack Manager",
                      ContentMessage = "ElveZo doesn't seem to be running!",
                      Style = Style.DarkMode,
                      Icon = CloudPackManager.Enums.Icon.Warning
                  }).ShowDialog(Instance);
                return;
            }

            string library_name = item.Library_Name;
            if (item.Price == "0") //Free
            {
                library_name = item.Company; //CPM guys wants us to be displayed folder name to the user instead of collection title at BH PeekTree.
            }

            // The pack's .db must be fetched first; an empty path means it could not be found
            // online.
            string dbfullpath = CloudPacksServer.Instance.DownloadDBFromCloudPacks(item.PacksItem.SKU);

            if (dbfullpath != "")
            {
                string userid = WPServer.Instance.Token?.id.ToString();
                // In demo mode, the user id field carries PasswordForDemoMode instead of the
                // session id.
                if (MainWindowViewModel.Instance.IsDemoMode)
                {
                    userid = MainWindowViewModel.Instance.PasswordForDemoMode;
                }

                var purchasedItem = WPServer.Instance.Purchased_Items.cloudpacks.Where(x => x.SKU == item.PacksItem.SKU).FirstOrDefault();

                string purchased_date = "";
                // The purchase date is sent as yyyy-MM-dd, or as an empty field when the pack is
                // not among the purchases.
                if (purchasedItem != null)
                    purchased_date = purchasedItem.date_purchased.ToString("yyyy-MM-dd");

                // A complete local copy is added from disk with REQUEST_ADDTODBFROMDOWNLOADED,
                // which includes the download and working paths. Any other state sends
                // REQUEST_ADDTODB without local paths, so the host uses the online source.
                DownloadMissingState state = Assistant.IsMissing(item.PacksItem.downloadpath, item.PacksItem.total_file_count, 0.1, 0.7);
                if (state == DownloadMissingState.Normal)
                {
                    string downloadpath = item.PacksItem.downloadpath;
                    string working_path = Assistant.GetWorkingPath();
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODBFROMDOWNLOADED.ToString() +
                                                ":::" + dbfullpath +
                                                ":::" + downloadpath +
                                                ":::" + library_name +
                                                ":::" + working_path +
                                                ":::" + userid +
                                                ":::" + item.PacksItem.SKU +
                                                ":::" + item.PacksItem.company +
                                                ":::" + purchased_date +
                                                ":::" + Assistant.GetVersion()
                                                );
                }
                else
                {
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODB.ToString() +
                                                ":::" + dbfullpath +
                                                ":::" + library_name +
                                                ":::" + userid +
                                                ":::" + item.PacksItem.SKU +
                                                ":::" + item.PacksItem.company +
                                                ":::" + purchased_date +
                                                ":::" + Assistant.GetVersion()
                                                );
                }
            }
            else
            {
                CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentHeader = "The Database .db file for this CloudPack can't be found online!",
                        ContentMessage = "Please contact CPM Support to resolve this broken link.",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
            }
        }

        /// <summary>
        /// User-facing add. Checks run in this order: the item exists, its files or location are
        /// not missing, the host is connected, and a default local path is set. A missing path also
        /// switches to the Options tab. It then sends the same add request as AddToDB.
        /// </summary>
        public void OnAddToDB(string sku)
        {

            var selItem = ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();

            if (selItem == null)
            {
                CloudPackManager.MessageBoxManager
                .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "CloudPack Manager",
                    ContentMessage = "Please select the Cloud Item to be added",
                    Style = Style.DarkMode,
                    Icon = CloudPackManager.Enums.Icon.Warning
                }).ShowDialog(Instance);
                return;
            }

            if (selItem.Status == CPItemStatus.LocationMissing || selItem.Status == CPItemStatus.FilesMissing)
            {
                CloudPackManager.MessageBoxManager
                .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "CloudPack Manager",
                    ContentMessage = "Please Resolve the missing folder location or files first!",
                    Style = Style.DarkMode,
                    Icon = CloudPackManager.Enums.Icon.Warning
                }).ShowDialog(Instance);
                return;
            }

            if (!IsBHConnected)
            {
                CloudPackManager.MessageBoxManager
                  .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                  {
                      ButtonDefinitions = ButtonEnum.Ok,
                      ContentTitle = "CloudPack Manager",
                      ContentMessage = "ElveZo doesn't seem to be running!",
                      Style = Style.DarkMode,
                      Icon = CloudPackManager.Enums.Icon.Warning
                  }).ShowDialog(Instance);
                return;
            }

            // The check compares with string.Empty, so any non-empty value passes.
            if (DatabaseManager.Instance.Options.default_path == string.Empty)
            {
                CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = "a default 'Local Path' must be set on the 'Options Page'\r\nbefore you can 'Add' any CloudPacks to ElveZo.\r\nPlease do that now ... 8)",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                this.FindControl<TabItem>("OptionTabItem").IsSelected = true;
                return;
            }

            if (sku != null && sku != "")
            {
                string library_name = selItem.Library_Name;
                if (selItem.Price == "0") //Free
                {
                    library_name = selItem.Company; //CPM guys wants us to be displayed folder name to the user instead of collection title at BH PeekTree.
                }

                string dbfullpath = CloudPacksServer.Instance.DownloadDBFromCloudPacks(sku);

                if (dbfullpath != "")
                {
                    string userid = WPServer.Instance.Token?.id.ToString();
                    if (MainWindowViewModel.Instance.IsDemoMode)
                    {
                        userid = MainWindowViewModel.Instance.PasswordForDemoMode;
                    }

                    var purchasedItem = WPServer.Instance.Purchased_Items.cloudpacks.Where(x => x.SKU == selItem.PacksItem.SKU).FirstOrDefault();

                    string purchased_date = "";
                    if (purchasedItem != null)
                        purchased_date = purchasedItem.date_purchased.ToString("yyyy-MM-dd");

                    DownloadMissingState state = Assistant.IsMissing(selItem.PacksItem.downloadpath, selItem.PacksItem.total_file_count, 0.1, 0.7);
                    if (state == DownloadMissingState.Normal)
                    {
                        string downloadpath = selItem.PacksItem.downloadpath;
                        string working_path = Assistant.GetWorkingPath();
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODBFROMDOWNLOADED.ToString() +
                                                    ":::" + dbfullpath +
                                                    ":::" + downloadpath +
                                                    ":::" + library_name +
                                                    ":::" + working_path +
                                                    ":::" + userid +
                                                    ":::" + selItem.PacksItem.SKU +
                                                    ":::" + selItem.PacksItem.company +
                                                    ":::" + purchased_date +
                                                    ":::" + Assistant.GetVersion()
                                                    );
                    }
                    else
                    {
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODB.ToString() +
                                                    ":::" + dbfullpath +
                                                    ":::" + library_name +
                                                    ":::" + userid +
                                                    ":::" + selItem.PacksItem.SKU +
                                                    ":::" + selItem.PacksItem.company +
                                                    ":::" + purchased_date +
                                                    ":::" + Assistant.GetVersion()
                                                    );
                    }
                }
                else
                {
                    CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentHeader = "The Database .db file for this CloudPack can't be found online!",
                        ContentMessage = "Please contact CPM Support to resolve this broken link.",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                }
            }
        }

        /// <summary>
        /// Sends the selected store item to the host for browsing. Version 0 uses the item itself
        /// and any other version uses its first child. The processing state set here is cleared by
        /// the host's RESPONSE_VIEWINBH, or right away when the .db cannot be fetched or nothing is
        /// selected.
        /// </summary>
        public async void OnViewInElveZoClick()
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = "Please Sign In First!",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                return;
            }

            // Stops repeat sends while the button still shows the "Sent" confirmation.
            if (StoreViewModel.Instance.ViewInElveZoText.StartsWith("Sent")) return;

            if (!IsBHConnected)
            {
                await CloudPackManager.MessageBoxManager
                  .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                  {
                      ButtonDefinitions = ButtonEnum.Ok,
                      ContentTitle = "CloudPack Manager",
                      ContentMessage = "ElveZo doesn't seem to be Running!  8(",
                      Style = Style.DarkMode,
                      Icon = CloudPackManager.Enums.Icon.Warning
                  }).ShowDialog(Instance);
                return;
            }

            MainWindowViewModel.Instance.IsViewInBHProcessing = true;
            StoreViewModel.Instance.IsEnabledViewInElveZo = false;

            var item = StoreViewModel.Instance.SelectedItem;
            if (item != null)
            {
                string file;
                string id;
                string libraryname;
                string company;
                if (StoreViewModel.Instance.SelectedVersion == 0)
                {
                    id = item.PacksItem.SKU;
                    libraryname = item.PacksItem.library_name;
                    company = item.PacksItem.company;
                }
                else
                {
                    id = item.PacksItem.Child_Items[0].SKU;
                    libraryname = item.PacksItem.Child_Items[0].library_name;
                    company = item.PacksItem.Child_Items[0].company;
                }
                file = CloudPacksServer.Instance.DownloadDBFromCloudPacks(id);
                if (file != "")
                {
                    string userid = WPServer.Instance.Token?.id.ToString();
                    if (MainWindowViewModel.Instance.IsDemoMode)
                    {
                        userid = MainWindowViewModel.Instance.PasswordForDemoMode;
                    }
                    // The id is sent twice, in the second and fourth fields, after the .db path
                    // and user id.
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_VIEWINBH.ToString()
                                                    + ":::" + file
                                                    + ":::" + id
                                                    + ":::" + userid
                                                    + ":::" + id
                                                    + ":::" + company
                                                    + ":::" + libraryname
                                                    + ":::" + Assistant.GetVersion()
                                                    );
                }
                else
                {
                    MainWindowViewModel.Instance.IsViewInBHProcessing = false;
                    StoreViewModel.Instance.IsEnabledViewInElveZo = true;
                }
            }
            else
            {
                MainWindowViewModel.Instance.IsViewInBHProcessing = false;
                StoreViewModel.Instance.IsEnabledViewInElveZo = true;
            }
        }
        /// <summary>
        /// Plays, pauses or resumes a store preview. Without a host, a non-empty URL is opened in
        /// the default handler and the state stays 0. With a host, REQUEST_PREVIEW is sent, and the
        /// state becomes 2 only when the host answers RESPONSE_NOWPLAYING. Later clicks toggle 2 to
        /// 1 (pause) and 1 to 2 (resume).
        /// </summary>
        public async void OnPreviewClick()
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = "Please Sign In First!",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                return;
            }

            var item = StoreViewModel.Instance.SelectedItem;
            if (item == null) return;

            string BH_SKU;
            if (StoreViewModel.Instance.SelectedVersion == 0)
            {
                BH_SKU = item.PacksItem.SKU;
            }
            else
            {
                BH_SKU = item.PacksItem.Child_Items[0].SKU;
            }
            // The second argument is true when no host is connected, so the URL is requested for
            // local playback.
            string url = CloudPacksServer.Instance.DownloadWavFromCloudPacks(BH_SKU, !IsBHConnected);
            bool isExist = false;
            // With a host, the file is checked online; without one, a non-empty URL is treated as
            // existing.
            if (IsBHConnected)
                isExist = Assistant.ExistFileOnCloud(url);
            else
            {
                if (url != "")
                    isExist = true;
            }
            if (!isExist)
            {
                await CloudPackManager.MessageBoxManager
                    .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPack Manager",
                        ContentMessage = "A Preview file was not supplied by this vendor for this CloudPack. \r\nYou can still alternatively listen to all the files in depth with the \"View in ElveZo\" button instead.",
                        Style = Style.DarkMode,
                        Icon = CloudPackManager.Enums.Icon.Warning
                    }).ShowDialog(Instance);
                return;
            }

            if (now_playing_state == 0)
            {
                if (url != "")
                {
                    if (!IsBHConnected)
                    {
                        Assistant.OpenUrl(url);
                    }
                    else
                    {
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_PREVIEW.ToString() + ":::" + url
                            + ":::" + BH_SKU
                            + ":::" + Assistant.GetVersion()
                            );
                    }
                }
            }
            else if (now_playing_state == 2)
            {
                if (IsBHConnected == true)
                {
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_NOWPAUSE.ToString());
                    StoreViewModel.Instance.PlayPreviewButtonText = "Play Preview";
                    now_playing_state = 1;
                }
            }
            else if (now_playing_state == 1)
            {
                if (IsBHConnected == true)
                {
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_NOWRESUME.ToString() + ":::" + url + ":::" + BH_SKU);
                    StoreViewModel.Instance.PlayPreviewButtonText = "Stop Preview";
                    now_playing_state = 2;
                }
            }
        }
        /// <summary>
        /// Always sends a stop to the host and resets the button text and state to 0, whatever the
        /// current state is.
        /// </summary>
        public void StopPreviewPlayback()
        {
            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_NOWSTOPPING.ToString());
            CloudPackManager.ViewModels.StoreViewModel.Instance.PlayPreviewButtonText = "Play Preview";
            now_playing_state = 0;
        }

    }
}
