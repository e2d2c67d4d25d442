/*
 * Lets the operator nudge and resize the live preview's icon and button over a camera feed, then
 * hand the result back to the caller. The constructor copies the event's six placement values into
 * fields, picks the icon image and its base size, and starts a camera connection on a worker
 * thread. Each arrow, size or reset click changes one field with clamping and calls UpdatePreview,
 * which gets rectangles from LivePreviewOverlayLayout.Compute and places the icon image and button
 * border on the overlay canvas. Save copies the fields back into the event, while Cancel leaves
 * the event as it was. The _closed flag, set when the window closes, stops a late connect from
 * starting live view.
 */
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PhotoBoothClient.Views;

/// <summary>
/// Full-screen editor that lets the user position/scale the live preview's
/// pairing-QR placeholder and settings-button placeholder over a real
/// camera feed. Values apply live to the preview; the event is only updated
/// by the Save button, Cancel / X discard the changes.
/// </summary>
public partial class AlignLivePreviewElementsWindow : Window
{
    /// <summary>
    /// Offsets move in steps of 0.02 and stay within ±0.4; scale changes by a factor of 1.15 per
    /// click and stays within 0.3 to 3.0.
    /// </summary>
    private const double OffsetStep = 0.02;
    private const double OffsetLimit = 0.4;
    private const double ScaleFactor = 1.15;
    private const double ScaleMin = 0.3;
    private const double ScaleMax = 3.0;

    private readonly BoothEvent _event;
    private ICameraProvider? _camera;
    private bool _closed;

    private readonly double _iconBaseSize;
    /// <summary>
    /// Working copies of the event's values; the event itself is only written to by
    /// SaveButton_Click.
    /// </summary>
    private double _iconOffsetX, _iconOffsetY, _iconScale;
    private double _buttonOffsetX, _buttonOffsetY, _buttonScale;

