/*
 * Tests the Options, Contact and Admin pages of a headless MainWindow against the servers TestApp
 * runs, most of them after signing in as user 101 through SignedInWindow. A module initializer
 * first creates a self-signed loopback certificate and writes it and its key to a per-process temp
 * folder. It also installs a validation callback that accepts that certificate while
 * MailCertificate.Trusted is true. Tests reach the program through its singletons
 * (DatabaseManager, WPServer, the view models and OptionView.Instance), so state left by one test
 * is seen by the next, and a few put shared values back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using CloudPackManager.Models;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using Xunit;

namespace CloudPackManager.Tests
{
    /// <summary>
    /// The mail stand-in offers STARTTLS only with a certificate, and EmailService always asks for
    /// it. Before TestApp starts the stand-ins, this makes a self-signed certificate and hands it
    /// to them through STANDINS_CERT/STANDINS_KEY (inherited by the stand-ins' process); the
    /// program's SmtpClient trusts that one certificate in this test process, as start.sh's
    /// SSL_CERT_FILE does for a real run.
    /// </summary>
    static class MailCertificate
    {
        /// <summary>
        /// Set once by Make; the validation callback compares each presented certificate's hash
        /// with this one's.
        /// </summary>
        public static X509Certificate2 Cert;
        /// <summary>
        /// Only the failing-send test turns this off, restoring it in a finally block, so the mail
        /// server's certificate is rejected.
        /// </summary>
        public static bool Trusted = true;

        /// <summary>
        /// ModuleInitializer makes the runtime call Make once when this assembly loads, ahead of
        /// any test code.
        /// </summary>
        [ModuleInitializer]
        internal static void Make()
        {
            using var rsa = RSA.Create(2048);
            // Both the CN and the SAN entry below name the IPv4 loopback address.
            var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            // Valid from a day in the past so it is already valid when the servers start, and for
            // 30 days after.
            Cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            // The process id in the folder name keeps parallel runs from overwriting each other's
            // certificate and key files.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cpm-tests-tls-" + Environment.ProcessId)).FullName;
            File.WriteAllText(Path.Combine(dir, "cert.pem"), Cert.ExportCertificatePem());
            File.WriteAllText(Path.Combine(dir, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
            Environment.SetEnvironmentVariable("STANDINS_CERT", Path.Combine(dir, "cert.pem"));
            Environment.SetEnvironmentVariable("STANDINS_KEY", Path.Combine(dir, "key.pem"));
            // Accepts whatever passes the normal chain check, and otherwise only a certificate
            // whose hash equals Cert's while Trusted is true; with Trusted false the self-signed
            // certificate fails the chain check and is refused.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) =>
                errors == SslPolicyErrors.None || (Trusted && c != null && c.GetCertHashString() == Cert.GetCertHashString());
        }
    }

    public class OptionsTests
    {
        /// <summary>A new main window, not shown, signed in as Ada the way the Sign In page does it.</summary>
        static MainWindow SignedInWindow()
        {
            var window = new MainWindow();
            // Signs out any session left by an earlier test, so OnSignIn starts from the fields.
            if (WPServer.Instance.IsSignIn) window.SignOut();
            SignInViewModel.Instance.Email = "ada@buyer.example";
            SignInViewModel.Instance.Password = "ada-pass-1";
            window.OnSignIn();
            // LastError is the failure message, so a rejected sign-in shows why.
            Assert.True(WPServer.Instance.IsSignIn, WPServer.Instance.LastError);
            return window;
        }

        static T Find<T>(Control view, string name) where T : Control => view.FindControl<T>(name);

        [AvaloniaFact]
        public void Options_are_enabled_after_sign_in_stored_and_the_accent_colour_applied_on_the_next_start()
        {
            // Checked on a window made before this test signs in.
            var window = new MainWindow();
            var view = window.FindControl<OptionView>("viewOptionView");
            Assert.False(Find<CheckBox>(view, "chkSkipWFCache").IsEnabled);
            Assert.False(Find<Button>(view, "btnOpenFolder").IsEnabled);

            window = SignedInWindow();
            view = window.FindControl<OptionView>("viewOptionView");
            var skip = Find<CheckBox>(view, "chkSkipWFCache");
            var auto = Find<CheckBox>(view, "chkStartAutomatically");
            Assert.True(skip.IsEnabled && auto.IsEnabled && Find<Button>(view, "btnClearFolder").IsEnabled);
            // Inverts whatever is stored now, so the test proves a change whichever values an
            // earlier run saved.
            bool newSkip = skip.IsChecked != true, newAuto = auto.IsChecked != true;
            skip.IsChecked = newSkip;
            auto.IsChecked = newAuto;
            // Index 3 is checked again after the simulated restart below.
            Find<ComboBox>(view, "cmbColorTheme").SelectedIndex = 3;

            // Opens user 101's database again before reading, so the asserts see what was written
            // for that user.
            DatabaseManager.Instance.CreateUserDB("101");
            Assert.Equal(newSkip, DatabaseManager.Instance.Options.skip_wf_cache);
            Assert.Equal(newAuto, DatabaseManager.Instance.Options.is_start_auto);
            Assert.Equal("3", DatabaseManager.Instance.GetSettingData().Last_Theme_Color);
            window.SignOut();
            // Signing out disables the options again on the same controls.
            Assert.False(skip.IsEnabled);

            // The next start reads the Settings row and applies the saved accent colour.
            Assistant.ChangeThemeColor(0);
            view = new MainWindow().FindControl<OptionView>("viewOptionView");
            Assert.Equal(3, Find<ComboBox>(view, "cmbColorTheme").SelectedIndex);
            // HighlightBrush in the application resources must hold this exact ARGB value once the
            // new window has started.
            Assert.Equal(Color.FromUInt32(0x66786e78), ((ISolidColorBrush)Application.Current.Resources["HighlightBrush"]).Color);
            // Puts index 0 back so later tests start with the first accent selected.
            Find<ComboBox>(view, "cmbColorTheme").SelectedIndex = 0;
        }

        [AvaloniaFact]
        public void A_local_path_with_a_space_reaches_xdg_open_as_one_argument()
        {
            // An xdg-open first on PATH that writes down the arguments it was given.
            string bin = Directory.CreateDirectory(Path.Combine(TestApp.Work, "bin")).FullName, args = Path.Combine(bin, "args");
            // printf writes each argument on its own line, and the script writes to a .tmp file
            // and then renames it, so the wait below never reads a half-written file.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{args}.tmp' && mv '{args}.tmp' '{args}'\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH"), folder = Directory.CreateDirectory(Path.Combine(TestApp.Work, "My Packs")).FullName;
            // The old PATH is put back in finally, so later tests find the system's commands
            // again.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Assistant.OpenUrl(folder);
                TestApp.Until(() => File.Exists(args));
                // One argument gives one line; if the space had split it, the file would read
                // ".../My\nPacks\n" instead.
                Assert.Equal(folder + "\n", File.ReadAllText(args));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [AvaloniaFact]
        public void A_new_local_path_takes_the_wf_files_of_downloaded_packs_along()
        {
            // The window isn't kept; it is made before OptionView.Instance is used below.
            new MainWindow();
            // A GUID-named root keeps this test's files apart from earlier runs in TestApp.Work.
            string root = Directory.CreateDirectory(Path.Combine(TestApp.Work, "paths-" + Guid.NewGuid().ToString("N"))).FullName;
            string oldPath = Path.Combine(root, "old"), newPath = Path.Combine(root, "new");
            // Each file's content is its own relative path, so a moved file can be recognised by
            // reading it.
            void Make(string rel) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(oldPath, rel))); File.WriteAllText(Path.Combine(oldPath, rel), rel); }
            Make("PackA/sub/a.wf");
            Make("PackA/b.wav");
            Make("Loose/c.wf");
            // Only this item's download path lies under the old path; no item points at Loose,
            // which is why c.wf stays.
            var item = new CPItemViewModel { PacksItem = new CloudPacksItem { SKU = "TST-001", downloadpath = Path.Combine(oldPath, "PackA") } };
            ManagerViewModel.Instance.Items.Add(item);
            var options = DatabaseManager.Instance.Options;
            // The new path is set in the options first, since DoAfterLocalPathChanged receives
            // only the old one.
            DatabaseManager.Instance.Options = new UserOptionModel { default_path = newPath };
            try
            {
                // No old path, or the same one: nothing moves.
                OptionView.Instance.DoAfterLocalPathChanged("");
                OptionView.Instance.DoAfterLocalPathChanged(newPath);
                Assert.False(Directory.Exists(newPath));

                OptionView.Instance.DoAfterLocalPathChanged(oldPath);
                // The layout under the pack folder is kept: old/PackA/sub/a.wf ends up at
                // new/PackA/sub/a.wf.
                Assert.Equal("PackA/sub/a.wf", File.ReadAllText(Path.Combine(newPath, "PackA", "sub", "a.wf")));
                Assert.False(File.Exists(Path.Combine(oldPath, "PackA", "sub", "a.wf")));
                // Only .wf files of downloaded packs move.
                Assert.True(File.Exists(Path.Combine(oldPath, "PackA", "b.wav")));
                Assert.True(File.Exists(Path.Combine(oldPath, "Loose", "c.wf")));
                Assert.False(File.Exists(Path.Combine(newPath, "Loose", "c.wf")));
            }
            finally
            {
                // Restores the options object and removes the item, so the singletons other tests
                // use are as before.
                DatabaseManager.Instance.Options = options;
                ManagerViewModel.Instance.Items.Remove(item);
            }
        }

        [AvaloniaFact]
        public void Clearing_the_local_path_asks_first_then_forgets_it_and_its_wf_files()
        {
            var window = SignedInWindow();
            // boxes[n] is the (n+1)th standard box opened after this handler is registered.
            var boxes = new System.Collections.Generic.List<MsBoxStandardWindow>();
            Window.WindowOpenedEvent.AddClassHandler<MsBoxStandardWindow>((w, e) => boxes.Add(w));
            string root = Directory.CreateDirectory(Path.Combine(TestApp.Work, "clear-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(root, "a.wf"), "cache");
            // Points the signed-in user's path at a folder holding one .wf file, so a completed
            // clear shows up as that file disappearing.
            DatabaseManager.Instance.Options.default_path = root;
            var clear = Find<Button>(window.FindControl<OptionView>("viewOptionView"), "btnClearFolder");

            // The box closed without a button keeps the path.
            clear.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            TestApp.Until(() => boxes.Count == 1);
            boxes[0].Close();
            // RunJobs lets the view's code after the box run before the checks.
            Dispatcher.UIThread.RunJobs();
            Assert.True(File.Exists(Path.Combine(root, "a.wf")));
            Assert.Equal(root, DatabaseManager.Instance.Options.default_path);

            clear.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            TestApp.Until(() => boxes.Count == 2);
            // Setting ButtonResult before Close makes the box report Ok as if that button had been
            // pressed.
            boxes[1].ButtonResult = Enums.ButtonResult.Ok;
            boxes[1].Close();
            // Files are removed after the box closes, so the test polls for the file to go.
            TestApp.Until(() => !File.Exists(Path.Combine(root, "a.wf")));
            // The stored path becomes empty and the page shows "(not set)"; both are checked in
            // one tuple.
            Assert.Equal(("", "(not set)"), (DatabaseManager.Instance.Options.default_path, OptionViewModel.Instance.DefaultPath));
        }

        /// <summary>
        /// Runs the Send command and, while Status still starts with "Sending", pumps the UI
        /// dispatcher every 50 ms for up to 200 rounds (about 10 seconds), so the asynchronous send
        /// can post its result; it returns even if the send never finishes.
        /// </summary>
        static void Send(ContactView contact)
        {
            Find<Button>(contact, "btnSend").Command.Execute(null);
            for (int i = 0; i < 200 && EmailViewModel.Instance.Status.StartsWith("Sending"); i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(50);
            }
        }

        [AvaloniaFact]
        public void The_Contact_page_sends_the_quote_to_the_packs_manufacturer()
        {
            var window = SignedInWindow();
            // The catalogue is initialised before Packs is raised again below.
            CloudPacksServer.Instance.Init();
            var contact = window.FindControl<ContactView>("viewContactView");
            var vm = EmailViewModel.Instance;
            // Raising Packs makes the combo box read the list again, so WHO-0001 can be selected.
            vm.RaisePropertyChanged(nameof(vm.Packs));
            Find<ComboBox>(contact, "cmbPack").SelectedItem = vm.Packs.First(x => x.SKU == "WHO-0001");
            Find<TextBox>(contact, "txtEmail").Text = "ada@buyer.example";
            Find<TextBox>(contact, "txtMessage").Text = "Five seats, please.";

            Send(contact);

            Assert.Equal("Your quote request was sent.", vm.Status);
            // Each line of /mail is tab-separated with the message id first; the last line with
            // the quote subject is taken as this send's message.
            string line = TestApp.Get("/mail").Split('\n').Last(x => x.Contains("Subject: CloudPack Multi-License Quote"));
            string mail = TestApp.Get("/mail/" + line.Split('\t')[0]);
            // Everything before "Subject:" is the header part holding the recipients, so both
            // addresses are looked for only there.
            string to = mail.Substring(0, mail.IndexOf("Subject:"));
            Assert.Contains("sales@whooshworks.example", to);
            Assert.Contains("support@whooshworks.example", to);
            Assert.Contains("Library: WhooshMotion", mail);
            Assert.Contains("Email: ada@buyer.example", mail);
        }

        [AvaloniaFact]
        public void The_Contact_page_shows_why_a_quote_was_not_sent()
        {
            var window = SignedInWindow();
            var contact = window.FindControl<ContactView>("viewContactView");
            var vm = EmailViewModel.Instance;

            // SendMail refuses a manufacturer address it can't read: its LastError is shown.
            vm.SelectedPack = new CloudPacksItem { SKU = "TST-002", library_name = "Broken", emails = "orders at drumhall" };
            Send(contact);
            Assert.Equal(EmailService.Instance.LastError, vm.Status);
            // Guards against both sides being empty, which would also satisfy the equality above.
            Assert.NotEmpty(vm.Status);

            // A server whose certificate isn't trusted: the send fails later, and its handler shows the error.
            vm.SelectedPack = new CloudPacksItem { SKU = "TST-003", library_name = "Fine", emails = "orders@drumhall.example" };
            // With Trusted off, the validation callback rejects the mail server's self-signed
            // certificate; finally restores it even if Send throws.
            MailCertificate.Trusted = false;
            try { Send(contact); }
            finally { MailCertificate.Trusted = true; }
            Assert.Equal("Failure sending mail.", vm.Status);
        }

        /// <summary>
        /// Signs in as Ada, initialises the catalogue and adds Ada's purchase record plus a Ben
        /// with no packs to both admin lists.
        /// </summary>
        static AdminViewModel AdminWithUsers()
        {
            var window = SignedInWindow();
            CloudPacksServer.Instance.Init();
            var admin = AdminViewModel.Instance;
            // Ada's own purchase record doubles as her entry in All_Users.
            var ada = WPServer.Instance.Purchased_Items;
            var ben = new PurchasedItemList { id = 102, email = "ben@buyer.example", name = "Ben" };
            admin.All_Users.AddRange(new[] { ada, ben });
            admin.All_Purchased_Item.AddRange(new[] { ada, ben });
            return admin;
        }

        /// <summary>
        /// Sorted, so the asserts don't depend on list order.
        /// </summary>
        static string[] Skus(System.Collections.Generic.IEnumerable<CPItemViewModel> items) => items.Select(x => x.PacksItem.SKU).OrderBy(x => x).ToArray();

        [AvaloniaFact]
        public void Admin_lists_users_and_what_the_selected_user_has_and_has_not_bought()
        {
            var admin = AdminWithUsers();
            var search = MainWindow.Instance.FindControl<AdminView>("viewAdminView").FindControl<TextBox>("txtSearchUser");
            search.Text = "";
            // Empty text plus a key-up event runs the search handler, and an empty filter lists
            // both users.
            search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.A });
            Assert.Equal(new[] { 101, 102 }, admin.Users.Select(x => x.id));

            admin.SelectedUser = admin.Users[0];
            Assert.Equal(new[] { "DRM-0001A", "DRM-0001B", "WHO-0001" }, Skus(admin.PurchasedItems));
            Assert.Equal(new[] { "IMP-201" }, Skus(admin.UnPurchasedItems));

            admin.SelectedPItem = admin.PurchasedItems.First(x => x.PacksItem.SKU == "WHO-0001");
            var who = WPServer.Instance.Purchased_Items.cloudpacks.First(x => x.SKU == "WHO-0001");
            // The admin fields hold the counts as strings, compared with the numbers on her
            // purchase record.
            Assert.Equal((who.dl_count.ToString(), who.quantity.ToString()), (admin.dl_count, admin.quantity));
        }

        [AvaloniaFact]
        public void Admin_filters_match_users_and_packs_ignoring_case()
        {
            var admin = AdminWithUsers();

            admin.UpdateUsersList("BEN@");
            Assert.Equal(new[] { 102 }, admin.Users.Select(x => x.id));
            admin.UpdateUsersList("101");
            Assert.Equal(new[] { 101 }, admin.Users.Select(x => x.id));
            admin.UpdateUsersList("nobody");
            Assert.Empty(admin.Users);

            // Ben has bought nothing: every priced pack of the catalogue, free ones left out.
            admin.SelectedUser = new UserModel { id = 102 };
            Assert.Equal(new[] { "DRM-0001A", "DRM-0001B", "IMP-201", "WHO-0001" }, Skus(admin.UnPurchasedItems));
            // "drumhall" finds the two DRM packs and "cinematic" only IMP-201, so the filter looks
            // at fields besides the SKU.
            admin.UpdateUnPurchasedList("drumhall");
            Assert.Equal(new[] { "DRM-0001A", "DRM-0001B" }, Skus(admin.UnPurchasedItems));
            admin.UpdateUnPurchasedList("cinematic");
            Assert.Equal(new[] { "IMP-201" }, Skus(admin.UnPurchasedItems));
        }
    }
}
