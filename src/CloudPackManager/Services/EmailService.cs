/*
 * Sends mail through an SMTP relay whose host and port come from environment variables, with
 * built-in defaults. Init fetches the relay credentials from the server and Clear blanks them, so
 * a send before Init authenticates with empty credentials. Both send methods build a new client
 * and message per call, add every address in EmailViewModel's To_Emails as an extra recipient, and
 * start an asynchronous send. They return true once the send is queued, not delivered. The message
 * and client are disposed when the send completes, or at once if building or queuing throws, in
 * which case LastError holds the message and false is returned.
 */
using System;
using System.ComponentModel;
using System.Net.Mail;
using CloudPackManager.ViewModels;

namespace CloudPackManager.Services
{
    public class EmailService
    {
        static EmailService _inst;
        public static EmailService Instance
        {
            get
            {
                if (_inst == null) _inst = new EmailService();
                return _inst;
            }
        }

        /// <summary>
        /// Parsed once, when the type is first used; a non-numeric CPM_MAIL_PORT makes that first
        /// use throw.
        /// </summary>
        static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("CPM_MAIL_PORT") ?? "587");
        /// <summary>
        /// Milliseconds, so 10 seconds.
        /// </summary>
        const int Timeout = 10000;
        static readonly string Host = Environment.GetEnvironmentVariable("CPM_MAIL_HOST") ?? "in-v3.mailjet.com";

        public string ToEmail { get; set; }
        public string FromEmail { get; set; }
        public string Subject { get; set; } = "CloudPack Multi-License Quote";
        public string Body { get; set; }

        string UserName = "";
        string Password = "";

        public string LastError { get; set; }

        /// <summary>
        /// Must run before sending; the metadata's u and p fields become the SMTP user name and
        /// password.
        /// </summary>
        public void Init()
        {
            var m_data = WPServer.Instance.GetMailjetMetadata();
            UserName = m_data.u;
            Password = m_data.p;
        }

        public void Clear()
        {
            UserName = "";
            Password = "";
        }

        public bool SendMail(string to_, string from_, string library, string subject_, string body_, SendCompletedEventHandler handler)
        {
            SmtpClient smtp = null;
            MailMessage msg = null;
            try
            {
                // Create and configure the smtp client
                smtp = new SmtpClient();
                smtp.Host = Host;
                smtp.Port = Port;
                smtp.Timeout = Timeout;
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                // The caller's handler is attached before the disposal handler below, so it runs
                // while the message is still undisposed.
                smtp.SendCompleted += handler;

                // Enable SSL encrypt connection
                smtp.EnableSsl = true;
                // Authenticate with the service credentials
                smtp.Credentials = new System.Net.NetworkCredential(UserName, Password);

                // Create the sender and receiver addresses
                MailAddress sender = new MailAddress("cpm@mail.example");
                // Here from_ is not the sender: the sender address is fixed, and from_ appears
                // only in the body.
                MailAddress receiver = new MailAddress(to_, "Product Support");

                // Create and configure the mail message
                msg = new MailMessage(sender, receiver);
                // Both are released once the send has ended.
                smtp.SendCompleted += (s, e) => { msg.Dispose(); smtp.Dispose(); };

                foreach(string email in EmailViewModel.Instance.To_Emails)
                {
                    msg.To.Add(new MailAddress(email));
                }

                msg.Subject = subject_;
                // Example: library Strings, from_ x and body hi give three lines, "Library:
                // Strings", "Email: x" and "Message: hi", each ending in a newline.
                msg.Body = "Library: " + library + Environment.NewLine + "Email: "
                    + from_ + Environment.NewLine + "Message: " + body_ + Environment.NewLine;
                msg.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure;

                // The "OK" user state reaches the completion handlers as e.UserState.
                smtp.SendAsync(msg, "OK");
                return true;
            }
            catch (Exception ex)
            {
                // Reached only when building or queuing fails; delivery errors arrive later
                // through SendCompleted instead.
                LastError = ex.Message;
                msg?.Dispose();
                smtp?.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Like SendMail, this only queues the send, but here from_ is the actual sender and the
        /// body is sent as given.
        /// </summary>
        public bool SendMailAsync(string to_, string from_, string subject_, string body_)
        {
            SmtpClient smtp = null;
            MailMessage msg = null;
            try
            {
                // Create and configure the smtp client
                smtp = new SmtpClient();
                smtp.Host = Host;
                smtp.Port = Port;
                smtp.Timeout = Timeout;
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                // Ss_SendCompleted logs the outcome. It is attached first, so it runs before the
                // message and client are disposed.
                smtp.SendCompleted += Ss_SendCompleted;

                // Enable SSL encrypt connection
                smtp.EnableSsl = true;
                // Authenticate with the service credentials
                smtp.Credentials = new System.Net.NetworkCredential(UserName, Password);

                // Create the sender and receiver addresses
                MailAddress sender = new MailAddress(from_);
                MailAddress receiver = new MailAddress(to_);

                // Create and configure the mail message
                msg = new MailMessage(sender, receiver);
                // Both are released once the send has ended.
                smtp.SendCompleted += (s, e) => { msg.Dispose(); smtp.Dispose(); };

                foreach (string email in EmailViewModel.Instance.To_Emails)
                {
                    msg.To.Add(new MailAddress(email));
                }

                msg.Subject = subject_;
                msg.Body = body_;
                msg.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure;

                smtp.SendAsync(msg, "OK");
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                msg?.Dispose();
                smtp?.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Logs the result of an asynchronous send.
        /// </summary>
        void Ss_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // On success e.Error is null, which concatenates as an empty string.
            Assistant.Log("User State : " + e.UserState);
            Assistant.Log("Error : " + e.Error);
            Assistant.Log("Cancelled : " + e.Cancelled);
        }
    }
}
