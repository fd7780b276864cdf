/*
 * Runs the program's real start through TestApp against the servers and a host link, then signs
 * in, out and back in. It checks the Sign In page, the stored Settings row and the lines the
 * program sends to the host. Open waits for a new INIT_COMPLETED line and a Connected status. Quit
 * signs out, has the host close the window and clears the saved keep-me unless told otherwise, and
 * each test's last Quit sits in finally. Host-log lines are counted before an action and then
 * awaited to grow by one, since the log keeps lines from earlier tests.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CloudPackManager.Tests
{
    /// <summary>The Sign In page's jobs, run through MainWindow, WPServer and the host link against the stand-ins.</summary>
    public class SignInTests
    {
        /// <summary>
        /// The line the program sends the host for Ada's session: fields joined by ":::", with the
        /// session nonce appended by the tests.
        /// </summary>
        const string Ada = "RESPONSE_SIGNEDIN:::ada@buyer.example:::ada-pass-1:::101:::ada:::ada@buyer.example:::Ada:::Lovelace:::Analytical Audio:::";

        /// <summary>
        /// Counts trimmed host-log lines starting with prefix; tests compare counts before and
        /// after, never absolute numbers.
        /// </summary>
        static int Sent(string prefix) => TestApp.HostLog().Count(l => l.Trim().StartsWith(prefix));

        /// <summary>Starts the program's main window and waits until it has finished its start and joined the host.</summary>
        static MainWindow Open()
        {
            // Counted before the start, so only a new INIT_COMPLETED ends the wait.
            int inits = Sent("INIT_COMPLETED");
            var window = (MainWindow)TestApp.Start().MainWindow;
            window.Show();
            TestApp.Until(() => Sent("INIT_COMPLETED") > inits && MainWindowViewModel.Instance.BHConnectedString.StartsWith("Connected"));
            return window;
        }

        /// <summary>Signs out (the host forgets the session), has the host close the program and, unless asked to keep it, drops the saved keep-me.</summary>
        static void Quit(MainWindow window, bool keepSaved = false)
        {
            if (WPServer.Instance.IsSignIn) window.SignOut();
            bool closed = false;
            // The Closed handler is attached before REQUEST_KILL is sent, so the close can't be
            // missed.
            window.Closed += (s, e) => closed = true;
            TestApp.HostSend("REQUEST_KILL");
            TestApp.Until(() => closed);
            var setting = DatabaseManager.Instance.GetSettingData();
            // GetSettingData can give null when there is no Settings row; then nothing is reset.
            if (setting != null && !keepSaved)
            {
                setting.Signed_In = false;
                DatabaseManager.Instance.UpdateSettingsTable(setting);
            }
        }

        static void SignIn(MainWindow window, string email, string password, bool keepMe = false)
        {
            SignInViewModel.Instance.Email = email;
            SignInViewModel.Instance.Password = password;
            SignInViewModel.Instance.IsKeepMe = keepMe;
            window.OnSignIn();
        }

        /// <summary>The message box the window shows; its text, then the named button pressed.</summary>
        static string Answer(MainWindow window, string button)
        {
            // The box is looked for among the main window's owned windows, and Last takes the
            // newest.
            TestApp.Until(() => window.OwnedWindows.OfType<MsBoxStandardWindow>().Any());
            var box = window.OwnedWindows.OfType<MsBoxStandardWindow>().Last();
            string text = box.FindControl<TextBlock>("txtMessage").Text;
            box.GetLogicalDescendants().OfType<Button>().First(b => b.IsVisible && (string)b.Content == button)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Waits until the box has gone, so the next SignIn or assert sees the state after the
            // answer.
            TestApp.Until(() => !window.OwnedWindows.Contains(box));
            return text;
        }

        [AvaloniaFact]
        public void Sign_in_shows_the_details_stores_the_user_and_tells_the_host()
        {
            var window = Open();
            try
            {
                SignIn(window, "ada@buyer.example", "ada-pass-1");

                var page = SignInViewModel.Instance;
                Assert.False(page.IsSignInVisible);
                Assert.Equal(new[] { "ID : 101", "User : ada", "First/Last Name : Ada Lovelace", "Business : Analytical Audio", "Email : ada@buyer.example" },
                    new[] { page.UserIDText, page.UserNameText, page.FullNameText, page.BusinessNameText, page.UserEmailText });
                Assert.True(ManagerViewModel.Instance.IsLoggedIn);
                // Sign-in creates a per-user folder for id 101 holding CPManager.db.
                Assert.True(File.Exists(Path.Combine(Assistant.GetUserPath("101"), "CPManager.db")));
                Assert.True(OptionViewModel.Instance.IsSignedIn);
                // free packs stored and the purchases synced
                Assert.Equal(new[] { "DRM-0001A", "DRM-0001B", "FRE-000", "FRE-001", "WHO-0001" },
                    DatabaseManager.Instance.GetAllItems().Select(x => x.SKU).OrderBy(x => x));
                // a pack that isn't stored has no row to update
                Assert.Equal(0, DatabaseManager.Instance.UpdateCPItemInDB(new Models.CloudPacksItem { SKU = "IMP-201" }));
                // without keep-me the Settings row keeps the user but not the password
                var setting = DatabaseManager.Instance.GetSettingData();
                Assert.Equal(("101", "ada@buyer.example", false, ""), (setting.User_Id, setting.Last_User, setting.Signed_In, setting.Password));
                // Exactly one sign-in line carries this session's nonce, so the host was told
                // once.
                TestApp.Until(() => Sent(Ada + WPServer.Instance.Token.nonce) == 1);
            }
            finally
            {
                Quit(window);
            }
        }

        [AvaloniaFact]
        public void An_empty_field_or_a_wrong_password_shows_its_box_and_signs_nobody_in()
        {
            var window = Open();
            try
            {
                SignIn(window, "ada@buyer.example", "");
                Assert.Equal("Email or Password is Empty!", Answer(window, "Ok"));
                SignIn(window, "", "ada-pass-1");
                Assert.Equal("Email or Password is Empty!", Answer(window, "Ok"));

                SignIn(window, "ada@buyer.example", "not-her-pass");
                string text = Answer(window, "Ok");
                Assert.Equal(WPServer.Instance.LastError, text);
                Assert.StartsWith("This Email/Pass does NOT exist", text);

                Assert.False(WPServer.Instance.IsSignIn);
                Assert.True(SignInViewModel.Instance.IsSignInVisible);
                Assert.False(ManagerViewModel.Instance.IsLoggedIn);
            }
            finally
            {
                Quit(window);
            }
        }

        [AvaloniaFact]
        public void Keep_me_signs_in_on_the_next_start_with_the_saved_password()
        {
            var window = Open();
            SignIn(window, "ada@buyer.example", "ada-pass-1", keepMe: true);
            // keepSaved leaves Signed_In and the password in Settings for the next Open.
            Quit(window, keepSaved: true);

            // The password is saved encrypted, not as typed.
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(Assistant.GetWorkingPath(), "Settings.db")))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT Password FROM Settings WHERE User_Id = '101'";
                var stored = (string)cmd.ExecuteScalar();
                Assert.NotEqual("", stored);
                Assert.DoesNotContain("ada-pass-1", stored);
            }

            // Counted before the restart, so the automatic sign-in must add one more line.
            int signIns = Sent(Ada);
            window = Open();
            try
            {
                // No SignIn call here: the start itself signs in from the saved row.
                TestApp.Until(() => ManagerViewModel.Instance.IsLoggedIn);
                Assert.Equal("ID : 101", SignInViewModel.Instance.UserIDText);
                Assert.True(SignInViewModel.Instance.IsKeepMe);
                TestApp.Until(() => Sent(Ada) == signIns + 1);
            }
            finally
            {
                Quit(window);
            }
        }

        [AvaloniaFact]
        public void Sign_out_after_Yes_returns_to_the_fields_and_tells_the_host()
        {
            var window = Open();
            try
            {
                SignIn(window, "ben@buyer.example", "ben-pass-2");
                int signOuts = Sent("RESPONSE_SIGNEDOUT");

                // OnSignOut asks first; "No" leaves the session and the shown details in place.
                window.OnSignOut();
                Assert.Equal("Are you sure you want to log out?", Answer(window, "No"));
                Assert.True(WPServer.Instance.IsSignIn);
                Assert.False(SignInViewModel.Instance.IsSignInVisible);

                window.OnSignOut();
                Answer(window, "Yes");
                Assert.False(WPServer.Instance.IsSignIn);
                Assert.True(SignInViewModel.Instance.IsSignInVisible);
                Assert.False(ManagerViewModel.Instance.IsLoggedIn);
                // The email is kept for the next sign-in while the password is emptied.
                Assert.Equal(("ben@buyer.example", ""), (SignInViewModel.Instance.Email, SignInViewModel.Instance.Password));
                TestApp.Until(() => Sent("RESPONSE_SIGNEDOUT") == signOuts + 1);
            }
            finally
            {
                Quit(window);
            }
        }

        [AvaloniaFact]
        public void Host_commands_share_the_sign_in_state()
        {
            var window = Open();
            try
            {
                var page = SignInViewModel.Instance;
                // RESPONSE_ISKEEPME with an id and password turns keep-me on; sent bare at the
                // end, it turns it off.
                TestApp.HostSend("RESPONSE_ISKEEPME:::101:::pass");
                TestApp.Until(() => page.IsKeepMe);

                // The host signed itself in: the program takes its session without the store.
                string token = TestApp.Get("/store/cp/gettoken?username=ada%40buyer.example&password=ada-pass-1");
                string nonce = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.SignInInfo>(token).nonce;
                TestApp.HostSend(Ada + nonce);
                TestApp.Until(() => ManagerViewModel.Instance.IsLoggedIn);
                // The password from the host line reaches the page, and the program's token takes
                // the host's nonce.
                Assert.Equal(("ID : 101", false, "ada-pass-1", nonce), (page.UserIDText, page.IsSignInVisible, page.Password, WPServer.Instance.Token.nonce));

                // The host asks for the session and gets it back in the same order.
                int replies = Sent(Ada + nonce);
                TestApp.HostSend("REQUEST_SIGNIN");
                TestApp.Until(() => Sent(Ada + nonce) == replies + 1);

                // The host signed out: so does the program, telling the host back.
                int signOuts = Sent("RESPONSE_SIGNEDOUT");
                TestApp.HostSend("RESPONSE_SIGNEDOUT");
                TestApp.Until(() => page.IsSignInVisible && Sent("RESPONSE_SIGNEDOUT") == signOuts + 1);
                Assert.False(WPServer.Instance.IsSignIn);

                // The host has no session: with keep-me the program signs in itself and shares it.
                int signIns = Sent(Ada);
                TestApp.HostSend("RESPONSE_NOSIGNIN");
                // Relies on keep-me having been turned on at the start of this test.
                TestApp.Until(() => WPServer.Instance.IsSignIn && Sent(Ada) == signIns + 1);

                // Bare RESPONSE_ISKEEPME clears keep-me before Quit.
                TestApp.HostSend("RESPONSE_ISKEEPME");
                TestApp.Until(() => !page.IsKeepMe);
            }
            finally
            {
                Quit(window);
            }
        }
    }
}
