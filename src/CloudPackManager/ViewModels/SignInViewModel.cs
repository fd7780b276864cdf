/*
 * Holds the Sign In page's fields and the signed-in user's details. The constructor reads the
 * saved Settings row through DatabaseManager.Instance.GetSettingData. When a row exists, it
 * pre-fills Email, Password and IsKeepMe, turning null texts into empty ones, and keeps the row in
 * Setting for other code. The detail texts start empty, and nothing in this class writes them.
 */
using Avalonia.Media;
using CloudPackManager.Models;
using CloudPackManager.Services;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// Backs the Sign In page. The saved Settings row, when there is one, fills the email, the
    /// password and the keep-me flag; MainWindow signs in and out with them and fills the details.
    /// </summary>
    public class SignInViewModel : ReactiveObject
    {
        /// <summary>
        /// Set by the constructor to the latest instance.
        /// </summary>
        public static SignInViewModel Instance;

        /// <summary>
        /// The Settings row read at construction, or null. ManagerView reads its User_Id after a
        /// successful localize, so it has to be non-null by then.
        /// </summary>
        public SettingModel Setting;

        string _Email = "";
        public string Email { get => _Email; set => this.RaiseAndSetIfChanged(ref _Email, value); }
        string _Password = "";
        public string Password { get => _Password; set => this.RaiseAndSetIfChanged(ref _Password, value); }
        bool _IsKeepMe;
        public bool IsKeepMe { get => _IsKeepMe; set => this.RaiseAndSetIfChanged(ref _IsKeepMe, value); }
        bool _IsSignInVisible = true;
        public bool IsSignInVisible { get => _IsSignInVisible; set => this.RaiseAndSetIfChanged(ref _IsSignInVisible, value); }
        string _UserIDText = "";
        public string UserIDText { get => _UserIDText; set => this.RaiseAndSetIfChanged(ref _UserIDText, value); }
        string _UserNameText = "";
        public string UserNameText { get => _UserNameText; set => this.RaiseAndSetIfChanged(ref _UserNameText, value); }
        string _FullNameText = "";
        public string FullNameText { get => _FullNameText; set => this.RaiseAndSetIfChanged(ref _FullNameText, value); }
        string _BusinessNameText = "";
        public string BusinessNameText { get => _BusinessNameText; set => this.RaiseAndSetIfChanged(ref _BusinessNameText, value); }
        string _UserEmailText = "";
        public string UserEmailText { get => _UserEmailText; set => this.RaiseAndSetIfChanged(ref _UserEmailText, value); }
        Color _CheckMarkColor = Color.FromUInt32(Assistant.GetHighlightColor(0) + (uint)4408131);
        public Color CheckMarkColor { get => _CheckMarkColor; set => this.RaiseAndSetIfChanged(ref _CheckMarkColor, value); }

        public SignInViewModel()
        {
            Instance = this;
            // DatabaseManager.Instance has to exist before this view model is built, because it is
            // read here.
            Setting = DatabaseManager.Instance.GetSettingData();
            if (Setting != null)
            {
                Email = Setting.Last_User ?? "";
                Password = Setting.Password ?? "";
                // The stored Signed_In flag becomes the keep-me box.
                IsKeepMe = Setting.Signed_In;
            }
        }

        public void SetKeepMe(bool isKeepMe)
        {
            // Goes through the property so the bound check box is notified.
            IsKeepMe = isKeepMe;
        }
    }
}
