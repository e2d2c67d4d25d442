/*
 * Checks a new password locally, then sends it to AuthService together with the current password
 * passed to the constructor. On success it tells the service the change is done and closes with
 * DialogResult true; any error is shown in the window and the window stays open.
 */
using PhotoBoothClient.Services;
using System.Windows;

namespace PhotoBoothClient.Views;

/// <summary>
/// Lets the operator set a new account password and clears the "must change"
/// requirement.
/// </summary>
public partial class ChangePasswordWindow : Window
{
    private readonly AuthService _authService;
    private readonly string _currentPassword;

    public ChangePasswordWindow(AuthService authService, string currentPassword)
    {
        InitializeComponent();
        _authService = authService;
        _currentPassword = currentPassword;
    }

    private async void ChangeButton_Click(object sender, RoutedEventArgs e)
    {
        // Hides the error from a previous attempt before checking again.
        ErrorText.Visibility = Visibility.Collapsed;

        var newPassword = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        // Length counts characters, so a 7-character password is rejected and an 8-character one
        // passes.
        if (newPassword.Length < 8) { ShowError("New password must be at least 8 characters."); return; }
        if (newPassword != confirm) { ShowError("New passwords don't match."); return; }

        // The button is disabled while the request is pending, so a second click can't send a
        // second request.
        SetLoading(true);
        var error = await _authService.ChangePasswordAsync(_currentPassword, newPassword);
        SetLoading(false);

        // A null result means success; any other string is shown to the user as is.
        if (error != null) { ShowError(error); return; }

        _authService.OnPasswordChangeCompleted();
        DialogResult = true;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        ChangeButton.IsEnabled = !loading;
        LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }
}
