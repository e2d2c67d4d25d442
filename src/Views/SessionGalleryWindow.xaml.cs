/*
 * Shows one booth session's outputs in a gallery and lets the user open one item to print, email
 * or share it by QR code. On load, LoadGallery gathers final photos, GIFs and raw shots for the
 * event and session through GetSessionFiles, and AddSection builds a row of clickable thumbnails
 * for each non-empty group. Clicking a thumbnail calls ShowDetail, which switches to the detail
 * view, records the selected path and kind for the print and email buttons, and starts an upload
 * whose QR result is kept only if the request counter still matches. GIF players animate grid and
 * detail images and are stopped on reload, on leaving the detail view, and on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using QRCoder;

namespace PhotoBoothClient.Views;

public partial class SessionGalleryWindow : Window
{
    private readonly PrintService _printService = new();
    /// <summary>
    /// Settings are read once when the window is built, so the printer name used by printing is
    /// this snapshot.
    /// </summary>
    private readonly AppSettings _appSettings = new SettingsService().Load();
    private readonly AuthService _authService;
    private readonly string _eventId;
    private readonly string _sessionId;
    private readonly SharingService _sharingService;

    private string? _selectedPhotoPath;
    /// <summary>
    /// Stays "final" until ShowDetail sets it; the email button reads it only after a path has been
    /// selected.
    /// </summary>
    private string _selectedPhotoKind = "final";
    private readonly GifPlayer _detailGifPlayer;
    /// <summary>
    /// Holds every grid player AddSection creates, so reload and close can stop them all.
    /// </summary>
    private readonly List<GifPlayer> _gridGifPlayers = new();
    /// <summary>
    /// Raised by each ShowDetail and by going back; an upload compares its captured value against
    /// this to tell whether its result still applies.
    /// </summary>
    private int _shareRequestToken;

    public SessionGalleryWindow(AuthService authService, string eventId, string sessionId)
    {
        InitializeComponent();
        _authService = authService;
        _eventId = eventId;
        _sessionId = sessionId;
        _sharingService = new SharingService(_authService);
        // The detail player writes each frame straight into DetailImage.
        _detailGifPlayer = new GifPlayer(frame => DetailImage.Source = frame);
        BrandingHelper.Apply(_authService.CurrentTenant, Resources);

        // The gallery is built on Loaded, after the named elements from the markup exist.
        Loaded += (_, _) => LoadGallery();
        Closing += (_, _) =>
        {
            foreach (var player in _gridGifPlayers)
                player.Stop();
            _detailGifPlayer.Stop();
        };
    }

    private static string OutputFolder => AppPaths.OutputRoot;
    private static string RawShotsFolder => AppPaths.RawShotsRoot;

    private record GalleryItem(string Path, string Kind, BitmapImage Thumbnail);

    /// <summary>
    /// Finds files whose names start with "event_{eventId}_{sessionId}_", for example "event_12_7_"
    /// for event 12 and session 7. It keeps those passing kindFilter, orders them newest-created
    /// first, and yields each with its thumbnail, tagged with the given kind.
    /// </summary>
    private IEnumerable<GalleryItem> GetSessionFiles(
        string folder, string organizedSubfolder, string searchPattern,
        System.Func<string, bool> kindFilter, string kind)
    {
        var prefix = $"event_{_eventId}_{_sessionId}_";
        var files = EventFileOrganizerService.FindFiles(_eventId, folder, organizedSubfolder, searchPattern, prefix)
            .Where(kindFilter)
            .OrderByDescending(File.GetCreationTimeUtc)
            .ToList();

        foreach (var filePath in files)
        {
            BitmapImage thumb;
            // A file whose thumbnail can't be loaded is skipped, so it never appears in the
            // gallery.
            try { thumb = ThumbnailLoader.Load(filePath); } catch { continue; }
            yield return new GalleryItem(filePath, kind, thumb);
        }
    }

    private void LoadGallery()
    {
        // Old players are stopped before their images are dropped, so none keeps updating images
        // that are no longer shown.
        foreach (var player in _gridGifPlayers)
            player.Stop();
        _gridGifPlayers.Clear();
        SectionsPanel.Children.Clear();

        // A final photo and its "_glam" variant share one entry; the glam
        // variant is the one shown when both exist.
        var finalPhotos = GetSessionFiles(OutputFolder, "Output", "*.jpg", _ => true, "final").ToList();
        // Both "event_1_2_a.jpg" and "event_1_2_a_glam.jpg" group under the key "event_1_2_a".
        // Ordering by the bool puts true first, so First picks the glam file.
        finalPhotos = finalPhotos
            .GroupBy(f => Path.GetFileNameWithoutExtension(f.Path).Replace("_glam", ""))
            .Select(g => g.OrderByDescending(f => f.Path.Contains("_glam", StringComparison.OrdinalIgnoreCase)).First())
            .ToList();
        // GIFs whose names end in "_boomerang" are left out of this section.
        var gifs = GetSessionFiles(OutputFolder, "GIF-MP4", "*.gif",
            p => !Path.GetFileNameWithoutExtension(p).EndsWith("_boomerang", StringComparison.OrdinalIgnoreCase), "gif").ToList();
        var raws = GetSessionFiles(RawShotsFolder, "Raw", "*.jpg", _ => true, "raw").ToList();

        AddSection("Your Photo", finalPhotos);
        AddSection("GIF", gifs);
        AddSection("Raw Shots", raws);

        var any = finalPhotos.Count > 0 || gifs.Count > 0 || raws.Count > 0;
        // The empty-state text shows only when all three lists are empty.
        NoPhotosText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AddSection(string title, IReadOnlyList<GalleryItem> items)
    {
        // An empty group adds neither a header nor a row.
        if (items.Count == 0)
            return;

        SectionsPanel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 24, 0, 12),
        });

        var wrap = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };

        foreach (var item in items)
        {
            var image = new Image
            {
                Source = item.Thumbnail,
                Stretch = Stretch.Uniform,
            };

            // Each grid GIF gets its own player. If its frames fail to load, the static thumbnail
            // set above stays in place.
            if (item.Kind == "gif")
            {
                try
                {
                    var (frames, durations) = GifPlaybackService.LoadFrames(item.Path);
                    var player = new GifPlayer(frame => image.Source = frame);
                    _gridGifPlayers.Add(player);
                    player.Play(frames, durations);
                }
                catch
                {
                    // falls back to a still of the first frame
                }
            }

            var border = new Border
            {
                Width = 180,
                Height = 240,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BrandAccentBrush"),
                Child = image,
            };

            var button = new Button
            {
                Content = border,
                Margin = new Thickness(12),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = item,
            };
            // The item travels in Tag, and the handler reads it back from the button.
            button.Click += (_, _) => ShowDetail((GalleryItem)button.Tag);
            wrap.Children.Add(button);
        }

        SectionsPanel.Children.Add(wrap);
    }

    private void ShowDetail(GalleryItem item)
    {
        _selectedPhotoPath = item.Path;
        _selectedPhotoKind = item.Kind;
        // Any earlier detail animation is stopped before the new item replaces it.
        _detailGifPlayer.Stop();

        // Show the thumbnail right away, then animate GIFs.
        DetailImage.Source = item.Thumbnail;
        if (item.Kind == "gif")
        {
            try
            {
                var (frames, durations) = GifPlaybackService.LoadFrames(item.Path);
                _detailGifPlayer.Play(frames, durations);
            }
            catch
            {
                // falls back to a still of the first frame
            }
        }

        GalleryView.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Visible;

        ShareQrImage.Visibility = Visibility.Collapsed;
        ShareQrImage.Source = null;
        ShareQrStatusText.Visibility = Visibility.Visible;
        ShareQrStatusText.Text = "Generating QR...";
        // The counter is raised before the call, so this request holds the newest value and any
        // upload still in flight becomes stale.
        _ = GenerateShareQrAsync(item.Path, item.Kind, ++_shareRequestToken);
    }

    // Fire-and-forget; if the user switches to a different photo before this
    // resolves, the token check below discards the stale result.
    private async Task GenerateShareQrAsync(string path, string kind, int requestToken)
    {
        try
        {
            var downloadUrl = await _sharingService.UploadPhotoAsync(path, _eventId, _sessionId, kind);
            // This check comes after the await because the selection may have changed while the
            // upload ran.
            if (requestToken != _shareRequestToken)
                return;
            ShareQrImage.Source = SharingService.BuildQrCodeImage(downloadUrl);
            ShareQrImage.Visibility = Visibility.Visible;
            ShareQrStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            // A stale failure is dropped as well, so it can't overwrite the status shown for a
            // newer request.
            if (requestToken != _shareRequestToken)
                return;
            ShareQrStatusText.Text = "Couldn't generate a QR (check internet connection).";
        }
    }

    private void BackToGalleryButton_Click(object sender, RoutedEventArgs e)
    {
        // Raising the counter makes any upload still in flight discard its result after the user
        // has left the detail view.
        _shareRequestToken++;
        _detailGifPlayer.Stop();
        DetailView.Visibility = Visibility.Collapsed;
        GalleryView.Visibility = Visibility.Visible;
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPhotoPath == null) return;

        // Tries the configured printer first and falls back to PrintImage only when PrintDirect
        // returns false.
        if (!_printService.PrintDirect(_selectedPhotoPath, _appSettings.PrinterName))
            _printService.PrintImage(_selectedPhotoPath);
    }

    private void EmailButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPhotoPath == null) return;
        // Path and kind are copied so the email callback uses the item selected when the dialog
        // opened.
        var path = _selectedPhotoPath;
        var kind = _selectedPhotoKind;
        // The dialog calls this function with the address the user enters. ShowDialog blocks until
        // the dialog closes.
        var dialog = new EnterEmailWindow(toEmail => _sharingService.EmailPhotoAsync(path, toEmail, _eventId, _sessionId, kind))
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => Close();
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
