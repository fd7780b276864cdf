/*
 * Drives the Store page, the Cart and the payment window on a started MainWindow, through the same
 * view models and controls a user reaches. Each UI test opens with Start, which waits for the
 * catalogue and sets the sign-in state, and ends with Close. The helpers Select and Click change a
 * selection or press a button, then run the dispatcher's queued jobs so the assertions see the
 * result. The view models and servers are shared singletons, so tests sign out, restore sale lists
 * and environment variables, and keep purchases on an account no other test uses. The last test
 * answers billing calls with its own HttpListener and checks the requests it records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CloudPackManager.Models;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using Xunit;

namespace CloudPackManager.Tests
{
    /// <summary>The Store page, the Cart and buying, on the program's MainWindow against the stand-ins.</summary>
    public class StoreTests
    {
        /// <summary>Starts the program and waits for the Store's second Init (the one after the images).</summary>
        static MainWindow Start(string email = null, string password = null)
        {
            var w = (MainWindow)TestApp.Start().MainWindow;
            int inits = 0;
            // Each Init of the Store replaces Items and raises a Reset. Counting the Resets lets
            // the wait below skip the first, image-less load.
            StoreViewModel.Instance.Items.CollectionChanged += (s, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) inits++; };
            w.Show();
            // IsWaitVisible must also be false, or the wait overlay could still cover the page
            // when the test clicks.
            TestApp.Until(() => inits >= 2 && StoreViewModel.Instance.Items.Count > 0 && !MainWindowViewModel.Instance.IsWaitVisible);
            // WPServer.Instance keeps its session across tests, so a sign-in left over from an
            // earlier test is dropped first.
            if (WPServer.Instance.IsSignIn)
                w.SignOut();
            if (email != null)
            {
                SignInViewModel.Instance.Email = email;
                SignInViewModel.Instance.Password = password;
                // OnSignIn reads the credentials from SignInViewModel. The assert stops the test
                // at once if the account was refused.
                w.OnSignIn();
                Assert.True(WPServer.Instance.IsSignIn);
            }
            return w;
        }

        /// <summary>Closes the window for good, so the next test's window gets the host's pipe.</summary>
        static void Close(MainWindow w)
        {
            // With this setting on and the host connected, Close would only hide the window. The
            // next test's window would then not get the host's pipe.
            OptionViewModel.Instance.IsStartAutomatically = false;
            w.Close();
        }

        static void Select(MainWindow w, string sku)
        {
            // The Store tab is selected first, then the pack is selected through the page's
            // ListBox as a click would. RunJobs lets the selection handlers queued on the
            // dispatcher finish before the caller asserts.
            w.FindControl<TabItem>("StoreTabItem").IsSelected = true;
            var list = w.FindControl<StoreView>("viewStoreView").ListBoxItems;
            list.SelectedItem = StoreViewModel.Instance.Items.Single(x => x.PacksItem.SKU == sku);
            Dispatcher.UIThread.RunJobs();
        }

        static Button Button(Control root, string text) =>
            root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text || (b.Content as TextBlock)?.Text == text);

        static void Click(Button b)
        {
            // A bound command is run directly. Otherwise ClickEvent is raised, so that code-behind
            // Click handlers run, and RunJobs then flushes what they queued.
            if (b.Command != null) b.Command.Execute(b.CommandParameter);
            else b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Store_lists_the_catalogue_with_sale_prices_and_editions_and_goes_to_a_pack_for_the_host()
        {
            var w = Start("ada@buyer.example", "ada-pass-1");
            try
            {
                var store = StoreViewModel.Instance;
                // Free first, then retail; the ended sale (AMB-101) is left out, the editions are one item.
                Assert.Equal(new[] { "FRE-000", "FRE-001", "WHO-0001", "DRM-0001A", "IMP-201" }, store.Items.Select(x => x.PacksItem.SKU));
                // Items[2] is WHO-0001, shown at its sale price of 9.99 rather than its list
                // price.
                Assert.Equal("9.99", store.Items[2].Price);
                // The B edition is not a separate store item but the only child of DRM-0001A.
                Assert.Equal("DRM-0001B", Assert.Single(store.Items[3].PacksItem.Child_Items).SKU);

                Select(w, "WHO-0001");
                // This account already owns WHO-0001, so the button reads "Purchased" and there is
                // no edition switch.
                Assert.Equal("Purchased", store.BuyButtonText);
                Assert.False(store.IsVisibleVersion);
                // The handler is called directly with null sender and args. It must leave
                // SelectedVersion at 0 for a pack with no editions.
                w.FindControl<StoreView>("viewStoreView").BtnBpck_Click(null, null);
                Assert.Equal(0, store.SelectedVersion);

                Select(w, "DRM-0001A");
                Assert.Equal("Drum Kit One (A edition)", store.SelectedTitle);
                // Version B sets SelectedVersion to 1 and switches the title to the B edition,
                // while the selected item stays DRM-0001A.
                Click(Button(w, "Version B"));
                Assert.Equal(1, store.SelectedVersion);
                Assert.True(store.SelectedItem.IsVersionB);
                Assert.Equal("Drum Kit One (B edition)", store.SelectedTitle);

                // The host's REQUEST_GOTO_STORE selects a pack, and for an edition's SKU that edition.
                Select(w, "FRE-000");
                // Host messages have the form REQUEST_GOTO_STORE:::SKU. FRE-000 is selected first
                // so the change to DRM-0001A can be seen.
                w.OnServerMessage(null, "REQUEST_GOTO_STORE:::DRM-0001A");
                TestApp.Until(() => store.SelectedItem?.PacksItem.SKU == "DRM-0001A");
                // The B edition's SKU selects its parent item, DRM-0001A, with version 1 and not a
                // separate item.
                w.OnServerMessage(null, "REQUEST_GOTO_STORE:::DRM-0001B");
                TestApp.Until(() => store.SelectedVersion == 1);
                Assert.Equal("DRM-0001A", store.SelectedItem.PacksItem.SKU);
            }
            finally { Close(w); }
        }

        [AvaloniaFact]
        public void Cart_takes_a_pack_once_and_buys_a_row()
        {
            var w = Start();
            try
            {
                var store = StoreViewModel.Instance;
                Select(w, "IMP-201");
                // The button shows the price when the pack is not in the cart.
                Assert.Equal("Buy $4.99", store.BuyButtonText);
                Click(Button(w, "Add to Cart"));
                Click(Button(w, "Add to Cart"));
                // The second click adds nothing, so the count stays "1". The button then reads
                // "Price $4.99" and is disabled.
                Assert.Equal("1", store.CartCount);
                Assert.Equal("Price $4.99", store.BuyButtonText);
                Assert.False(store.IsEnableBuyButton);

                // Edition B of a pack already in the cart is the same pack.
                Select(w, "DRM-0001A");
                // Adding A and then, after switching to B, adding again leaves the count at 2,
                // since the cart holds one line per pack. The main window's count mirrors the
                // Store's.
                Click(Button(w, "Add to Cart"));
                Click(Button(w, "Version B"));
                Click(Button(w, "Add to Cart"));
                Assert.Equal("2", store.CartCount);
                Assert.Equal("2", MainWindowViewModel.Instance.CartCount);
                Assert.Equal(new[] { "IMP-201", "DRM-0001A" }, CartViewModel.Instance.Items.Select(x => x.PacksItem.SKU));

                Click(w.FindControl<StoreView>("viewStoreView").FindControl<Button>("btnGoToCart"));
                Assert.True(w.FindControl<TabItem>("CartTabItem").IsSelected);
                var cart = w.FindControl<CartView>("viewCartView");
                // The cart's rows are built after the tab switch, so the test waits until both
                // rows' Buy buttons exist.
                TestApp.Until(() => cart.GetVisualDescendants().OfType<Button>().Count() == 2);
                // Rows are told apart by the button's Tag, which is not the SKU.
                var buy = cart.GetVisualDescendants().OfType<Button>().First(b => (string)b.Tag == "CinematicImpacts");

                // Signed out, the row's Buy asks to sign in first; signed in, it opens the payment window.
                Click(buy);
                // Signed out, Buy opens a message box owned by the main window and no payment
                // window.
                var box = Assert.Single(w.OwnedWindows.OfType<MsBoxStandardWindow>());
                Assert.Equal("Please Sign In First!", box.FindControl<TextBlock>("txtMessage").Text);
                box.Close();
                SignInViewModel.Instance.Email = "ben@buyer.example";
                SignInViewModel.Instance.Password = "ben-pass-2";
                // The same row's Buy, after signing in, opens the payment window for that line's
                // pack.
                w.OnSignIn();
                Click(buy);
                var pay = Assert.Single(w.OwnedWindows.OfType<PayWithCardWindow>());
                Assert.Equal("IMP-201", ((PayWithCardViewModel)pay.DataContext).Pack.SKU);
                pay.Close();
            }
            finally { Close(w); }
        }

        [AvaloniaFact]
        public void A_cart_line_keeps_its_edition_when_the_pack_is_viewed_again()
        {
            var w = Start("ben@buyer.example", "ben-pass-2");
            try
            {
                Select(w, "DRM-0001A");
                Click(Button(w, "Version B"));
                Click(Button(w, "Add to Cart"));
                Select(w, "IMP-201");
                // Viewing another pack and coming back must bring back the B edition that went
                // into the cart.
                Select(w, "DRM-0001A");
                Assert.Equal("Drum Kit One (B edition)", StoreViewModel.Instance.SelectedTitle);

                Click(w.FindControl<StoreView>("viewStoreView").FindControl<Button>("btnGoToCart"));
                var cart = w.FindControl<CartView>("viewCartView");
                TestApp.Until(() => cart.GetVisualDescendants().OfType<Button>().Any());
                // The cart holds a single line, and its payment window is for the edition's SKU,
                // DRM-0001B, not the parent's.
                Click(cart.GetVisualDescendants().OfType<Button>().Single());
                var pay = Assert.Single(w.OwnedWindows.OfType<PayWithCardWindow>());
                Assert.Equal("DRM-0001B", ((PayWithCardViewModel)pay.DataContext).Pack.SKU);
                pay.Close();
            }
            finally { Close(w); }
        }

        [AvaloniaFact]
        public void Buy_from_the_store_needs_the_EULA_and_ends_in_the_declined_message()
        {
            var w = Start("ben@buyer.example", "ben-pass-2");
            try
            {
                Select(w, "WHO-0001");
                // The Buy button's text carries the sale price, 9.99.
                Click(Button(w, "Buy $9.99"));
                var pay = Assert.Single(w.OwnedWindows.OfType<PayWithCardWindow>());
                var vm = (PayWithCardViewModel)pay.DataContext;
                // The payment window preselects the account's saved card, the one ending in 1881.
                Assert.Equal("1881", vm.SelectedCard.last4);
                Assert.Equal("9.99", vm.Price);

                // The agreed EULA is written as a file under the EULA path for account "102", the
                // same id that GetPurchasedItmes uses below.
                string eula = Path.Combine(Assistant.GetEULAPath("102"), "WHO.rtf");
                // Agreeing writes that file and enables CanPay, and withdrawing deletes the file
                // and disables CanPay. The test ends with the EULA agreed so that Pay can run.
                vm.IsAgreeEULA = false;
                Assert.False(vm.CanPay);
                vm.IsAgreeEULA = true;
                Assert.True(File.Exists(eula));
                Assert.True(vm.CanPay);
                vm.IsAgreeEULA = false;
                Assert.False(File.Exists(eula));
                vm.IsAgreeEULA = true;

                Click(Button(pay, "Pay"));
                // A declined card leaves IsPaid false and records the pack neither in the local
                // database nor with the store.
                Assert.StartsWith("Your card was declined.", vm.Message);
                Assert.False(vm.IsPaid);
                Assert.DoesNotContain(DatabaseManager.Instance.GetAllItems(), x => x.SKU == "WHO-0001");
                Assert.DoesNotContain(WPServer.Instance.GetPurchasedItmes("102").cloudpacks, x => x.SKU == "WHO-0001");
                pay.Close();
            }
            finally { Close(w); }
        }

        [Fact]
        public void A_sale_price_shows_only_inside_its_window()
        {
            // SaleItems belongs to a shared singleton, so the list is saved and then put back in
            // finally.
            var sales = CloudPacksServer.Instance.SaleItems;
            try
            {
                var now = DateTime.Now;
                CloudPacksServer.Instance.SaleItems = new List<SaleItem>
                {
                    new SaleItem { SKU = "ON-1", sale_start_date = now.AddDays(-1), sale_end_date = now.AddDays(1) },
                    new SaleItem { SKU = "OVER-1", sale_start_date = now.AddDays(-9), sale_end_date = now.AddMinutes(-1) },
                };
                // GetPrice gives the sale price only when the SKU has a sale entry, that sale's
                // window contains now, and the sale field is not empty. Each other line breaks one
                // of these: an empty sale, an ended window, and no entry at all, so each falls
                // back to the price "9".
                Assert.Equal("5", Assistant.GetPrice(new CloudPacksItem { SKU = "ON-1", price = "9", sale = "5" }));
                Assert.Equal("9", Assistant.GetPrice(new CloudPacksItem { SKU = "ON-1", price = "9", sale = "" }));
                Assert.Equal("9", Assistant.GetPrice(new CloudPacksItem { SKU = "OVER-1", price = "9", sale = "5" }));
                Assert.Equal("9", Assistant.GetPrice(new CloudPacksItem { SKU = "NONE-1", price = "9", sale = "5" }));
            }
            finally { CloudPacksServer.Instance.SaleItems = sales; }
        }

        /// <summary>
        /// Only a test plays a billing server that takes the payment: it answers Stripe's calls as Stripe
        /// would, and the purchase is then recorded with the store and in the user's database.
        /// </summary>
        [AvaloniaFact]
        public void A_paid_payment_records_the_purchase()
        {
            // Cy, an account that no other test uses, since the store stand-in keeps the purchase.
            var w = Start("cy@buyer.example", "cy-pass-3");
            var requests = new List<string>();
            var listener = new HttpListener();
            // Derived from the test port: with the default 5180, MailPort is 2625 and this
            // listener takes 3625.
            int port = TestApp.MailPort + 1000;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The listener runs on a background thread, because the payment below makes its HTTP
            // calls while the test thread waits in Pay.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // listener.Stop in the finally block makes GetContext throw, and returning
                    // here ends the thread.
                    try { c = listener.GetContext(); } catch { return; }
                    string path = c.Request.Url.AbsolutePath, form = new StreamReader(c.Request.InputStream).ReadToEnd();
                    // Each request is logged as method, path, Stripe-Account header and form body.
                    // The lock guards the list, which this thread fills while the test thread
                    // reads it.
                    lock (requests) requests.Add($"{c.Request.HttpMethod} {path} {c.Request.Headers["Stripe-Account"]} {form}");
                    const string pm = "{\"id\":\"pm_paid\",\"object\":\"payment_method\",\"card\":{\"last4\":\"4242\"}}";
                    // Replies are picked by path: a source, a list of payment methods for a GET
                    // with a query string, a single payment method for other payment method calls,
                    // a succeeded payment intent, and a transfer for anything else.
                    string body = path.Contains("/sources/") ? "{\"id\":\"src_paid\",\"object\":\"source\",\"customer\":\"cus_paid\"}"
                        : path.Contains("/payment_methods") && c.Request.HttpMethod == "GET" && c.Request.Url.Query != "" ? "{\"object\":\"list\",\"has_more\":false,\"data\":[" + pm + "]}"
                        : path.Contains("/payment_methods") ? pm
                        : path.Contains("/payment_intents") ? "{\"id\":\"pi_paid\",\"object\":\"payment_intent\",\"status\":\"succeeded\"}"
                        : "{\"id\":\"tr_paid\",\"object\":\"transfer\"}";
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(bytes);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // Points the program's billing calls at this listener. The finally block restores the
            // URL that TestApp set.
            Environment.SetEnvironmentVariable("CPM_BILLING_URL", $"http://127.0.0.1:{port}");
            try
            {
                var item = StoreViewModel.Instance.Items.Single(x => x.PacksItem.SKU == "IMP-201");
                // The view model is built directly, without opening a window, with the EULA agreed
                // and a quantity of 2.
                var vm = new PayWithCardViewModel(item) { IsAgreeEULA = true, Quantity = 2 };
                vm.Pay();

                // On failure, the assert shows the view model's message.
                Assert.True(vm.IsPaid, vm.Message);
                // 2 x 4.99 in cents; splits 75,15,10: the fee is ElveZo's and Velnefen's share, Velnefen's goes on.
                var intent = requests.Single(x => x.StartsWith("POST /v1/payment_intents"));
                Assert.Contains("acct_standin_impactforge", intent);
                // amount is 2 × 499 cents = 998. The fee is 25% of 998, which is 249.5, and is
                // sent as 249.
                Assert.Contains("amount=998", intent);
                Assert.Contains("application_fee_amount=249", intent);
                Assert.Contains("receipt_email=cy%40buyer.example", intent);
                // The onward transfer is 10% of 998, which is 99.8, sent as 99. The "&" keeps a
                // longer number such as 998 from matching.
                Assert.Contains(requests, x => x.StartsWith("POST /v1/transfers") && x.Contains("amount=99&"));
                var bought = WPServer.Instance.GetPurchasedItmes("103").cloudpacks.Single(x => x.SKU == "IMP-201");
                // The store records the unit price, the payment intent's id as the order id, and
                // the quantity.
                Assert.Equal(("4.99", "pi_paid", 2), (bought.price, bought.oder_id, bought.quantity));
                Assert.Contains(DatabaseManager.Instance.GetAllItems(), x => x.SKU == "IMP-201");
            }
            finally
            {
                Environment.SetEnvironmentVariable("CPM_BILLING_URL", TestApp.BaseUrl + "/billing");
                // Stopping the listener also ends its thread, through the catch around GetContext.
                listener.Stop();
                Close(w);
            }
        }
    }
}
