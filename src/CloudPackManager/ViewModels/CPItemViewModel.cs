using Avalonia.Media.Imaging;
using CloudPackManager.Enums;
using CloudPackManager.Models;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// A pack as the Store, Cart, Manager and Admin lists show it. PacksItem is the catalogue or
    /// database item behind it; the other members are its display texts and state.
    /// </summary>
    public class CPItemViewModel : ReactiveObject
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string ImageUri { get; set; }
        public string SourceNames { get; set; }
        public string Description { get; set; }
        public string Price { get; set; }
        public string Company { get; set; }
        public string Library_Title { get; set; }
        public string Library_Name { get; set; }
        public string Other { get; set; }
        public string PromoText { get; set; }
        public CloudPacksItem PacksItem { get; set; }
        public bool IsVersionB { get; set; }

        /// <summary>The picture at ImageUri, or the default picture when it can't be read.</summary>
        public Bitmap Image
        {
            get
            {
                try { return new Bitmap(ImageUri); }
                catch { return new Bitmap(Assistant.GetDefaultImagePath()); }
            }
        }

        string _Tag;
        public string Tag { get => _Tag; set => this.RaiseAndSetIfChanged(ref _Tag, value); }
        string _TagTip;
        public string TagTip { get => _TagTip; set => this.RaiseAndSetIfChanged(ref _TagTip, value); }
        Bitmap _TagImg;
        public Bitmap TagImg { get => _TagImg; set => this.RaiseAndSetIfChanged(ref _TagImg, value); }
        bool _IsVisibleTagImg;
        public bool IsVisibleTagImg { get => _IsVisibleTagImg; set => this.RaiseAndSetIfChanged(ref _IsVisibleTagImg, value); }
        CPItemStatus _Status = CPItemStatus.Normal;
        public CPItemStatus Status { get => _Status; set => this.RaiseAndSetIfChanged(ref _Status, value); }
        bool _AddToNewDB;
        public bool AddToNewDB { get => _AddToNewDB; set => this.RaiseAndSetIfChanged(ref _AddToNewDB, value); }
        /// <summary>False while the host already holds the pack, so it can't be added again.</summary>
        bool _IsEnabled = true;
        public bool IsEnabled { get => _IsEnabled; set => this.RaiseAndSetIfChanged(ref _IsEnabled, value); }
    }
}
