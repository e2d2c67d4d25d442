/*
 * Handles sign-in: the constructor sets the logo and hooks Loaded, which skips the form when the
 * shared AuthService can restore a saved session. The login button validates input, awaits
 * LoginAsync and either shows an error or, if a password change is required, runs
 * ChangePasswordWindow modally. Each success path ends in OpenDashboard, which hands the same
 * AuthService to the dashboard and closes this window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;

using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// One instance is passed to ChangePasswordWindow and DashboardWindow, so the session that
        /// login establishes carries over to them.
        /// </summary>
        private readonly AuthService _authService = new AuthService();

        public LoginWindow()
        {
            InitializeComponent();

            try
            {
                // Any failure loading the logo is swallowed, so the window still opens without it.
                LogoImage.Source = new BitmapImage(new Uri(AppPaths.DefaultLogoPath));
            }
            catch
            {
            }

            Loaded += LoginWindow_Loaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_authService.TryRestoreSession())
            {
                OpenDashboard();
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;

            if (string.IsNullOrWhiteSpace(EmailBox.Text) ||
                string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                ShowError("Enter both email and password.");
                return;
            }

            SetLoading(true);

            // Read once so the value sent to LoginAsync is also the current password given to
            // ChangePasswordWindow.
            string enteredPassword = PasswordBox.Password;

            var result = await _authService.LoginAsync(
                EmailBox.Text.Trim(),
                enteredPassword,
                RememberDeviceBox.IsChecked == true);

            SetLoading(false);

            if (!result.Success)
            {
                ShowError(result.ErrorMessage ?? "Login failed.");
                return;
            }

            if (result.MustChangePassword)
            {
                var changeWindow = new ChangePasswordWindow(_authService, enteredPassword) { Owner = this };
                bool? changed = changeWindow.ShowDialog();

                // A dialog that is cancelled or closed (false or null) logs out rather than
                // leaving a session whose password still needs changing.
                if (changed != true)
                {
                    _authService.Logout();
                    return;
                }
            }

            OpenDashboard();
        }

        private void OpenDashboard()
        {
            var dashboard = new DashboardWindow(_authService);
            dashboard.Show();
            Close();
        }

        private void CreateAccountLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://accounts.example/signup") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void SetLoading(bool loading)
        {
            // Disabling the button while the login is awaited blocks a second click from starting
            // another login.
            LoginButton.IsEnabled = !loading;
            LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
