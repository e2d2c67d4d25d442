/*
 * Shows a version heading and the release notes as a bulleted list, and returns the user's
 * update-now or later choice as the dialog result, so it must be opened with ShowDialog.
 */
using System.Windows;

namespace PhotoBoothClient.Views;

public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow(string version, string releaseNotes)
    {
        InitializeComponent();

        VersionText.Text = $"MELROVEL Booth {version}";

        // TrimEntries also strips the \r of Windows line endings. Notes that are only whitespace
        // produce no lines and show the empty-notes text.
        var lines = releaseNotes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            NoNotesText.Visibility = Visibility.Visible;
            return;
        }

        foreach (var line in lines)
        {
            ReleaseNotesList.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"•  {line}",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
        }
    }

    private void UpdateNowButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