    public AlignLivePreviewElementsWindow(AuthService authService, BoothEvent boothEvent)
    {
        InitializeComponent();
        _event = boothEvent;

        BrandingHelper.Apply(authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

        _iconOffsetX = _event.LivePreviewIconOffsetX;
        _iconOffsetY = _event.LivePreviewIconOffsetY;
        _iconScale = _event.LivePreviewIconScale;
        _buttonOffsetX = _event.LivePreviewButtonOffsetX;
        _buttonOffsetY = _event.LivePreviewButtonOffsetY;
        _buttonScale = _event.LivePreviewButtonScale;

        // An uploaded icon that exists on disk gets a base size of 260 and is loaded from its own
        // path; otherwise the default icon is loaded with a base size of 100. The base size is
        // what UpdatePreview passes to the layout calculation.
        var hasUploadedIcon = _event.LivePreviewIconPath != null && File.Exists(_event.LivePreviewIconPath);
        _iconBaseSize = hasUploadedIcon ? 260 : 100;
        PreviewIconImage.Source = ThumbnailLoader.Load(
            hasUploadedIcon ? _event.LivePreviewIconPath! : AppPaths.DefaultLivePreviewIconPath, ignoreCache: true);

        // _closed is set on the UI thread and read inside Dispatcher.Invoke, so both happen on the
        // same thread.
        Closed += (_, _) => { _closed = true; _camera?.Dispose(); };
        ConnectForPreview();
    }

    private void ConnectForPreview()
    {
        var settings = new SettingsService().Load();
        _camera = CameraProviderFactory.Create(settings.CameraKind, AppPaths.CapturesRoot);
        // Connect runs off the UI thread. An exception counts as a failed connect, and a failed
        // connect just leaves the placeholder text showing.
        _ = Task.Run(() =>
        {
            bool connected;
            try { connected = _camera!.Connect(); }
            catch { connected = false; }
            if (!connected) return;

            Dispatcher.Invoke(() =>
            {
                // A connect that finishes after the window closed is released again rather than
                // started on a camera that was already disposed.
                if (_closed) { _camera!.Dispose(); return; }
                // Frames are marshalled to the UI thread with BeginInvoke. The first frame hides
                // the placeholder text.
                _camera!.LiveViewFrameReady += frame =>
                    Dispatcher.BeginInvoke(() =>
                    {
                        PreviewPlaceholderText.Visibility = Visibility.Collapsed;
                        PreviewCameraImage.Source = frame;
                    });
                _camera.StartLiveView();
            });
        });
    }

    private void UpdatePreview()
    {
        var canvasWidth = PreviewOverlayCanvas.ActualWidth;
        var canvasHeight = PreviewOverlayCanvas.ActualHeight;
        // Before the first layout pass the canvas reports zero size. Placement therefore waits for
        // PreviewContainer_SizeChanged rather than running from the constructor.
        if (canvasWidth <= 0 || canvasHeight <= 0) return;

        var (icon, button) = LivePreviewOverlayLayout.Compute(
            canvasWidth, canvasHeight, _iconBaseSize,
            baseButtonWidth: 150, baseButtonHeight: 46,
            _iconOffsetX, _iconOffsetY, _iconScale,
            _buttonOffsetX, _buttonOffsetY, _buttonScale);

        PreviewIconImage.Width = icon.Width;
        PreviewIconImage.Height = icon.Height;
        Canvas.SetLeft(PreviewIconImage, icon.Left);
        Canvas.SetTop(PreviewIconImage, icon.Top);

        PreviewButtonBorder.Width = button.Width;
        PreviewButtonBorder.Height = button.Height;
        Canvas.SetLeft(PreviewButtonBorder, button.Left);
        Canvas.SetTop(PreviewButtonBorder, button.Top);
    }

    /// <summary>
    /// Recomputes placement whenever the container is resized, which also gives the first placement
    /// once the window is laid out.
    /// </summary>
    private void PreviewContainer_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePreview();

    /// <summary>
    /// Example: an offset of 0.39 plus a 0.02 step gives 0.41, which clamps to 0.4.
    /// </summary>
    private static double ClampOffset(double value) => Math.Clamp(value, -OffsetLimit, OffsetLimit);
    /// <summary>
    /// Example: a scale of 2.9 × 1.15 = 3.335 clamps to 3.0, and 3.0 / 1.15 ≈ 2.61. A clamped step
    /// is therefore not undone exactly by the opposite click.
    /// </summary>
    private static double ClampScale(double value) => Math.Clamp(value, ScaleMin, ScaleMax);

    // Icon controls
    private void IconUp_Click(object sender, RoutedEventArgs e) { _iconOffsetY = ClampOffset(_iconOffsetY - OffsetStep); UpdatePreview(); }
    /// <summary>
    /// Up subtracts the step from Y and Down adds it; Left and Right do the same on X.
    /// </summary>
    private void IconDown_Click(object sender, RoutedEventArgs e) { _iconOffsetY = ClampOffset(_iconOffsetY + OffsetStep); UpdatePreview(); }
    private void IconLeft_Click(object sender, RoutedEventArgs e) { _iconOffsetX = ClampOffset(_iconOffsetX - OffsetStep); UpdatePreview(); }
    private void IconRight_Click(object sender, RoutedEventArgs e) { _iconOffsetX = ClampOffset(_iconOffsetX + OffsetStep); UpdatePreview(); }
    private void IconBigger_Click(object sender, RoutedEventArgs e) { _iconScale = ClampScale(_iconScale * ScaleFactor); UpdatePreview(); }
    private void IconSmaller_Click(object sender, RoutedEventArgs e) { _iconScale = ClampScale(_iconScale / ScaleFactor); UpdatePreview(); }
    /// <summary>
    /// Reset sets offset 0 and scale 1.0, not the values the window opened with.
    /// </summary>
    private void IconReset_Click(object sender, RoutedEventArgs e) { _iconOffsetX = 0; _iconOffsetY = 0; _iconScale = 1.0; UpdatePreview(); }

    // Button controls
    private void ButtonUp_Click(object sender, RoutedEventArgs e) { _buttonOffsetY = ClampOffset(_buttonOffsetY - OffsetStep); UpdatePreview(); }
    private void ButtonDown_Click(object sender, RoutedEventArgs e) { _buttonOffsetY = ClampOffset(_buttonOffsetY + OffsetStep); UpdatePreview(); }
    private void ButtonLeft_Click(object sender, RoutedEventArgs e) { _buttonOffsetX = ClampOffset(_buttonOffsetX - OffsetStep); UpdatePreview(); }
    private void ButtonRight_Click(object sender, RoutedEventArgs e) { _buttonOffsetX = ClampOffset(_buttonOffsetX + OffsetStep); UpdatePreview(); }
    private void ButtonBigger_Click(object sender, RoutedEventArgs e) { _buttonScale = ClampScale(_buttonScale * ScaleFactor); UpdatePreview(); }
    private void ButtonSmaller_Click(object sender, RoutedEventArgs e) { _buttonScale = ClampScale(_buttonScale / ScaleFactor); UpdatePreview(); }
    private void ButtonReset_Click(object sender, RoutedEventArgs e) { _buttonOffsetX = 0; _buttonOffsetY = 0; _buttonScale = 1.0; UpdatePreview(); }

    /// <summary>
    /// The six values are written into the BoothEvent object passed to the constructor.
    /// DialogResult true tells the caller that Save was chosen.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _event.LivePreviewIconOffsetX = _iconOffsetX;
        _event.LivePreviewIconOffsetY = _iconOffsetY;
        _event.LivePreviewIconScale = _iconScale;
        _event.LivePreviewButtonOffsetX = _buttonOffsetX;
        _event.LivePreviewButtonOffsetY = _buttonOffsetY;
        _event.LivePreviewButtonScale = _buttonScale;
        this.DialogResult = true;
        Close();
    }

    /// <summary>
    /// Edits only ever lived in the fields, so closing here leaves the event untouched.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        Close();
    }
}
