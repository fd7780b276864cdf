/*
 * Fetches the tab-separated catalogue, turns each row into a CloudPacksItem, and keeps only priced
 * items that either have no complete sale window or whose window covers the current time. It then
 * groups variant editions under a parent item and stores the result in the shared Items
 * collection. Most other members read Items, so DownloadItems (usually through Init) must run
 * before them, and they look only at parents and their Child_Items. The remaining methods build
 * remote addresses as base + name + "/" + name + extension and copy remote files into local
 * folders. Most of them skip files already present, and on failure they log the error and return
 * an empty string or false.
 */
using Avalonia.Threading;
using CloudPackManager.Models;
using CloudPackManager.ViewModels;
using Avalonia;
using MonoMac.AppKit;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.ServiceModel.Syndication;
using SkiaSharp;

namespace CloudPackManager.Services
{
    public class CloudPacksServer
    {
        /// <summary>
        /// Process-wide instance that the rest of the client uses; Items and SaleItems live on it,
        /// so every caller sees the same catalogue.
        /// </summary>
        public static CloudPacksServer Instance = new CloudPacksServer();
        public string BaseUrl => DBUrl;
        /// <summary>
        /// Catalogue list: text whose first line holds tab-separated column names and whose later
        /// lines hold one item each.
        /// </summary>
        static readonly string PacksUrl = Environment.GetEnvironmentVariable("CPM_PACKS_URL") ?? "https://packs.example/";
        private static readonly string CPItemsListUrl_new = PacksUrl + "_CloudPackList.tsv";
        /// <summary>
        /// Folder holding one icon per SKU prefix, stored on the server as prefix.png.
        /// </summary>
        private static readonly string IconUrl_new = PacksUrl + "_Icons/";
        /// <summary>
        /// Root under which each item has a folder named after it, holding files named after it
        /// with different extensions.
        /// </summary>
        static readonly string DBUrl = PacksUrl;
        static readonly string NewsUrl = PacksUrl + "_RSS/2020.85.xml";
        /// <summary>
        /// Single archive of all icons and images, unpacked into the working folder by
        /// DownloadImageZipFromCloudPacks.
        /// </summary>
        static readonly string ImageUrl = PacksUrl + "_Icons/_Icons_Images.zip";
        /// <summary>
        /// Zipped master database; DownloadMasterDB expects it to unpack to a file named master.db.
        /// </summary>
        static readonly string MasterDBUrl = PacksUrl + "_MasterDB.zip";
        /// <summary>
        /// Null until a DownloadItems call parses rows; holds only parent items, and each further
        /// edition sits in its parent's Child_Items.
        /// </summary>
        public ObservableCollection<CloudPacksItem> Items;
        /// <summary>
        /// Items whose sale window covered the moment DownloadItems read them, with their start and
        /// end times.
        /// </summary>
        public List<SaleItem> SaleItems = new List<SaleItem>();
        /// <summary>
        /// When set, attached to the WebClient in DownloadFileFromCloudPacks so the caller is told
        /// when that download ends.
        /// </summary>
        public AsyncCompletedEventHandler DownloadCompleted;
        /// <summary>
        /// Price is compared as text, so only the exact string "0" counts as free and "0.00" lands
        /// in Retail_Items; both build a new collection on each read, include parents only, and
        /// throw if Items is null.
        /// </summary>
        public ObservableCollection<CloudPacksItem> Free_Items => new ObservableCollection<CloudPacksItem>((Items.Where(x => x.price == "0")).ToArray());
        public ObservableCollection<CloudPacksItem> Retail_Items => new ObservableCollection<CloudPacksItem>((Items.Where(x => x.price != "0")).ToArray());
        /// <summary>
        /// Empties the existing collection in place, so views bound to it see it clear; SaleItems
        /// is left as it is until the next catalogue is read.
        /// </summary>
        public void RemoveAll()
        {
            if (Items != null)
                Items.Clear();
        }
        /// <summary>
        /// Returns false when no catalogue has ever been parsed or it has no kept rows; if an
        /// earlier fetch succeeded and this one fails, Items still holds the old list and this
        /// returns true.
        /// </summary>
        public bool Init()
        {
            DownloadItems();
            if (Items == null || Items.Count() == 0)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Example: name "ABC-001" and ext ".wav" give the base followed by "ABC-001/ABC-001.wav".
        /// </summary>
        public string MakeUrl(string name, string ext)
        {
            return DBUrl + name + "/" + name + ext;
        }
        /// <summary>
        /// Flattens the catalogue into each parent followed by only its first child, so any later
        /// children are not returned; throws if Items is null.
        /// </summary>
        public IList<CloudPacksItem> GetAllItems()
        {
            var retValue = new List<CloudPacksItem>();

            foreach (var item in Items)
            {
                retValue.Add(item);
                if (item.Child_Items.Count > 0)
                    retValue.Add(item.Child_Items[0]);

            }
            return retValue;
        }
        /// <summary>
        /// Searches parents first, then only the first child of each parent; returns null when
        /// Items is null or nothing matches.
        /// </summary>
        public CloudPacksItem FindItem(string sku)
        {
            if (Items == null)
                return null;

            var item = Items.Where(x => x.SKU == sku).FirstOrDefault();
            
            if (item == null)
            {
                foreach (var citem in Items)
                {
                    if (citem.Child_Items.Count > 0 && citem.Child_Items[0].SKU == sku)
                    {
                        item = citem.Child_Items[0];
                        break;
                    }
                }
            }

            return item;
        }
        /// <summary>
        /// With isdownload false, this only returns the remote address; otherwise it downloads once
        /// into the temp folder and returns the local path, or an empty string on failure.
        /// </summary>
        public string DownloadWavFromCloudPacks(string name, bool isdownload = false)
        {
            string path = DBUrl + name + "/" + name + ".wav";
            if (!isdownload)
                return path;

            string fullPath = System.IO.Path.Combine(Assistant.GetTempPath(), name + ".wav");

            try
            {
                // A file already present under this name is reused without comparing it to the
                // server copy.
                if (!File.Exists(fullPath))
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(new Uri(path), fullPath);
                    }
                }

                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Always fetches a fresh copy into the signed-in user's database folder, named by
        /// Encryption.Encrypt of dbName with the token id and made file-safe by
        /// ReplaceInvalidChars; the file is encrypted in place before its path is returned.
        /// </summary>
        public string DownloadDBFromCloudPacks(string dbName)
        {
            string path = DBUrl + dbName + "/" + dbName + ".db";
            string targetName = Assistant.ReplaceInvalidChars(Encryption.Encrypt(dbName, WPServer.Instance.Token.id));
            string fullPath = System.IO.Path.Combine(Assistant.GetDatabasePath(WPServer.Instance.Token.id), targetName + ".db");

            try
            {
                // The earlier copy is removed first, so a failed download returns an empty string
                // instead of an old file.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(path), fullPath);
                }

                if (File.Exists(fullPath))
                {
                    // If encryption fails, the plain download is deleted, so this path only ever
                    // holds a file that EncryptDatabase accepted.
                    if (DatabaseManager.Instance.EncryptDatabase(fullPath))
                        return fullPath;
                    else
                        File.Delete(fullPath);
                }
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns true without downloading when master.db in the working folder was created less
        /// than 7 days ago. Otherwise it downloads the archive to a temp file and unpacks it into
        /// the temp folder. The extracted master.db is moved to a second temp name, encrypted
        /// there, and moved to master_new.db in the working folder, leaving master.db as it was.
        /// </summary>
        public bool DownloadMasterDB()
        {
            string tmpFullPath = Path.GetTempFileName();
            string newName = System.IO.Path.Combine(Assistant.GetWorkingPath(), "master_new.db");
            string tmpExtractedDB = System.IO.Path.Combine(Path.GetTempPath(), "master.db");
            string tmpExtractedDBCpy = Path.GetTempFileName();

            string fullPath = System.IO.Path.Combine(Assistant.GetWorkingPath(), "master.db");
            try
            {
                if(File.Exists(fullPath))
                {
                    FileInfo fileInfo = new FileInfo(fullPath);
                    var createTime = fileInfo.CreationTime;
                    // Age comes from the creation time; for example, a file created 6.5 days ago
                    // returns true here, and one created 8 days ago is fetched again.
                    if ((DateTime.Now - createTime).TotalDays < 7)
                        return true;
                }

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(MasterDBUrl), tmpFullPath);


                    if (File.Exists(tmpFullPath))
                    {
                        // The final true overwrites files already in the temp folder, such as a
                        // master.db left from an earlier run.
                        System.IO.Compression.ZipFile.ExtractToDirectory(tmpFullPath, Path.GetTempPath(), true);

                        if (File.Exists(tmpExtractedDB))
                        {
                            // Moves the extracted file onto the unique name from GetTempFileName,
                            // replacing the empty file that call created.
                            File.Move(tmpExtractedDB, tmpExtractedDBCpy, true);
                        }

                        // The downloaded archive is removed once unpacked.
                        File.Delete(tmpFullPath);
                    }

                    if (File.Exists(tmpExtractedDBCpy))
                    {
                        // Encryption only runs when DatabaseManager already has an instance.
                        if (DatabaseManager.Instance != null)
                        {
                            DatabaseManager.Instance.EncryptDatabase(tmpExtractedDBCpy, "MASTER_DB_KEY_PLACEHOLDER");
                        }
                        // The previous master_new.db is cleared before the new copy is moved into
                        // its place.
                        if (File.Exists(newName))
                            File.Delete(newName);
                        File.Move(tmpExtractedDBCpy, newName, true);
                        File.Delete(tmpExtractedDBCpy);
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Generic download of fullUrl to fullPath, skipped when fullPath already exists; returns
        /// the path, or an empty string after logging a failure.
        /// </summary>
        public string DownloadFileFromUri(string fullUrl, string fullPath)
        {
            try
            {
                if (!File.Exists(fullPath))
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(new Uri(fullUrl), fullPath);
                    }
                }

                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return "";
        }
        /// <summary>
        /// Fetches an item's archive from base + name + "/" + name + ".zip" to the path the caller
        /// chooses, reusing an existing file of that name.
        /// </summary>
        public string DownloadZipFromCloudPacks(string name, string fullPath)
        {
            string path = DBUrl + name + "/" + name + ".zip";
            try
            {
                if (!File.Exists(fullPath))
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(new Uri(path), fullPath);
                    }
                }

                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Downloads the combined archive when refresh is requested, when the image or icon folder
        /// is missing, or when they hold fewer than 350 images or 20 icons. It then unpacks the
        /// archive into the working folder and deletes it. The returned path names the archive that
        /// was just deleted, so it only tells the caller whether a fresh archive was unpacked.
        /// </summary>
        public string DownloadImageZipFromCloudPacks(bool refresh = false)
        {
            string path = Path.Combine(Assistant.GetWorkingPath(), "_Icons_Images.zip");
            string web = ImageUrl;
            try
            {
                if (refresh == true || !Directory.Exists(Assistant.GetImageFolderPath()) || !Directory.Exists(Assistant.GetIconFolderPath()) 
                    || Directory.GetFiles(Assistant.GetImageFolderPath()).Length < 350 || Directory.GetFiles(Assistant.GetIconFolderPath()).Length < 20)
                {
                    using (var client = new WebClient())
                    {
                        // Caching is switched off, so a refresh receives the current archive and
                        // not a stored copy.
                        client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                        client.Headers.Add("Cache-Control", "no-cache");
                        client.Headers.Add("max-age", "0");
                        client.DownloadFile(new Uri(web), path);

                    }
                }

                // When both folders are already full, nothing is fetched and this returns an empty
                // string, the same value a failure gives.
                if (File.Exists(path))
                {
                    // Extraction overwrites existing files; the archive's own folder layout
                    // decides where icons and images land.
                    System.IO.Compression.ZipFile.ExtractToDirectory(path, Path.GetDirectoryName(path), true);
                    File.Delete(path);
                    return path;
                }        
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Agreement is recorded only by the saved .rtf file, so deleting it withdraws agreement
        /// for every SKU with the same prefix before the first hyphen; any error is ignored.
        /// </summary>
        public void DontAgreeOnEULA(string sku)
        {
            try
            {
                string[] splits = sku.Split('-');
                if (splits == null || splits.Length == 0)
                    return;

                // Example: "ABC-001C" gives "ABC", so "ABC-001" and "ABC-002" share ABC.rtf; a SKU
                // without a hyphen uses the whole SKU.
                string name = splits[0];
                string fullPath = System.IO.Path.Combine(Assistant.GetEULAPath(WPServer.Instance.Token.id), name + ".rtf");
                File.Delete(fullPath);
            }
            catch { }
        }
        /// <summary>
        /// True when the licence file for the SKU's prefix exists in the signed-in user's licence
        /// folder.
        /// </summary>
        public bool IsAgreeOnEULA(string sku)
        {
            string[] splits = sku.Split('-');
            if (splits == null || splits.Length == 0)
                return false;

            string name = splits[0];
            string fullPath = System.IO.Path.Combine(Assistant.GetEULAPath(WPServer.Instance.Token.id), name + ".rtf");
            return File.Exists(fullPath);
        }

        /// <summary>
        /// Downloading the licence is what marks it as agreed, because IsAgreeOnEULA only checks
        /// that this same file exists.
        /// </summary>
        public string DownloadEULAFromCloudPacks(string name)
        {
            string path = PacksUrl + "_EULA/" + name + ".rtf";
            string fullPath = System.IO.Path.Combine(Assistant.GetEULAPath(WPServer.Instance.Token.id), name + ".rtf");
            try
            {
                if (!File.Exists(fullPath))
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(new Uri(path), fullPath);
                    }
                }

                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(name + ".rtf" + " --- " + exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Downloads asynchronously from base + name + "/" + name + extension to dest/other_name +
        /// extension. The download is registered with the main view model's cancellation token and
        /// client, so the window can stop it. A cancel reaches the caller as
        /// OperationCanceledException, and other errors pass through to the caller.
        /// </summary>
        public async Task<string> DownloadFileFromCloudPacks(string name, string extension, string dest, string other_name)
        {
            string path = DBUrl + name + "/" + name + extension;
            string fullPath = System.IO.Path.Combine(dest, other_name + extension);
            
            try
            {
                using var wb = new WebClient();
                CancellationToken ct = MainWindowViewModel.Instance.FileDownloadCancel.Token;
                // Cancelling the shared token calls CancelAsync on this client, until this download ends.
                using var registration = ct.Register(wb.CancelAsync);
                var task = wb.DownloadFileTaskAsync(new Uri(path), fullPath);
                if (DownloadCompleted != null)
                    wb.DownloadFileCompleted += DownloadCompleted;
                // Exposed so the main view model can reach the running client directly.
                MainWindowViewModel.Instance.FileDownloadClient = wb;
                await task;
            }
            catch (WebException webExcep) when (webExcep.Message == "The request was aborted: The request was canceled.")
            {
                // A cancel is recognised only by this exact exception message text.
                Assistant.LogToFile(name + extension + " --- " + webExcep.Message);
                throw new OperationCanceledException();
            }
            catch (TaskCanceledException)
            {
                // A cancel reported by the task itself is turned into the same exception type.
                throw new OperationCanceledException();
            }
            // Reached only after the awaited download has finished.
            return fullPath;
        }

        /// <summary>
        /// Treats two SKUs as editions of one library when they are equal. They also match when
        /// both have the same length and prefix before the first hyphen, the parts after it are
        /// longer than 3 characters, and the SKUs differ only in their last character. Example:
        /// "ABC-0001" and "ABC-000C" match, while "ABC-001" and "ABC-00C" do not, because
        /// 3-character parts must be identical.
        /// </summary>
        bool IsEqualSKU(string sku1, string sku2)
        {
            if (sku1.Equals(sku2))
                return true;
            if (sku1.Length != sku2.Length)
                return false;

            int hyphenPos1 = sku1.IndexOf('-') + 1;
            int hyphenPos2 = sku2.IndexOf('-') + 1;

            // A SKU with no hyphen makes IndexOf give 0 here, and Substring then throws unless the
            // two SKUs were already equal.
            string first1 = sku1.Substring(0, hyphenPos1 - 1);
            string first2 = sku2.Substring(0, hyphenPos2 - 1);

            if (!first1.Equals(first2))
                return false;

            string last1 = sku1.Substring(hyphenPos1, sku1.Length - hyphenPos1);
            string last2 = sku2.Substring(hyphenPos2, sku2.Length - hyphenPos2);

            if (last1.Length != last2.Length)
                return false;

            if(last1.Equals(last2))
                return true;

            // Parts of 3 characters or fewer must match exactly.
            if (last1.Length <= 3)
                return false;

            // compare except last char
            string second1 = sku1.Substring(0, sku1.Length - 1);
            string second2 = sku2.Substring(0, sku2.Length - 1);

            if (second1.Equals(second2))
                return true;

            return false;
        }

        /// <summary>
        /// Keeps catalogue order: the first item of each matching group becomes a parent and later
        /// matches go into its Child_Items. Each item is compared only with parents kept so far and
        /// joins the first one IsEqualSKU accepts, so children never become parents of other items.
        /// </summary>
        ObservableCollection<CloudPacksItem> MergeItems(ObservableCollection<CloudPacksItem> items)
        {
            ObservableCollection<CloudPacksItem> res = new ObservableCollection<CloudPacksItem>();
            foreach (var item in items)
            {
                var parent = res.Where(x => IsEqualSKU(x.SKU, item.SKU)).FirstOrDefault();
                if (parent == null)
                {
                    res.Add(item);
                }
                else
                {
                    parent.Child_Items.Add(item);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the item's stripeID, or else the first non-empty stripeID among parent items
        /// with the same prefix before the first hyphen, or an empty string; for example, "ABC-002"
        /// without one can take it from "ABC-001".
        /// </summary>
        public string GetManufactorIDFromSKU(string sku)
        {
            var retVal = string.Empty;
            var exist_item = FindItem(sku);
            if (exist_item != null && exist_item.stripeID != null && exist_item.stripeID != string.Empty)
            {
                retVal = exist_item.stripeID;
            }
            else
            {
                if (retVal == string.Empty && Items != null)
                {
                    foreach (var ex_item in Items.Where(x => x.SKU.Split('-')[0] == sku.Split('-')[0]).ToList())
                    {
                        if (ex_item.stripeID != null && ex_item.stripeID != string.Empty)
                        {
                            retVal = ex_item.stripeID;
                            break;
                        }
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// Loads the feed at url, or the packs host's news feed when url is empty. DTDs are ignored
        /// rather than processed, so a feed with a DOCTYPE still loads; any failure is logged and
        /// gives null.
        /// </summary>
        public SyndicationFeed DownloadNews(string url)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                using (var reader = XmlReader.Create(string.IsNullOrEmpty(url) ? NewsUrl : url, settings))
                {
                    return SyndicationFeed.Load(reader);
                }
            }
            catch(Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
            return null;
        }
        /// <summary>
        /// Locks on the instance so two refreshes run one after the other. The catalogue is fetched
        /// with caching off, and each row with a price becomes an item, subject to its sale window.
        /// The items are grouped by MergeItems into Items. If the fetch fails, returns empty text
        /// or the parse throws, Items keeps its previous value.
        /// </summary>
        public IEnumerable<CloudPacksItem> DownloadItems()
        {
            lock (this)
            {
                ObservableCollection<CloudPacksItem> collection = new ObservableCollection<CloudPacksItem>();
                string defaultImagePath = Assistant.GetDefaultImagePath();
                string fullPath = System.IO.Path.Combine(Assistant.GetWorkingPath(), "_CloudPackList.tsv");
                string tsvData = "";
                try
                {
                    try
                    {
                        using (var client = new WebClient())
                        {
                            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                            client.Headers.Add("Cache-Control", "no-cache");
                            client.Headers.Add("max-age", "0");
                            tsvData = client.DownloadString(new Uri(CPItemsListUrl_new));
                        }
                    }
                    catch (Exception exc)
                    {
                        Assistant.LogToFile(exc.Message);
                    }
                    // Empty text here means the fetch failed, so parsing is skipped and the old
                    // Items is returned.
                    if (tsvData != string.Empty)
                    {
                        var dt = ReadItemsFromString(tsvData);
                        // This catalogue's sale windows replace the ones read before.
                        SaleItems.Clear();
                        // Ids follow row order among parsed rows, starting at 1, and dropped rows
                        // still use up a number; for example, if row 2 has no price, the next kept
                        // item gets Id 3.
                        int rowNo = 1;
                        foreach (DataRow r in dt.Rows)
                        {
                            CloudPacksItem item = new CloudPacksItem();
                            item.Id = rowNo++;
                            string tSale = "";
                            string eSale = "";
                            foreach (DataColumn col in dt.Columns)
                            {
                                string val = r[col.ColumnName] as string;
                                // The first column is always read as the SKU whatever its header;
                                // other columns match by exact header, except any header
                                // containing date_added, and unknown headers are ignored.
                                if (col.ColumnName == "SKU" || col.Ordinal == 0)
                                    item.SKU = val;
                                else if (col.ColumnName == "company")
                                    item.company = val;
                                else if (col.ColumnName == "library_name")
                                    item.library_name = val;
                                else if (col.ColumnName == "short_description")
                                    item.short_description = val;
                                else if (col.ColumnName == "library_title")
                                    item.library_title = val;
                                else if (col.ColumnName == "price")
                                    item.price = val;
                                else if (col.ColumnName == "promo_text")
                                    item.promo_text = val;
                                else if (col.ColumnName == "sound_count")
                                    item.sound_count = val;
                                else if (col.ColumnName == "format")
                                    item.format = val;
                                else if (col.ColumnName == "sample_rate")
                                    item.sample_rate = val;
                                else if (col.ColumnName.Contains("date_added"))
                                    item.date_added = val;
                                else if (col.ColumnName == "has_alt_version")
                                    item.has_alt_version = val;
                                else if (col.ColumnName == "category")
                                    item.category = val;
                                else if (col.ColumnName == "keywords")
                                    item.keywords = val;
                                else if (col.ColumnName == "details_short")
                                    item.details_short = val;
                                else if (col.ColumnName == "details_long")
                                    item.details_long = val;
                                else if (col.ColumnName == "email")
                                    item.emails = val;
                                else if (col.ColumnName == "split")
                                    item.splits = val;
                                else if (col.ColumnName == "sale")
                                    item.sale = val;
                                else if (col.ColumnName == "stripeID")
                                    item.stripeID = val;
                                else if (col.ColumnName == "sale_start_date")
                                    tSale = val; // StartDate
                                else if (col.ColumnName == "sale_end_date")
                                    eSale = val; // EndDate
                            }
                            // Rows with no price are dropped entirely and never reach SaleItems.
                            if (item.price != null && item.price != string.Empty)
                            {

                                item.image_uri = defaultImagePath;

                                // Set to true when the item is kept: either it lacks a complete
                                // sale window, or the current time lies inside it.
                                bool isKept = false;
                                DateTime tSaleDate, eSaleDate;
                                // Only both dates present count as a window; with one or both
                                // missing, the item is kept and no SaleItem is recorded.
                                if (tSale != string.Empty && eSale != string.Empty)
                                {
                                    tSaleDate = Assistant.ConvertDateTime(tSale);
                                    eSaleDate = Assistant.ConvertDateTime(eSale);
                                    // Both bounds are inclusive; an item whose window ended
                                    // earlier or starts later is left out of the catalogue.
                                    if (tSaleDate <= DateTime.Now && eSaleDate >= DateTime.Now)
                                    {
                                        SaleItems.Add(new SaleItem() { SKU = item.SKU, sale_start_date = tSaleDate, sale_end_date = eSaleDate });
                                        isKept = true;
                                    }
                                }
                                else
                                {
                                    isKept = true;
                                }
                                if (isKept == true)
                                    collection.Add(item);
                            }
                        }

                        // Grouping runs after filtering, so a dropped edition never becomes a
                        // parent or a child.
                        Items = MergeItems(collection);
                    }
                }
                catch (Exception exc)
                {
                    Assistant.LogToFile(exc.Message);
                }

                // Returned inside the lock; it is the previous list, or null, when this fetch
                // produced nothing.
                return Items;
            }
        }

        /// <summary>
        /// Saves each free parent item through DatabaseManager; free children are not stored, and
        /// nothing happens before the catalogue is loaded.
        /// </summary>
        public void StoreFreeCPToDB()
        {
            if (Items == null)
                return;

            foreach (var item in Items)
            {
                if (item.price == "0")
                {
                    DatabaseManager.Instance.AddCPItemToDB(item);
                }
            }
        }

        /// <summary>
        /// Checks every parent and child, using the part of the SKU after the first hyphen. A
        /// picture is fetched when that part is "000", or when it does not end in "C" and the price
        /// is above zero. Pictures are stored under getHashData of the SKU, and image_uri is set to
        /// that path even if the download failed. Example: "ABC-000" always qualifies, "ABC-001" at
        /// 9.99 qualifies, and "ABC-001C" or a free "ABC-001" keep the default image.
        /// </summary>
        public void DownloadImages()
        {
            try
            {

                if (Items == null)
                    return;

                foreach (var cpItem in Items)
                {
                    float price;
                    // A price that does not parse counts as 0, so such an item qualifies only
                    // through "000".
                    if (!float.TryParse(cpItem.price, out price))
                        price = 0;
                    // A SKU with no hyphen throws here; the outer catch logs it and the remaining
                    // items are skipped.
                    string lastSku = cpItem.SKU.Split('-')[1];
                    if (lastSku == "000" || (lastSku != "000" && price > 0 && !lastSku.EndsWith("C"))) 
                    {
                        string sku = cpItem.SKU;
                        string path = DBUrl + sku + "/" + sku + ".png";
                        // The local name is getHashData of the SKU, so anything looking for the
                        // picture must hash the SKU the same way.
                        string fullPath = System.IO.Path.Combine(Assistant.GetImageFolderPath(), Encryption.getHashData(sku) + ".png");
                        try
                        {
                            // A picture already on disk is reused, so images change only after the
                            // file is deleted or the folder is refreshed from the archive.
                            if (!File.Exists(fullPath))
                            {
                                using (WebClient client = new WebClient())
                                {
                                    client.DownloadFile(new Uri(path), fullPath);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            Assistant.LogToFile(sku + ".png" + " --- " + exc.Message);
                        }

                        cpItem.image_uri = fullPath;
                    }

                    // Children use the same rule and naming, so each edition can carry its own
                    // picture.
                    if (cpItem.Child_Items.Count > 0)
                    {
                        foreach (var pItem in cpItem.Child_Items)
                        {
                            float chPrice;
                            if (!float.TryParse(pItem.price, out chPrice))
                                chPrice = 0;
                            string lastChildSku = pItem.SKU.Split('-')[1];
                            if (lastChildSku == "000" || (lastChildSku != "000" && chPrice > 0 && !lastChildSku.EndsWith("C")))
                            {
                                string sku_p = pItem.SKU;
                                string path_p = DBUrl + sku_p + "/" + sku_p + ".png";
                                string fullPath_p = System.IO.Path.Combine(Assistant.GetImageFolderPath(), Encryption.getHashData(sku_p) + ".png");
                                try
                                {
                                    if (!File.Exists(fullPath_p))
                                    {
                                        using (WebClient client = new WebClient())
                                        {
                                            client.DownloadFile(new Uri(path_p), fullPath_p);
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Assistant.LogToFile(sku_p + ".png" + " --- " + exc.Message);
                                }
                                pItem.image_uri = fullPath_p;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Assistant.LogToFile(exc.Message);
            }
        }

        /// <summary>
        /// Fetches one icon per SKU prefix, named after the prefix on the server and after
        /// getHashData of the prefix locally. Icons already present are skipped, so editions with
        /// the same prefix share one file and download it once. One WebClient serves every request,
        /// and each failure is ignored so the loop carries on.
        /// </summary>
        public void DownloadIcons()
        {
            if (Items == null)
                return;

            string iconPath = Assistant.GetIconFolderPath();
            using (WebClient client = new WebClient())
            {
                foreach (var item in Items)
                {
                    try
                    {
                        string first_sku = item.SKU.Split('-')[0];
                        string iconFilename = first_sku + ".png";
                        string iconFullPath = System.IO.Path.Combine(iconPath, Encryption.getHashData(first_sku.Split('-')[0]) + ".png");
                        if (!File.Exists(iconFullPath))
                        {
                            client.DownloadFile(IconUrl_new + iconFilename, iconFullPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Same parser as ReadItemsFromString, but reads its lines from a file, where ReadAllLines
        /// accepts either line-ending style.
        /// </summary>
        DataTable ReadItemsFromFile(string filePath)
        {
            var dt = new DataTable();
            var lines = System.IO.File.ReadAllLines(filePath);
            int rowNo = 0;
            string[] columns = null;
            foreach (var line in lines)
            {
                string[] fields;
                if (rowNo == 0)
                {
                    columns = line.Split('\t');
                    foreach (var column in columns)
                    {
                        dt.Columns.Add(column);
                    }
                }
                else
                {
                    try
                    {
                        fields = line.Split('\t');
                        if(columns.Length == fields.Length)
                            dt.Rows.Add(fields);
                    }
                    catch(Exception)
                    {
                        continue;
                    }
                }
                rowNo++;
            }

            return dt;
        }
        /// <summary>
        /// The first line gives the column names; each later line becomes a row only when it has
        /// exactly as many tab-separated fields as there are columns, so blank or malformed lines
        /// are skipped without notice.
        /// </summary>
        DataTable ReadItemsFromString(string tsvData)
        {
            var dt = new DataTable();
            // Line ends of either style are made the system's own before the split, as ReadAllLines
            // accepts either.
            var lines = tsvData.ReplaceLineEndings().Split(Environment.NewLine);
            int rowNo = 0;
            string[] columns = null;
            foreach (var line in lines)
            {
                string[] fields;
                if (rowNo == 0)
                {
                    columns = line.Split('\t');
                    foreach (var column in columns)
                    {
                        // A repeated header name makes Add throw; DownloadItems logs it and leaves
                        // Items unchanged.
                        dt.Columns.Add(column);
                    }
                }
                else
                {
                    try
                    {
                        fields = line.Split('\t');
                        // Example: with 20 columns, a line with 19 or 21 fields is skipped and not
                        // counted as a row.
                        if (columns.Length == fields.Length)
                            dt.Rows.Add(fields);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
                rowNo++;
            }

            return dt;
        }
    }
}
