/*
 * Lets the user choose, upload, AI-generate or delete virtual backgrounds from a local library,
 * and reports the outcome through the callbacks passed to the constructor. The constructor applies
 * tenant branding, shows the AI panel only when the current tenant allows it, then fills the list.
 * Upload, generation and delete each reload the whole list afterward, so the cards and the
 * empty-state text follow the stored entries. Choosing a background or cancelling calls the
 * matching callback and then closes the window.
 */
using Microsoft.Win32;
using PhotoBoothClient.Services;
using System;
using System.Linq;
using System.Windows;
using System.IO;

namespace PhotoBoothClient.Views
{
    public partial class VirtualBackgroundPickerWindow : Window
    {
        private readonly VirtualBackgroundLibraryService _library = new();
        private readonly AuthService _authService;
        private readonly AiBackgroundGenerationService _aiGeneration;
        private readonly Action<VirtualBackgroundEntry> _onChosen;
        private readonly Action _onCancel;

        public VirtualBackgroundPickerWindow(AuthService authService, Action<VirtualBackgroundEntry> onChosen, Action onCancel)
        {
            InitializeComponent();
            _authService = authService;
            _aiGeneration = new AiBackgroundGenerationService(authService);
            _onChosen = onChosen;
            _onCancel = onCancel;

            BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);
            // A null tenant or a false flag collapses the panel; only an explicit true shows it.
            AiGenerationPanel.Visibility = _authService.CurrentTenant?.AllowAiBackgroundGeneration == true
                ? Visibility.Visible
                : Visibility.Collapsed;

            LoadBackgrounds();
        }

        private void LoadBackgrounds()
        {
            var entries = _library.LoadAll();
            // Each entry is paired with its thumbnail, so the list binds to BackgroundCardItem
            // rather than to the raw entry.
            var items = entries.Select(b => new BackgroundCardItem(b, ThumbnailLoader.Load(b.ImagePath, ignoreCache: false))).ToList();
            BackgroundList.ItemsSource = items;
            // The empty-state text depends on the loaded entries, so an empty library shows the
            // placeholder instead of a blank list.
            NoBackgroundsText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
            // ShowDialog returns a nullable bool; cancelling or closing gives false or null, and
            // nothing is saved or reloaded.
            if (dialog.ShowDialog() != true) return;
            _library.SaveImage(dialog.FileName, false);
            LoadBackgrounds();
        }

        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            var prompt = AiPromptTextBox.Text.Trim();
            if (prompt.Length == 0)
            {
                MessageBox.Show(
                    "Type a description first, e.g. \"a sunset beach with palm trees\".",
                    "MELROVEL Booth");
                return;
            }

            // Disabling both controls during the await stops a second request while one is
            // running; the finally block re-enables them on every outcome.
            GenerateButton.IsEnabled = false;
            AiPromptTextBox.IsEnabled = false;
            AiGenerationStatusText.Text = "Generating... this can take up to two minutes.";
            try
            {
                var tempPath = await _aiGeneration.GenerateAsync(prompt);
                _library.SaveImage(tempPath, isAiGenerated: true);
                // The temporary file is deleted only after SaveImage returns; if saving or
                // deleting throws, the general catch reports it and the list is not reloaded.
                File.Delete(tempPath);
                LoadBackgrounds();
                AiPromptTextBox.Text = "";
                AiGenerationStatusText.Text = "Added to your library below.";
            }
            catch (AiBackgroundGenerationException ex)
            {
                // Generation errors carry their own message, shown as is; other exceptions get a
                // prefix that names the failed step.
                AiGenerationStatusText.Text = "";
                MessageBox.Show(ex.Message, "AI Background Generation");
            }
            catch (Exception ex)
            {
                AiGenerationStatusText.Text = "";
                MessageBox.Show($"Something went wrong adding the generated image: {ex.Message}", "AI Background Generation");
            }
            finally
            {
                GenerateButton.IsEnabled = true;
                AiPromptTextBox.IsEnabled = true;
            }
        }

        private void BackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the entry bound to the clicked card; a click whose sender carries no entry
            // is ignored.
            if ((sender as FrameworkElement)?.Tag is not VirtualBackgroundEntry entry) return;
            _onChosen(entry);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _onCancel();
            Close();
        }

        private void DeleteBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            // Bundled backgrounds cannot be deleted, so the handler returns before asking for
            // confirmation.
            if ((sender as FrameworkElement)?.Tag is not VirtualBackgroundEntry entry || entry.IsBundled) return;
            var answer = MessageBox.Show($"Delete \"{entry.DisplayName}\"? This cannot be undone.", "Delete Background", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
            _library.Delete(entry.Id);
            LoadBackgrounds();
        }

        /// <summary>
        /// Thumbnail is nullable, so a card can exist without an image.
        /// </summary>
        private record BackgroundCardItem(VirtualBackgroundEntry Entry, System.Windows.Media.Imaging.BitmapImage? Thumbnail);
    }
}
