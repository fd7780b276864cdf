using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CloudPackManager.Models;
using CloudPackManager.Services;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the Contact page's quote mail.</summary>
    public class EmailViewModel : ReactiveObject
    {
        public static EmailViewModel Instance;

        /// <summary>The chosen pack's manufacturer addresses, which the quote also goes to.</summary>
        public List<string> To_Emails { get; set; } = new List<string>();

        /// <summary>The product support address, the quote's first receiver.</summary>
        public const string SupportEmail = "support@support.example";

        /// <summary>The catalogue's packs; ContactView raises this when the page is shown, as the catalogue loads after start.</summary>
        public IEnumerable<CloudPacksItem> Packs => CloudPacksServer.Instance.Items;

        CloudPacksItem _SelectedPack;
        public CloudPacksItem SelectedPack { get => _SelectedPack; set => this.RaiseAndSetIfChanged(ref _SelectedPack, value); }
        string _Email = "";
        public string Email { get => _Email; set => this.RaiseAndSetIfChanged(ref _Email, value); }
        string _Message = "";
        public string Message { get => _Message; set => this.RaiseAndSetIfChanged(ref _Message, value); }
        string _Status = "";
        public string Status { get => _Status; set => this.RaiseAndSetIfChanged(ref _Status, value); }

        public EmailViewModel()
        {
            Instance = this;
        }

        /// <summary>Sends the quote to product support and the pack's manufacturer addresses (its email field, split at ',' or ';').</summary>
        public void Send()
        {
            To_Emails = SelectedPack.emails.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            Status = "Sending . . .";
            EmailService.Instance.Init();
            if (!EmailService.Instance.SendMail(SupportEmail, Email, SelectedPack.library_name, EmailService.Instance.Subject, Message, SendCompleted))
                Status = EmailService.Instance.LastError;
        }

        /// <summary>Raised on the UI thread that called SendMail, with the server's error if the send failed.</summary>
        void SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Status = e.Error != null ? e.Error.Message : "Your quote request was sent.";
        }
    }
}
