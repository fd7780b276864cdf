/*
 * Handles the settings controls declared in the paired XAML. Each handler writes the changed value
 * into DatabaseManager.Instance.Options or SignInViewModel.Instance.Setting, then calls the
 * matching update method on DatabaseManager. Picking a new local folder stores the path, sends a
 * pipe message and then moves matching .wf files from the old folder to the new one; clearing the
 * folder asks for confirmation and deletes those files instead. The two refresh buttons do their
 * work on a BackgroundWorker and rebuild StoreViewModel and ManagerViewModel when it finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CloudPackManager.DTO;
using CloudPackManager.Enums;
using CloudPackManager.Models;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;

namespace CloudPackManager.Views
{
    public class OptionView : UserControl
    {
        /// <summary>
        /// Assigned to the most recently constructed view at the end of the constructor, so other
        /// code can reach this view through the class.
        /// </summary>
        public static OptionView Instance;
        /// <summary>
        /// Kept between clicks of the image refresh button, so a click while the worker is busy is
        /// ignored and a finished worker is disposed before a new one starts.
        /// </summary>
        BackgroundWorker downloadWorker;

        public OptionView()
        {
            this.InitializeComponent();
            var cmbColor = this.FindControl<ComboBox>("cmbColorTheme");
            cmbColor.SelectionChanged += CmbColorTheme_SelectionChanged;

            int res;
            // The saved theme is stored as text; when no setting is loaded or the text is not an
            // integer, index 0 is used, which matches the XAML default.
            if (SignInViewModel.Instance.Setting == null || false == int.TryParse(SignInViewModel.Instance.Setting.Last_Theme_Color, out res))
            {
                res = 0; // blue
            }
            // The handler is attached first, so a stored index other than 0 raises
            // SelectionChanged here, which applies the theme and writes the same index back.
            cmbColor.SelectedIndex = res;

            var btnOpenFolder = this.FindControl<Button>("btnOpenFolder");
            // Registered for the tunnelling phase with handledEventsToo set, so the handler still
            // runs although the button marks pointer presses as handled.
            btnOpenFolder.AddHandler(InputElement.PointerPressedEvent, BtnOpenFolder_PointerPressed, RoutingStrategies.Tunnel, true);
            var btnClear = this.FindControl<Button>("btnClearFolder");
            btnClear.Click += BtnClearFolder_Click;
            var btnRefreshImage = this.FindControl<Button>("btnRefreshImg");
            btnRefreshImage.Click += BtnRefreshImg_Click;
            var btnRefreshDB = this.FindControl<Button>("btnRefreshDB");
            btnRefreshDB.Click += BtnRefreshDB_Click;
            var chkSkipWFCache = this.FindControl<CheckBox>("chkSkipWFCache");
            chkSkipWFCache.Checked += ChkSkipWFCache_Checked;
            chkSkipWFCache.Unchecked += ChkSkipWFCache_Unchecked;
            var chkStartAutomatically = this.FindControl<CheckBox>("chkStartAutomatically");
            chkStartAutomatically.Checked += ChkStartAutomatically_Checked;
            chkStartAutomatically.Unchecked += ChkStartAutomatically_Unchecked;
            var txtDefaultPath = this.FindControl<TextBlock>("txtDefaultPath");
            txtDefaultPath.AddHandler(InputElement.PointerReleasedEvent, TxtDefaultPath_PointerReleased, RoutingStrategies.Tunnel, true);

            Instance = this;
        }

        /// <summary>
        /// Each checkbox handler sets one flag on the shared Options object and stores it at once,
        /// so every toggle costs one UpdateUserOptionData call.
        /// </summary>
        private void ChkStartAutomatically_Unchecked(object sender, RoutedEventArgs e)
        {
            DatabaseManager.Instance.Options.is_start_auto = false;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        private void ChkStartAutomatically_Checked(object sender, RoutedEventArgs e)
        {
            DatabaseManager.Instance.Options.is_start_auto = true;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        /// <summary>
        /// Must be called after Options.default_path already holds the new folder, because the
        /// destination is read from there; nothing happens when the old path is null, empty or
        /// equal to the new one.
        /// </summary>
        public void DoAfterLocalPathChanged(string oldPath)
        {
            if (null != oldPath
                && string.Empty != oldPath
                && oldPath != DatabaseManager.Instance.Options.default_path)
            {
                // move the .wf files of downloaded CloudPacks from oldpath to default_path
                var newPath = DatabaseManager.Instance.Options.default_path;

                IList<CPItemViewModel> downloadedCPs = ManagerViewModel.Instance.GetDownloadedItems();

                string[] wfFiles = Assistant.GetFilesFrom(oldPath, "*.wf", true);
                foreach (var file in wfFiles)
                {
                    // A file is moved only when its path starts with the downloadpath of some
                    // downloaded item, compared after lowercasing both sides; .wf files that match
                    // no downloaded item stay where they are.
                    if (0 < downloadedCPs.Where(x => 
                                file.ToLower().StartsWith(x.PacksItem.downloadpath.ToLower())
                                ).Count())
                    {
                        // copy
                        try
                        {
                            var dir = Path.GetDirectoryName(file);
                            var filename = Path.GetFileName(file);

                            // Turns the file's folder into a path relative to the old root: with
                            // oldPath C:\Old and file C:\Old\PackA\sub\a.wf, dir becomes
                            // \PackA\sub and then PackA\sub.
                            dir = dir.Replace(oldPath, "");
                            // The leading separator has to go, because Path.Combine discards
                            // newPath when its second argument starts with a separator.
                            if (dir.StartsWith("\\") || dir.StartsWith("/"))
                            {
                                dir = dir.Substring(1);
                            }

                            var newFile = Path.Combine(newPath, dir);
                            Directory.CreateDirectory(newFile);

                            // Copying and then deleting overwrites any existing file at the
                            // destination, and a failed copy leaves the source in place.
                            File.Copy(file, Path.Combine(newFile, filename), true); //overwrite existing file
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            // A file that fails is logged and skipped, and the loop goes on with
                            // the rest.
                            Assistant.LogToFile(ex.Message);
                        }
                    }
                }
            }
        }

        private async void BtnOpenFolder_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Releases pointer capture before the modal folder dialog opens, so the button does
            // not keep holding the pointer while the dialog is up.
            e.Pointer.Capture(null);

            // Read before anything is overwritten, because DoAfterLocalPathChanged needs the
            // previous folder to find the files to move.
            string oldPath = DatabaseManager.Instance.Options.default_path;

            var folderDialog = new OpenFolderDialog();
            var result = await folderDialog.ShowAsync(MainWindow.Instance);

            // A cancelled dialog yields null or empty, which leaves the stored path and the files
            // untouched.
            if (string.IsNullOrEmpty(result))
                return;

            // The path is stored before DoAfterLocalPathChanged runs, because that method reads
            // its destination from Options.default_path; the pipe message carries the path after a
            // ':::' separator.
            OptionViewModel.Instance.DefaultPath = result;
            DatabaseManager.Instance.Options.default_path = OptionViewModel.Instance.DefaultPath;
            DatabaseManager.Instance.UpdateUserOptionData();

            // send msg to BH to notify that the local path has changed
            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.CHANGED_LOCAL_PATH.ToString() + ":::" + result);

            DoAfterLocalPathChanged(oldPath);

        }

        private void TxtDefaultPath_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            if (null != OptionViewModel.Instance.DefaultPath
                && string.Empty != OptionViewModel.Instance.DefaultPath)
            {
                Assistant.OpenUrl(OptionViewModel.Instance.DefaultPath);
            }
        }

        private void BtnRefreshDB_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while ManagerViewModel reports a download in progress; otherwise the three
            // collections are emptied right away, before the worker refills them.
            if (ManagerViewModel.Instance.IsDownloading) return;

            ManagerViewModel.Instance.RemoveAll();
            StoreViewModel.Instance.RemoveAll();
            CloudPacksServer.Instance.RemoveAll();

            MainWindow.Instance.ShowProgressWindow("Initializing...", "Please Wait...");

            BackgroundWorker bw = new BackgroundWorker();

            // DoWork runs on a thread-pool thread, so the server init and the online sync stay off
            // the UI thread; only the view-model Init calls and the pipe request are dispatched
            // back to it.
            bw.DoWork += (s, ee)=> {
                {
                    CloudPacksServer.Instance.Init();
                    CloudPacksServer.Instance.StoreFreeCPToDB();

                    WPServer.Instance.SyncDBWithOnlineDB(SignInViewModel.Instance.Setting.User_Id);

                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StoreViewModel.Instance.Init();
                        ManagerViewModel.Instance.Init();

                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());
                    });
                }
            };

            // The progress window shown above is hidden in RunWorkerCompleted, again through the
            // UI dispatcher. After a failed refresh the pages are filled again from what is there.
            bw.RunWorkerCompleted += (s, ee) => {
                {
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (ee.Error != null)
                        {
                            Assistant.LogToFile(ee.Error.Message);
                            StoreViewModel.Instance.Init();
                            ManagerViewModel.Instance.Init();
                        }
                        MainWindow.Instance.HideProgressWindow();
                    });
                };
            };

            bw.RunWorkerAsync();
        }

        private void ChkSkipWFCache_Unchecked(object sender, RoutedEventArgs e)
        {
            DatabaseManager.Instance.Options.skip_wf_cache = false;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        private void ChkSkipWFCache_Checked(object sender, RoutedEventArgs e)
        {
            DatabaseManager.Instance.Options.skip_wf_cache = true;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        private void BtnRefreshImg_Click(object sender, RoutedEventArgs e)
        {
            // A click while the worker is still running is ignored, so no second download starts
            // in parallel.
            if(null != downloadWorker && downloadWorker.IsBusy)
            {
                return;
            }

            try
            {
                // A finished worker is disposed and replaced, so each refresh gets fresh DoWork
                // and RunWorkerCompleted handlers instead of adding more to the old instance.
                if(null != downloadWorker)
                {
                    downloadWorker.Dispose();
                    downloadWorker = null;
                }

                downloadWorker = new BackgroundWorker();
                downloadWorker.DoWork += (ss, ee) => {
                    // The zip, then the images, then the icons are fetched in sequence on the
                    // worker thread.
                    CloudPacksServer.Instance.DownloadImageZipFromCloudPacks(true);
                    CloudPacksServer.Instance.DownloadImages();
                    CloudPacksServer.Instance.DownloadIcons();
                };
                // RunWorkerCompleted is raised through the synchronization context captured by
                // RunWorkerAsync, here the UI thread's, so the view models are rebuilt without
                // dispatching.
                downloadWorker.RunWorkerCompleted += (ss, ee) => {
                    if (ee.Error != null)
                        Assistant.LogToFile(ee.Error.Message);
                    StoreViewModel.Instance.Init();
                    ManagerViewModel.Instance.Init();

                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_EXISTCPINBHDB.ToString());
                };
                downloadWorker.RunWorkerAsync();
            }
            catch(Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }

        }

        private async void BtnClearFolder_Click(object sender, RoutedEventArgs e)
        {
            // An empty stored path means no folder is set, so there is nothing to clear or delete.
            if(DatabaseManager.Instance.Options.default_path == string.Empty)
            {
                return;
            }

            var msgBoxStandardParams = new MessageBoxStandardParams
            {
                ButtonDefinitions = ButtonEnum.OkCancel,
                ContentTitle = "Clear the 'Local Path'",
                ContentMessage = "Do you want to 'Clear' the set 'Local Path'?\r\n\r\nFYI: Removing this path will also delete the _wfCache folders for non-Localized CloudPacks",
                Style = Style.DarkMode,
                Icon = Icon.Question
            };

            // show dialog here
            var messageBoxStandardWindow = MessageBoxManager
                .GetMessageBoxStandardWindow(msgBoxStandardParams);
            var result = await messageBoxStandardWindow.ShowDialog(MainWindow.Instance);

            // Only Ok goes on to clear the path; Cancel or the box closed without a button stops here.
            if (result != ButtonResult.Ok)
                return;

            // Saved before the stored value is blanked, because the cache deletion below needs the
            // old folder.
            var oldPath = DatabaseManager.Instance.Options.default_path;

            // The view model gets display text while the stored option becomes an empty string,
            // which is exactly what the check at the top of this method tests.
            OptionViewModel.Instance.DefaultPath = "(not set)";
            DatabaseManager.Instance.Options.default_path = "";
            DatabaseManager.Instance.UpdateUserOptionData();

            // Cache files are removed only after the empty path is stored, and the pipe message
            // that follows has an empty payload after ':::'.
            Assistant.RemoveAllWfCacheFiles(new DirectoryInfo(oldPath), ".wf");

            // send msg to BH to notify that the local path has changed
            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.CHANGED_LOCAL_PATH.ToString() + ":::");
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        private void CmbColorTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmb = sender as ComboBox;
            if (cmb == null) return;

            Assistant.ChangeThemeColor(cmb.SelectedIndex);

            // The theme is applied even when no setting is loaded; only saving the index needs
            // SignInViewModel.Instance.Setting.
            if (SignInViewModel.Instance != null && SignInViewModel.Instance.Setting != null)
            {
                SignInViewModel.Instance.Setting.Last_Theme_Color = cmb.SelectedIndex.ToString();
                DatabaseManager.Instance.UpdateSettingsTable(SignInViewModel.Instance.Setting);
            }

            // The per-theme value from GetHighlightColor is offset by a fixed constant, and GetA,
            // GetR, GetG and GetB then split the sum into alpha, red, green and blue components.
            uint highlight = Assistant.GetHighlightColor(cmb.SelectedIndex) + (uint)4408131;

            if (null != ManagerViewModel.Instance)
            {
                var a = Assistant.GetA(highlight);
                var r = Assistant.GetR(highlight);
                var g = Assistant.GetG(highlight);
                var b = Assistant.GetB(highlight);
                // The same colour goes to three view models; in the XAML each checkbox binds its
                // HighlightBrush to CheckMarkColor, so the check marks follow the accent.
                ManagerViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(a, r, g, b);

                OptionViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(a, r, g, b);

                SignInViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(a, r, g, b);
            }
        }
    }
}
