/*
 * Gives the app one shared entry point to three SQLite stores: a settings database in the working
 * folder, a per-user database of cloud pack items and options, and a sound database opened on
 * demand. The settings and user stores are created and migrated on first use, and their failures
 * are logged rather than thrown. The item methods, option saving and CreateSoundDBContext let
 * exceptions reach the caller. Item SKUs are stored encrypted with the current server token's id,
 * so every lookup encrypts the plain SKU first and every read decrypts it. CreateUserDB must run
 * before the item and option methods; only GetPurchasedItems tolerates its absence, returning an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Data;
using CloudPackManager.Models;
using CloudPackManager.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Avalonia;

namespace CloudPackManager.Services
{
    public class DatabaseManager
    {
        static DatabaseManager _inst;
        /// <summary>
        /// Created on the first read of Instance. The public constructor still allows separate
        /// instances, which share none of this instance state.
        /// </summary>
        public static DatabaseManager Instance
        {
            get
            {
                if (_inst == null) _inst = new DatabaseManager();
                return _inst;
            }
        }

        /// <summary>
        /// In-memory copy of the user's options. CreateUserDB always leaves it non-null, and
        /// UpdateUserOptionData writes it back to the database.
        /// </summary>
        public UserOptionModel Options;

        /// <summary>
        /// Filled by CreateSoundDBContext with a snapshot of the sound rows; rows added to the
        /// database later don't appear here.
        /// </summary>
        public ObservableCollection<SoundModel> SoundItems;

        /// <summary>
        /// Long-lived sound context, replaced on each CreateSoundDBContext call; EncryptDatabase
        /// opens its own short-lived contexts instead.
        /// </summary>
        private CPDbContext CPDbContext;
        private LMDbContext LMDbContext;
        private SettingContext SettingContext;

        /// <summary>
        /// Each read runs a fresh query and decryption pass over all items.
        /// </summary>
        public IList<CloudPacksItem> Items { get { return GetPurchasedItems(); } }

        public DatabaseManager()
        {
        }

        public void CreateSettingDB()
        {
            try
            {
                // The settings file lives in the working folder shared by all users, unlike the
                // per-user file created in CreateUserDB.
                string dbPath = Path.Combine(Assistant.GetWorkingPath(), "Settings.db");

                SettingContext = new SettingContext(dbPath);
                if (SettingContext != null)
                {
                    // Migrate creates the file if needed and applies any pending migrations.
                    SettingContext.Database.Migrate();
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        public void CreateUserDB(string user_id)
        {
            try
            {
                // The file goes under the folder for the current server token's id, so that token
                // must be set before this runs.
                string dbPath = Path.Combine(Assistant.GetUserPath(WPServer.Instance.Token.id), "CPManager.db");

                LMDbContext = new LMDbContext(dbPath);
                if (LMDbContext != null)
                {
                    LMDbContext.Database.Migrate();
                }

                // The row with the highest id is taken as the current options;
                // UpdateUserOptionData writes to that same row.
                this.Options = LMDbContext.Options.OrderBy(b => b.id).LastOrDefault();

                if (Options == null)
                    Options = new UserOptionModel() { default_path = "", skip_wf_cache = false, is_start_auto = true};
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }

            // Repeats the default so Options is non-null even when the database step threw before
            // Options was assigned.
            if (Options == null)
                Options = new UserOptionModel() { default_path = "", skip_wf_cache = false, is_start_auto = true };
        }

        public SettingModel GetSettingData()
        {
            // Settings are opened lazily here, so callers need not call CreateSettingDB first.
            if (SettingContext == null)
                CreateSettingDB();

            try
            {
                // Only the row with the highest Id is read; other rows are ignored here.
                var item = SettingContext.Settings.OrderBy(b => b.Id).LastOrDefault();
                if (item != null)
                {
                    // Returns a copy with the password decrypted. Passing false for the check flag
                    // means the stored value needs no "Encrypted -" prefix, matching how
                    // UpdateSettingsTable stores it. If decryption fails, Decrypt hands back the
                    // stored text unchanged.
                    return new SettingModel()
                    {
                        Signed_In = item.Signed_In,
                        Id = item.Id,
                        User_Id = item.User_Id,
                        Last_User = item.Last_User,
                        Password = item.Password.Decrypt("CPM_SETTINGS_KEY_PLACEHOLDER", false),
                        Last_Download_Path = item.Last_Download_Path,
                        Last_Theme_Color = item.Last_Theme_Color
                    };
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }

            // Null means either no settings row exists or a failure occurred, which has already
            // been logged.
            return null;
        }

        public int UpdateSettingsTable(SettingModel setting)
        {
            int nReturn = 0;
            try
            {
                // Replaces rather than edits: an existing row for this user is deleted and saved
                // first, then a fresh row is added. SettingContext must already exist through
                // CreateSettingDB or GetSettingData; otherwise the exception is logged and 0 is
                // returned.
                var info = SettingContext.Settings.Where(x => x.User_Id == setting.User_Id).FirstOrDefault();
                if (info != null)
                {
                    SettingContext.Remove(info);
                    nReturn = SettingContext.SaveChanges();
                }

                SettingContext.Add(new SettingModel()
                {
                    User_Id = setting.User_Id,
                    Signed_In = setting.Signed_In,
                    Last_User = setting.Last_User,
                    Password = setting.Password.Encrypt("CPM_SETTINGS_KEY_PLACEHOLDER"),
                    Last_Download_Path = setting.Last_Download_Path,
                    Last_Theme_Color = setting.Last_Theme_Color
                });
                // The result counts only this final save, so replacing an existing row returns 1
                // from the insert, not 2.
                nReturn = SettingContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return nReturn;
        }

        public IList<CloudPacksItem> GetPurchasedItems()
        {
            // Without a user database there is nothing to list, so an empty list is returned
            // rather than null.
            if (this.LMDbContext != null)
            {
                var query = LMDbContext.CPItems.OrderByDescending(b => b.Id);
                if (query != null)
                {
                    List<CloudPacksItem> items = new List<CloudPacksItem>();
                    foreach(var item in query)
                    {
                        CloudPacksItem cp = new CloudPacksItem(item);
                        string sku = cp.SKU;
                        // Stored SKUs carry no "Encrypted -" prefix, so the prefix check is turned
                        // off. The token id must be the same one used when the item was added.
                        cp.SKU = Encryption.Decrypt(sku, WPServer.Instance.Token.id, false);

                        // An item is kept when the server's purchased list contains its SKU, or
                        // when its price is anything but "1". An item priced "1" therefore shows
                        // only once the server lists it as purchased. If Purchased_Items is null,
                        // only the price test applies.
                        var pur_item = WPServer.Instance.Purchased_Items?.cloudpacks.Where(x => x.SKU == cp.SKU).FirstOrDefault();
                        if (pur_item != null || item.price != "1")
                        {
                            items.Add(cp);
                        }
                    }

                    return items;
                }
            }
            
            return new List<CloudPacksItem>();
        }

        public IList<CloudPacksItem> GetAllItems()
        {
            // Same decryption as GetPurchasedItems, without the purchase filter. Unlike it, this
            // throws if CreateUserDB has not set up the user context.
            var query = LMDbContext.CPItems.OrderByDescending(b => b.Id);
            if (query != null)
            {
                List<CloudPacksItem> items = new List<CloudPacksItem>();
                foreach (var item in query)
                {
                    CloudPacksItem cp = new CloudPacksItem(item);
                    string sku = cp.SKU;
                    cp.SKU = Encryption.Decrypt(sku, WPServer.Instance.Token.id, false);

                    items.Add(cp);
                }

                return items;
            }
            return null;
        }

        public int AddCPItemToDB(CloudPacksItem item)
        {
            // Encrypt trims the SKU and derives its IV from the password, so the same SKU and
            // token id always give the same cipher text. That is what lets the encrypted value be
            // matched with an equality query.
            string sku = Encryption.Encrypt(item.SKU, WPServer.Instance.Token.id);
            var query = LMDbContext.CPItems.Where(x => x.SKU == sku).FirstOrDefault();
            // An existing SKU returns 1, the same count a successful single insert yields.
            if (query != null)
                return 1;

            // A copy is stored so the caller's item keeps its plain SKU.
            CloudPacksItem local_item = new CloudPacksItem(item);
            local_item.SKU = sku;
            LMDbContext.Add(local_item);
            return LMDbContext.SaveChanges();
        }

        public int RemoveCPItemFromDB(CloudPacksItem item)
        {
            string sku = Encryption.Encrypt(item.SKU, WPServer.Instance.Token.id);
            var query = LMDbContext.CPItems.Where(x => x.SKU == sku).FirstOrDefault();
            // A missing item also returns 1, matching the count of a successful delete.
            if (query == null)
                return 1;

            LMDbContext.Remove(query);
            return LMDbContext.SaveChanges();
        }

        public int UpdateCPItemInDB(CloudPacksItem newitem)
        {
            string sku = Encryption.Encrypt(newitem.SKU, WPServer.Instance.Token.id);
            var query = LMDbContext.CPItems.Where(x => x.SKU == sku).FirstOrDefault();
            // Unlike add and remove, a missing item returns 0 here.
            if (query == null)
                return 0;

            // Only these five fields are copied; all other columns keep their stored values.
            query.add2newdb = newitem.add2newdb;
            query.downloadpath = newitem.downloadpath;
            query.image_uri = newitem.image_uri;
            query.total_file_count = newitem.total_file_count;
            query.download_count = newitem.download_count;

            return LMDbContext.SaveChanges();
        }

        public bool CreateSoundDBContext(string connection)
        {
            // Each call replaces the sound context and reloads SoundItems from the file at the
            // given path.
            this.CPDbContext = new CPDbContext(connection);
            if (this.CPDbContext != null)
            {
                this.CPDbContext.Database.EnsureCreated();
                this.CPDbContext.Database.Migrate();
                // All sound rows are loaded at once. Exceptions from opening, migrating or reading
                // propagate to the caller.
                var items = this.CPDbContext.sound.ToList();
                if (items != null)
                {
                    SoundItems = new ObservableCollection<SoundModel>(items);
                    return true;
                }
            }

            return false;
        }

        public bool UpdateUserOptionData()
        {
            // Targets the same newest row that CreateUserDB read; a new row is added only when the
            // table is empty.
            var options = LMDbContext.Options.OrderBy(b => b.id).LastOrDefault();
            if(options != null)
            {
                options.default_path = Options.default_path;
                options.skip_wf_cache = Options.skip_wf_cache;
                options.is_start_auto = Options.is_start_auto;
            }
            else
            {
                options = new UserOptionModel()
                {
                    default_path = Options.default_path,
                    skip_wf_cache = Options.skip_wf_cache,
                    is_start_auto = Options.is_start_auto
                };
                LMDbContext.Options.Add(options);
            }

            LMDbContext.SaveChanges();
            // True whenever SaveChanges does not throw; a failure raises an exception instead.
            return true;
        }

        public bool EncryptDatabase(string fullPath)
        {
            try
            {
                // The key is the token id, or the demo password in demo mode. With neither there
                // is nothing to encrypt with, so false is returned.
                string passwd = WPServer.Instance.Token?.id;
                if (MainWindowViewModel.Instance.IsDemoMode)
                    passwd = MainWindowViewModel.Instance.PasswordForDemoMode;

                if (passwd == null || passwd == string.Empty)
                    return false;

                // A separate context is opened and disposed here, leaving the long-lived sound
                // context untouched.
                using var CPDbContext = new CPDbContext(fullPath);
                if (CPDbContext != null)
                {
                    CPDbContext.Database.EnsureCreated();
                    CPDbContext.Database.Migrate();
                    var items = CPDbContext.sound.ToList();
                    foreach (var item in items)
                    {
                        // Rows whose path already starts with "Encrypted" are skipped, so running
                        // this twice doesn't encrypt twice. The "Encrypted - " prefix is what
                        // Decrypt strips before decoding.
                        if (item.path.StartsWith("Encrypted") == false)
                        {
                            item.path = "Encrypted - " + item.path.Encrypt(passwd);
                            item.folder = "Encrypted - " + item.folder.Encrypt(passwd);
                        }
                    }

                    CPDbContext.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Same conversion with an explicit password. It skips EnsureCreated and Migrate, so the
        /// file must already hold the sound table.
        /// </summary>
        public bool EncryptDatabase(string fullPath, string password)
        {
            try
            {
                using var CPDbContext = new CPDbContext(fullPath);
                if (CPDbContext != null)
                {
                    var items = CPDbContext.sound.ToList();
                    foreach (var item in items)
                    {
                        if (item.path.StartsWith("Encrypted") == false)
                        {
                            item.path = "Encrypted - " + item.path.Encrypt(password);
                            item.folder = "Encrypted - " + item.folder.Encrypt(password);
                        }
                    }

                    CPDbContext.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return false;
        }
    }
}
