using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Browser over the event's locally stored sessions: each session's final
/// image is shown as a large image. Click an image to open that session's
/// SessionGalleryWindow on it.
/// </summary>
public partial class FinalPhotosGalleryWindow : Window
{
    private readonly AuthService _authService;
    private readonly BoothEvent _boothEvent;

    public FinalPhotosGalleryWindow(AuthService authService, BoothEvent boothEvent)
    {
        InitializeComponent();
        _authService = authService;
        _boothEvent = boothEvent;
        BrandingHelper.Apply(_authService.CurrentTenant, Resources);
        // Loading waits until the window is loaded so the grid and empty-state text exist when
        // filled.
        Loaded += (_, _) => LoadGallery();
    }

    private void LoadGallery()
    {
        var cards = LocalSessionGallery.LoadSessionThumbnails(_boothEvent.Id)
            .Select(x =>
            {
                // A picture that fails to load is dropped rather than stopping the whole screen;
                // Load decodes at full size, so tiles shown 480 wide keep full detail.
                try { return new SessionCard(x.SessionId, ThumbnailLoader.Load(x.FilePath, ignoreCache: false)); }
                catch { return null; }
            })
            .Where(c => c != null)
            .ToList();
        PhotoGrid.ItemsSource = cards;
        // Shown only when no picture loaded, including when every load failed.
        NoPhotosText.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked Button's Tag is bound to its SessionCard in the item template; anything else
        // is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not SessionCard card) return;
        WindowTransitions.ShowSeamlessly(
            new SessionGalleryWindow(_authService, _boothEvent.Id, card.SessionId));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private record SessionCard(string SessionId, BitmapImage Thumbnail);
}
