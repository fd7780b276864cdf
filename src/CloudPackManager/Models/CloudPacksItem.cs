/*
 * Holds one pack's catalogue data together with its local download state. The same class is the
 * row type of the CPItems table, while Child_Items lives only in memory. A new item starts with an
 * empty downloadpath and takes its download_count from Assistant.Total_Download_Count at
 * construction. The copy constructor builds a second item with the same field values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace CloudPackManager.Models
{
    /// <summary>
    /// One catalogue row (CloudPacksServer.DownloadItems) and, stored in the user's CPManager.db,
    /// one free or purchased pack with its local state. Child_Items holds the other editions of
    /// the pack and is not stored.
    /// </summary>
    public class CloudPacksItem
    {
        public int Id { get; set; }
        public string SKU { get; set; }
        public string company { get; set; }
        public string library_name { get; set; }
        public string library_title { get; set; }
        public string short_description { get; set; }
        public string price { get; set; }
        public string sale { get; set; }
        public string promo_text { get; set; }
        public string sound_count { get; set; }
        public string format { get; set; }
        public string sample_rate { get; set; }
        public string date_added { get; set; }
        public string has_alt_version { get; set; }
        public string category { get; set; }
        public string keywords { get; set; }
        public string details_short { get; set; }
        public string details_long { get; set; }
        public string emails { get; set; }
        public string splits { get; set; }
        public string stripeID { get; set; }
        public string image_uri { get; set; }
        /// <summary>
        /// Defaults to the empty string, so a freshly built item's path can be passed to string
        /// calls without a null check. Rows loaded from the database replace it with the stored
        /// value, which the column allows to be null.
        /// </summary>
        public string downloadpath { get; set; } = "";
        public int total_file_count { get; set; }
        /// <summary>
        /// Assistant.Total_Download_Count is read each time an item is constructed. A later change
        /// to that count does not reach items that already exist.
        /// </summary>
        public int download_count { get; set; } = Assistant.Total_Download_Count;
        public bool add2newdb { get; set; }

        [NotMapped]
        public ObservableCollection<CloudPacksItem> Child_Items { get; set; } = new ObservableCollection<CloudPacksItem>();

        public CloudPacksItem() { }

        /// <summary>Copies every stored field; the copy gets the same Child_Items collection.</summary>
        public CloudPacksItem(CloudPacksItem other)
        {
            // Id is copied too, so the copy and the original carry the same database key.
            Id = other.Id;
            SKU = other.SKU;
            company = other.company;
            library_name = other.library_name;
            library_title = other.library_title;
            short_description = other.short_description;
            price = other.price;
            sale = other.sale;
            promo_text = other.promo_text;
            sound_count = other.sound_count;
            format = other.format;
            sample_rate = other.sample_rate;
            date_added = other.date_added;
            has_alt_version = other.has_alt_version;
            category = other.category;
            keywords = other.keywords;
            details_short = other.details_short;
            details_long = other.details_long;
            emails = other.emails;
            splits = other.splits;
            stripeID = other.stripeID;
            image_uri = other.image_uri;
            downloadpath = other.downloadpath;
            total_file_count = other.total_file_count;
            download_count = other.download_count;
            add2newdb = other.add2newdb;
            // Only the reference is assigned, so adding to or removing from the copy's Child_Items
            // changes the original's list as well.
            Child_Items = other.Child_Items;
        }
    }
}
