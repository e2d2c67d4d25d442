/*
 * Runs a sharing window that lists captured session cards read from local storage and, on tap,
 * slides in a carousel of that session's final composites, raw shots and GIFs. The constructor
 * wires the timers and the window-wide input hooks; on Loaded an event is either resolved or
 * prompted for, which sets _currentEventId, and GetSessionCards filters on that field. A
 * four-second timer then prepends only the sessions whose event|session key is missing from
 * _knownSessionKeys, so LoadGallery and RefreshGallery must keep the card list and the key set in
 * step. OpenCarousel fixes _carouselEventId and _carouselSessionId, which the file lookup, the
 * share-QR upload and Email all read, and a ten-second idle timer closes the carousel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

// Standalone sharing kiosk: lists the locally captured sessions newest-first. Tapping a
// card opens a carousel of that session's photos, raw shots and GIFs, with a share QR
// (shown once the final photo is uploaded), Email and Print. The event is picked via
// EnterEventCodeWindow unless one is preselected.
public partial class SharingStationWindow : Window
{
    /// <summary>
    /// One grid entry. EventId and SessionId together form the key that SessionKey builds for
    /// duplicate detection, and PhotoButton_Click expects one of these as the clicked element's
    /// Tag.
    /// </summary>
    private record SessionCard(string EventId, string SessionId, BitmapImage Thumbnail);
    /// <summary>
    /// Kind is one of "final", "raw" or "gif", the strings that KindLabel and ShowCarouselItem
    /// switch on. Thumbnail is decoded once up front, and the strip and the still display both
    /// reuse it.
    /// </summary>
    private record CarouselItem(string Path, string Kind, BitmapSource Thumbnail);

    private readonly AuthService _authService;
    private readonly SharingService _sharingService;
    private readonly EventService _eventService = new();
    private readonly bool _cloudGalleryAllowed;
    private readonly ObservableCollection<SessionCard> _galleryCards = new();
    /// <summary>
    /// Keys of every card currently in _galleryCards, compared case-insensitively. RefreshGallery
    /// uses it to skip sessions already on screen, so it must be cleared and filled together with
    /// the card list.
    /// </summary>
    private readonly HashSet<string> _knownSessionKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Its Tick handler is attached only in Loaded, so no refresh runs before the window is shown.
    /// </summary>
    private readonly DispatcherTimer _galleryRefreshTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly PrintService _printService = new();
    /// <summary>
    /// Settings are read once at construction, so a printer name changed later is not seen by this
    /// window.
    /// </summary>
    private readonly AppSettings _appSettings = new SettingsService().Load();
    private string? _currentEventId;
    private readonly GifPlayer _gifPlayer;
    private string? _selectedPhotoPath;
    /// <summary>
    /// Passed to EmailPhotoAsync with the path. The "final" default holds only until
    /// ShowCarouselItem first sets it.
    /// </summary>
    private string _selectedPhotoKind = "final";

    /// <summary>
    /// These stay set after the carousel closes. LoadAlbumQrAsync compares against them to drop
    /// results that arrive for a session the guest has already left.
    /// </summary>
    private string? _carouselEventId;
    private string? _carouselSessionId;
    /// <summary>Degrees of the event's camera mount, used to straighten raw captures
    /// when showing them in the carousel.</summary>
    private int _carouselCameraRotationDegrees;
    private readonly DispatcherTimer _carouselInactivityTimer;
    private List<CarouselItem> _carouselItems = new();
    private int _carouselIndex;
    /// <summary>
    /// Start point is in CarouselImageBorder coordinates. _isDragging makes the move, up and leave
    /// handlers ignore input unless a press on the image started it.
    /// </summary>
    private Point _dragStartPoint;
    private bool _isDragging;
    /// <summary>
    /// Horizontal drag distance that counts as a swipe. For example, a release at -120 moves to the
    /// next item, while -50 snaps back.
    /// </summary>
    private const double SwipeThreshold = 80;

    /// <summary>
    /// When preselectedEvent is supplied, the event-code prompt is skipped and the gallery
    /// loads directly for that event. The prompt stays available via "Change Event" either way.
    /// </summary>
    public SharingStationWindow(AuthService authService, BoothEvent? preselectedEvent = null)
    {
        InitializeComponent();
        _authService = authService;
        _sharingService = new SharingService(authService);
        // With no tenant the value falls back to true, so the window takes the cloud path and asks
        // for an event.
        _cloudGalleryAllowed = _authService.CurrentTenant?.AllowCloudGallery ?? true;
        // The player writes each frame straight into CarouselImage, so it must be stopped before a
        // still image is set, or its next frame would overwrite the still.
        _gifPlayer = new GifPlayer(frame => CarouselImage.Source = frame);
        PhotoGrid.ItemsSource = _galleryCards;
        _carouselInactivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // After ten idle seconds the carousel closes. The Preview handlers below restart the
        // countdown.
        _carouselInactivityTimer.Tick += (_, _) => CloseCarousel();
        // Tunneling Preview events reach the window before any child control handles them, so
        // input anywhere in the window counts as activity.
        PreviewMouseMove += (_, _) => ResetCarouselInactivityTimerIfOpen();
        PreviewMouseDown += (_, _) => ResetCarouselInactivityTimerIfOpen();
        PreviewTouchDown += (_, _) => ResetCarouselInactivityTimerIfOpen();
        PreviewKeyDown += (_, _) => ResetCarouselInactivityTimerIfOpen();
        BrandingHelper.Apply(_authService.CurrentTenant, Resources);

        Loaded += (_, _) =>
        {
            _galleryRefreshTimer.Tick += (_, _) => RefreshGallery();
            _galleryRefreshTimer.Start();
        };
        Closed += (_, _) =>
        {
            _galleryRefreshTimer.Stop();
            _gifPlayer.Stop();
            _carouselInactivityTimer.Stop();
        };

        if (_cloudGalleryAllowed)
        {
            // This is a second Loaded handler. Event resolution is awaited here, and each path
            // ends in LoadGallery, which fills the grid.
            Loaded += async (_, _) =>
            {
                if (preselectedEvent != null)
                    await LoadPreselectedEventAsync(preselectedEvent.Id);
                else
                    await PromptForEventCodeAsync();
            };
        }
        else
        {
            // Cloud gallery disabled for this tenant: skip the event-code prompt and load
            // this PC's own local sessions instead (see GetSessionCards), hiding the
            // "Change Event" control.
            ChangeEventButton.Visibility = Visibility.Collapsed;
            Loaded += (_, _) => LoadGallery();
        }
    }

    private async Task LoadPreselectedEventAsync(string eventId)
    {
        try
        {
            // The third tuple element is not needed here.
            var (accessCode, galleryUrl, _) = await _sharingService.GetEventAccessCodeAsync(eventId);
            ShowEvent(eventId, accessCode, galleryUrl);
            LoadGallery();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't load that event: {ex.Message}", "Sharing Station");
            // On failure the user falls back to picking an event by hand instead of being left
            // with an empty window.
            await PromptForEventCodeAsync();
        }
    }

    private async void ChangeEventButton_Click(object sender, RoutedEventArgs e)
    {
        await PromptForEventCodeAsync();
    }

    private async Task PromptForEventCodeAsync()
    {
        // Runs as a modal dialog. The "recent events" list comes from the locally stored events.
        var dialog = new EnterEventCodeWindow(_sharingService, "Which Event?", "Choose a recent event, or enter the 6-digit code shown on that event's settings screen.", _eventService.LoadAll()) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.ResolvedEventId != null)
        {
            try
            {
                var (accessCode, galleryUrl, _) = await _sharingService.GetEventAccessCodeAsync(dialog.ResolvedEventId);
                ShowEvent(dialog.ResolvedEventId, accessCode, galleryUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Couldn't load that event: {ex.Message}", "Sharing Station");
            }
        }

        // Runs even when the dialog is cancelled or the lookup fails. The grid then reflects
        // whatever _currentEventId still holds, which is the previous event or none.
        LoadGallery();
    }

    private void ShowEvent(string eventId, string accessCode, string galleryUrl)
    {
        // Does not reload the grid. Callers must call LoadGallery afterwards for the new event's
        // sessions to appear.
        _currentEventId = eventId;
        EventQrImage.Source = SharingService.BuildQrCodeImage(galleryUrl);
        EventAccessCodeText.Text = accessCode;
        EventQrBanner.Visibility = Visibility.Visible;
        CurrentEventNameRun.Text = $"  (event {accessCode})";
    }

    private List<SessionCard> GetSessionCards()
    {
        // With an event chosen: this PC's local sessions for that event only. With cloud
        // gallery disabled: every local session across all of this PC's events. Otherwise
        // nothing until an event is picked.
        if (_currentEventId != null)
        {
            // Cards keep the order LocalSessionGallery returns, and RefreshGallery relies on that
            // order being newest-first.
            return LocalSessionGallery.LoadSessionThumbnails(_currentEventId)
                .Select(x => TryBuildCard(_currentEventId, x.SessionId, x.FilePath))
                .Where(c => c != null)
                .Select(c => c!).ToList();
        }

        if (_cloudGalleryAllowed)
            return new List<SessionCard>();

        return LocalSessionGallery.LoadAllSessionThumbnails()
            .Select(x => TryBuildCard(x.EventId, x.SessionId, x.FilePath))
            .Where(c => c != null)
            .Select(c => c!).ToList();
    }

    /// <summary>
    /// A session whose thumbnail fails to load is left out of this pass. Its key is never recorded,
    /// so later refresh ticks retry it and prepend it once it loads.
    /// </summary>
    private static SessionCard? TryBuildCard(string eventId, string sessionId, string? thumbnailPath)
    {
        try { return new SessionCard(eventId, sessionId, ThumbnailLoader.Load(thumbnailPath)); }
        catch { return null; }
    }

    /// <summary>
    /// For example, event "E1" and session "S9" give "E1|S9".
    /// </summary>
    private static string SessionKey(string eventId, string sessionId) => $"{eventId}|{sessionId}";

    private void LoadGallery()
    {
        // Both collections are cleared together so the key set never lists a card that is no
        // longer shown.
        _galleryCards.Clear();
        _knownSessionKeys.Clear();

        foreach (var card in GetSessionCards())
        {
            _galleryCards.Add(card);
            _knownSessionKeys.Add(SessionKey(card.EventId, card.SessionId));
        }

        // The hint differs between "no event picked yet" in cloud mode and "event picked but
        // empty".
        NoPhotosText.Text = _cloudGalleryAllowed && _currentEventId == null
            ? "Choose an event above (\"Change Event\") to see its photos."
            : "No photos yet. Once guests start capturing, they'll show up here.";

        NoPhotosText.Visibility = _galleryCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Called every few seconds by the refresh timer — only prepends sessions not already
    /// on screen rather than clearing + reloading the whole list, which would otherwise
    /// replace every card's BitmapImage instance and visibly flicker the grid.
    /// </summary>
    private void RefreshGallery()
    {
        // GetSessionCards rebuilds every card, thumbnails included, on each tick. Only cards whose
        // key is new are kept.
        var newSessions = GetSessionCards()
            .Where(c => !_knownSessionKeys.Contains(SessionKey(c.EventId, c.SessionId)))
            .ToList();

        // A refresh only adds cards. Sessions that have disappeared from disk stay on screen until
        // LoadGallery runs again.
        if (newSessions.Count == 0)
            return;

        // Insert in reverse so the overall newest-first order is preserved at the top.
        for (var i = newSessions.Count - 1; i >= 0; i--)
        {
            // Example: the grid shows [C, B] and the new sessions are [E, D]. Inserting D and then
            // E at index 0 gives [E, D, C, B].
            _galleryCards.Insert(0, newSessions[i]);
            _knownSessionKeys.Add(SessionKey(newSessions[i].EventId, newSessions[i].SessionId));
        }

        NoPhotosText.Visibility = _galleryCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PhotoButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SessionCard card)
            return;

        OpenCarousel(card.EventId, card.SessionId);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenCarousel(string eventId, string sessionId)
    {
        _carouselEventId = eventId;
        _carouselSessionId = sessionId;
        // The rotation comes from the locally saved events, and an unknown event gives 0, meaning
        // no rotation. It must be set before LoadCarouselGallery because raw thumbnails are
        // rotated while they load.
        _carouselCameraRotationDegrees = _eventService.LoadAll().FirstOrDefault(x => x.Id == eventId)?.CameraRotationDegrees ?? 0;
        LoadCarouselGallery();
        // Made visible before the slide so the motion can be seen. It is collapsed again only when
        // the closing slide completes.
        CarouselRoot.Visibility = Visibility.Visible;
        ResetCarouselInactivityTimer();
        SlideCarousel(opening: true);
    }

    private void CarouselBackButton_Click(object sender, RoutedEventArgs e) => CloseCarousel();

    private void CloseCarousel()
    {
        // The GIF and the idle timer stop at once, but the panel stays visible until the slide-out
        // finishes.
        _gifPlayer.Stop();
        _carouselInactivityTimer.Stop();
        SlideCarousel(opening: false);
    }

    /// <summary>
    /// Only resets while the carousel is actually open — this window-wide hook otherwise
    /// also fires for normal gallery-grid interactions.
    /// </summary>
    private void ResetCarouselInactivityTimerIfOpen()
    {
        if (CarouselRoot.Visibility == Visibility.Visible)
            ResetCarouselInactivityTimer();
    }

    private void ResetCarouselInactivityTimer()
    {
        _carouselInactivityTimer.Stop();
        _carouselInactivityTimer.Start();
    }

    /// <summary>
    /// Slides the carousel panel in/out horizontally while the main gallery slides the
    /// opposite way.
    /// </summary>
    private void SlideCarousel(bool opening)
    {
        // Uses the window's width at call time as the travel distance.
        var slideWidth = ActualWidth;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(380);

        // Example with a width of 1920 while opening: the gallery moves from 0 to -1920 and the
        // carousel from 1920 to 0. Closing runs both in reverse.
        var gallerySlide = new DoubleAnimation(opening ? 0 : -slideWidth, opening ? -slideWidth : 0, duration) { EasingFunction = ease };
        var carouselSlide = new DoubleAnimation(opening ? slideWidth : 0, opening ? 0 : slideWidth, duration) { EasingFunction = ease };
        if (!opening)
            carouselSlide.Completed += (_, _) => CarouselRoot.Visibility = Visibility.Collapsed;
        GalleryTransform.BeginAnimation(TranslateTransform.XProperty, gallerySlide);
        CarouselTransform.BeginAnimation(TranslateTransform.XProperty, carouselSlide);
    }

    /// <summary>
    /// Final composites (<see cref="AppPaths.OutputRoot"/>) and raw camera exposures
    /// (<see cref="AppPaths.RawShotsRoot"/>).
    /// </summary>
    private static string CarouselOutputFolder => AppPaths.OutputRoot;
    private static string CarouselRawShotsFolder => AppPaths.RawShotsRoot;

    /// <summary>
    /// This session's files of one kind, newest first; files that fail to load are skipped.
    /// </summary>
    private IEnumerable<CarouselItem> GetSessionFiles(string folder, string organizedSubfolder, string searchPattern, Func<string, bool> kindFilter, string kind)
    {
        // Files are matched by name prefix. Event "E1" with session "S9" gives "event_E1_S9_". A
        // null event id is passed on as "".
        var prefix = $"event_{_carouselEventId}_{_carouselSessionId}_";
        // Because this is an iterator, none of this runs until the result is enumerated. The
        // callers enumerate it straight away with ToList, so it reads the carousel fields that
        // OpenCarousel set.
        var matches = EventFileOrganizerService.FindFiles(_carouselEventId ?? "", folder, organizedSubfolder, searchPattern, prefix)
            .Where(kindFilter)
            .OrderByDescending(File.GetCreationTimeUtc)
            .ToList();

        foreach (var path in matches)
        {
            BitmapSource thumbnail;
            // Raw shots are turned by the event's camera rotation, while finals and GIFs load as
            // they are. Any file that throws is skipped without notice.
            try { thumbnail = kind == "raw" ? LoadRawShotOriented(path) : ThumbnailLoader.Load(path); }
            catch { continue; }
            yield return new CarouselItem(path, kind, thumbnail);
        }
    }

    private BitmapSource LoadRawShotOriented(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad copies the pixels before the using block disposes the stream, so the file is not
        // held open.
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return ImageOrientationHelper.ApplyOrientation(frame, _carouselCameraRotationDegrees);
    }

    private void LoadCarouselGallery()
    {
        // Example: "event_E_S_1.jpg" and "event_E_S_1_glam.jpg" both group under "event_E_S_1",
        // and ordering by true-first keeps the glam one. GroupBy keeps the order in which each
        // group first appears, so the newest-first order survives.
        var finalFiles = GetSessionFiles(CarouselOutputFolder, "Output", "*.jpg", _ => true, "final")
            // A _glam variant collapses with its plain sibling into one item, preferring the glam version.
            .GroupBy(f => Path.GetFileNameWithoutExtension(f.Path).Replace("_glam", ""))
            .Select(g => g.OrderByDescending(f => f.Path.Contains("_glam", StringComparison.OrdinalIgnoreCase)).First())
            .ToList();
        var rawFiles = GetSessionFiles(CarouselRawShotsFolder, "Raw", "*.jpg", _ => true, "raw").ToList();
        // Boomerang clips (*_boomerang.gif) are left out.
        var gifFiles = GetSessionFiles(CarouselOutputFolder, "GIF-MP4", "*.gif", p => !Path.GetFileNameWithoutExtension(p).EndsWith("_boomerang", StringComparison.OrdinalIgnoreCase), "gif").ToList();

        // Finals first, then raw shots, then GIFs (each newest first).
        _carouselItems = finalFiles.Concat(rawFiles).Concat(gifFiles).ToList();

        _carouselIndex = 0;
        // Cleared so Print and Email never act on the previous session's photo when this one has
        // none.
        _selectedPhotoPath = null;
        NoCarouselPhotosText.Visibility = _carouselItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // One chained assignment shows or hides every navigation control together.
        CarouselImage.Visibility = PrevButton.Visibility = NextButton.Visibility = ItemCounterText.Visibility = CarouselThumbnailScroller.Visibility = _carouselItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The strip is built before ShowCarouselItem because the selection highlight indexes into
        // the strip's children.
        BuildCarouselThumbnailStrip();

        if (_carouselItems.Count > 0)
            ShowCarouselItem(0);

        // Share QR for the newest final photo, shown once it has been uploaded.
        var firstFinal = finalFiles.FirstOrDefault();
        if (firstFinal != null)
        {
            ShareQrPanel.Visibility = Visibility.Visible;
            ShareQrImage.Visibility = Visibility.Collapsed;
            ShareQrImage.Source = null;
            ShareQrStatusText.Visibility = Visibility.Visible;
            ShareQrStatusText.Text = "Generating QR...";
            // The call is not awaited and handles its own errors. Until it finishes, the panel
            // shows only the status text.
            _ = LoadAlbumQrAsync(firstFinal.Path);
        }
        else
        {
            ShareQrPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Any kind other than "final" or "gif" is labelled as a raw shot.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "final" => "Your Photo",
        "gif" => "GIF",
        _ => "Raw Shot"
    };

    /// <summary>
    /// The index must be in range. Every caller checks the bounds, or passes 0 only when the list
    /// is non-empty.
    /// </summary>
    private void ShowCarouselItem(int index)
    {
        _carouselIndex = index;
        var item = _carouselItems[index];
        _selectedPhotoPath = item.Path;
        _selectedPhotoKind = item.Kind;

        // For example, "GIF · 3 of 5".
        ItemCounterText.Text = $"{KindLabel(item.Kind)}   ·   {index + 1} of {_carouselItems.Count}";
        PrevButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index < _carouselItems.Count - 1;
        RefreshCarouselThumbnailSelection();

        // Stops any previous GIF before a new still or GIF is shown, so old frames cannot
        // overwrite it.
        _gifPlayer.Stop();

        if (item.Kind == "gif")
        {
            try
            {
                var (frames, delaysMs) = GifPlaybackService.LoadFrames(item.Path);
                _gifPlayer.Play(frames, delaysMs);
            }
            // A GIF that can't be decoded falls back to its still thumbnail.
            catch (Exception) { CarouselImage.Source = item.Thumbnail; }
        }
        else
        {
            CarouselImage.Source = item.Thumbnail;
        }
    }

    private void BuildCarouselThumbnailStrip()
    {
        CarouselThumbnailStrip.Children.Clear();
        for (var i = 0; i < _carouselItems.Count; i++)
        {
            // Each closure captures its own copy of i; capturing i directly would give every
            // button the final loop value.
            var index = i;
            var cell = new Border
            {
                Width = 72,
                Height = 72,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(3),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Black,
                ClipToBounds = true,
                Child = new Image { Source = _carouselItems[i].Thumbnail, Stretch = Stretch.UniformToFill },
            };

            var button = new Button
            {
                Content = cell,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 0),
            };
            button.Click += (_, _) =>
            {
                if (index == _carouselIndex)
                    return;
                // When the target lies left of the current item, the current image exits to the
                // right and the new one enters from the left, the same as Prev.
                SwipeToItem(index, fromRight: index < _carouselIndex);
            };
            CarouselThumbnailStrip.Children.Add(button);
        }
    }

    private void RefreshCarouselThumbnailSelection()
    {
        for (var i = 0; i < CarouselThumbnailStrip.Children.Count; i++)
        {
            if ((CarouselThumbnailStrip.Children[i] as Button)?.Content is Border cell)
                cell.BorderBrush = i == _carouselIndex ? (Brush)FindResource("BrandPrimaryBrush") : Brushes.Transparent;
        }

        // Keeps the active thumbnail scrolled into view.
        if (_carouselIndex < CarouselThumbnailStrip.Children.Count)
            (CarouselThumbnailStrip.Children[_carouselIndex] as FrameworkElement)?.BringIntoView();
    }

    private void PrevButton_Click(object sender, RoutedEventArgs e)
    {
        if (_carouselIndex > 0)
            SwipeToItem(_carouselIndex - 1, fromRight: true);
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_carouselIndex < _carouselItems.Count - 1)
            SwipeToItem(_carouselIndex + 1, fromRight: false);
    }

    private void CarouselImageBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStartPoint = e.GetPosition(CarouselImageBorder);
        _isDragging = true;
        // Capture keeps move and release events coming to the border while the button is held.
        CarouselImageBorder.CaptureMouse();
    }

    private void CarouselImageBorder_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            return;
        // The image follows the pointer's horizontal offset from the press point.
        CarouselImageTransform.X = e.GetPosition(CarouselImageBorder).X - _dragStartPoint.X;
    }

    private void CarouselImageBorder_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;
        EndDrag(e.GetPosition(CarouselImageBorder).X - _dragStartPoint.X);
    }

    private void CarouselImageBorder_PreviewMouseLeave(object sender, MouseEventArgs e)
    {
        if (_isDragging)
            EndDrag(e.GetPosition(CarouselImageBorder).X - _dragStartPoint.X);
    }

    private void EndDrag(double offset)
    {
        _isDragging = false;
        CarouselImageBorder.ReleaseMouseCapture();

        // Example with the threshold at 80: an offset of -100 on a middle item moves to the next
        // one. On the last item the same drag snaps back instead.
        if (offset <= -SwipeThreshold && _carouselIndex < _carouselItems.Count - 1)
            SwipeToItem(_carouselIndex + 1, fromRight: false);
        else if (offset >= SwipeThreshold && _carouselIndex > 0)
            SwipeToItem(_carouselIndex - 1, fromRight: true);
        else
            SnapImageBack();
    }

    private void SnapImageBack()
    {
        // Animates from wherever the drag left the image back to 0 over 180 ms.
        var snapBack = new DoubleAnimation(CarouselImageTransform.X, 0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        CarouselImageTransform.BeginAnimation(TranslateTransform.XProperty, snapBack);
    }

    private void SwipeToItem(int newIndex, bool fromRight)
    {
        var direction = fromRight ? 1 : -1;
        var slideWidth = CarouselImageBorder.ActualWidth;
        // Before layout the width is 0, so the item is swapped in without animation.
        if (slideWidth <= 0)
        {
            ShowCarouselItem(newIndex);
            return;
        }

        var exitTo = direction * slideWidth;

        // Starts from the current X, so a partial drag offset carries into the exit without a
        // jump.
        var slideOut = new DoubleAnimation(CarouselImageTransform.X, exitTo, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        slideOut.Completed += (_, _) =>
        {
            ShowCarouselItem(newIndex);
            // Clears the finished slide-out, which otherwise holds its end value and would
            // override the X set on the next line.
            CarouselImageTransform.BeginAnimation(TranslateTransform.XProperty, null);
            // Places the new image just off the opposite edge. Example: a width of 800 with
            // fromRight false exits to -800 and enters from +800.
            CarouselImageTransform.X = -exitTo;
            var slideIn = new DoubleAnimation(-exitTo, 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            CarouselImageTransform.BeginAnimation(TranslateTransform.XProperty, slideIn);
        };
        CarouselImageTransform.BeginAnimation(TranslateTransform.XProperty, slideOut);
    }

    /// <summary>
    /// Uploads the final photo, then shows a QR pointing at the session's share page
    /// (&lt;apiBase&gt;/s/&lt;tenant&gt;/&lt;session&gt;).
    /// </summary>
    private async Task LoadAlbumQrAsync(string finalPhotoPath)
    {
        // Ids are captured before the await so the session can be compared once the upload
        // returns.
        var eventId = _carouselEventId;
        var sessionId = _carouselSessionId;
        if (eventId == null || sessionId == null)
            return;

        try
        {
            // The upload runs on each opening of a session that has a final photo.
            await _sharingService.UploadPhotoAsync(finalPhotoPath, eventId, sessionId, "final");
            var tenantId = _authService.CurrentTenant?.TenantId
                ?? throw new InvalidOperationException("No tenant id available for the share link.");
            var galleryUrl = $"{App.ApiBaseUrl}/s/{tenantId}/{sessionId}";
            // If the guest has since opened another session, this session's result is dropped so
            // it cannot replace that QR.
            if (_carouselSessionId != sessionId)
                return; // guest moved on to another session while waiting
            ShareQrImage.Source = SharingService.BuildQrCodeImage(galleryUrl);
            ShareQrImage.Visibility = Visibility.Visible;
            ShareQrStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            // The same guard applies to errors, so a stale failure cannot overwrite the newer
            // session's status.
            if (_carouselSessionId != sessionId)
                return;
            ShareQrStatusText.Text = "Couldn't generate a QR (check internet connection).";
        }
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPhotoPath == null)
            return;

        // Tries the configured printer first; when PrintDirect returns false, the print dialog is
        // shown instead. The selected item is printed whatever its kind.
        if (!_printService.PrintDirect(_selectedPhotoPath, _appSettings.PrinterName))
            _printService.PrintImage(_selectedPhotoPath, showDialog: true);
    }

    private void EmailButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPhotoPath == null || _carouselEventId == null || _carouselSessionId == null)
            return;

        // Copied into locals so the send callback uses the item that was selected when the dialog
        // opened.
        var path = _selectedPhotoPath;
        var kind = _selectedPhotoKind;
        var eventId = _carouselEventId;
        var sessionId = _carouselSessionId;
        var dialog = new EnterEmailWindow(to => _sharingService.EmailPhotoAsync(path, to, eventId, sessionId, kind))
        {
            Owner = this,
        };
        // The idle timer is paused so the carousel cannot close while an address is being typed.
        // ShowDialog blocks until the dialog closes, and the countdown then restarts.
        _carouselInactivityTimer.Stop();
        dialog.ShowDialog();
        ResetCarouselInactivityTimer();
    }
}
