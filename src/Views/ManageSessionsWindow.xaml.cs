/*
 * Lists an event's locally saved booth sessions as thumbnail cards and lets the operator delete
 * one. LoadGallery reads the session thumbnails for the event in _boothEvent and binds them to
 * PhotoGrid. It runs once the window has loaded and again after every delete. A delete removes the
 * local files first. Then, only when the cloud gallery is allowed, it removes the cloud copy. A
 * cloud failure and any files still locked are each reported, but neither undoes the local step.
 */
using System;
using System.Linq;
using System.Windows;

namespace PhotoBoothClient.Views;

public partial class ManageSessionsWindow : Window
{
    private readonly Services.AuthService _authService;
    private readonly Services.SharingService _sharingService;
    private readonly PhotoBoothClient.Models.BoothEvent _boothEvent;

    /// <summary>
    /// Whether the tenant's plan includes the cloud gallery. When it doesn't,
    /// deleting a session only removes the local booth files and skips the
    /// cloud copy entirely.
    /// </summary>
    private readonly bool _cloudGalleryAllowed;

    public ManageSessionsWindow(Services.AuthService authService, PhotoBoothClient.Models.BoothEvent boothEvent)
    {
        InitializeComponent();
        _authService = authService;
        _sharingService = new Services.SharingService(_authService);
        _boothEvent = boothEvent;
        // A missing tenant counts as allowed, so the cloud delete is still attempted.
        _cloudGalleryAllowed = _authService.CurrentTenant?.AllowCloudGallery ?? true;
        Services.BrandingHelper.Apply(_authService.CurrentTenant, Resources);
        Loaded += (_, _) => LoadGallery();
    }

    private void LoadGallery()
    {
        // A thumbnail that throws while loading yields null and is filtered out, so one bad file
        // hides only its own card instead of failing the whole list.
        var cards = Services.LocalSessionGallery.LoadSessionThumbnails(_boothEvent.Id)
            .Select(x => { try { return new SessionCard(x.SessionId, Services.ThumbnailLoader.Load(x.FilePath)); } catch { return null; } })
            .Where(c => c is not null)
            .ToList();

        PhotoGrid.ItemsSource = cards;
        // With zero cards, the empty-state text is shown in place of the grid.
        NoPhotosText.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private record SessionCard(string SessionId, System.Windows.Media.Imaging.BitmapImage Thumbnail);

    private async void DeleteSessionButton_Click(object sender, RoutedEventArgs e)
    {
        // Each delete button carries its SessionCard in Tag; a click from any other source is
        // ignored.
        if ((sender as FrameworkElement)?.Tag is not SessionCard { } card) return;

        var result = MessageBox.Show(
            "Permanently delete every photo (final, GIF, raw shots) from this session?\n\nThis cannot be undone - only delete a session you're sure is a test/setup shot, not a real guest's photos.",
            "Delete Session", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        var notDeleted = await Services.LocalSessionGallery.DeleteSessionFilesAsync(_boothEvent.Id, card.SessionId);

        if (_cloudGalleryAllowed)
        {
            // A cloud failure is only reported, since the local files are already deleted by this
            // point.
            try
            {
                await _sharingService.DeleteSessionAsync(_boothEvent.Id, card.SessionId);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Deleted this session's local files, but couldn't remove it from the cloud gallery: {ex.Message}\n\nGuests scanning the online Sharing Station may still see it until this succeeds - try again once back online.", "MELROVEL Booth");
            }
        }

        if (notDeleted.Count > 0)
        {
            MessageBox.Show(
                $"{notDeleted.Count} file(s) from this session are still in use by another process (most likely still uploading in the background) and couldn't be deleted yet. Wait a moment and try again.",
                "Delete Session");
        }

        // Reloading shows the gallery as it stands after the delete attempt.
        LoadGallery();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
