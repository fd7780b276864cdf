/*
 * Wires the Manager page's buttons and runs a pack localize. Localize fetches the pack's sound
 * database, builds one FileDownloader per sound row, and starts them in order on a
 * BackgroundWorker that drives the progress bar. The fields downloader, isCancelled and
 * downloadPath are shared between that worker and the pause, resume and cancel handlers. The
 * worker checks isCancelled only between files, while the running file is told through its own
 * flags. On completion the run either deletes the partial folder or records the path, the count
 * and the file total locally and online, refreshes ManagerViewModel, and sends RESPONSE_LOCALIZE
 * through PipeManager.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CloudPackManager.DTO;
using CloudPackManager.Enums;
using CloudPackManager.Models;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;

namespace CloudPackManager.Views
{
    /// <summary>The Manager page: the user's packs, localize with pause/resume/cancel, and the news.</summary>
    public class ManagerView : UserControl
    {
        /// <summary>
        /// Assigned only at the end of the constructor, after the XAML has loaded and every handler
        /// is attached.
        /// </summary>
        public static ManagerView Instance;

        /// <summary>The file the running localize is fetching; pause and cancel act on it.</summary>
        FileDownloader downloader;
        /// <summary>Set by CancelDownload (or a full disk): no further file is started.</summary>
        bool isCancelled;
        /// <summary>The folder of the running or last localize, removed when it is cancelled.</summary>
        string downloadPath;

        public ManagerView()
        {
            AvaloniaXamlLoader.Load(this);
            this.FindControl<Button>("btnLocalize").Click += (s, e) => Localize();
            this.FindControl<Button>("btnPauseResume").Click += (s, e) => PauseResumeDownload();
            this.FindControl<Button>("btnCancel").Click += (s, e) =>
            {
                // A paused download is resumed so that its file ends and the cleanup follows.
                if (MainWindowViewModel.Instance.IsDownloadPaused)
                    PauseResumeDownload();
                // Marks both the worker loop and the running file as cancelled.
                CancelDownload();
            };
            this.FindControl<Button>("btnRelease").Click += (s, e) =>
                MainWindow.Instance.ReleaseDownloadCP(ManagerViewModel.Instance.SelectedItem.PacksItem.SKU, ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath);
            this.FindControl<Button>("btnMove").Click += (s, e) => Move();
            this.FindControl<Button>("btnRemove").Click += (s, e) =>
            {
                var item = ManagerViewModel.Instance.SelectedItem;
                // Status is reset before the call, and true is passed as the extra argument that
                // the Release button does not pass.
                item.Status = CPItemStatus.Normal;
                MainWindow.Instance.ReleaseDownloadCP(item.PacksItem.SKU, item.PacksItem.downloadpath, true);
            };
            this.FindControl<Button>("btnAddToDB").Click += (s, e) => MainWindow.Instance.OnAddToDB(ManagerViewModel.Instance.SelectedItem.PacksItem.SKU);
            this.FindControl<Button>("btnBonus").Click += (s, e) => MainWindow.Instance.OnBonusClick();
            Instance = this;
        }

        void ShowMessage(string header, string message)
        {
            MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
            {
                ButtonDefinitions = ButtonEnum.Ok,
                ContentTitle = "CloudPack Manager",
                ContentHeader = header,
                ContentMessage = message,
                Style = Style.DarkMode,
                Icon = Icon.Warning
            }).ShowDialog(MainWindow.Instance);
        }

        /// <summary>
        /// Downloads every sound of the selected pack into default_path/library_name, one
        /// FileDownloader after another on a worker, the way REQUEST_LOCALIZE does for the host.
        /// </summary>
        void Localize()
        {
            var vm = ManagerViewModel.Instance;
            var item = vm.SelectedItem;
            // Does nothing when no pack is selected or a localize from this page is already
            // running, so this page runs at most one worker at a time.
            if (item == null || vm.IsDownloading) return;

            // An empty path sends the user to the Options tab instead of starting a run.
            if (DatabaseManager.Instance.Options.default_path == string.Empty)
            {
                ShowMessage(null, "a default 'Local Path' must be set on the 'Options Page'\r\nbefore you can 'Localize' any CloudPacks.\r\nPlease do that now ... 8)");
                MainWindow.Instance.FindControl<TabItem>("OptionTabItem").IsSelected = true;
                return;
            }
            // download_count is the number of localizes left, and a successful run lowers it in
            // the completion handler.
            if (item.PacksItem.download_count <= 0)
            {
                ShowMessage("No Downloads remaining!", "This CloudPack can't be Localized again.");
                return;
            }

            string sku = item.PacksItem.SKU;
            // The pack's database is fetched and opened first. An empty path or a failed open
            // stops before any folder is created. The loop below reads
            // DatabaseManager.Instance.SoundItems after this context is created.
            string dbfullpath = CloudPacksServer.Instance.DownloadDBFromCloudPacks(sku);
            if (dbfullpath == "" || !DatabaseManager.Instance.CreateSoundDBContext(dbfullpath))
            {
                ShowMessage("The Database .db file for this CloudPack can't be found online!", "Please contact CPM Support to resolve this broken link.");
                return;
            }

            // For example, a default_path of D:\Packs and a library_name of Strings give
            // D:\Packs\Strings, which is also the folder a cancel deletes.
            string path = Path.Combine(DatabaseManager.Instance.Options.default_path, item.PacksItem.library_name);
            downloadPath = path;
            // A new worker is created for each run, and its handlers capture this run's files,
            // path and sku.
            var bw = new BackgroundWorker { WorkerReportsProgress = true };
            bool isShowDiskFull = false;
            var files = new List<FileDownloader>();
            foreach (var s in DatabaseManager.Instance.SoundItems)
            {
                // Each row's folder field is decrypted into a URL, which is then turned into a
                // relative folder under the pack path with invalid characters replaced.
                string url = Encryption.Decrypt(s.folder);
                string dest = Path.Combine(path, Assistant.ReplaceInvalidChars(Assistant.GetPathFromUrl(url, sku)));
                // Folders are created for every row before any download starts.
                Directory.CreateDirectory(dest);

                // ProgressValueIndex is the file's position in the list.
                var file = new FileDownloader(url + "/" + s.filename, dest) { ProgressValueIndex = files.Count };
                // Each file starts paused when the user paused between two files.
                file.DownloadStarting += (d) => { downloader = d; d._IsPaused = MainWindowViewModel.Instance.IsDownloadPaused; };
                // With id as the file's index, the overall percent is (id × 100 + percent) / file
                // count in integer arithmetic. For example, 4 files with file 2 at 50% give (200 +
                // 50) / 4 = 62.
                file.DownloadProgress += (id, percent) => bw.ReportProgress((id * 100 + percent) / files.Count);
                // A failed file is only logged, so the run goes on and is still recorded as
                // localized unless it was cancelled.
                file.DownloadCompleted += (d, isSuccess) => { if (!isSuccess) Assistant.LogToFile("Not downloaded: " + d.FileName); };
                // A full disk cancels the whole run, and isShowMsg decides whether the message
                // appears when the worker ends.
                file.DiskFullExceptionHandler += (d, isShowMsg) => { isShowDiskFull = isShowMsg; CancelDownload(); };
                files.Add(file);
            }

            bw.DoWork += (s, e) =>
            {
                // Files start in list order, and the cancel flag is checked before each one. A
                // cancel therefore stops new files, but the running file stops only through its
                // own _IsCancelled flag.
                foreach (var file in files)
                {
                    if (isCancelled) break;
                    file.StartDownload();
                }
            };
            // BackgroundWorker raises ProgressChanged and RunWorkerCompleted through the
            // SynchronizationContext captured at RunWorkerAsync, which is why controls are touched
            // in these handlers.
            bw.ProgressChanged += (s, e) => this.FindControl<ProgressBar>("prgLocalize").Value = e.ProgressPercentage;
            bw.RunWorkerCompleted += (s, e) =>
            {
                // The disk-full message comes first, and since a full disk also sets isCancelled,
                // the cleanup below follows it.
                if (isShowDiskFull)
                    ShowMessage("The Disk is Full!", "There is not enough space on the 'Local Path' for this CloudPack.");
                if (isCancelled)
                {
                    DoworkAfterCancelDownloading();
                    return;
                }

                // The row is looked up again by SKU in case Items was rebuilt during the run, with
                // the captured item as the fallback.
                var cpitem = vm.Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault() ?? item;
                cpitem.PacksItem.downloadpath = path;
                cpitem.PacksItem.total_file_count = files.Count;
                // total_file_count is what UpdateStatus later checks the folder against. The new
                // count is saved locally first and then sent online.
                cpitem.PacksItem.download_count--;
                DatabaseManager.Instance?.UpdateCPItemInDB(cpitem.PacksItem);
                WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, sku, "", cpitem.PacksItem.download_count.ToString(), "");
                // ResetStates comes before UpdateSelection so that IsDownloading is already false
                // when the button flags are computed.
                ResetStates();
                vm.UpdateStatus(cpitem);
                vm.UpdateSelection();
                // The command name, SKU and path are joined with ":::".
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE.ToString() + ":::" + sku + ":::" + path);
            };

            // Shared state is reset just before the worker starts, and downloader stays null until
            // the first file starts.
            isCancelled = false;
            downloader = null;
            vm.IsDownloading = true;
            MainWindowViewModel.Instance.IsDownloadPaused = false;
            vm.IsDownloadButtonEnabled = false;
            this.FindControl<ProgressBar>("prgLocalize").Value = 0;
            this.FindControl<Button>("btnPauseResume").Content = "Pause";
            this.FindControl<StackPanel>("panelProgress").IsVisible = true;
            bw.RunWorkerAsync();
        }

        /// <summary>Moves the selected pack's local copy into a folder the user picks.</summary>
        async void Move()
        {
            var item = ManagerViewModel.Instance.SelectedItem;
            string result = await new OpenFolderDialog().ShowAsync(MainWindow.Instance);
            // A null or empty folder choice ends the move with nothing changed.
            if (string.IsNullOrEmpty(result)) return;

            string oldPath = item.PacksItem.downloadpath;
            // The copy keeps its last folder name, so C:\A\Strings moved into D:\ becomes
            // D:\Strings.
            string newPath = Path.Combine(result, Path.GetFileName(oldPath));
            // Choosing the folder the copy already sits in returns early, so the copy is not
            // deleted after being copied onto itself.
            if (Path.GetFullPath(newPath) == Path.GetFullPath(oldPath)) return;

            // The copy comes before the delete, and the record is updated only after both.
            Assistant.Copy(oldPath, newPath);
            Assistant.DeleteFiles(oldPath);
            item.PacksItem.downloadpath = newPath;
            DatabaseManager.Instance.UpdateCPItemInDB(item.PacksItem);
            ManagerViewModel.Instance.UpdateStatus(item);
            ManagerViewModel.Instance.UpdateSelection();
        }

        void ResetStates()
        {
            ManagerViewModel.Instance.IsDownloading = false;
            MainWindowViewModel.Instance.IsDownloadPaused = false;
            this.FindControl<StackPanel>("panelProgress").IsVisible = false;
        }

        public void PauseResumeDownload()
        {
            // The pause state lives in MainWindowViewModel, so files started later take it up
            // through DownloadStarting.
            MainWindowViewModel.Instance.IsDownloadPaused = !MainWindowViewModel.Instance.IsDownloadPaused;
            // Before the first file starts, downloader is null and only the shared flag changes.
            if (downloader != null)
                downloader._IsPaused = MainWindowViewModel.Instance.IsDownloadPaused;
            this.FindControl<Button>("btnPauseResume").Content = MainWindowViewModel.Instance.IsDownloadPaused ? "Resume" : "Pause";
        }

        public void CancelDownload()
        {
            // This flag stops further files from starting; the running file is stopped through its
            // own flag.
            isCancelled = true;
            if (downloader != null)
                downloader._IsCancelled = true;
        }

        /// <summary>Removes the cancelled localize's partial folder and resets the page.</summary>
        public void DoworkAfterCancelDownloading()
        {
            // downloadPath is the pack folder from the most recent Localize call.
            Assistant.DeleteFiles(downloadPath);
            ResetStates();
            ManagerViewModel.Instance.UpdateSelection();
        }

        public void AddNews(string title, string summary)
        {
            // Each call appends one more entry directly to the list's Items.
            this.FindControl<ItemsControl>("lstNews").Items.Add(new NewsModel { Title = title, Description = summary });
        }
    }
}
