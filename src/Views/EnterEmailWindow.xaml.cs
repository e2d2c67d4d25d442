/*
 * Collects a guest's email address, passes it to a send callback supplied by the caller and closes
 * with a true result once that send completes. A 20-second idle timer starts on load and restarts
 * on any mouse, touch or key activity. If it fires, the dialog closes with a false result, so an
 * abandoned dialog clears itself. While a send runs, the timer is stopped and the inputs are
 * disabled. If the send fails, the error is shown and both the inputs and the timer come back.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PhotoBoothClient.Views
{
    public partial class EnterEmailWindow : Window
    {
        private readonly Func<string, Task> _onSend;
        private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Set by the Closed handler, so code resuming after the awaited send can tell the window
        /// is already gone.
        /// </summary>
        private bool _closed;

        public EnterEmailWindow(Func<string, Task> onSend)
        {
            InitializeComponent();
            _onSend = onSend;

            Loaded += (_, _) => EmailBox.Focus();

            _idleTimer.Tick += (_, _) =>
            {
                // Setting DialogResult closes the dialog, so an idle guest is treated the same as
                // a cancel.
                DialogResult = false;
            };
            PreviewMouseMove += (_, _) => ResetIdleTimer();
            PreviewMouseDown += (_, _) => ResetIdleTimer();
            PreviewTouchDown += (_, _) => ResetIdleTimer();
            PreviewKeyDown += (_, _) => ResetIdleTimer();
            Loaded += (_, _) => _idleTimer.Start();
            Closed += (_, _) => { _closed = true; _idleTimer.Stop(); };
        }

        private void ResetIdleTimer()
        {
            // Activity only restarts a running timer, so moving the mouse during a send, while the
            // timer is stopped, cannot start it again.
            if (!_idleTimer.IsEnabled) return;
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        private static bool IsValidEmail(string s) =>
            !string.IsNullOrWhiteSpace(s) &&
            Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SendButton.IsEnabled = IsValidEmail(EmailBox.Text);
            StatusText.Visibility = Visibility.Collapsed;
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            _idleTimer.Stop();
            SendButton.IsEnabled = false;
            EmailBox.IsEnabled = false;
            LoadingBar.Visibility = Visibility.Visible;
            StatusText.Visibility = Visibility.Collapsed;

            try
            {
                // The address is trimmed so stray spaces around a valid address are not passed on.
                await _onSend(EmailBox.Text.Trim());
                // The guest may have cancelled while the send ran; a closed dialog takes no result.
                if (!_closed) DialogResult = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Couldn't send: {ex.Message}";
                StatusText.Visibility = Visibility.Visible;
                SendButton.IsEnabled = true;
                EmailBox.IsEnabled = true;
                LoadingBar.Visibility = Visibility.Collapsed;
                // After a failure the guest gets a fresh 20 seconds to retry or leave, unless the
                // dialog was already closed.
                if (!_closed) _idleTimer.Start();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
