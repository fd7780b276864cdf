/*
 * Lists the store catalogue as CPItemViewModel rows and drives the details panel for the selected
 * one. Init rebuilds Items from CloudPacksServer's free packs, then its retail packs, tagging each
 * with the price from Assistant.GetPrice. Selecting a row sets SelectedVersion from the row's
 * IsVersionB, and every SelectedVersion assignment calls ShowSelected. ShowSelected picks the pack
 * or its first child, fills the texts and image, and decides the buy button's text and whether it
 * is enabled.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CloudPackManager.Models;
using CloudPackManager.Services;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the Store page: the catalogue's packs, the selected one and its buttons.</summary>
    public class StoreViewModel : ReactiveObject
    {
        /// <summary>
        /// Set by the constructor to the latest instance.
        /// </summary>
        public static StoreViewModel Instance;

        public ObservableCollection<CPItemViewModel> Items { get; } = new ObservableCollection<CPItemViewModel>();

        CPItemViewModel _SelectedItem;
        /// <summary>Selecting a pack shows the edition it holds: A, or B where B was chosen (a cart line keeps it).</summary>
        public CPItemViewModel SelectedItem { get => _SelectedItem; set { this.RaiseAndSetIfChanged(ref _SelectedItem, value); SelectedVersion = value?.IsVersionB == true ? 1 : 0; } }
        int _SelectedVersion;
        /// <summary>0 shows the pack itself (edition A), 1 its first child (edition B).</summary>
        public int SelectedVersion { get => _SelectedVersion; set { this.RaiseAndSetIfChanged(ref _SelectedVersion, value); ShowSelected(); } }
        Bitmap _SelectedImage;
        public Bitmap SelectedImage { get => _SelectedImage; set => this.RaiseAndSetIfChanged(ref _SelectedImage, value); }
        string _SelectedTitle = "";
        public string SelectedTitle { get => _SelectedTitle; set => this.RaiseAndSetIfChanged(ref _SelectedTitle, value); }
        string _SelectedTitle2 = "";
        public string SelectedTitle2 { get => _SelectedTitle2; set => this.RaiseAndSetIfChanged(ref _SelectedTitle2, value); }
        string _SelectedTitle3 = "";
        public string SelectedTitle3 { get => _SelectedTitle3; set => this.RaiseAndSetIfChanged(ref _SelectedTitle3, value); }
        bool _IsVisibleVersion;
        public bool IsVisibleVersion { get => _IsVisibleVersion; set => this.RaiseAndSetIfChanged(ref _IsVisibleVersion, value); }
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

        /// <summary>Lists the catalogue's free packs, then its retail ones; a sale in its window shows its price.</summary>
        public void Init()
        {
            // Clearing first, which also drops the selection, keeps a second Init from duplicating
            // rows.
            RemoveAll();
            // When Items is null the page stays empty, and Free_Items and Retail_Items are not
            // read.
            if (CloudPacksServer.Instance.Items == null)
                return;

            // Free packs come first, then retail ones, each list in its own order.
            foreach (var item in CloudPacksServer.Instance.Free_Items.Concat(CloudPacksServer.Instance.Retail_Items))
            {
                string price = Assistant.GetPrice(item);
                Items.Add(new CPItemViewModel
                {
                    Id = item.Id,
                    Title = item.library_name,
                    ImageUri = Assistant.GetImageIconFullPath(item.SKU),
                    SourceNames = item.SKU,
                    Description = item.short_description,
                    Price = price,
                    Tag = price == "0" ? "FREE" : price != item.price ? "SALE $" + price + " (was $" + item.price + ")" : "$" + price,
                    Company = item.company,
                    Library_Title = item.library_title,
                    Library_Name = item.library_name,
                    Other = "",
                    PacksItem = item,
                    PromoText = item.promo_text
                });
            }
        }

        /// <summary>
        /// Shows the selected edition and its buttons: a free or owned pack can't be bought, and one in
        /// the cart shows its price as OnAddToCart leaves it.
        /// </summary>
        void ShowSelected()
        {
            // The link texts and colour are reset on every call, before the null check, so
            // clearing the selection still restores them.
            PlayPreviewButtonText = "Play Preview";
            ViewInElveZoText = "View in ElveZo";
            ViewInElveZoTextColor = Brushes.White;
            IsEnabledViewInElveZo = true;
            if (SelectedItem == null)
                return;

            // The edition switch shows only for packs with at least one child.
            IsVisibleVersion = SelectedItem.PacksItem.Child_Items.Count > 0;
            // Asking for B on a pack without children falls back to A. The choice is stored on the
            // row, so selecting that row again restores the same edition.
            SelectedItem.IsVersionB = SelectedVersion == 1 && IsVisibleVersion;
            CloudPacksItem pack = SelectedItem.IsVersionB ? SelectedItem.PacksItem.Child_Items[0] : SelectedItem.PacksItem;
            string price = Assistant.GetPrice(pack);
            SelectedImage = Assistant.GetImage(pack.SKU);
            SelectedTitle = pack.library_title;
            SelectedTitle2 = pack.company + "  |  " + pack.sound_count + " sounds  |  " + pack.format + " " + pack.sample_rate;
            SelectedTitle3 = pack.details_long;

            // The button starts disabled, and only the final branch enables it.
            IsEnableBuyButton = false;
            // The checks run in order: free, already bought (only while signed in), already in the
            // cart, and otherwise buyable. For example, a priced pack that is both bought and in
            // the cart shows Purchased.
            if (price == "0")
                BuyButtonText = "Free";
            else if (WPServer.Instance.IsSignIn && WPServer.Instance.Purchased_Items?.cloudpacks.Any(x => x.SKU == pack.SKU) == true)
                BuyButtonText = "Purchased";
            else if (CartViewModel.Instance?.Items.Any(x => x.PacksItem.SKU == SelectedItem.PacksItem.SKU) == true)
                BuyButtonText = "Price $" + price;
            else
            {
                BuyButtonText = "Buy $" + price;
                IsEnableBuyButton = true;
            }
        }

        public void RemoveAll()
        {
            Items.Clear();
            // Setting SelectedItem to null also sets SelectedVersion to 0, which runs
            // ShowSelected.
            SelectedItem = null;
        }
    }
}
