/*
 * Tests the Manager page end to end against the StandIns servers: the packs host, the store API
 * and the host program on the pipe. Each test gets a fresh program signed in as ada, with its own
 * library folder as the download path. Select puts one pack into a known state locally and on the
 * store and selects it. Each test then clicks a button or sends a host command, and checks the
 * files on disk, the item, the local database, the store's dl_count and the host's log. The store
 * keeps download counts in memory across tests, so most tests end by putting the counts they
 * changed back to 3. MissingStateTests checks the thresholds of Assistant.IsMissing on its own.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using CloudPackManager.Enums;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using Xunit;

namespace CloudPackManager.Tests
{
    /// <summary>The Manager page, signed in as ada (WHO-0001, DRM-0001A, DRM-0001B and the free FRE-000, FRE-001).</summary>
    public class ManagerTests : IDisposable
    {
        readonly MainWindow window;
        /// <summary>
        /// A new folder per test instance, so folders left by one test cannot change another's
        /// results. Dispose does not delete it.
        /// </summary>
        readonly string lib = Path.Combine(TestApp.Work, "lib-" + Guid.NewGuid().ToString("N"));
        static ManagerViewModel Vm => ManagerViewModel.Instance;

        /// <summary>Starts the program, waits for its boot (host link up, artwork loaded) and signs in as ada.</summary>
        public ManagerTests()
        {
            window = (MainWindow)TestApp.Start().MainWindow;
            int inits = 0;
            // A Reset of Items marks the list being loaded. The handler is attached before Show so
            // the first load is not missed.
            Vm.Items.CollectionChanged += (s, e) => { if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) inits++; };
            window.Show();
            TestApp.Until(() => inits > 0 && !MainWindowViewModel.Instance.IsWaitVisible && MainWindowViewModel.Instance.BHConnectedString != "Disconnected!", 60);
            SignInViewModel.Instance.Email = "ada@buyer.example";
            SignInViewModel.Instance.Password = "ada-pass-1";
            // The host's answer to the sign-in's REQUEST_EXISTCPINBHDB comes before anything a test sends it.
            int asked = HostAsked();
            window.OnSignIn();
            // Five packs means the signed-in list is in. The larger REQUEST_EXISTCPINBHDB count
            // shows the sign-in asked the host, which the comment above relies on.
            TestApp.Until(() => Vm.Items.Count == 5 && HostAsked() > asked);
            Directory.CreateDirectory(lib);
            // Downloads of every test land under this test's own folder. UpdateUserOptionData
            // stores the changed options.
            DatabaseManager.Instance.Options.default_path = lib;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        public void Dispose()
        {
            // Unticked "Keep Running in Background", so that closing closes.
            OptionViewModel.Instance.IsStartAutomatically = false;
            window.Close();
        }

        static int HostAsked() => TestApp.Sent("REQUEST_EXISTCPINBHDB");

        /// <summary>Puts a pack in a known state, here and on the store, and selects it.</summary>
        static CPItemViewModel Select(string sku, int count, string path = "", int total = 0)
        {
            var item = Vm.Items.Single(x => x.PacksItem.SKU == sku);
            item.PacksItem.downloadpath = path;
            item.PacksItem.download_count = count;
            item.PacksItem.total_file_count = total;
            DatabaseManager.Instance.UpdateCPItemInDB(item.PacksItem);
            // "101" is the same user id StoreCount reads with. Only the SKU and the count are
            // given, so the store's dl_count equals count.
            WPServer.Instance.UpdateDownloadPath("101", sku, "", count.ToString(), "");
            // Clearing the selection first makes the next line a real change, even when the same
            // pack was already selected, so the page recomputes its state.
            Vm.SelectedItem = null;
            Vm.SelectedItem = item;
            return item;
        }

        /// <summary>
        /// Makes dir/Sounds with the given number of 8-byte .wav files and returns dir.
        /// MissingStateTests also uses it, which is why it is internal.
        /// </summary>
        internal static string LocalCopy(string dir, int files)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Sounds"));
            for (int i = 0; i < files; i++)
                File.WriteAllBytes(Path.Combine(dir, "Sounds", i + ".wav"), new byte[8]);
            return dir;
        }

        /// <summary>
        /// Raises the Click event on the named button of the Manager view directly, with no pointer
        /// input.
        /// </summary>
        static void Click(string button) => ManagerView.Instance.FindControl<Button>(button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        static int StoreCount(string sku) => WPServer.Instance.GetPurchasedItmes("101").cloudpacks.Single(x => x.SKU == sku).dl_count;

        /// <summary>
        /// Waits for the first message box, reads its text from the view model, closes it, and
        /// returns header and message joined.
        /// </summary>
        string BoxText()
        {
            TestApp.Until(() => window.OwnedWindows.OfType<MsBoxStandardWindow>().Any());
            var box = window.OwnedWindows.OfType<MsBoxStandardWindow>().First();
            var vm = (MsBoxStandardViewModel)box.DataContext;
            box.Close();
            return vm.ContentHeader + vm.ContentMessage;
        }

        [AvaloniaFact]
        public void List_shows_the_packs_with_their_state_and_filters_them()
        {
            Assert.Equal(new[] { "DRM-0001A", "DRM-0001B", "FRE-000", "FRE-001", "WHO-0001" }, Vm.Items.Select(x => x.PacksItem.SKU).OrderBy(x => x));
            var who = Select("WHO-0001", 3);
            // A purchased pack shows its purchase date from the account data in the short date
            // format of the machine running the test.
            Assert.Equal("Purchased: " + new DateTime(2021, 2, 3).ToShortDateString(), who.Tag);
            Assert.Equal(("Whoosh Motion", "Whoosh Works", "3", "Localize"), (Vm.SelectedTitle, Vm.SelectedTitle2, Vm.RemainingState, Vm.DownloadButtonText));
            Assert.True(Vm.IsDownloadButtonEnabled && Vm.IsVisibleAvailableSpace && !Vm.IsReleaseEnabled && !Vm.IsMoveVisible);

            // All 4 of 4 sounds are present, so the pack is Normal and shows its truncated path
            // after two spaces. Release and Move are offered; Remove and Localize are not.
            var complete = Select("FRE-000", 2, LocalCopy(Path.Combine(lib, "StarterHits"), 4), 4);
            Assert.Equal((CPItemStatus.Normal, "  " + Assistant.TruncatePath(complete.PacksItem.downloadpath), "Localized"), (complete.Status, complete.Tag, Vm.DownloadButtonText));
            Assert.True(Vm.IsReleaseEnabled && Vm.IsMoveEnabled && !Vm.IsRemoveEnabled && !Vm.IsDownloadButtonEnabled);
            // The recorded folder does not exist, so the status is LocationMissing and only Remove
            // is offered.
            var gone = Select("FRE-001", 2, Path.Combine(lib, "Gone"), 3);
            Assert.Equal(CPItemStatus.LocationMissing, gone.Status);
            Assert.True(Vm.IsRemoveEnabled && !Vm.IsReleaseEnabled && !Vm.IsMoveEnabled);
            // With 2 of the 3 sounds now present the folder exists, so UpdateStatus must move the
            // pack to FilesMissing.
            LocalCopy(gone.PacksItem.downloadpath, 2);
            Vm.UpdateStatus(gone);
            Assert.Equal(CPItemStatus.FilesMissing, gone.Status);
            // With no path, a free pack's tag is "Free". The store count goes back to 3.
            Assert.Equal("Free", Select("FRE-001", 3).Tag);

            // Filter 1 keeps the purchased packs and 2 the free ones. 3 keeps only FRE-000, the
            // one pack with a local copy at this point, and 0 keeps all five.
            Vm.SelectedFilterId = 1;
            Assert.Equal(new[] { "DRM-0001A", "DRM-0001B", "WHO-0001" }, Vm.FilteredItems.Select(x => x.PacksItem.SKU).OrderBy(x => x));
            Vm.SelectedFilterId = 2;
            Assert.Equal(new[] { "FRE-000", "FRE-001" }, Vm.FilteredItems.Select(x => x.PacksItem.SKU).OrderBy(x => x));
            Vm.SelectedFilterId = 3;
            Assert.Equal("FRE-000", Assert.Single(Vm.FilteredItems).PacksItem.SKU);
            Vm.SelectedFilterId = 0;
            Assert.Equal(5, Vm.FilteredItems.Count);
            Select("FRE-000", 3);
        }

        [AvaloniaFact]
        public void Localize_downloads_every_sound_into_the_local_path_and_uses_one_download()
        {
            var item = Select("WHO-0001", 3);

            // The download starts within the click, so IsDownloading is already true on the next
            // line.
            Click("btnLocalize");
            Assert.True(Vm.IsDownloading);
            TestApp.Until(() => !Vm.IsDownloading);

            string path = Path.Combine(lib, "WhooshMotion");
            Assert.Equal(6, Directory.GetFiles(path, "*.wav", SearchOption.AllDirectories).Length);
            // One localize uses one download: 3 becomes 2 on the item, in the database and on the
            // store alike.
            Assert.Equal((path, 6, 2), (item.PacksItem.downloadpath, item.PacksItem.total_file_count, item.PacksItem.download_count));
            Assert.Equal(2, DatabaseManager.Instance.Items.Single(x => x.SKU == "WHO-0001").download_count);
            Assert.Equal(2, StoreCount("WHO-0001"));
            Assert.Equal(("2", "Localized", CPItemStatus.Normal), (Vm.RemainingState, Vm.DownloadButtonText, item.Status));
            TestApp.Until(() => TestApp.Get("/host/log").Contains("RESPONSE_LOCALIZE:::WHO-0001:::" + path));
            // Puts the count back to 3 and clears the path for later tests.
            Select("WHO-0001", 3);
        }

        [AvaloniaFact]
        public void Release_deletes_the_local_copy_and_gives_the_download_back()
        {
            string path = LocalCopy(Path.Combine(lib, "DrumKitOneA"), 6);
            // One download left and a complete local copy of 6 sounds, so Release is offered.
            var item = Select("DRM-0001A", 1, path, 6);
            Assert.True(Vm.IsReleaseEnabled);

            Click("btnRelease");
            TestApp.Until(() => Vm.DownloadButtonText == "Localize");

            Assert.False(Directory.Exists(path));
            // Release clears the path and gives the download back: 1 becomes 2, also on the store.
            Assert.Equal(("", 2), (item.PacksItem.downloadpath, item.PacksItem.download_count));
            Assert.Equal(2, StoreCount("DRM-0001A"));
            Assert.StartsWith("Purchased: ", item.Tag);
            TestApp.Until(() => TestApp.Get("/host/log").Contains("RESPONSE_RELEASE:::DRM-0001A:::"));
        }

        [AvaloniaFact]
        public void Add_to_ElveZo_sends_the_pack_to_the_host_which_then_holds_it()
        {
            // A pack with no local copy is sent by SKU with REQUEST_ADDTODB. A pack with a local
            // copy is sent with its path in REQUEST_ADDTODBFROMDOWNLOADED. Either pack is disabled
            // once sent.
            var online = Select("DRM-0001B", 0);
            Click("btnAddToDB");
            TestApp.Until(() => !online.IsEnabled);
            Assert.Contains(TestApp.HostLog(), l => l.StartsWith("REQUEST_ADDTODB:::") && l.Contains(":::DRM-0001B:::"));

            string path = LocalCopy(Path.Combine(lib, "FoleyBasics"), 3);
            var local = Select("FRE-001", 2, path, 3);
            Click("btnAddToDB");
            TestApp.Until(() => !local.IsEnabled);
            Assert.Contains(TestApp.HostLog(), l => l.StartsWith("REQUEST_ADDTODBFROMDOWNLOADED:::") && l.Contains(":::" + path + ":::") && l.Contains(":::FRE-001:::"));

            // Losing the host link re-enables the packs, and the next Add click must show the
            // not-running box instead of sending.
            window.OnDisconnected(null);
            TestApp.Until(() => online.IsEnabled && local.IsEnabled);
            Click("btnAddToDB");
            Assert.Equal("ElveZo doesn't seem to be running!", BoxText());
            Select("FRE-001", 3);
        }

        [AvaloniaFact]
        public void Host_list_disables_the_packs_it_holds_and_enables_the_rest()
        {
            // The host's list names the packs it holds. Exactly those become disabled.
            TestApp.HostSend("RESPONSE_EXISTCPINBHDB:::WHO-0001:::FRE-000");
            TestApp.Until(() => !Vm.Items.Single(x => x.PacksItem.SKU == "FRE-000").IsEnabled);
            Assert.Equal(new[] { "FRE-000", "WHO-0001" }, Vm.Items.Where(x => !x.IsEnabled).Select(x => x.PacksItem.SKU).OrderBy(x => x));

            // The removal names one pack, and only that pack is enabled again.
            TestApp.HostSend("RESPONSE_REMOVEDDBINBH:::WHO-0001");
            TestApp.Until(() => Vm.Items.Single(x => x.PacksItem.SKU == "WHO-0001").IsEnabled);
            Assert.False(Vm.Items.Single(x => x.PacksItem.SKU == "FRE-000").IsEnabled);

            // An empty list means the host holds none, so every pack is enabled.
            TestApp.HostSend("RESPONSE_EXISTCPINBHDB");
            TestApp.Until(() => Vm.Items.All(x => x.IsEnabled));
        }

        [AvaloniaFact]
        public void Ok_to_close_after_the_localize_finished_keeps_the_copy()
        {
            // Unticks "keep running" so the Ok below really closes the window.
            OptionViewModel.Instance.IsStartAutomatically = false;
            Select("WHO-0001", 3);
            Click("btnLocalize");
            bool closed = false;
            window.Closed += (s, e) => closed = true;
            window.Close();
            TestApp.Until(() => window.OwnedWindows.OfType<MsBoxStandardWindow>().Any());
            // Waits for the localize to end before answering Ok. This test checks that a finished
            // copy is kept, not that a running one is stopped.
            TestApp.Until(() => !Vm.IsDownloading);
            var box = window.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
            box.ButtonResult = ButtonResult.Ok;
            box.Close();
            TestApp.Until(() => closed);

            Assert.Equal(6, Directory.GetFiles(Path.Combine(lib, "WhooshMotion"), "*.wav", SearchOption.AllDirectories).Length);
            // The window is closed by now, so the store count is put back to 3 through WPServer
            // directly, not through Select.
            WPServer.Instance.UpdateDownloadPath("101", "WHO-0001", "", "3", "");
        }

        [AvaloniaFact]
        public void Cancel_removes_the_partial_folder_and_uses_no_download()
        {
            var item = Select("FRE-000", 3);
            Click("btnLocalize");
            ManagerView.Instance.PauseResumeDownload();
            // Pausing keeps the partly filled folder, which the check below expects to exist.
            Assert.True(MainWindowViewModel.Instance.IsDownloadPaused);
            string path = Path.Combine(lib, "StarterHits");
            Assert.True(Directory.Exists(path));

            // What closing the window does with a paused download.
            ManagerView.Instance.PauseResumeDownload();
            ManagerView.Instance.CancelDownload();
            ManagerView.Instance.DoworkAfterCancelDownloading();
            TestApp.Until(() => !Vm.IsDownloading);
            TestApp.Until(() => !Directory.Exists(path));

            // A cancel uses no download: the count stays 3, the path stays empty, and the button
            // reads Localize again.
            Assert.Equal(("", 3, "Localize"), (item.PacksItem.downloadpath, item.PacksItem.download_count, Vm.DownloadButtonText));
            Assert.False(MainWindowViewModel.Instance.IsDownloadPaused);
            Assert.DoesNotContain("RESPONSE_LOCALIZE:::FRE-000", TestApp.Get("/host/log"));
        }

        [AvaloniaFact]
        public void Remaining_count_stops_at_zero_and_a_missing_copy_gives_none_back()
        {
            Select("DRM-0001B", 0);
            Click("btnLocalize");
            // With 0 downloads left, Localize only shows a box. No download starts and no folder
            // is made in the library.
            Assert.StartsWith("No Downloads remaining!", BoxText());
            Assert.False(Vm.IsDownloading);
            Assert.Empty(Directory.GetDirectories(lib));

            // A path that no longer exists, with 1 download left.
            var item = Select("FRE-001", 1, Path.Combine(lib, "Moved away"), 3);
            Click("btnRemove");
            TestApp.Until(() => Vm.DownloadButtonText == "Localize");
            // Remove clears the path but gives no download back: the count stays 1 and the tag
            // returns to "Free".
            Assert.Equal(("", 1, "Free"), (item.PacksItem.downloadpath, item.PacksItem.download_count, item.Tag));
            Select("FRE-001", 3);
        }


        /// <summary>Sends a host command and waits for the answer that starts with the given text.</summary>
        static string Ask(string line, string answer)
        {
            // The log length is taken before the send, so the search can skip the lines logged
            // earlier.
            int before = TestApp.HostLog().Length;
            TestApp.HostSend(line);
            string found = null;
            TestApp.Until(() => (found = TestApp.HostLog().Skip(before - 1).FirstOrDefault(l => l.StartsWith(answer))) != null);
            return found;
        }

        [AvaloniaFact]
        public void Host_asks_whether_a_pack_can_be_localized()
        {
            Select("DRM-0001B", 0);
            // With 0 downloads left, the answer is _0 with the pack's folder name.
            Assert.Equal("RESPONSE_ISDOWNLOADING_0:::DrumKitOneB", Ask("REQUEST_ISDOWNLOADING:::DRM-0001B", "RESPONSE_ISDOWNLOADING"));
            Select("WHO-0001", 2);
            // With downloads left and no copy, the answer is _NO with the folder name and the SKU.
            Assert.Equal("RESPONSE_ISDOWNLOADING_NO:::WhooshMotion:::WHO-0001", Ask("REQUEST_ISDOWNLOADING:::WHO-0001", "RESPONSE_ISDOWNLOADING"));
            // An unknown SKU gets _0 with nothing after the separator.
            Assert.Equal("RESPONSE_ISDOWNLOADING_0:::", Ask("REQUEST_ISDOWNLOADING:::NOT-0000", "RESPONSE_ISDOWNLOADING"));
            Vm.IsDownloading = true;
            // While any download runs, the answer is _YES whatever pack is asked about.
            Assert.Equal("RESPONSE_ISDOWNLOADING_YES", Ask("REQUEST_ISDOWNLOADING:::WHO-0001", "RESPONSE_ISDOWNLOADING"));
            Vm.IsDownloading = false;
        }

        [AvaloniaFact]
        public void Host_localizes_a_pack_and_releases_only_its_own_folder()
        {
            Select("WHO-0001", 3);
            string path = Path.Combine(lib, "WhooshMotion");

            // A sound the server doesn't give ends the localize like a cancel: nothing counted, no folder left.
            string served = Path.Combine(TestApp.Work, "standins", "packs", "WHO-0001", "Sounds", "Slow", "Slow_03.wav");
            // The file is moved aside on the packs host's disk so that one sound fails. The
            // finally puts it back even if the answer never comes.
            File.Move(served, served + ".away");
            try { Ask("REQUEST_LOCALIZE:::WHO-0001", "RESPONSE_LOCALIZE_STOP:::WHO-0001"); }
            finally { File.Move(served + ".away", served); }
            TestApp.Until(() => !Directory.Exists(path));
            // The failed localize left the count at 3, as a cancel does.
            Assert.Equal(3, DatabaseManager.Instance.Items.Single(x => x.SKU == "WHO-0001").download_count);

            // A longer file left where a sound goes is replaced whole.
            string left = Path.Combine(path, "Sounds_Fast", "Fast_01.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(left));
            // A 100000-byte file sits where a sound goes, before the localize.
            File.WriteAllBytes(left, new byte[100000]);
            Assert.Equal("RESPONSE_LOCALIZE:::WHO-0001:::" + path, Ask("REQUEST_LOCALIZE:::WHO-0001", "RESPONSE_LOCALIZE:::"));
            Assert.Contains("RESPONSE_LOCALIZE_PROGRESS:::WHO-0001:::100", TestApp.HostLog());
            Assert.Equal(6, Directory.GetFiles(path, "*.wav", SearchOption.AllDirectories).Length);
            // The left-over file must end with the same length as its sibling Fast_02, which was
            // downloaded fresh in the same run.
            Assert.Equal(new FileInfo(Path.Combine(path, "Sounds_Fast", "Fast_02.wav")).Length, new FileInfo(left).Length);
            Assert.Equal(2, DatabaseManager.Instance.Items.Single(x => x.SKU == "WHO-0001").download_count);

            // Another folder is refused: nothing is deleted and the next answer is the next command's.
            int mark = TestApp.HostLog().Length;
            // The library folder is not this pack's folder. No RESPONSE_RELEASE may follow, and
            // the next _NO answer shows the program went on to the next command.
            TestApp.HostSend("REQUEST_RELEASE:::WHO-0001:::" + lib);
            Ask("REQUEST_ISDOWNLOADING:::WHO-0001", "RESPONSE_ISDOWNLOADING_NO");
            Assert.DoesNotContain(TestApp.HostLog().Skip(mark), l => l.StartsWith("RESPONSE_RELEASE"));
            Assert.Equal(6, Directory.GetFiles(path, "*.wav", SearchOption.AllDirectories).Length);

            // Releasing the pack's own folder deletes it and gives the download back: 2 becomes 3.
            Assert.StartsWith("RESPONSE_RELEASE:::WHO-0001:::", Ask("REQUEST_RELEASE:::WHO-0001:::" + path, "RESPONSE_RELEASE"));
            Assert.False(Directory.Exists(path));
            TestApp.Until(() => DatabaseManager.Instance.Items.Single(x => x.SKU == "WHO-0001").download_count == 3);
        }

        [AvaloniaFact]
        public void Host_release_with_many_files_missing_waits_for_the_host_and_refunds_nothing()
        {
            string path = LocalCopy(Path.Combine(lib, "WhooshMotion"), 2);
            // 2 sounds of the 10 recorded are present.
            Select("WHO-0001", 2, path, 10);

            // With this many sounds missing, the program asks the host first and deletes nothing
            // yet.
            Assert.Equal("RESPONSE_RELEASE_MISSING:::WHO-0001:::" + path, Ask("REQUEST_RELEASE:::WHO-0001:::" + path, "RESPONSE_RELEASE"));
            Assert.Equal(2, Directory.GetFiles(path, "*.wav", SearchOption.AllDirectories).Length);

            // Once the host confirms, the folder is deleted, but no download is given back: the
            // count stays 2.
            Ask("REQUEST_RELEASE_MISSING_OK:::WHO-0001:::" + path, "RESPONSE_RELEASE:::");
            Assert.False(Directory.Exists(path));
            Assert.Equal(2, DatabaseManager.Instance.Items.Single(x => x.SKU == "WHO-0001").download_count);
        }
    }

    public class MissingStateTests
    {
        /// <summary>
        /// With thresholds 0.1 and 0.7: 1 of 20 missing (5%) is small. 1 of 10 (10%) and 7 of 10
        /// (70%) are middle. 8 of 10 (80%) is many. -1 makes no folder, which gives
        /// LocationMissing.
        /// </summary>
        [Theory]
        [InlineData(10, 10, DownloadMissingState.Normal)]
        [InlineData(20, 19, DownloadMissingState.FileSmallMissing)]
        [InlineData(10, 9, DownloadMissingState.FileMiddleMissing)]
        [InlineData(10, 3, DownloadMissingState.FileMiddleMissing)]
        [InlineData(10, 2, DownloadMissingState.FileManyMissing)]
        [InlineData(10, -1, DownloadMissingState.LocationMissing)]
        public void Missing_state_follows_the_share_of_sounds_missing(int total, int present, DownloadMissingState state)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cpm-missing-" + Guid.NewGuid().ToString("N"));
            if (present >= 0)
            {
                ManagerTests.LocalCopy(dir, present);
                // A non-.wav file is added beside the sounds. The expected states hold only if it
                // is not counted as a sound; 9 of 10 would otherwise read as complete.
                File.WriteAllText(Path.Combine(dir, "Sounds", "notes.txt"), "not a sound");
            }
            Assert.Equal(state, Assistant.IsMissing(dir, total, 0.1, 0.7));
        }
    
    }
}
