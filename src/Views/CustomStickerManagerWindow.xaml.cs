/*
 * Lists the custom stickers from CustomStickerLibraryService and lets the operator add or remove
 * them. Upload saves each chosen image and then reloads the list; delete takes the entry from the
 * clicked button's Tag, asks for confirmation, deletes it by Id and reloads. After every change
 * the whole list is read again.
 */
using PhotoBoothClient.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace PhotoBoothClient.Views;

/// <summary>
/// Lets an operator manage the global custom-sticker library: upload new
/// sticker images, or delete existing custom stickers. Only custom stickers
/// are listed here.
/// </summary>
public partial class CustomStickerManagerWindow : Window
{
    private readonly AuthService _authService;
    private readonly CustomStickerLibraryService _library = new();

    public CustomStickerManagerWindow(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;
        BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);
        LoadStickers();
    }

    private void LoadStickers()
    {
        var stickers = _library.LoadCustomOnly();
        StickerList.ItemsSource = stickers;
        // An empty list shows the "no stickers" text instead.
        NoStickersText.Visibility = stickers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, and anything but true (cancel or close) leaves the
        // library unchanged.
        if (dialog.ShowDialog() != true) return;

        // Each selected file is saved in turn, and the list is reloaded once after all of them.
        foreach (var file in dialog.FileNames)
            _library.SaveImage(file);

        LoadStickers();
    }

    private void DeleteStickerButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold a CustomStickerEntry; otherwise the click is ignored.
        if ((sender as FrameworkElement)?.Tag is not CustomStickerEntry sticker) return;

        if (MessageBox.Show("Delete this sticker? This cannot be undone.", "Delete Sticker",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _library.Delete(sticker.Id);
        LoadStickers();
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e) => Close();
}
