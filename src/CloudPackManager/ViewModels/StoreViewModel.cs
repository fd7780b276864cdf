using System.Collections.ObjectModel;
using Avalonia.Media;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the Store page: the catalogue's packs, the selected one and its buttons.</summary>
    public class StoreViewModel : ReactiveObject
    {
        public static StoreViewModel Instance;

        public ObservableCollection<CPItemViewModel> Items { get; } = new ObservableCollection<CPItemViewModel>();

        CPItemViewModel _SelectedItem;
        public CPItemViewModel SelectedItem { get => _SelectedItem; set => this.RaiseAndSetIfChanged(ref _SelectedItem, value); }
        int _SelectedVersion;
        public int SelectedVersion { get => _SelectedVersion; set => this.RaiseAndSetIfChanged(ref _SelectedVersion, value); }
        string _PlayPreviewButtonText = "Play Preview";
        public string PlayPreviewButtonText { get => _PlayPreviewButtonText; set => this.RaiseAndSetIfChanged(ref _PlayPreviewButtonText, value); }
        string _ViewInElveZoText = "View in ElveZo";
        public string ViewInElveZoText { get => _ViewInElveZoText; set => this.RaiseAndSetIfChanged(ref _ViewInElveZoText, value); }
        IBrush _ViewInElveZoTextColor = Brushes.White;
        public IBrush ViewInElveZoTextColor { get => _ViewInElveZoTextColor; set => this.RaiseAndSetIfChanged(ref _ViewInElveZoTextColor, value); }
        bool _IsEnabledViewInElveZo = true;
        public bool IsEnabledViewInElveZo { get => _IsEnabledViewInElveZo; set => this.RaiseAndSetIfChanged(ref _IsEnabledViewInElveZo, value); }
        string _BuyButtonText = "Buy";
        public string BuyButtonText { get => _BuyButtonText; set => this.RaiseAndSetIfChanged(ref _BuyButtonText, value); }
        bool _IsEnableBuyButton;
        public bool IsEnableBuyButton { get => _IsEnableBuyButton; set => this.RaiseAndSetIfChanged(ref _IsEnableBuyButton, value); }
        string _CartCount = "0";
        public string CartCount { get => _CartCount; set => this.RaiseAndSetIfChanged(ref _CartCount, value); }
        bool _IsVisibleCartCount;
        public bool IsVisibleCartCount { get => _IsVisibleCartCount; set => this.RaiseAndSetIfChanged(ref _IsVisibleCartCount, value); }

        public StoreViewModel()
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
    }
}
