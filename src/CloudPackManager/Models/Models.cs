using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CloudPackManager.Models
{
    /// <summary>A pack whose sale window covered the time the catalogue was read.</summary>
    public class SaleItem
    {
        public string SKU { get; set; }
        public DateTime sale_start_date { get; set; }
        public DateTime sale_end_date { get; set; }
    }

    /// <summary>A row of the Settings table in Settings.db: the last sign-in and theme.</summary>
    public class SettingModel
    {
        public int Id { get; set; }
        public string User_Id { get; set; }
        public bool Signed_In { get; set; }
        public string Last_User { get; set; }
        public string Password { get; set; }
        public string Last_Download_Path { get; set; }
        public string Last_Theme_Color { get; set; }
    }

    /// <summary>A row of the Options table in the user's CPManager.db.</summary>
    public class UserOptionModel
    {
        public int id { get; set; }
        public string default_path { get; set; }
        public bool skip_wf_cache { get; set; }
        public bool is_start_auto { get; set; }
    }

    /// <summary>A row of the sound table in a pack's .db file.</summary>
    public class SoundModel
    {
        [Key]
        public int id { get; set; }
        public string path { get; set; }
        public string folder { get; set; }
        public string filename { get; set; }
    }

    /// <summary>The store's answer to gettoken and getcardinfo.</summary>
    public class SignInInfo
    {
        public string id { get; set; }
        public string username { get; set; }
        public string email { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string business_name { get; set; }
        public string nonce { get; set; }
        public List<CardToken> tokens { get; set; } = new List<CardToken>();
        public string vat_number { get; set; }
    }

    /// <summary>A card saved in the user's store account: its payment source token and last digits.</summary>
    public class CardToken
    {
        public string token { get; set; }
        public string last4 { get; set; }
        public string brand { get; set; }
        public string exp { get; set; }
    }

    /// <summary>The store's answer to cloudpacks_g: a user's purchased packs.</summary>
    public class PurchasedItemList
    {
        public int id { get; set; }
        public string email { get; set; }
        public string name { get; set; }
        public List<PurchasedItem> cloudpacks { get; set; } = new List<PurchasedItem>();
    }

    public class PurchasedItem
    {
        public string SKU { get; set; }
        public int dl_count { get; set; }
        public DateTime date_purchased { get; set; }
        public string price { get; set; }
        public string oder_id { get; set; }
        public int quantity { get; set; }
    }

    /// <summary>The mail account's credentials from getmailjetmetadata.</summary>
    public class MailjetModel
    {
        public string u { get; set; }
        public string p { get; set; }
    }

    public class NewsModel
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A user on the Admin page.</summary>
    public class UserModel
    {
        public int id { get; set; }
        public string email { get; set; }
        public string name { get; set; }
        public override string ToString() => id + " " + name + " <" + email + ">";
    }

    /// <summary>A button of a custom message box; its Name is what the box returns.</summary>
    public class ButtonDefinition
    {
        public string Name { get; set; }
    }
}
