/*
 * Talks to a store web API over HTTP to sign in, record and fetch purchases, and pull encrypted
 * account metadata, keeping the sign-in state on one shared instance. Every request is a GET built
 * from the base address plus query parameters. Each call waits for the response, logs it, and
 * judges success by searching the body for marker words such as "error", "nouser" or "Missing!!!".
 * SignIn stores the token whose nonce GetNonce appends to later calls, and SyncDBWithOnlineDB uses
 * GetPurchasedItmes to bring the local database in line with the server's purchase list.
 * Exceptions are caught and logged to file, and the method returns false, null or an empty value.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Avalonia.Threading;
using CloudPackManager.Models;
using Newtonsoft.Json;
using ReactiveUI;
using Convert = System.Convert;

namespace CloudPackManager.Services
{
    public class WPServer
    {
        /// <summary>
        /// Read once when the type is initialized; setting the CPM_STORE_URL environment variable
        /// replaces the built-in default, and every endpoint is formed by appending a path to this
        /// value.
        /// </summary>
        static readonly string StoreUrl = Environment.GetEnvironmentVariable("CPM_STORE_URL") ?? "https://www.packstore.example/index.php/wp-json";
        private static readonly string url = StoreUrl + "/cp";
        private static readonly string old_url = StoreUrl + "/license";

        /// <summary>
        /// Shared instance; Token, IsSignIn and Purchased_Items live on it, so all callers going
        /// through Instance see one sign-in state.
        /// </summary>
        public static WPServer Instance = new WPServer();

        /// <summary>
        /// A single client is reused for every request this class makes.
        /// </summary>
        private System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient();

        /// <summary>
        /// Set by SignIn and cleared by Logout. While it is set, SignIn returns it without
        /// contacting the server, and GetCardInfo overwrites its tokens field.
        /// </summary>
        public SignInInfo Token = null;
        public bool IsSignIn = false;

        /// <summary>
        /// Holds the last list fetched by GetPurchasedItmes; InformPurchasedItem appends to it when
        /// the user id matches.
        /// </summary>
        public PurchasedItemList Purchased_Items = null;
        public string LastError = "";


        /// <summary>
        /// Each purchased SKU either updates the download count of the matching database entry or,
        /// if there is none, is looked up in the CloudPacksServer catalog and added. Then every
        /// database item whose price is not "0" and is absent from the purchase list is removed.
        /// Example: the server lists A and B, and the database holds A, a paid C and a free D. A's
        /// count is updated, B is added if the catalog knows it, C is removed and D is kept.
        /// </summary>
        public void SyncDBWithOnlineDB(string user_id)
        {
            var purchased_items = GetPurchasedItmes(user_id);
            if (purchased_items != null)
            {
                if (purchased_items.cloudpacks != null)
                {
                    // A failed fetch, a null list or an empty list skips both passes, so the
                    // database is left untouched.
                    if (purchased_items.cloudpacks.Count > 0)
                    {
                        foreach (var item in purchased_items.cloudpacks)
                        {
                            // The first database item with a matching SKU is used.
                            var db_item = DatabaseManager.Instance.GetAllItems().Where(x => x.SKU == item.SKU).FirstOrDefault();
                            if (db_item != null)
                            {
                                db_item.download_count = item.dl_count;
                                DatabaseManager.Instance.UpdateCPItemInDB(db_item);
                            }
                            else
                            {
                                // A SKU that the catalog cannot find is skipped without being
                                // added.
                                var cpItem = CloudPacksServer.Instance.FindItem(item.SKU);
                                if (cpItem != null)
                                {
                                    cpItem.download_count = item.dl_count;
                                    DatabaseManager.Instance.AddCPItemToDB(cpItem);
                                }
                            }
                        }

                        // Remove Old Item from DB -- Not Purchased
                        foreach (var item in DatabaseManager.Instance.GetAllItems())
                        {
                            // Price is compared as text, so only an exact "0" counts as free, and
                            // those items stay even when not purchased.
                            if (item.price != "0")
                            {
                                var purchase = purchased_items.cloudpacks.Where(x => x.SKU == item.SKU).FirstOrDefault();
                                if (purchase == null)
                                {
                                    DatabaseManager.Instance.RemoveCPItemFromDB(item);
                                }
                            }
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Before sign-in this yields an empty string, so requests then carry an empty nonce
        /// parameter.
        /// </summary>
        public string GetNonce()
        {
            if (Token == null)
                return "";

            return Token.nonce;
        }

        /// <summary>
        /// Sends user, SKU and download count to the p4 endpoint. Returns true only when the body
        /// contains neither "error" nor "nouser".
        /// </summary>
        public bool UpdateDownloadPath(string user_id, string sku, string dl_path, string dl_count, string tf_count)
        {
            try
            {
                var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dl_path ?? ""));

                var uri = new Uri($"{url}/cloudpacks_p4?user_id={user_id}&SKU={sku}&dl_count={dl_count}&nonce=" + GetNonce());

                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log(result);

                // A plain substring match on the whole response, so any body containing either
                // word counts as a failure.
                if(!result.Contains("error") && !result.Contains("nouser"))
                {
                    return true;
                }
                else
                {
                    LastError = "";
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// After the server accepts the purchase, a local entry is appended to the cached list if
        /// that list belongs to the same user, compared as strings. The entry's download count
        /// comes from Assistant.Total_Download_Count and its date is the current time, so
        /// Purchased_Items reflects the purchase without a refetch.
        /// </summary>
        public bool InformPurchasedItem(string user_id, string sku, string price, string order_id, string date, int quantity = 1)
        {
            try
            {
                var uri = new Uri($"{url}/cloudpacks_p?user_id={user_id}&SKU={sku}&price={price}&order_id={order_id}&date={date}&quantity={quantity}&nonce=" + GetNonce());
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log(result);

                if (!result.Contains("error") && !result.Contains("nouser"))
                {
                    if (Purchased_Items != null)
                    {
                        if (Purchased_Items.id.ToString() == user_id)
                        {
                            Purchased_Items.cloudpacks.Add(new PurchasedItem()
                            {
                                SKU = sku,
                                dl_count = Assistant.Total_Download_Count,
                                date_purchased = DateTime.Now,
                                price = price,
                                oder_id = order_id,
                                quantity = quantity
                            });
                        }
                    }
                    
                    return true;
                }
                else
                {
                    LastError = "";
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Deserializes the response into the Purchased_Items cache and returns it. On a marker
        /// word or an exception it returns null and leaves the previous cache as it was.
        /// </summary>
        public PurchasedItemList GetPurchasedItmes(string user_id)
        {
            try
            {
                var uri = new Uri($"{url}/cloudpacks_g?user_id={user_id}&nonce=" + GetNonce());
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log(result);

                if (!result.Contains("error") && !result.Contains("nouser"))
                {
                    Purchased_Items = JsonConvert.DeserializeObject<PurchasedItemList>(result);
                    return Purchased_Items;
                }
                else
                {
                    LastError = "";
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Succeeds when the body has neither "Missing!!!" nor "nouser". It copies the returned
        /// tokens into the current Token, so a prior sign-in is needed.
        /// </summary>
        public SignInInfo GetCardInfo(string id)
        {
            try
            {
                var uri = new Uri($"{url}/getcardinfo?user_id={id}&nonce=" + GetNonce());
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log("Card info response received.");

                if (!result.Contains("Missing!!!") && !result.Contains("nouser"))
                {
                    var info = JsonConvert.DeserializeObject<SignInInfo>(result);
                    Token.tokens = info.tokens;
                    return info;
                }
                else
                {
                    LastError = "";
                }
                return null;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Email and password are URL-encoded into the query. Any response without "Missing!!!" is
        /// deserialized into Token, and a response with it sets a user-facing message in LastError.
        /// </summary>
        public SignInInfo SignIn(string email, string password)
        {
            if (Token != null)
            {
                IsSignIn = true;
                return Token;
            }

            try
            {
                var uri = new Uri($"{url}/gettoken?username={HttpUtility.UrlEncode(email)}&password={HttpUtility.UrlEncode(password)}");
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log("Sign-in response received.");

                if (!result.Contains("Missing!!!"))
                {
                    Token = JsonConvert.DeserializeObject<SignInInfo>(result);
                    IsSignIn = true;
                    return Token;
                }
                else
                {
                    LastError = "This Email/Pass does NOT exist in our System! Are you sure it's correct?";
                }
                return null;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Needs Token to be set, since its id goes into the query. Returns an empty string on
        /// "nouser" or any exception, and LastError is not touched here.
        /// </summary>
        public string GetSTMetadata()
        {
            try
            {
                var uri = new Uri($"{url}/getstmetadata?user_id={Token.id}&nonce=" + GetNonce());
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log("Payment metadata response received.");

                if (!result.Contains("nouser"))
                {
                    
                    // Strips the JSON string quoting and escapes before decrypting. Example: the
                    // body "abc\/def" in quotes becomes abc/def, which is then prefixed with
                    // "Encrypted - " and decrypted with Assistant.GetNeededKey.
                    var metda = result.Replace(@"\", "").Replace("\"","");
                    return Encryption.Decrypt("Encrypted - " + metda, Assistant.GetNeededKey(), true);
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Follows the same pattern as GetSTMetadata, but decrypts the u and p fields separately
        /// after deserializing. On failure it returns a model with empty u and p rather than null.
        /// </summary>
        public MailjetModel GetMailjetMetadata()
        {
            try
            {
                var uri = new Uri($"{url}/getmailjetmetadata?user_id={Token.id}&nonce=" + GetNonce());
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log("Mail metadata response received.");

                if (!result.Contains("nouser"))
                {

                    var mj = JsonConvert.DeserializeObject<MailjetModel>(result);
                    mj.u = Encryption.Decrypt("Encrypted - " + mj.u, Assistant.GetNeededKey(), true);
                    mj.p = Encryption.Decrypt("Encrypted - " + mj.p, Assistant.GetNeededKey(), true);
                    return mj;
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return new MailjetModel() { u = "", p = "" };
        }

        /// <summary>
        /// Local sign-in state is cleared only after the logout request completes. If the request
        /// throws, Token and IsSignIn keep their values and the method returns false.
        /// </summary>
        public bool Logout()
        {
            try
            {
                var uri = new Uri($"{url}/logout");
                var myTask = httpClient.GetStringAsync(uri);
                var result = myTask.Result;
                Assistant.Log(result);

                Token = null;
                IsSignIn = false;
                return true;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return false;
        }
    }
}
