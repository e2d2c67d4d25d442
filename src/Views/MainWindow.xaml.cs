/*
 * Builds the booth's main window: it wires the auth-backed services and upload, backup and AI
 * queues, reads tenant permissions and event options, creates the camera from saved settings, and
 * loads the templates marked as favorites. It then starts the background pieces: a three-minute
 * file-organizer timer and, when a virtual background resolves, a segmentation worker. It hooks
 * Loaded to start the capture flow and Closing to tear everything down. The layout helpers read
 * the loaded AppSettings, so they must run after `_settingsService.Load()`. ApplyThumbnailLayout
 * fixes where the shot thumbnail panel sits, and SetThumbnailPanelVisible later shows or hides it
 * and the space reserved for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

public partial class MainWindow : Window
{
    // Shots needed per session, derived from the selected template's slot count.
    private int _shotsPerSession;
    private readonly AuthService _authService;
    private readonly ICameraProvider _camera;
    private readonly TemplateService _templates;
    private readonly AppSettings _appSettings;
    private int _sessionPrintCount;
    private QrShareWindow? _openQrShareWindow;
    private EnterEmailWindow? _openEmailWindow;
    private readonly SharingService _sharingService;
    private readonly BoothEvent _boothEvent;
    private readonly SettingsService _settingsService = new();
    private readonly PrintService _printService = new();
    private readonly PrintLimitService _printLimitService = new();
    private int _printCopiesSelected = 1;
    private readonly WelcomeScreenService _welcomeScreenService = new();
    private readonly ResultEditingService _resultEditingService = new();
    private readonly GifEncoderService _gifEncoder = new();
    private readonly Mp4EncoderService _mp4Encoder = new();
    /// <summary>
    /// Ticks every 4 seconds once started. IdleSlideshowTimer_Tick is attached in the constructor,
    /// and StopIdleSlideshow is called from Closing.
    /// </summary>
    private readonly DispatcherTimer _idleSlideshowTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private List<string> _idleSlideshowPhotos = new();
    /// <summary>
    /// Started in the constructor and stopped on Closing. Each tick queues one organizer pass on
    /// the thread pool.
    /// </summary>
    private readonly DispatcherTimer _fileOrganizerTimer = new() { Interval = TimeSpan.FromMinutes(3) };
    // Live preview frame size (landscape).
    private int _liveFrameWidth = 1200;
    private int _liveFrameHeight = 800;
    /// <summary>
    /// Set in the constructor to 260 when the event's custom live-preview icon file exists,
    /// otherwise 100 for the default icon.
    /// </summary>
    private double _livePreviewIconBaseSize = 100;

    /// <summary>
    /// Two segmentation engines, each loading a bundled ONNX model: a MediaPipe selfie model and a
    /// MODNet model. Both are disposed on Closing.
    /// </summary>
    private readonly VirtualBackgroundService _virtualBackground = new(
        System.IO.Path.Combine(AppPaths.BundledModelsRoot, "selfie_segmentation.onnx"),
        VirtualBackgroundService.SegmentationModelKind.MediaPipeSelfieSegmentation);
    private readonly VirtualBackgroundService _virtualBackgroundHQ = new(
        System.IO.Path.Combine(AppPaths.BundledModelsRoot, "modnet_photographic.onnx"),
        VirtualBackgroundService.SegmentationModelKind.Modnet);
    private readonly VirtualBackgroundLibraryService _virtualBackgroundLibrary = new();
    /// <summary>
    /// Initial count 0 and maximum 1, so at most one signal can be pending. Releasing while one is
    /// already pending throws SemaphoreFullException instead of queuing a second.
    /// </summary>
    private readonly SemaphoreSlim _vbSignal = new(0, 1);
    private volatile bool _virtualBackgroundWorkerHealthy = true;
    /// <summary>
    /// Volatile so that a frame reference written on one thread is seen by a reader on another
    /// thread without stale caching.
    /// </summary>
    private volatile BitmapSource? _pendingVbFrame;
    private CancellationTokenSource? _vbWorkerCts;
    /// <summary>
    /// Set only in the constructor, and only when the event enables a virtual background and the
    /// tenant allows it. Null here disables both the segmentation worker and live-view mirroring.
    /// </summary>
    private readonly string? _virtualBackgroundImagePath;
    private int _consecutiveVbFailures;

    // Live preview template worker state.
    private readonly SemaphoreSlim _livePreviewSignal = new(0, 1);
    private volatile BitmapSource? _pendingLivePreviewFrame;
    private CancellationTokenSource? _livePreviewTemplateCts;
    /// <summary>
    /// Keyed by an int index, holding a BitmapSource per entry.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> _livePreviewCapturedSources = new();

    private readonly List<string> _capturedShots = new();
    private List<PhotoFilterType> _shotFilters = new();
    private List<string> _normalizedShotPaths = new();
    private readonly List<List<DesignElement>> _shotOverlayElements = new();
    private List<string?> _shotFinalPaths = new();
    private readonly List<PhotoBoothClient.Models.PhotoTemplate> _favoriteTemplates;
    private readonly Dictionary<string, FrameworkElement> _stickerEditVisuals = new();
    private readonly Dictionary<string, Border> _stickerResizeHandles = new();
    private PhotoTemplate? _selectedTemplate;
    private double? _resultScreenTimeoutPausedScale;
    private int _resultScreenTimeoutPauseRefCount;
    private int _guideShotIndex;
    private readonly bool _welcomeScreenAllowed;
    private readonly bool _cloudGalleryAllowed;
    private readonly bool _virtualBackgroundAllowed;
    private bool _filterEditingAllowed;
    private bool _stickerEditingAllowed;
    private string? _currentSessionId;
    private string? _finalImagePath;
    private int _composeGeneration;
    private string? _finalGifPath;
    private BitmapSource[]? _gifFrames;
    private int[]? _gifFrameDelaysMs;
    private readonly GifPlayer _gifPlayer;
    private PreviewMode _selectedPreviewMode;
    private AiPortraitPreset _styleChoicePortraitPreset;
    private string? _styleChoicePortraitDisplayName;
    private string? _styleChoicePortraitText;
    private bool _styleChoicePortraitIsCustom;
    private AiPortraitPreset _styleChoiceArtPreset;
    private string? _styleChoiceArtDisplayName;
    private string? _styleChoiceArtText;
    private string? _guestChosenAiPortraitPrompt;
    private string? _guestChosenAiPortraitDisplayName;
    private bool _guestSkippedAiPortraitStyleChoice;
    private DispatcherTimer? _aiPortraitTogglePollTimer;
    private bool _aiPortraitTimeoutPausedForCurrentJob;
    private bool _sessionEnded;
    private bool _finalPhotoUploaded;
    private bool _reviewingShots;
    private int? _retakeIndex;
    private int _editingShotIndex;
    private string? _currentShotFilteredPath;
    private CancellationTokenSource? _captureCancelCts;
    private CancellationTokenSource? _postShotPreviewCts;
    private CancellationTokenSource? _countdownCts;

    private PhotoBoothClient.Models.DesignElement? _selectedOverlayElement;
    private PhotoBoothClient.Models.DesignElement? _resizingElement;
    private Border? _resizingHandle;
    private Grid? _resizingGrid;
    private Point _resizeStartMouse;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    private double _resizeStartFontSize;
    private bool _overlayDragging;
    private FrameworkElement? _draggingOverlayVisual;
    private PhotoBoothClient.Models.DesignElement? _draggingOverlayElement;
    private Point _overlayDragStartMouse;
    private double _overlayDragStartX;
    private double _overlayDragStartY;
    private bool _retakeLastShotRequested;
    private bool _connectingCamera;
    private bool _capturingSession;

    // Burst mode state.
    private const int BurstFrameCount = 10;
    /// <summary>
    /// With BurstFrameCount 10 and BurstFrameIntervalMs 120, a default burst spans 9 gaps × 120 ms
    /// = 1080 ms. The 30-frame maximum would span 29 × 120 = 3480 ms.
    /// </summary>
    private const int MaxBurstFrameCount = 30;
    private const int BurstFrameIntervalMs = 120;
    private List<BitmapSource>? _sessionBurstFrames;
    // Burst frames collected per shot, in shot order.
    private readonly List<List<BitmapSource>> _perShotBurstFrames = new();
    private Action<BitmapSource>? _burstFrameHandler;
    private DateTime _lastBurstGrabUtc = DateTime.MinValue;

    // Preview shot navigation
    private int _previewShotIndex;

    /// <summary>
    /// Requires an authenticated AuthService and a resolved BoothEvent. Field setup order matters
    /// here, because later steps read `_appSettings`, `_boothEvent` and the tenant.
    /// </summary>
    public MainWindow(AuthService authService, BoothEvent boothEvent)
    {
        InitializeComponent();
        _authService = authService;
        _boothEvent = boothEvent;
        // The sharing service and the three app-wide queues get the same auth service before any
        // session can produce work for them.
        _sharingService = new SharingService(_authService);
        App.UploadQueue.Configure(_authService);
        App.BackupQueue.Configure();
        App.AiPortraitAutoQueue.Configure(_authService);
        _fileOrganizerTimer.Tick += (_, _) =>
        {
            // The lambda reads `_currentSessionId` at each tick rather than at construction. Each
            // pass therefore sees whatever session is active then, or null between sessions. The
            // task is fire-and-forget, so its exceptions are not observed here.
            _ = Task.Run(() => EventFileOrganizerService.OrganizeEvent(_boothEvent, App.UploadQueue, _currentSessionId));
        };
        _fileOrganizerTimer.Start();
        // With no current tenant, all three permissions default to allowed.
        _welcomeScreenAllowed = _authService.CurrentTenant?.AllowWelcomeScreen ?? true;
        _cloudGalleryAllowed = _authService.CurrentTenant?.AllowCloudGallery ?? true;
        _virtualBackgroundAllowed = _authService.CurrentTenant?.AllowVirtualBackground ?? true;
        // Must come before the layout calls and camera creation below, which all read
        // `_appSettings`.
        _appSettings = _settingsService.Load();
        _filterEditingAllowed = _boothEvent.PhotoEditingEnabled;
        _stickerEditingAllowed = _boothEvent.StickerEditingEnabled;
        // Both the event switch and the tenant permission must be true. If either is false, the
        // path stays null.
        if (_boothEvent.VirtualBackgroundEnabled && _virtualBackgroundAllowed)
        {
            _virtualBackgroundImagePath = _virtualBackgroundLibrary.Resolve(_boothEvent.VirtualBackgroundId);
        }

        // Layout is applied once at construction. Changing orientation or thumbnail settings takes
        // effect only for a new window.
        ApplyScreenOrientationLayout();
        ApplyThumbnailLayout();
        ApplyStickerThumbnailLayout();

        // The provider kind comes from saved settings and captures are written under CapturesRoot.
        // Rotation is taken from the event, not from app settings.
        _camera = CameraProviderFactory.Create(_appSettings.CameraKind, AppPaths.CapturesRoot);
        _camera.ManualRotationDegrees = _boothEvent.CameraRotationDegrees;
        // Only the SDK-backed CameraService exposes autofocus-before-capture. Other providers skip
        // this setting.
        if (_camera is CameraService sdkCamera)
        {
            sdkCamera.AutoFocusBeforeCapture = _appSettings.AutoFocusBeforeCapture;
        }
        _templates = new TemplateService(new[] { AppPaths.BundledTemplatesRoot, AppPaths.CustomTemplatesRoot });

        // Without a tenant the template cap falls back to 3.
        var allTemplates = _templates.LoadAvailableTemplates(_authService.CurrentTenant?.MaxTemplates ?? 3);
        // Keeps only templates whose Id is in the event's resolved favorites. Order follows
        // `allTemplates`, not the favorites list.
        _favoriteTemplates = allTemplates.Where(t => _boothEvent.ResolvedFavoriteTemplateIds.Contains(t.Id)).ToList();

        BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

        // Uses the custom icon only when its path is set and the file exists on disk. A missing
        // file silently falls back to the default icon and the smaller base size.
        var hasCustomLivePreviewIcon = _boothEvent.LivePreviewIconPath is not null && File.Exists(_boothEvent.LivePreviewIconPath);
        LivePreviewTapToStartIcon.Source = ThumbnailLoader.Load(hasCustomLivePreviewIcon ? _boothEvent.LivePreviewIconPath! : AppPaths.DefaultLivePreviewIconPath, true);
        _livePreviewIconBaseSize = hasCustomLivePreviewIcon ? 260 : 100;

        // Exactly one favorite is preselected. With zero or several favorites, `_selectedTemplate`
        // stays null and `_shotsPerSession` stays 0 until a template is chosen.
        if (_favoriteTemplates.Count == 1)
        {
            _selectedTemplate = _favoriteTemplates[0];
            // Clamped so a template reporting 0 slots still needs one shot. For example, 0 becomes
            // 1 and a 4-slot template stays 4.
            _shotsPerSession = Math.Max(1, TemplateService.RequiredShotCount(_selectedTemplate));
            TemplateNameText.Text = $"Template: {_selectedTemplate.Name}";
            // Shows the crop guide for the first shot of the preselected template.
            UpdateCropGuideForShot(0);
        }
        else
        {
            TemplateNameText.Text = "Template: (choose at start of session)";
        }

        WireCameraEvents();

        // Requires the mirror setting to be on.
        if (_appSettings.MirrorLiveView && _virtualBackgroundImagePath is null && !_boothEvent.UseLivePreviewTemplate)
        {
            // Skipped while virtual background or the live preview template is active.
            LiveViewImage.RenderTransform = new ScaleTransform(-1, 1);
        }

        // Runs the worker in the background with its own token, which Closing cancels.
        if (_virtualBackgroundImagePath is not null)
        {
            _vbWorkerCts = new CancellationTokenSource();
            _ = RunVirtualBackgroundWorkerAsync(_vbWorkerCts.Token);
        }

        _idleSlideshowTimer.Tick += IdleSlideshowTimer_Tick;

        // Each decoded GIF frame the player emits is written straight into ResultGifImage.
        _gifPlayer = new GifPlayer(frame => ResultGifImage.Source = frame);

        ApplyResultActionButtonsLayout();

        // Deferred until Loaded so the capture flow starts only after the XAML visual tree exists.
        Loaded += (_, _) => InitializeCaptureFlow();
        Closing += (_, _) =>
        {
            // The camera is disposed here only when `_sessionEnded` is false.
            if (!_sessionEnded)
            {
                _camera.Dispose();
            }
            // The two background workers are cancelled. The capture, post-shot and countdown
            // sources below are only disposed.
            _vbWorkerCts?.Cancel();
            _livePreviewTemplateCts?.Cancel();
            _captureCancelCts?.Dispose();
            _postShotPreviewCts?.Dispose();
            _countdownCts?.Dispose();
            _virtualBackground.Dispose();
            _virtualBackgroundHQ.Dispose();
            StopIdleSlideshow();
            _gifPlayer.Stop();
            _fileOrganizerTimer.Stop();
        };
    }

    // Portrait orientation: the live view area spans both columns and takes a portrait shape.
    private void ApplyScreenOrientationLayout()
    {
        // Landscape leaves the XAML layout unchanged.
        if (_appSettings.ScreenOrientation != ScreenOrientation.Portrait)
        {
            return;
        }

        // The live view and shot preview span both grid columns, taking the full width in
        // portrait.
        Grid.SetColumnSpan(LiveViewAreaBorder, 2);
        Grid.SetColumnSpan(ShotPreviewOverlay, 2);
        // 800×1200 is the portrait counterpart of the default 1200×800 landscape live frame.
        LiveViewAspectContainer.Width = 800;
        LiveViewAspectContainer.Height = 1200;
        // Uniform keeps each idle element's aspect ratio inside the portrait area, letterboxing
        // rather than cropping.
        IdleBackgroundImage.Stretch = Stretch.Uniform;
        IdleBackgroundVideo.Stretch = Stretch.Uniform;
        IdleDesignViewbox.Stretch = Stretch.Uniform;
    }

    private void SetThumbnailPanelVisible(bool visible)
    {
        // Visibility always follows the argument, but reserved space is only adjusted below when
        // thumbnails do not overlay the live view.
        ShotThumbnailPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (_appSettings.OverlayThumbnailsOnLiveView)
        {
            // In overlay mode the panel floats over the live view and reserves no grid space, so
            // nothing more changes.
            return;
        }

        // In portrait the thumbnails take a row instead of a column.
        if (_appSettings.ScreenOrientation == ScreenOrientation.Portrait)
        {
            // Shows a 180-pixel row when visible and a zero-height row when hidden.
            ShotThumbnailRow.Height = visible ? new GridLength(180) : new GridLength(0);
            return;
        }

        // Reserve the sidebar column's space so the live view itself shrinks.
        ShotThumbnailColumn.Width = visible ? new GridLength(170) : new GridLength(0);
    }

    // Positions ShotThumbnailPanel according to the thumbnail settings.
    private void ApplyThumbnailLayout()
    {
        // In portrait the panel sits in a row under the live view, and in landscape in a column
        // beside it.
        var portrait = _appSettings.ScreenOrientation == ScreenOrientation.Portrait;

        if (!_appSettings.OverlayThumbnailsOnLiveView)
        {
            // "No Overlay" mode: the panel gets its own reserved cell instead of floating on top.
            Grid.SetRow(ShotThumbnailPanel, portrait ? 1 : 0);
            // Portrait uses row 1 across both columns with a horizontal stack. Landscape uses row
            // 0, column 1 with a vertical stack.
            Grid.SetColumn(ShotThumbnailPanel, portrait ? 0 : 1);
            Grid.SetColumnSpan(ShotThumbnailPanel, portrait ? 2 : 1);
            ShotThumbnailPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            ShotThumbnailPanel.VerticalAlignment = VerticalAlignment.Stretch;
            // NaN restores automatic sizing, so the panel fills whatever cell size
            // SetThumbnailPanelVisible assigns.
            ShotThumbnailPanel.Width = double.NaN;
            ShotThumbnailPanel.Height = double.NaN;
            ShotThumbnailStack.Orientation = portrait ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical;
            return;
        }

        // The reserved row and column collapse to zero, and the panel spans the whole 2×2 grid so
        // it can float anywhere over it.
        ShotThumbnailColumn.Width = new GridLength(0);
        ShotThumbnailRow.Height = new GridLength(0);
        Grid.SetColumn(ShotThumbnailPanel, 0);
        Grid.SetRow(ShotThumbnailPanel, 0);
        Grid.SetColumnSpan(ShotThumbnailPanel, 2);
        Grid.SetRowSpan(ShotThumbnailPanel, 2);
        ShotThumbnailPanel.Width = double.NaN;
        ShotThumbnailPanel.Height = double.NaN;
        ShotThumbnailPanel.MaxWidth = double.PositiveInfinity;
        ShotThumbnailPanel.MaxHeight = double.PositiveInfinity;
        ShotThumbnailPanel.Margin = new Thickness(16);

        // Leaves 64 pixels of slack in the work area, with a floor of 460. For example, a
        // 1920-wide work area gives 1856, and a 400-wide one gives 460.
        var availableWidth = Math.Max(460, SystemParameters.WorkArea.Width - 64);
        var availableHeight = Math.Max(460, SystemParameters.WorkArea.Height - 64);

        switch (_appSettings.ThumbnailPosition)
        {
            // Top and Bottom lay thumbnails out horizontally and cap only the width. Left and
            // Right stack them vertically and cap only the height.
            case ThumbnailPosition.Top:
                ShotThumbnailPanel.HorizontalAlignment = HorizontalAlignment.Center;
                ShotThumbnailPanel.VerticalAlignment = VerticalAlignment.Top;
                ShotThumbnailPanel.MaxWidth = availableWidth;
                ShotThumbnailStack.Orientation = System.Windows.Controls.Orientation.Horizontal;
                break;
            case ThumbnailPosition.Left:
                ShotThumbnailPanel.HorizontalAlignment = HorizontalAlignment.Left;
                ShotThumbnailPanel.VerticalAlignment = VerticalAlignment.Center;
                ShotThumbnailPanel.MaxHeight = availableHeight;
                ShotThumbnailStack.Orientation = System.Windows.Controls.Orientation.Vertical;
                break;
            case ThumbnailPosition.Right:
                ShotThumbnailPanel.HorizontalAlignment = HorizontalAlignment.Right;
                ShotThumbnailPanel.VerticalAlignment = VerticalAlignment.Center;
                ShotThumbnailPanel.MaxHeight = availableHeight;
                ShotThumbnailStack.Orientation = System.Windows.Controls.Orientation.Vertical;
                break;
            // Also catches any value other than Top, Left or Right.
            default: // Bottom
                ShotThumbnailPanel.HorizontalAlignment = HorizontalAlignment.Center;
                ShotThumbnailPanel.VerticalAlignment = VerticalAlignment.Bottom;
                ShotThumbnailPanel.MaxWidth = availableWidth;
                ShotThumbnailStack.Orientation = System.Windows.Controls.Orientation.Horizontal;
                break;
        }
    }

    private void ApplyStickerThumbnailLayout()
    {
        // When the setting is off, the XAML defaults for the strip and canvas apply.
        if (!_appSettings.StickerShotThumbnailsAtBottom)
        {
            return;
        }

        StickerShotThumbnailStrip.VerticalAlignment = VerticalAlignment.Bottom;
        StickerShotThumbnailStrip.Margin = new Thickness(0, 0, 0, 20);
        // Reserve space at the bottom of the sticker canvas area so the strip doesn't cover the photo.
        StickerEditViewbox.Margin = new Thickness(60, 70, 20, 120);
    }

    private void ApplyResultActionButtonsLayout()
    {
        // Reuses the ThumbnailPosition enum. Top and bottom give a horizontal row of buttons, and
        // left and right give a vertical column.
        switch (_appSettings.ResultActionButtonsPosition)
        {
            case ThumbnailPosition.Top:
                ResultActionButtonsPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                ResultActionButtonsPanel.HorizontalAlignment = HorizontalAlignment.Center;
                ResultActionButtonsPanel.VerticalAlignment = VerticalAlignment.Top;
                break;
            case ThumbnailPosition.Left:
                ResultActionButtonsPanel.Orientation = System.Windows.Controls.Orientation.Vertical;
                ResultActionButtonsPanel.HorizontalAlignment = HorizontalAlignment.Left;
                ResultActionButtonsPanel.VerticalAlignment = VerticalAlignment.Center;
                break;
            case ThumbnailPosition.Right:
                ResultActionButtonsPanel.Orientation = System.Windows.Controls.Orientation.Vertical;
                ResultActionButtonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
                ResultActionButtonsPanel.VerticalAlignment = VerticalAlignment.Center;
                break;
            // Also catches any value other than Top, Left or Right.
            default: // Bottom
                ResultActionButtonsPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                ResultActionButtonsPanel.HorizontalAlignment = HorizontalAlignment.Center;
                ResultActionButtonsPanel.VerticalAlignment = VerticalAlignment.Bottom;
                break;
        }
    }
}
