/*
 * The Sign In page: the buttons declared in the paired XAML hand sign-in, sign-out and the
 * forgotten-password link to MainWindow, which does the work with SignInViewModel's values.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    public class SignInView : UserControl
    {
        public SignInView()
        {
            AvaloniaXamlLoader.Load(this);
            this.FindControl<Button>("btnSignIn").Click += (s, e) => MainWindow.Instance.OnSignIn();
            this.FindControl<Button>("btnForgotPassword").Click += (s, e) => MainWindow.Instance.OnForgotPasswordClick();
            this.FindControl<Button>("btnSignOut").Click += (s, e) => MainWindow.Instance.OnSignOut();
        }
    }
}
