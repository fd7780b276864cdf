/*
 * Builds the Manager page's pack list from DatabaseManager.Instance.Items, one CPItemViewModel per
 * pack, and keeps a filtered copy in FilteredItems for the list to show. Init empties everything
 * and stops when IsLoggedIn is false. Otherwise it fills Items, sets each pack's Tag and Status
 * through UpdateStatus, and ends with ApplyFilter. Setting SelectedItem calls UpdateSelection,
 * which re-checks that pack and derives every text and button flag of the details panel from its
 * download path and status. Setting SelectedFilterId re-runs ApplyFilter, and the constructor
 * publishes the instance through the static Instance.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CloudPackManager.Enums;
using CloudPackManager.Services;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// Backs the Manager page: the signed-in user's free and purchased packs with their local
    /// state, the selected pack's details and buttons, and the news panel.
    /// </summary>
    public class ManagerViewModel : ReactiveObject
    {
        /// <summary>
        /// Holds the most recently constructed instance, so it stays null until the constructor has
        /// run and other classes reach the page state through it.
        /// </summary>
        public static ManagerViewModel Instance;

        /// <summary>
        /// Every listed pack; FilteredItems is rebuilt from it, so rows added or removed here show
        /// in the list only after ApplyFilter runs.
        /// </summary>
        public ObservableCollection<CPItemViewModel> Items { get; } = new ObservableCollection<CPItemViewModel>();
        /// <summary>The Items the list shows through SelectedFilterId: 0 all, 1 purchased, 2 free, 3 localized.</summary>
        public ObservableCollection<CPItemViewModel> FilteredItems { get; } = new ObservableCollection<CPItemViewModel>();

        /// <summary>True while a localize started from this page runs.</summary>
        public bool IsDownloading;

        CPItemViewModel _SelectedItem;
        /// <summary>
        /// UpdateSelection runs after every assignment, including one that leaves the value
        /// unchanged, so re-assigning the same pack refreshes the panel.
        /// </summary>
        public CPItemViewModel SelectedItem { get => _SelectedItem; set { this.RaiseAndSetIfChanged(ref _SelectedItem, value); UpdateSelection(); } }
        bool _IsLoggedIn;
        public bool IsLoggedIn { get => _IsLoggedIn; set => this.RaiseAndSetIfChanged(ref _IsLoggedIn, value); }
        string _SignInState = "Not Logged In!";
        public string SignInState { get => _SignInState; set => this.RaiseAndSetIfChanged(ref _SignInState, value); }
        string _SelectedTitle = "";
        public string SelectedTitle { get => _SelectedTitle; set => this.RaiseAndSetIfChanged(ref _SelectedTitle, value); }
        string _SelectedTitle2 = "";
        public string SelectedTitle2 { get => _SelectedTitle2; set => this.RaiseAndSetIfChanged(ref _SelectedTitle2, value); }
        string _SelectedTitle3 = "";
        public string SelectedTitle3 { get => _SelectedTitle3; set => this.RaiseAndSetIfChanged(ref _SelectedTitle3, value); }
        string _SelectedPath = "";
        public string SelectedPath { get => _SelectedPath; set => this.RaiseAndSetIfChanged(ref _SelectedPath, value); }
        /// <summary>
        /// Initial width only; UpdateSelection sets it back to 240 on every selection.
        /// </summary>
        double _WidthForSelectedPath = 240;
        public double WidthForSelectedPath { get => _WidthForSelectedPath; set => this.RaiseAndSetIfChanged(ref _WidthForSelectedPath, value); }
        string _RemainingState = "";
        public string RemainingState { get => _RemainingState; set => this.RaiseAndSetIfChanged(ref _RemainingState, value); }
        string _DownloadButtonText = "Localize";
        public string DownloadButtonText { get => _DownloadButtonText; set => this.RaiseAndSetIfChanged(ref _DownloadButtonText, value); }
        bool _IsDownloadEnabled;
        public bool IsDownloadEnabled { get => _IsDownloadEnabled; set => this.RaiseAndSetIfChanged(ref _IsDownloadEnabled, value); }
        bool _IsDownloadButtonEnabled;
        public bool IsDownloadButtonEnabled { get => _IsDownloadButtonEnabled; set => this.RaiseAndSetIfChanged(ref _IsDownloadButtonEnabled, value); }
        bool _IsVisibleAvailableSpace;
        public bool IsVisibleAvailableSpace { get => _IsVisibleAvailableSpace; set => this.RaiseAndSetIfChanged(ref _IsVisibleAvailableSpace, value); }
        string _AvailableSpace = "";
        public string AvailableSpace { get => _AvailableSpace; set => this.RaiseAndSetIfChanged(ref _AvailableSpace, value); }
        bool _IsMoveVisible;
        public bool IsMoveVisible { get => _IsMoveVisible; set => this.RaiseAndSetIfChanged(ref _IsMoveVisible, value); }
        bool _IsMoveEnabled;
        public bool IsMoveEnabled { get => _IsMoveEnabled; set => this.RaiseAndSetIfChanged(ref _IsMoveEnabled, value); }
        bool _IsReleaseEnabled;
        public bool IsReleaseEnabled { get => _IsReleaseEnabled; set => this.RaiseAndSetIfChanged(ref _IsReleaseEnabled, value); }
        bool _IsRemoveEnabled;
        public bool IsRemoveEnabled { get => _IsRemoveEnabled; set => this.RaiseAndSetIfChanged(ref _IsRemoveEnabled, value); }
        int _SelectedFilterId;
        /// <summary>
        /// ApplyFilter runs on every assignment, even when the filter number is unchanged.
        /// </summary>
        public int SelectedFilterId { get => _SelectedFilterId; set { this.RaiseAndSetIfChanged(ref _SelectedFilterId, value); ApplyFilter(); } }
        bool _NewsPanelVisible;
        public bool NewsPanelVisible { get => _NewsPanelVisible; set => this.RaiseAndSetIfChanged(ref _NewsPanelVisible, value); }
        string _News_Title = "";
        public string News_Title { get => _News_Title; set => this.RaiseAndSetIfChanged(ref _News_Title, value); }
        string _News_Description = "";
        public string News_Description { get => _News_Description; set => this.RaiseAndSetIfChanged(ref _News_Description, value); }
        /// <summary>
        /// Computed once per instance from Assistant.GetHighlightColor(0) plus a fixed offset, and
        /// not recomputed afterwards.
        /// </summary>
        Color _CheckMarkColor = Color.FromUInt32(Assistant.GetHighlightColor(0) + (uint)4408131);
        public Color CheckMarkColor { get => _CheckMarkColor; set => this.RaiseAndSetIfChanged(ref _CheckMarkColor, value); }

        public ManagerViewModel()
        {
            // A later construction replaces the reference that Instance holds.
            Instance = this;
        }

        /// <summary>Lists the signed-in user's free and purchased packs with their local state.</summary>
        public void Init()
        {
            // Clearing comes first so that a call made while signed out leaves an empty page
            // rather than the previous user's rows.
            RemoveAll();
            if (!IsLoggedIn) return;
            foreach (var cp in DatabaseManager.Instance.Items)
            {
                var item = new CPItemViewModel
                {
                    Id = cp.Id,
                    Title = cp.library_title,
                    ImageUri = Assistant.GetImageIconFullPath(cp.SKU),
                    SourceNames = cp.SKU,
                    Description = cp.short_description,
                    Price = cp.price,
                    Company = cp.company,
                    Library_Title = cp.library_title,
                    Library_Name = cp.library_name,
                    PromoText = cp.promo_text,
                    PacksItem = cp,
                    AddToNewDB = cp.add2newdb
                };
                // The "Add to new database" check box is stored as soon as it changes.
                item.PropertyChanged += (s, e) =>
                {
                    // Other property changes, such as the Tag or IsEnabled writes made elsewhere,
                    // are ignored, so only the check box causes a database write.
                    if (e.PropertyName != nameof(CPItemViewModel.AddToNewDB)) return;
                    // The flag is copied onto the shared pack row before that row is saved.
                    item.PacksItem.add2newdb = item.AddToNewDB;
                    DatabaseManager.Instance.UpdateCPItemInDB(item.PacksItem);
                };
                // Tag and status are set before the row is added, so the list never shows the row
                // without them.
                UpdateStatus(item);
                Items.Add(item);
            }
            // FilteredItems is filled only here, after all rows exist.
            ApplyFilter();
        }

        /// <summary>
        /// Tag and Status of a pack: its purchase date (or Free) while not localized, else its
        /// truncated local path, with the alert picture when Assistant.IsMissing finds the folder
        /// or some of its files missing.
        /// </summary>
        public void UpdateStatus(CPItemViewModel item)
        {
            var cp = item.PacksItem;
            // Status is reset to Normal on each call, so a copy that is complete again clears an
            // earlier alert.
            item.Status = CPItemStatus.Normal;
            // An empty downloadpath means the pack has no local copy.
            if (string.IsNullOrEmpty(cp.downloadpath))
            {
                // Looks the SKU up among the server's purchases. When Purchased_Items is null, the
                // ?. yields null and the tag falls back to Free. A match shows "Purchased: "
                // followed by its date in the machine's short date format.
                var purchased = WPServer.Instance.Purchased_Items?.cloudpacks.Where(x => x.SKU == cp.SKU).FirstOrDefault();
                item.Tag = purchased != null ? "Purchased: " + purchased.date_purchased.ToShortDateString() : "Free";
                item.TagTip = "";
                item.IsVisibleTagImg = false;
                return;
            }
            // Checks the folder against the file count recorded when the pack was localized. Any
            // result other than Normal or LocationMissing is shown as FilesMissing.
            DownloadMissingState state = Assistant.IsMissing(cp.downloadpath, cp.total_file_count, 0.1, 0.7);
            if (state == DownloadMissingState.LocationMissing)
                item.Status = CPItemStatus.LocationMissing;
            else if (state != DownloadMissingState.Normal)
                item.Status = CPItemStatus.FilesMissing;
            item.Tag = "  " + Assistant.TruncatePath(cp.downloadpath);
            // The tooltip carries the full path, prefixed with the kind of problem when there is
            // one, while Tag shows only the shortened path.
            item.TagTip = item.Status == CPItemStatus.Normal ? cp.downloadpath : (item.Status == CPItemStatus.LocationMissing ? "Location Missing: " : "Files Missing: ") + cp.downloadpath;
            // A complete copy gets the status picture and a problem copy gets the alert picture,
            // both shared from MainWindowViewModel.
            item.TagImg = item.Status == CPItemStatus.Normal ? MainWindowViewModel.Instance.StatusImg : MainWindowViewModel.Instance.AlertImg;
            item.IsVisibleTagImg = true;
        }

        /// <summary>
        /// The selected pack's texts and buttons: Localize for a pack without a local copy, Move
        /// and Release for a complete one, Remove for one whose copy is missing.
        /// </summary>
        public void UpdateSelection()
        {
            var item = SelectedItem;
            // The local copy is looked at again whenever a pack is selected.
            if (item != null)
                UpdateStatus(item);
            var cp = item?.PacksItem;
            // local is false when nothing is selected, so every button flag below comes out false
            // for a null SelectedItem.
            bool local = cp != null && !string.IsNullOrEmpty(cp.downloadpath);
            SelectedTitle = item?.Title ?? "";
            SelectedTitle2 = item?.Company ?? "";
            SelectedTitle3 = item?.Description ?? "";
            // Remaining localizes; ManagerView's Localize refuses a pack whose count is zero or
            // less.
            RemainingState = cp?.download_count.ToString() ?? "";
            SelectedPath = local ? cp.downloadpath : "";
            WidthForSelectedPath = 240;
            DownloadButtonText = local ? "Localized" : "Localize";
            // Localize is offered only for a selected pack without a local copy. The button itself
            // also stays disabled while a localize runs.
            IsDownloadEnabled = item != null && !local;
            IsDownloadButtonEnabled = IsDownloadEnabled && !IsDownloading;
            IsVisibleAvailableSpace = IsDownloadEnabled;
            IsMoveVisible = local;
            // Move and Release need a complete copy. Remove covers the opposite case, a recorded
            // path whose folder or files are missing, so the two groups are never enabled
            // together.
            IsMoveEnabled = local && item.Status == CPItemStatus.Normal;
            IsReleaseEnabled = IsMoveEnabled;
            IsRemoveEnabled = local && item.Status != CPItemStatus.Normal;
            // Options is null before sign-in, and Directory.Exists returns false for null, so the
            // panel then shows the hint text instead of a free space figure.
            string path = DatabaseManager.Instance.Options?.default_path;
            AvailableSpace = Directory.Exists(path) ? "Available Space : " + Assistant.GetFreeSpace(path, 1) + " GB" : "No 'Local Path' set on the 'Options Page'";
        }

        /// <summary>
        /// Rebuilds FilteredItems from Items. Filter 1 keeps packs whose Price is not the string
        /// "0", 2 keeps those equal to "0", 3 keeps packs with a local copy, and any other value
        /// keeps all. Because the test compares text, a Price of "0.00" differs from "0" and lands
        /// under filter 1.
        /// </summary>
        void ApplyFilter()
        {
            // Clearing first keeps repeated runs from duplicating rows.
            FilteredItems.Clear();
            foreach (var item in Items.Where(x => SelectedFilterId switch
            {
                1 => x.Price != "0",
                2 => x.Price == "0",
                3 => !string.IsNullOrEmpty(x.PacksItem.downloadpath),
                _ => true
            }))
                FilteredItems.Add(item);
        }

        /// <summary>
        /// Setting SelectedItem to null runs UpdateSelection, which blanks the details panel and
        /// disables its buttons.
        /// </summary>
        public void RemoveAll()
        {
            Items.Clear();
            FilteredItems.Clear();
            SelectedItem = null;
        }

        public void EnableAllCPItems()
        {
            foreach (var item in Items)
                item.IsEnabled = true;
        }

        /// <summary>
        /// Every row with that SKU changes together; an unknown SKU changes nothing.
        /// </summary>
        public void EnableCPItem(string sku)
        {
            foreach (var item in Items.Where(x => x.PacksItem.SKU == sku))
                item.IsEnabled = true;
        }

        public void DisableCPItem(string sku)
        {
            foreach (var item in Items.Where(x => x.PacksItem.SKU == sku))
                item.IsEnabled = false;
        }

        /// <summary>The packs that have a local copy.</summary>
        public IList<CPItemViewModel> GetDownloadedItems()
        {
            // Uses the same test as filter 3, and returns a new list, so later changes to Items do
            // not alter it.
            return Items.Where(x => !string.IsNullOrEmpty(x.PacksItem.downloadpath)).ToList();
        }
    }
}
