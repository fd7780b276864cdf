/*
 * Drives the admin page. Selecting a user looks up that user's purchase record by id in
 * All_Purchased_Item and rebuilds PurchasedItems from the priced store metadata of each SKU.
 * Selecting one of those items then copies its download count and quantity into bound text fields.
 * Callers must fill All_Purchased_Item before selecting a user, and must select a user before
 * selecting an item. The constructor publishes the view model through the static Instance.
 */
using Avalonia.Input;
using CloudPackManager.Models;
using CloudPackManager.Services;
using DynamicData;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CloudPackManager.ViewModels
{
    public class AdminViewModel : ReactiveUI.ReactiveObject
    {

        /// <summary>
        /// Set by the constructor, so it points to the most recently created AdminViewModel.
        /// </summary>
        public static AdminViewModel Instance;

        /// <summary>
        /// Per-user purchase records keyed by id. The selection setters search this list with a
        /// linear lookup on each change.
        /// </summary>
        public List<PurchasedItemList> All_Purchased_Item = new List<PurchasedItemList>();
        public List<PurchasedItemList> All_Users = new List<PurchasedItemList>();
        private UserModel _SelectedUser;
        /// <summary>
        /// The quantity and count fields are strings because they bind to text inputs. Both add
        /// fields start with defaults of "1" and "0".
        /// </summary>
        string _add_quantity = "1";
        string _quantity = "";
        string _dl_count = "";
        string _search_txt = "";
        string _search_man = "";
        string _account_id = "";
        string _dl_count_for_add = "0";
        private ObservableCollection<UserModel> _Users = new ObservableCollection<UserModel>();

        public string add_quantity
        {
            get { return _add_quantity; }
            set { this.RaiseAndSetIfChanged(ref _add_quantity, value); }
        }
        public string quantity
        {
            get { return _quantity; }
            set { this.RaiseAndSetIfChanged(ref _quantity, value); }
        }
        public string dl_count
        {
            get { return _dl_count; }
            set { this.RaiseAndSetIfChanged(ref _dl_count, value); }
        }
        public string search_txt
        {
            get { return _search_txt; }
            set { this.RaiseAndSetIfChanged(ref _search_txt, value);}
        }
        public string search_man
        {
            get { return _search_man; }
            set { this.RaiseAndSetIfChanged(ref _search_man, value); }
        }
        public string account_id { 
            get { return _account_id; }
            set { this.RaiseAndSetIfChanged(ref _account_id, value); }
        }
        public string dl_count_for_add
        {
            get { return _dl_count_for_add; }
            set { this.RaiseAndSetIfChanged(ref _dl_count_for_add, value); }
        }

        public ObservableCollection<UserModel> Users
        {
            get => _Users;
            set => this.RaiseAndSetIfChanged(ref _Users, value);
        }
        /// <summary>
        /// Setting a non-null user clears both item lists and rebuilds the purchased list. Setting
        /// null raises the change but leaves both lists as they were.
        /// </summary>
        public UserModel SelectedUser
        {
            get => _SelectedUser;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedUser, value);

                if (value != null)
                {
                    PurchasedItems.Clear();
                    UnPurchasedItems.Clear();
                    
                    UserModel sel_user = value;
                    if (sel_user != null) 
                    {
                        // Only the first record with a matching id is used. If no record matches,
                        // PurchasedItems stays empty.
                        PurchasedItemList info = All_Purchased_Item.Where(x => x.id == sel_user.id).FirstOrDefault();
                        
                        if (info != null)
                        {
                            foreach(var item in info.cloudpacks) 
                            {
                                // Looks up the store metadata by SKU, because the purchase record
                                // carries only the SKU, count and quantity.
                                CloudPacksItem meta = CloudPacksServer.Instance.FindItem(item.SKU);
                                float this_price = 0;
                                // A pack appears only if its metadata exists and its price parses
                                // to a positive float. For example, "9.99" is listed, while "0", a
                                // null price or unparsable text skips the pack.
                                if (meta != null && meta.price != null && float.TryParse(meta.price, out this_price) && this_price > 0)
                                {
                                    PurchasedItems.Add(NewListItem(meta));
                                }
                            }
                        }
                        // Passes an empty filter to UpdateUnPurchasedList once the purchased list
                        // is built. This runs even when the user has no purchase record.
                        UpdateUnPurchasedList("");
                    }
                }
            }
        }

        private ObservableCollection<CPItemViewModel> _PurchasedItems;
        /// <summary>
        /// The getter creates the collection on first read, so bindings and Clear() never see null.
        /// The setter replaces the collection and raises the change.
        /// </summary>
        public ObservableCollection<CPItemViewModel> PurchasedItems
        {
            get
            {
                if (_PurchasedItems == null)
                    _PurchasedItems = new ObservableCollection<CPItemViewModel>();
                return _PurchasedItems;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _PurchasedItems, value);
            }
        }

        CPItemViewModel _SelectedPItem;
        /// <summary>
        /// Selecting a purchased item copies its stored download count and quantity, as strings,
        /// into dl_count and quantity for editing.
        /// </summary>
        public CPItemViewModel SelectedPItem
        {
            get => _SelectedPItem;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedPItem, value);
                if (value != null)
                {
                    CPItemViewModel sel_item = value;
                    if (sel_item != null)
                    {
                        // This requires SelectedUser to be set. An item can only be selected from
                        // a list that a user selection filled.
                        int user_id = SelectedUser.id;

                        PurchasedItemList info = All_Purchased_Item.Where(x => x.id == user_id).FirstOrDefault();
                        if (info != null)
                        {
                            // The item is matched by SKU within the user's record. If no record or
                            // no SKU matches, dl_count and quantity keep their previous values.
                            PurchasedItem item = info.cloudpacks.Where(x => x.SKU == sel_item.PacksItem.SKU).FirstOrDefault();
                            if (item != null)
                            {
                                dl_count = item.dl_count.ToString();
                                quantity = item.quantity.ToString();
                            }
                        }
                    }
                }
            }
        }

        private ObservableCollection<CPItemViewModel> _UnPurchasedItems;
        public ObservableCollection<CPItemViewModel> UnPurchasedItems
        {
            get
            {
                if (_UnPurchasedItems == null)
                    _UnPurchasedItems = new ObservableCollection<CPItemViewModel>();
                return _UnPurchasedItems;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _UnPurchasedItems, value);
            }
        }

        /// <summary>
        /// This is a plain auto-property, so changes to it raise no property-change notification.
        /// </summary>
        public CPItemViewModel SelectedUPItem { get; set; }
        public AdminViewModel()
        {
            Instance = this;
        }
        /// <summary>
        /// The list entry of a pack for both Admin lists: the display fields are copied from the
        /// metadata, and PacksItem keeps the metadata itself so that SelectedPItem can match by SKU.
        /// </summary>
        private static CPItemViewModel NewListItem(CloudPacksItem meta)
        {
            return new CPItemViewModel
            {
                Id = meta.Id,
                Title = meta.library_name,
                ImageUri = meta.image_uri,
                SourceNames = meta.SKU,
                Description = meta.short_description,
                Price = meta.price,
                Tag = meta.company,
                Company = meta.company,
                Library_Title = meta.library_title,
                AddToNewDB = false,
                Other = "",
                PacksItem = meta,
                PromoText = meta.promo_text,
                Library_Name = meta.library_name
            };
        }
        /// <summary>
        /// Rebuilds UnPurchasedItems from the catalogue: the priced packs (the same rule as the
        /// purchased list) that are not in the selected user's record and whose manufacturer or
        /// name contains the filter, ignoring case. An empty filter lists them all.
        /// </summary>
        public void UpdateUnPurchasedList(string filter) 
        {
            UnPurchasedItems.Clear();

            PurchasedItemList info = All_Purchased_Item.Where(x => x.id == SelectedUser?.id).FirstOrDefault();

            foreach (CloudPacksItem meta in CloudPacksServer.Instance.GetAllItems())
            {
                float this_price = 0;
                if (meta.price != null && float.TryParse(meta.price, out this_price) && this_price > 0
                    && (info == null || !info.cloudpacks.Any(x => x.SKU == meta.SKU))
                    && (meta.company + " " + meta.library_name).ToLower().Contains(filter.ToLower()))
                {
                    UnPurchasedItems.Add(NewListItem(meta));
                }
            }
        }
        /// <summary>
        /// Rebuilds Users from All_Users, keeping the users whose id, name or email (as the list
        /// shows them) contain the filter, ignoring case.
        /// </summary>
        public void UpdateUsersList(string filter)
        {
            Users.Clear();
            foreach (var info in All_Users)
            {
                var user = new UserModel { id = info.id, email = info.email, name = info.name };
                if (user.ToString().ToLower().Contains(filter.ToLower()))
                    Users.Add(user);
            }
        }

    }
}
