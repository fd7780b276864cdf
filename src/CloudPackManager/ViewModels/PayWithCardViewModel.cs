using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CloudPackManager.Models;
using CloudPackManager.Services;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the payment window for one pack.</summary>
    public class PayWithCardViewModel : ReactiveObject
    {
        public CPItemViewModel Item { get; }
        /// <summary>The edition bought: the pack itself, or its first child when edition B is chosen.</summary>
        public CloudPacksItem Pack { get; }
        public string Price { get; }
        /// <summary>The account's saved cards, as GetCardInfo filled them.</summary>
        public List<CardToken> Cards { get; }
        public CardToken SelectedCard { get; set; }
        decimal _Quantity = 1;
        public decimal Quantity { get => _Quantity; set { this.RaiseAndSetIfChanged(ref _Quantity, value); this.RaisePropertyChanged(nameof(Total)); } }
        public string Total => "Total $" + (Cents * Quantity / 100).ToString("0.00", CultureInfo.InvariantCulture);
        string _Message = "";
        public string Message { get => _Message; set => this.RaiseAndSetIfChanged(ref _Message, value); }
        bool _IsPaid;
        public bool IsPaid { get => _IsPaid; set { this.RaiseAndSetIfChanged(ref _IsPaid, value); this.RaisePropertyChanged(nameof(CanPay)); } }
        /// <summary>Pay needs the EULA agreed, once.</summary>
        public bool CanPay => IsAgreeEULA && !IsPaid;

        decimal Cents => Math.Round(decimal.Parse(Price, CultureInfo.InvariantCulture) * 100);

        public PayWithCardViewModel(CPItemViewModel item)
        {
            Item = item;
            Pack = item.IsVersionB ? item.PacksItem.Child_Items[0] : item.PacksItem;
            Price = Assistant.GetPrice(Pack);
            Cards = WPServer.Instance.Token.tokens;
            SelectedCard = Cards.FirstOrDefault();
        }

        /// <summary>Agreeing downloads the pack's EULA (that file is the agreement); declining deletes it.</summary>
        public bool IsAgreeEULA
        {
            get => CloudPacksServer.Instance.IsAgreeOnEULA(Pack.SKU);
            set
            {
                if (value)
                    CloudPacksServer.Instance.DownloadEULAFromCloudPacks(Pack.SKU.Split('-')[0]);
                else
                    CloudPacksServer.Instance.DontAgreeOnEULA(Pack.SKU);
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(CanPay));
            }
        }

        /// <summary>
        /// Charges the card for the pack (splits from the catalogue row, whole percents of the price)
        /// and, when the charge is made, records the purchase online and locally.
        /// </summary>
        public void Pay()
        {
            try
            {
                if (SelectedCard == null)
                {
                    Message = "Please select a card.";
                    return;
                }
                StripeService.Instance.Init();
                double cents = (double)(Cents * Quantity);
                var splits = Pack.splits.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                var intent = StripeService.Instance.PaymentIntentChargeAndTransferFromSource(SelectedCard.last4, SelectedCard.token, cents, "usd",
                    cents * splits[1] / 100, cents * splits[2] / 100, CloudPacksServer.Instance.GetManufactorIDFromSKU(Pack.SKU),
                    WPServer.Instance.Token.email, Pack.library_name, null, out string err);
                if (intent == null)
                {
                    Message = err;
                    return;
                }
                WPServer.Instance.InformPurchasedItem(WPServer.Instance.Token.id, Pack.SKU, Price, intent.Id, DateTime.Now.ToString("s"), (int)Quantity);
                DatabaseManager.Instance.AddCPItemToDB(Pack);
                ManagerViewModel.Instance.Init();
                IsPaid = true;
                Message = "Thank you! " + Pack.library_title + " is now in your Manager.";
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                Message = ex.Message;
            }
        }
    }
}
