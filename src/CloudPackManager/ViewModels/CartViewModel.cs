using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the Cart page: the packs added from the Store, each once.</summary>
    public class CartViewModel : ReactiveObject
    {
        public static CartViewModel Instance;

        public ObservableCollection<CPItemViewModel> Items { get; } = new ObservableCollection<CPItemViewModel>();

        public CartViewModel()
        {
            Instance = this;
        }

        /// <summary>False when the pack is already in the cart.</summary>
        public bool AddItem(CPItemViewModel item)
        {
            if (Items.Any(x => x.PacksItem.SKU == item.PacksItem.SKU))
                return false;
            Items.Add(item);
            return true;
        }

        public CPItemViewModel GetItemFromName(string name)
        {
            return Items.FirstOrDefault(x => x.Library_Name == name);
        }

        public void OnPropertyChanged()
        {
            this.RaisePropertyChanged(nameof(Items));
        }
    }
}
