/*
 * Wraps Stripe calls for card tokens, charges, invoices, and a charge on a connected account
 * followed by transfers. Init has to run first: it sets the process-wide API key and, when
 * CPM_BILLING_URL is set, a client pointed at that base URL, and every service created afterwards
 * uses that configuration. The charge methods stamp a static order counter into metadata and
 * advance it only after a charge is created. Failures mostly become a log entry and an empty
 * string or null, while MakePaymentWithSource shows a warning dialog.
 */
using CloudPackManager.DTO;
using CloudPackManager.Enums;
using CloudPackManager.Views;
using Stripe;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudPackManager.Services
{
    public class StripeService
    {
        /// <summary>
        /// Starts at 0 in each process and grows only after a charge succeeds, so a failed charge
        /// leaves the next one with the same OrderId.
        /// </summary>
        private static long order_id = 0;

        public static StripeService Instance = new StripeService();

        public string TokenID { get; set; }

        /// <summary>
        /// StripeConfiguration is static, so this affects every Stripe service in the process.
        /// Without CPM_BILLING_URL, the default client is kept.
        /// </summary>
        public void Init()
        {
            StripeConfiguration.ApiKey = WPServer.Instance.GetSTMetadata();
            string billingUrl = Environment.GetEnvironmentVariable("CPM_BILLING_URL");
            // Stripe.net refuses a key with white space before sending it; the billing server judges the key.
            if (!string.IsNullOrEmpty(billingUrl))
                StripeConfiguration.StripeClient = new StripeClient(Uri.EscapeDataString(StripeConfiguration.ApiKey), apiBase: billingUrl);
        }

        /// <summary>
        /// Only the key is blanked; a client installed by Init stays in place.
        /// </summary>
        public void Clear()
        {
            StripeConfiguration.ApiKey = "";
        }

        #region Testing
        /// <summary>
        /// Amounts are in the smallest currency unit, so 99 is 0.99 USD. The intent's id is logged,
        /// and the method returns an empty string either way.
        /// </summary>
        public string TestConnectAccount()
        {
            try
            {
                string connectAccountId = "acct_TEST_CONNECT_ACCOUNT_ID";
                var paymentIntentService = new PaymentIntentService();
                var paymentIntents = new PaymentIntentCreateOptions
                {
                    PaymentMethodTypes = new List<string>
                    {
                      "card",
                    },
                    Amount = 99,
                    Currency = "usd",
                    TransferData = new PaymentIntentTransferDataOptions
                    {
                        Destination = connectAccountId,
                    },
                };
                Assistant.Log(paymentIntentService.Create(paymentIntents).Id);
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }
        #endregion

        /// <summary>
        /// int.Parse turns "07" into "7". A non-numeric year or month throws FormatException, and
        /// neither that nor a Stripe error is caught here.
        /// </summary>
        public string GetTokenId(string cardNumber, string expYear, string expMonth, string cvc, string nameOnCard)
        {
            var cardOptions = new TokenCardOptions
            {
                Number = cardNumber,
                ExpYear = int.Parse(expYear).ToString(),
                ExpMonth = int.Parse(expMonth).ToString(),
                Cvc = cvc,
                Name = nameOnCard
            };
            var tokenOptions = new TokenCreateOptions
            {
                Card = cardOptions
            };
            TokenService tokenService = new TokenService();
            Token charge = tokenService.Create(tokenOptions);
            return charge.Id;
        }

        /// <summary>
        /// amount is in cents, so "1500" charges 15.00 USD. Only StripeException is caught, so a
        /// non-numeric amount throws. On success, the raw JSON of the response is logged and
        /// returned.
        /// </summary>
        public string MakePaymentWithToken(string token, string amount, string email)
        {
            try
            {
                var chargeOptions = new ChargeCreateOptions
                {
                    Amount = int.Parse(amount),
                    Currency = "usd",
                    Description = "My First Payment",
                    Capture = true,
                    ReceiptEmail = email,
                    Source = token,
                    Metadata = new Dictionary<string, string> {
                        { "OrderId", order_id.ToString() }
                    },
                };
                ChargeService chargeService = new ChargeService();
                Charge charge = chargeService.Create(chargeOptions);
                order_id++;
                Assistant.Log(charge.StripeResponse.Content);
                return charge.StripeResponse.Content;
            }
            catch (StripeException ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Looks up the source only to find its customer. The charge names the customer and no
        /// source, so Stripe bills that customer's default payment source.
        /// </summary>
        public string MakePaymentWithSource(string src, string amount, string email)
        {
            try
            {
                var sources = new SourceService();
                var source = sources.Get(src);
                var chargeOptions = new ChargeCreateOptions
                {
                    Amount = int.Parse(amount),
                    Currency = "usd",
                    Description = "My First Payment",
                    Capture = true,
                    ReceiptEmail = email,
                    Metadata = new Dictionary<string, string> {
                        { "OrderId", order_id.ToString() }
                    },
                    Customer = source.Customer
                };
                ChargeService chargeService = new ChargeService();
                Charge charge = chargeService.Create(chargeOptions);
                order_id++;
                Assistant.Log(charge.StripeResponse.Content);
                return charge.StripeResponse.Content;
            }
            catch (StripeException ex)
            {
                // A missing source gets a fixed message, and any other Stripe error is shown as
                // is; either way the method returns an empty string.
                if (ex.Message.Contains("No such source:"))
                {
                    MessageBoxStandardParams params_1 = new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPacks",
                        ContentMessage = "Couldn't find Your Previous Payment Method used from Stripe!",
                        Style = Style.DarkMode,
                        Icon = Icon.Warning
                    };
                    var messageBoxWindow = MessageBoxManager.GetMessageBoxStandardWindow(params_1);
                    messageBoxWindow.ShowDialog(MainWindow.Instance);
                }
                else
                {
                    MessageBoxStandardParams params_1 = new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "CloudPacks",
                        ContentMessage = ex.Message,
                        Style = Style.DarkMode,
                        Icon = Icon.Warning
                    };
                    var messageBoxWindow = MessageBoxManager.GetMessageBoxStandardWindow(params_1);
                    messageBoxWindow.ShowDialog(MainWindow.Instance);
                }
            }
            return "";
        }

        /// <summary>
        /// Each call creates a new product named after library_name and a price of 10 cents, and
        /// adds an invoice item for the source's customer. It then creates and sends an invoice due
        /// in five days, with the VAT number from WPServer in its description. Every exception,
        /// including a failed lookup, is swallowed without logging.
        /// </summary>
        public void CheckInvoice(string token, string library_name)
        {
            try
            {
                var sources = new SourceService();
                var source = sources.Get(token);
                if (source == null) return;

                string customerId = source.Customer;

                var productOptions = new ProductCreateOptions
                {
                    Name = library_name,
                };
                var productService = new ProductService();
                Product product = productService.Create(productOptions);

                var priceOptions = new PriceCreateOptions
                {
                    UnitAmount = 10,
                    Currency = "usd",
                    Product = product.Id,
                };

                var priceService = new PriceService();
                Price price = priceService.Create(priceOptions);

                var options = new InvoiceItemCreateOptions
                {
                    Customer = customerId,
                    Pricing = new InvoiceItemPricingOptions { Price = price.Id },
                };
                var itemService = new InvoiceItemService();
                InvoiceItem item = itemService.Create(options);

                var invoiceOptions = new InvoiceCreateOptions
                {
                    Customer = customerId,
                    AutoAdvance = false,
                    CollectionMethod = "send_invoice",
                    Description = String.Format("VAT Number: {0}", WPServer.Instance.Token.vat_number),
                    DaysUntilDue = 5,
                };

                var invoiceService = new InvoiceService();
                Invoice invoice = invoiceService.Create(invoiceOptions);

                InvoiceSendOptions sendOptions = new InvoiceSendOptions();

                invoiceService.SendInvoice(invoice.Id, sendOptions);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Handles the entire payment flow.
        /// </summary>
        /// <param name="charge_Card"></param>
        /// <param name="charge_Currency"></param>
        /// <param name="split_ElveZo"></param>
        /// <param name="split_Velnefen"></param>
        /// <param name="accountID_Manufacturer"></param>
        /// <param name="extraTransfers"></param>
        /// <returns>The created payment intent, or null when the charge could not be made.</returns>
        public PaymentIntent PaymentIntentChargeAndTransferFromSource(string last4_card, string token, double charge_Card, string charge_Currency, double split_ElveZo, double split_Velnefen, string accountID_Manufacturer, string email, string library_name, Dictionary<string, int> extraTransfers, out string err)
        {
            // The flow finds the source's customer and picks the card whose last four digits
            // match. It clones that card onto accountID_Manufacturer, creates and confirms the
            // intent there, then pays out transfers from the platform balance. err is empty on
            // success.
            PaymentIntent intent = null; //ALWAYS return the intent.. so we can check on success!. (returns intent on success)
            // Becomes the application fee after truncation to int: 150.7 + 49.6 = 200.3 gives 200.
            double total_fee = split_ElveZo + split_Velnefen;

            try
            {
                var sources = new SourceService();
                var source = sources.Get(token);
                if (source == null)
                {
                    err = @"Source Service returned null";
                    return intent;
                }

                string customer1 = source.Customer;

                PaymentMethodListOptions options_card = new PaymentMethodListOptions
                {
                    Customer = customer1,
                    Type = "card"
                };

                var service_card = new PaymentMethodService();
                var cards = service_card.List(options_card);
                
                if (cards.Count() <= 0)
                {
                    err = @"There are no payment methods registered";
                    return intent;
                }

                // When several cards share the last four digits, the first one listed is used.
                PaymentMethod customer_method = cards.Where(x => x.Card.Last4 == last4_card).FirstOrDefault();

                if (customer_method == null)
                {
                    err = "This Card is NO longer Registered in Stripe!\r\nTry Re-Adding it in your ElveZo account's 'Payment Methods' section and try again.";
                    return intent;
                }

                string paymentMethodx = customer_method.Id;

                var service = new PaymentMethodService();
                var methodRes = service.Get(paymentMethodx);

                //Attach to the "Client Account" (accountId2)
                err = @"";
                // Creating a PaymentMethod from a customer and an existing method under the
                // StripeAccount header copies the platform customer's card onto the connected
                // account, where the intent below uses the copy.
                var optionsMethod = new PaymentMethodCreateOptions
                {
                    Customer = customer1,
                    PaymentMethod = paymentMethodx
                };
                var requestOptions = new RequestOptions();
                requestOptions.StripeAccount = accountID_Manufacturer;
                var clonedMethod = new PaymentMethodService().Create(optionsMethod, requestOptions);
                
                // Casting truncates, so 1999.9 becomes 1999. With Confirm true, the intent is
                // confirmed as it is created, on the connected account named by the request
                // options.
                var paymentIntent = new PaymentIntentCreateOptions
                {
                    PaymentMethodTypes = new List<string>
                      {
                        "card",
                      },
                    Amount = (int)charge_Card,
                    Currency = charge_Currency,
                    ApplicationFeeAmount = (int)total_fee,
                    ConfirmationMethod = "manual",
                    Confirm = true, //AUTO CAPTURE PAYMENT!.
                    PaymentMethod = clonedMethod.Id,
                    ReceiptEmail = email,
                    Description = String.Format("A ElveZo CloudPack Order for '{0}' was just Completed!", library_name)
                };

                var paymentIntentService = new PaymentIntentService();
                var requestOptions1 = new RequestOptions();
                requestOptions1.StripeAccount = accountID_Manufacturer;
                intent = paymentIntentService.Create(paymentIntent, requestOptions1); //Charge them money..
            }
            catch (StripeException stripex)
            {
                // Intent creation is the last call in the try, so any StripeException leaves the
                // intent null, returns it with the message in err, and runs no transfers. Other
                // exception types propagate.
                Assistant.LogToFile(stripex.Message);
                Assistant.Log("Payment could not be processed");
                Assistant.Log("Transfers will not be made");
                err = stripex.Message;
                return intent;
            }

            //Platform account for additional transfers
            string accountID_Platform = "acct_PLATFORM_ACCOUNT_ID";

            // A null dictionary is replaced; otherwise the caller's own dictionary gains the
            // platform entry. Add throws ArgumentException if that key is already present, and by
            // then the charge has been made.
            if (extraTransfers == null)
                extraTransfers = new Dictionary<string, int>();

            extraTransfers.Add(accountID_Platform, (int)(split_Velnefen));

            // Transfers come from the platform balance in USD, whatever charge_Currency was. A
            // failed transfer appends its message to err and the loop moves on, so err can be
            // non-empty alongside a returned intent.
            foreach (var transfer in extraTransfers)
            {

                try
                {
                    string destionationId = transfer.Key;
                    int amountAmount = transfer.Value;

                    var transferService = new TransferService();
                    var options = new TransferCreateOptions
                    {
                        Amount = amountAmount,
                        Currency = "usd",
                        Destination = destionationId,
                        TransferGroup = "{MANUFACTURER_PERCENTAGE}",
                    };
                    Transfer transfer1 = transferService.Create(options);
                }
                catch (StripeException ex)
                {
                    Assistant.LogToFile(ex.Message);
                    err += ex.Message + Environment.NewLine;
                }
            }

            return intent;
        }
    }

    public class PaymentResponse
    {
        public PaymentResponse()
        {
        }
    }
}
