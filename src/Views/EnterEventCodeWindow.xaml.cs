/*
 * Asks for a six-digit event code, or lets the user tap one of the recent events, and returns the
 * chosen event id through ResolvedEventId with a true result. Recent events come from the caller;
 * archived ones are dropped and the rest are listed newest first. A typed code is resolved through
 * the sharing service. On failure, a message is shown and the button is re-enabled so the user can
 * try again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views
{
    public partial class EnterEventCodeWindow : Window
    {
        private readonly SharingService _sharingService;

        /// <summary>
        /// The id of the event matched by the code entered — or directly tapped from the recent-events
        /// list — once the window closes with DialogResult = true.
        /// </summary>
        public string? ResolvedEventId { get; private set; }

        public EnterEventCodeWindow(
            SharingService sharingService,
            string title,
            string subtitle,
            IReadOnlyList<BoothEvent>? recentEvents = null)
        {
            InitializeComponent();
            _sharingService = sharingService;
            TitleText.Text = title;
            SubtitleText.Text = subtitle;

            // A null list is treated as empty, so the window then shows only the no-recent-events
            // text.
            var sorted = (recentEvents ?? [])
                .Where(e => !e.IsArchived)
                .OrderByDescending(e => e.CreatedUtc)
                .ToList();
            RecentEventsList.ItemsSource = sorted;
            RecentEventsLabel.Visibility = sorted.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NoRecentEventsText.Visibility = sorted.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            Loaded += (_, _) => CodeBox.Focus();
        }

        private void RecentEventButton_Click(object sender, RoutedEventArgs e)
        {
            // Each recent event's button carries its BoothEvent in Tag; any other sender is
            // ignored.
            if (sender is not FrameworkElement { Tag: BoothEvent evt }) return;
            ResolvedEventId = evt.Id;
            DialogResult = true;
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keep the field to digits only — drops anything pasted or otherwise entered that isn't one.
            var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
            // Assigning Text raises TextChanged again, but that second pass finds only digits and
            // skips this block; the caret is clamped so that, for example, "12a3" with the caret
            // at 4 becomes "123" with the caret at 3.
            if (digits != CodeBox.Text)
            {
                var caret = CodeBox.CaretIndex;
                CodeBox.Text = digits;
                CodeBox.CaretIndex = Math.Min(caret, digits.Length);
            }

            // Load is enabled only at exactly six characters, all digits after the filtering
            // above.
            LoadButton.IsEnabled = CodeBox.Text.Length == 6;
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private async void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            LoadButton.IsEnabled = false;
            LoadButton.Content = "Checking...";
            ErrorText.Visibility = Visibility.Collapsed;

            try
            {
                // The id is stored before DialogResult closes the window, so the caller can read
                // it afterwards.
                ResolvedEventId = await _sharingService.GetEventIdByCodeAsync(CodeBox.Text);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The not-found case is recognised by matching text in the exception message; any
                // other failure shows its raw message.
                ErrorText.Text = ex.Message.Contains("No event found")
                    ? "No event found for that code. Double-check and try again."
                    : $"Couldn't check that code right now: {ex.Message}";
                ErrorText.Visibility = Visibility.Visible;
                LoadButton.IsEnabled = true;
                LoadButton.Content = "Load Event";
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
