// Stand-in for the studio's WPF login dialog. Sign-in is not rebuilt and WPF does not run here:
// the dialog is never shown and always answers as if it was cancelled.
namespace RSG.Base.Windows.Dialogs
{
    public class LoginViewModel
    {
        public LoginViewModel(object owner, string heading, string text, object icon)
        {
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsUsernameReadOnly { get; set; }
    }

    public class LoginWindow
    {
        public LoginWindow(LoginViewModel viewModel)
        {
        }

        public bool? ShowDialog() => false;
    }
}
