using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// Backs the Manager page: the signed-in user's free and purchased packs with their local
    /// state, the selected pack's details and buttons, and the news panel.
    /// </summary>
    public class ManagerViewModel : ReactiveObject
    {
        public static ManagerViewModel Instance;

        public ObservableCollection<CPItemViewModel> Items { get; } = new ObservableCollection<CPItemViewModel>();

        /// <summary>True while a localize started from this page runs.</summary>
        public bool IsDownloading;

        CPItemViewModel _SelectedItem;
        public CPItemViewModel SelectedItem { get => _SelectedItem; set => this.RaiseAndSetIfChanged(ref _SelectedItem, value); }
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
        bool _IsMoveVisible;
        public bool IsMoveVisible { get => _IsMoveVisible; set => this.RaiseAndSetIfChanged(ref _IsMoveVisible, value); }
        bool _IsMoveEnabled;
        public bool IsMoveEnabled { get => _IsMoveEnabled; set => this.RaiseAndSetIfChanged(ref _IsMoveEnabled, value); }
        bool _IsReleaseEnabled;
        public bool IsReleaseEnabled { get => _IsReleaseEnabled; set => this.RaiseAndSetIfChanged(ref _IsReleaseEnabled, value); }
        bool _IsRemoveEnabled;
        public bool IsRemoveEnabled { get => _IsRemoveEnabled; set => this.RaiseAndSetIfChanged(ref _IsRemoveEnabled, value); }
        int _SelectedFilterId;
        public int SelectedFilterId { get => _SelectedFilterId; set => this.RaiseAndSetIfChanged(ref _SelectedFilterId, value); }
        bool _NewsPanelVisible;
        public bool NewsPanelVisible { get => _NewsPanelVisible; set => this.RaiseAndSetIfChanged(ref _NewsPanelVisible, value); }
        string _News_Title = "";
        public string News_Title { get => _News_Title; set => this.RaiseAndSetIfChanged(ref _News_Title, value); }
        string _News_Description = "";
        public string News_Description { get => _News_Description; set => this.RaiseAndSetIfChanged(ref _News_Description, value); }
        Color _CheckMarkColor = Color.FromUInt32(Assistant.GetHighlightColor(0) + (uint)4408131);
        public Color CheckMarkColor { get => _CheckMarkColor; set => this.RaiseAndSetIfChanged(ref _CheckMarkColor, value); }

        public ManagerViewModel()
        {
            Instance = this;
        }

        public void Init()
        {
        }

        public void RemoveAll()
        {
            Items.Clear();
            SelectedItem = null;
        }

        public void EnableAllCPItems()
        {
            foreach (var item in Items)
                item.IsEnabled = true;
        }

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
            return Items.Where(x => !string.IsNullOrEmpty(x.PacksItem.downloadpath)).ToList();
        }
    }
}
