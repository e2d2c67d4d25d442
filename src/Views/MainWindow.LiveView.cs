using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media.Effects;

using System.Windows.Threading;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;
using Slot = PhotoBoothClient.Models.PhotoSlot;
using Template = PhotoBoothClient.Models.PhotoTemplate;
using CancellationToken = System.Threading.CancellationToken;
using Cursors = System.Windows.Input.Cursors;
using File = System.IO.File;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;

namespace PhotoBoothClient.Views
{
    // ── MainWindow ────────────────────────────────────────────────────────────────
    public partial class MainWindow : System.Windows.Window
    {
        // ── Camera events ─────────────────────────────────────────────────────────

        private void WireCameraEvents()
        {
            _camera.LiveViewFrameReady += frame =>
            {
                // Virtual background takes precedence; the live-preview template path is only
                // used when virtual background isn't active.
                bool useVirtualBackground = _virtualBackgroundImagePath != null && _virtualBackgroundWorkerHealthy;
                bool useLivePreviewTemplate = !useVirtualBackground && _livePreviewTemplateCts != null;

                if (useVirtualBackground)
                {
                    // Only the newest frame is kept; a frame the worker hasn't picked up yet is
                    // overwritten. The signal is released only when its count is 0, so it never
                    // holds more than one permit however fast frames arrive, and the worker wakes
                    // once per burst.
                    _pendingVbFrame = frame;
                    if (_vbSignal.CurrentCount == 0)
                        _vbSignal.Release();
                }
                else if (useLivePreviewTemplate)
                {
                    // Same single-slot handoff as the virtual background path: an unconsumed frame
                    // is replaced, and the signal count stays at most 1.
                    _pendingLivePreviewFrame = frame;
                    if (_livePreviewSignal.CurrentCount == 0)
                        _livePreviewSignal.Release();
                }

                // The mode flags are captured here, before the dispatch, so the UI callback acts
                // on the mode that was in force when this frame arrived, not the mode at the time
                // it runs.
                Dispatcher.BeginInvoke(() =>
                {
                    // When a worker owns the preview, it sets LiveViewImage.Source itself with the
                    // composited image. Setting the raw frame here as well would make the preview
                    // flicker between the raw and the composited picture.
                    if (!useVirtualBackground && !useLivePreviewTemplate)
                        LiveViewImage.Source = frame;

                    // The container is sized in frame pixels so the crop guide grid, which is laid
                    // out in frame pixels, lines up with the image. The guide only has to be
                    // recomputed when the frame size changes.
                    if (frame.PixelWidth != _liveFrameWidth || frame.PixelHeight != _liveFrameHeight)
                    {
                        _liveFrameWidth = frame.PixelWidth;
                        _liveFrameHeight = frame.PixelHeight;
                        LiveViewAspectContainer.Width = _liveFrameWidth;
                        LiveViewAspectContainer.Height = _liveFrameHeight;
                        UpdateCropGuideForShot(_guideShotIndex);
                    }

                    NoCameraText.Visibility = Visibility.Collapsed;
                    // Only a warning status (one starting with ⚠) is cleared. Any other status
                    // text is left as it is.
                    if (CameraStatusText.Text.StartsWith('⚠'))
                        CameraStatusText.Text = "● Camera connected";
                });
            };

            _camera.PhotoCaptured += path =>
                Dispatcher.BeginInvoke(() =>
                {
                    OnPhotoCaptured(path);
                });

            // Surface the user-facing message the camera service emits when a capture fails,
            // so the guest isn't left wondering whether tapping the button does anything.
            _camera.CameraError += message =>
                Dispatcher.BeginInvoke(() =>
                {
                    CameraStatusText.Text = "⚠ " + message;
                });
        }

        private void UpdateCropGuideForShot(int shotIndex)
        {
            _guideShotIndex = shotIndex;

            if (_boothEvent.UseLivePreviewTemplate)
            {
                // The live preview template path shows the fully composed template per shot
                // (see RunLivePreviewTemplateWorkerAsync), so there's nothing extra for this
                // guide overlay to draw here.
                CropGuideOverlay.Visibility = Visibility.Collapsed;
                LiveViewViewboxZoom.ScaleX = LiveViewViewboxZoom.ScaleY = 1.0;
                return;
            }

            if (_selectedTemplate == null)
            {
                CropGuideOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            var isPortrait = _appSettings.ScreenOrientation == ScreenOrientation.Portrait;

            var slot = _selectedTemplate.Slots.FirstOrDefault(s => s.PhotoNumber == shotIndex + 1);
            // With a zero frame size or slot size there is no aspect ratio to crop to, so the
            // guide is hidden and the zoom is reset instead of dividing by zero.
            if (slot == null || slot.Width <= 0 || slot.Height <= 0 || _liveFrameWidth <= 0 || _liveFrameHeight <= 0)
            {
                CropGuideOverlay.Visibility = Visibility.Collapsed;
                LiveViewViewboxZoom.ScaleX = LiveViewViewboxZoom.ScaleY = 1.0;
                return;
            }

            // The region the print-compositing crop would keep from the raw frame for this
            // slot's aspect ratio -- computed with the same helper so the guide stays in sync.
            var crop = TemplateService.ComputeCoverCropRect(_liveFrameWidth, _liveFrameHeight, slot.Width / slot.Height);

            // The guide is inset by 12% of the crop region in total (half on each side).
            var insetX = crop.Width * 0.12 / 2;
            // Worked example: for a 1000x600 crop region, insetX = 60 and insetY = 36. The guide
            // is then 880x528, centred inside the crop.
            var insetY = crop.Height * 0.12 / 2;
            var guideLeft = crop.X + insetX;
            var guideTop = crop.Y + insetY;
            var guideWidth = crop.Width - 2 * insetX;
            var guideHeight = crop.Height - 2 * insetY;

            if (isPortrait)
            {
                // This is the larger of the two frame/crop ratios, which is the zoom that would
                // make the crop region fill the frame. For a 1200x800 frame with a 600x800 crop,
                // scale = max(2.0, 1.0) = 2.0.
                double scale = Math.Max(
                    (double)_liveFrameWidth / crop.Width,
                    (double)_liveFrameHeight / crop.Height);
                // Portrait zooms the live view box toward the crop region, damped to half of the
                // full correction so the guide doesn't cover nearly the whole capture area.
                const double PortraitGuideZoomDamping = 0.5;
                // Worked example: a full correction of 2.0 becomes 1 + (2.0 - 1) * 0.5 = 1.5. A
                // scale of 1.0 always stays 1.0, so no zoom is applied.
                var portraitGuideScale = 1.0 + (scale - 1.0) * PortraitGuideZoomDamping;

                LiveViewViewboxZoom.ScaleX = LiveViewViewboxZoom.ScaleY = portraitGuideScale;
            }
            else
            {
                LiveViewViewboxZoom.ScaleX = LiveViewViewboxZoom.ScaleY = 1.0;
            }

            CropGuideLeftCol.Width = new GridLength(guideLeft, GridUnitType.Pixel);
            CropGuideCenterCol.Width = new GridLength(guideWidth, GridUnitType.Pixel);
            // The right column and bottom row take up whatever frame space is left over. They are
            // clamped at 0 because a GridLength cannot be negative when rounding makes the guide
            // overrun the frame.
            CropGuideRightCol.Width = new GridLength(Math.Max(0, _liveFrameWidth - guideLeft - guideWidth), GridUnitType.Pixel);
            CropGuideTopRow.Height = new GridLength(guideTop, GridUnitType.Pixel);
            CropGuideCenterRow.Height = new GridLength(guideHeight, GridUnitType.Pixel);
            CropGuideBottomRow.Height = new GridLength(Math.Max(0, _liveFrameHeight - guideTop - guideHeight), GridUnitType.Pixel);

            CropGuideOverlay.Visibility = Visibility.Visible;
        }

        // ── Virtual background worker ─────────────────────────────────────────────

        // Runs the per-frame virtual-background composite (see VirtualBackgroundService) off the
        // UI thread, fed by the LiveViewFrameReady handler above.
        private async Task RunVirtualBackgroundWorkerAsync(CancellationToken token)
        {
            BitmapImage background;
            try
            {
                background = new BitmapImage();
                background.BeginInit();
                // OnLoad reads the whole file during EndInit, so no file handle is kept open.
                // Freeze lets this off-thread bitmap be used from the composite code and from the
                // dispatcher.
                background.CacheOption = BitmapCacheOption.OnLoad;
                background.UriSource = new Uri(_virtualBackgroundImagePath!);
                background.EndInit();
                background.Freeze();
            }
            catch (Exception ex)
            {
                _camera.LogDiagnostic($"Virtual background worker: couldn't load background image, falling back to normal live view: {ex}");
                // Clearing this flag makes the frame handler stop routing frames to this worker
                // from the next frame on, so the normal live view takes over.
                _virtualBackgroundWorkerHealthy = false;
                return;
            }

            var minFrameInterval = TimeSpan.FromMilliseconds(120);
            var lastComposite = DateTime.MinValue;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // ConfigureAwait(false) keeps the rest of the loop off the UI thread. Every UI
                    // update below therefore has to go through the Dispatcher.
                    await _vbSignal.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Grab the freshest pending frame, if any.
                var frame = Interlocked.Exchange(ref _pendingVbFrame, null);
                // A signal can arrive after the frame was already taken on an earlier pass, so an
                // empty slot is expected and not an error.
                if (frame == null) continue;

                // Minimum gap between composites, regardless of how fast frames arrive.
                var now = DateTime.UtcNow;
                // Composites are capped at about 8 per second (one every 120 ms). A frame that
                // arrives too soon is dropped, not queued.
                if (now - lastComposite < minFrameInterval) continue;
                lastComposite = now;

                BitmapSource composited;
                try
                {
                    // Chroma key mode punches out the configured backdrop color rather than the
                    // area around the detected person.
                    composited = _boothEvent.ChromaKeyEnabled
                        ? _virtualBackground.CompositeChromaKey(frame, background, _boothEvent.ChromaKeyColor, _appSettings.MirrorLiveView)
                        : _virtualBackground.Composite(frame, background, _appSettings.MirrorLiveView);
                    // Any success resets the count, so only a run of failures in a row reaches the
                    // fallback threshold.
                    _consecutiveVbFailures = 0;
                }
                catch (Exception ex)
                {
                    // Count consecutive failures so one bad frame doesn't change what's shown.
                    _consecutiveVbFailures++;
                    _camera.LogDiagnostic($"Virtual background composite failed ({_consecutiveVbFailures} in a row), skipping this frame: {ex}");

                    // From the fifth failure in a row onward, every further failed frame shows the
                    // plain frame instead of leaving the last composite frozen on screen.
                    if (_consecutiveVbFailures >= 5)
                    {
                        // Fall back to plain (mirrored) live view for this frame rather than nothing.
                        var fallback = _appSettings.MirrorLiveView ? ImageOrientationHelper.EnsureFrozen(new TransformedBitmap(frame, new ScaleTransform(-1, 1))) : frame;
                        Dispatcher.BeginInvoke(() => LiveViewImage.Source = fallback);
                    }
                    continue;
                }

                Dispatcher.BeginInvoke(() => LiveViewImage.Source = composited);
            }
        }

        // Runs the per-frame live preview template composite (see TemplateService.ComposeLiveSlotOnBase)
        // off the UI thread, fed by the LiveViewFrameReady handler above -- same structure as
        // RunVirtualBackgroundWorkerAsync. Any previous worker is cancelled before a new one starts.
        private void StartLivePreviewTemplateWorkerIfEnabled()
        {
            // Any previous worker is cancelled, then its source is disposed. The old worker then
            // leaves its loop at the next WaitAsync or token check, so no two workers feed
            // LiveViewImage at once.
            _livePreviewTemplateCts?.Cancel();
            _livePreviewTemplateCts?.Dispose();
            _livePreviewTemplateCts = null;
            // The captured shots belong to the previous session and template, so they are cleared
            // even when no new worker starts.
            _livePreviewCapturedSources.Clear();

            if (!_boothEvent.UseLivePreviewTemplate || _selectedTemplate == null) return;

            _livePreviewTemplateCts = new CancellationTokenSource();
            _ = RunLivePreviewTemplateWorkerAsync(_selectedTemplate, _livePreviewTemplateCts.Token);
        }

        private async Task RunLivePreviewTemplateWorkerAsync(Template template, CancellationToken token)
        {
            BitmapSource background, overlay;
            BitmapSource? renderPlanImportedBase;
            List<BitmapSource> renderPlanRunImages;
            try
            {
                background = TemplateService.LoadBackground(template);
                overlay = TemplateService.LoadOverlay(template);
                renderPlanImportedBase = TemplateService.LoadImportedBase(template);
                renderPlanRunImages = TemplateService.LoadRenderPlanImages(template);
            }
            catch (Exception ex)
            {
                _camera.LogDiagnostic($"Live preview template worker: couldn't load template art, falling back to normal live view: {ex}");
                return;
            }

            // The composite is capped at 1400 px on the template's longer side and is never scaled
            // up. Worked example: a 4200x2800 canvas gives a scale of 1400/4200 ≈ 0.333, while a
            // 1200x1800 canvas stays at 1.0.
            var scale = Math.Min(1.0, 1400.0 / Math.Max(template.CanvasWidth, template.CanvasHeight));
            // Mirroring is skipped while a virtual background path is set.
            var mirror = _appSettings.MirrorLiveView && _virtualBackgroundImagePath == null;
            var minFrameInterval = TimeSpan.FromMilliseconds(120);
            var lastComposite = DateTime.MinValue;

            // Cached intermediate with everything already captured composited in, up to (but not
            // including) the slot currently being captured live. Only regenerated when
            // _guideShotIndex or _livePreviewCapturedSources' count changes, not on every frame.
            BitmapSource? staticBase = null;
            int staticBaseForShotIndex = -1;
            int staticBaseForCapturedCount = -1;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    await _livePreviewSignal.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var frame = Interlocked.Exchange(ref _pendingLivePreviewFrame, null);
                if (frame == null) continue;

                var now = DateTime.UtcNow;
                if (now - lastComposite < minFrameInterval) continue;
                lastComposite = now;

                BitmapSource composited;
                try
                {
                    if (mirror)
                        frame = ImageOrientationHelper.EnsureFrozen(new TransformedBitmap(frame, new ScaleTransform(-1, 1)));

                    // _guideShotIndex is 0-based and is updated from the UI thread. It is read
                    // once here, and the same value keys the cache below.
                    var currentShotIndex = _guideShotIndex + 1; // 1-based, in template order
                    var capturedCount = _livePreviewCapturedSources.Count;

                    // The static base is rebuilt only when the slot being shot or the number of
                    // captured photos changes. Otherwise each frame only composites the live slot
                    // onto the cached base.
                    if (staticBase == null || staticBaseForShotIndex != currentShotIndex || staticBaseForCapturedCount != capturedCount)
                    {
                        staticBase = _templates.ComposeStaticBase(template, _livePreviewCapturedSources, scale, background, currentShotIndex, renderPlanImportedBase, renderPlanRunImages);
                        staticBaseForShotIndex = currentShotIndex;
                        staticBaseForCapturedCount = capturedCount;
                    }

                    composited = _templates.ComposeLiveSlotOnBase(template, staticBase, currentShotIndex, frame, overlay, scale, _livePreviewCapturedSources, _boothEvent.ShowLiveTemplateGuideLines, renderPlanRunImages);
                }
                catch (Exception ex)
                {
                    _camera.LogDiagnostic($"Live preview template composite failed, skipping this frame: {ex}");
                    continue;
                }

                Dispatcher.BeginInvoke(() =>
                {
                    // The composed output's size follows the template canvas, which doesn't have
                    // to match the camera frame's aspect ratio -- resize the container so the
                    // whole composed template shows.
                    if ((int)LiveViewAspectContainer.Width != composited.PixelWidth || (int)LiveViewAspectContainer.Height != composited.PixelHeight)
                    {
                        LiveViewAspectContainer.Width = composited.PixelWidth;
                        LiveViewAspectContainer.Height = composited.PixelHeight;
                    }
                    LiveViewImage.Source = composited;
                });
            }
        }

        // ── Capture flow ──────────────────────────────────────────────────────────

        private void InitializeCaptureFlow()
        {
            CaptureButton.Visibility = Visibility.Collapsed;

            // The idle screen needs all three conditions: standby enabled, the welcome screen
            // allowed, and a welcome screen id set.
            var wantsIdleScreen = _boothEvent.StandbyScreenEnabled && _welcomeScreenAllowed
                && !string.IsNullOrEmpty(_boothEvent.WelcomeScreenId);

            // A configured background video wins over the static overlay image.
            if (wantsIdleScreen)
            {
                var screen = _welcomeScreenService.LoadById(_boothEvent.WelcomeScreenId!);
                if (screen?.BackgroundVideoFileName != null)
                {
                    var videoPath = System.IO.Path.Combine(_welcomeScreenService.GetScreenFolder(screen.Id), "background", screen.BackgroundVideoFileName);
                    // A configured video file that is missing on disk falls through to the PNG
                    // overlay check, and after that to tap-to-start.
                    if (System.IO.File.Exists(videoPath))
                    {
                        ShowVideoIdleScreen(screen, videoPath);
                        EnsureLiveViewRunning();
                        StartIdleSlideshow();
                        return;
                    }
                }

                if (screen != null && File.Exists(screen.OverlayPngPath))
                {
                    IdleBackgroundImage.Visibility = Visibility.Visible;
                    IdleBackgroundImage.Source = new BitmapImage(new Uri(screen.OverlayPngPath));
                    IdleOverlay.Visibility = Visibility.Visible;
                    EnsureLiveViewRunning();
                    StartIdleSlideshow();
                    return;
                }
            }

            // No idle screen to show first -- go straight to the tap-to-start live preview.
            StartIdleSlideshow();
            // The slideshow is also started on this path. When there are no photos,
            // ShowCurrentIdleSlideshowPhoto hides its group.
            ShowLivePreviewTapToStart();
        }

        // Shows plain live preview with a "Tap anywhere to start" overlay, sized to a default
        // frame for the current screen orientation until the camera's first frame arrives.
        private void ShowLivePreviewTapToStart()
        {
            // These placeholder sizes keep the container from being sized 0x0 before the first
            // frame arrives. The LiveViewFrameReady handler replaces them with the real frame
            // size.
            if (_appSettings.ScreenOrientation == ScreenOrientation.Portrait)
            {
                _liveFrameWidth = 800;
                _liveFrameHeight = 1200;
            }
            else
            {
                _liveFrameWidth = 1200;
                _liveFrameHeight = 800;
            }
            LiveViewAspectContainer.Width = _liveFrameWidth;
            LiveViewAspectContainer.Height = _liveFrameHeight;
            LiveViewImage.Visibility = Visibility.Visible;
            EnsureLiveViewRunning();
            NoCameraText.Visibility = Visibility.Collapsed; // EnsureLiveViewRunning may flip this on
            PositionLivePreviewOverlayElements();
            LivePreviewStartOverlay.Visibility = Visibility.Visible;
        }

        // Per-event offsets and scales for the tap-to-start icon and button are resolved by
        // LivePreviewOverlayLayout.Compute; only the resulting size and Canvas position are set here.
        private void PositionLivePreviewOverlayElements()
        {
            var overlayAvailableWidth = LivePreviewOverlayCanvas.ActualWidth;
            var overlayAvailableHeight = LivePreviewOverlayCanvas.ActualHeight;
            // PositionLivePreviewOverlayElements is called again from SizeChanged, so returning
            // early here is enough until layout has measured the canvas.
            if (overlayAvailableWidth <= 0 || overlayAvailableHeight <= 0) return; // layout not ready yet

            var (iconRect, buttonRect) = LivePreviewOverlayLayout.Compute(
                overlayAvailableWidth, overlayAvailableHeight,
                _livePreviewIconBaseSize, 150, 46,
                _boothEvent.LivePreviewIconOffsetX, _boothEvent.LivePreviewIconOffsetY, _boothEvent.LivePreviewIconScale,
                _boothEvent.LivePreviewButtonOffsetX, _boothEvent.LivePreviewButtonOffsetY, _boothEvent.LivePreviewButtonScale);

            LivePreviewTapToStartIcon.Width = iconRect.Width;
            LivePreviewTapToStartIcon.Height = iconRect.Height;
            Canvas.SetLeft(LivePreviewTapToStartIcon, iconRect.Left);
            Canvas.SetTop(LivePreviewTapToStartIcon, iconRect.Top);

            LivePreviewTapToStartButton.Width = buttonRect.Width;
            LivePreviewTapToStartButton.Height = buttonRect.Height;
            Canvas.SetLeft(LivePreviewTapToStartButton, buttonRect.Left);
            Canvas.SetTop(LivePreviewTapToStartButton, buttonRect.Top);
        }

        private void LivePreviewStartOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PositionLivePreviewOverlayElements();
        }

        // When no template is selected yet and the event has more than one favorite to choose
        // from, ask which template to use before capture starts; otherwise continue on.
        private void ProceedToCaptureReadyOrTemplateChoice()
        {
            // When there is exactly one favorite, or none, the template choice is skipped and the
            // flow continues without an explicit pick.
            if (_selectedTemplate == null && _favoriteTemplates.Count > 1)
            {
                ShowTemplateChoiceOverlay();
                return;
            }

            ProceedToCaptureReadyOrAiPortraitStyleChoice();
        }

        // When the account can generate AI portraits, the event auto-generates them, the event lets
        // the guest choose their own style, and the guest hasn't chosen or skipped yet, ask for the
        // style before capture starts.
        private void ProceedToCaptureReadyOrAiPortraitStyleChoice()
        {
            // The choice is asked at most once per guest. It is skipped after the guest has picked
            // a prompt or pressed Skip.
            if (_authService.CurrentTenant?.AllowAiPortraitGeneration == true
                && _boothEvent.AiPortraitAutoGenerateEnabled
                && _boothEvent.AiPortraitStyleRule == AiPortraitStyleRule.GuestChoosesOwnStyle
                && _guestChosenAiPortraitPrompt == null
                && !_guestSkippedAiPortraitStyleChoice)
            {
                ShowAiPortraitStyleChoiceOverlay();
                return;
            }

            EnterCaptureReadyState();
        }

        // ── AI Portrait Style Choice (guest picks their own style before capture) ─────

        private void ShowAiPortraitStyleChoiceOverlay()
        {
            CaptureButton.Visibility = Visibility.Collapsed;
            AiPortraitStyleChoiceOverlay.Visibility = Visibility.Visible;
        }

        // Re-selecting here replaces any previous selection.
        private void StyleChoicePortraitButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new AiPortraitStyleBrowserWindow(
                _authService,
                "Choose a Portrait Style",
                "Pick an archetype.",
                AiPortraitPresets.PortraitStyleCategories,
                AiPortraitPresets.PortraitStylePresets,
                false,
                (matched, displayName, text, _) =>
                {
                    _styleChoicePortraitPreset = matched;
                    _styleChoicePortraitDisplayName = displayName;
                    _styleChoicePortraitText = text;
                    // A null preset match means the guest typed free text, and that text is later
                    // built with BuildCustomPortraitPrompt.
                    _styleChoicePortraitIsCustom = matched == null;
                    RefreshStyleChoicePortraitRow();
                },
                () => { },
                false,
                false,
                "Match the attached reference photo's scene, subject, and styling as closely as possible.",
                new AiPortraitGenerationService(_authService),
                ApplyOthersChoice)
            { Owner = this };

            picker.ShowDialog();
        }

        private void RefreshStyleChoicePortraitRow()
        {
            StyleChoicePortraitText.Text = _styleChoicePortraitText == null
                ? "Not chosen yet"
                : _styleChoicePortraitIsCustom ? $"Custom: {_styleChoicePortraitDisplayName}" : _styleChoicePortraitDisplayName!;
            if (_styleChoicePortraitPreset != null)
            {
                StyleChoicePortraitThumbnail.Source = ThumbnailLoader.Load(_styleChoicePortraitPreset.PreviewPath);
                StyleChoicePortraitThumbnail.Visibility = Visibility.Visible;
            }
            else
            {
                StyleChoicePortraitThumbnail.Visibility = Visibility.Collapsed;
            }
            UpdateStyleChoiceContinueEnabled();
        }

        private void StyleChoiceArtButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new AiPortraitStyleBrowserWindow(
                _authService,
                "Choose an Art Style",
                "Pick a rendering treatment.",
                AiPortraitPresets.ArtStyleCategories,
                AiPortraitPresets.ArtStylePresets,
                false,
                (matched, displayName, text, _) =>
                {
                    _styleChoiceArtPreset = matched;
                    _styleChoiceArtDisplayName = displayName;
                    _styleChoiceArtText = text;
                    RefreshStyleChoiceArtRow();
                },
                () => { },
                false,
                false,
                "Match the attached reference photo's scene, subject, and styling as closely as possible.",
                new AiPortraitGenerationService(_authService),
                ApplyOthersChoice)
            { Owner = this };

            picker.ShowDialog();
        }

        private void RefreshStyleChoiceArtRow()
        {
            StyleChoiceArtText.Text = _styleChoiceArtText == null ? "None" : _styleChoiceArtDisplayName ?? "Custom";
            if (_styleChoiceArtPreset != null)
            {
                StyleChoiceArtThumbnail.Source = ThumbnailLoader.Load(_styleChoiceArtPreset.PreviewPath);
                StyleChoiceArtThumbnail.Visibility = Visibility.Visible;
            }
            else
            {
                StyleChoiceArtThumbnail.Visibility = Visibility.Collapsed;
            }
        }

        // Portrait is required -- Art is optional, so Continue only needs a portrait pick.
        private void UpdateStyleChoiceContinueEnabled()
        {
            StyleChoiceContinueButton.IsEnabled = _styleChoicePortraitText != null;
        }

        private void StyleChoiceContinueButton_Click(object sender, RoutedEventArgs e)
        {
            if (_styleChoicePortraitText == null) return; // defensive -- button shouldn't be clickable without this

            _guestChosenAiPortraitPrompt = _styleChoicePortraitIsCustom
                ? AiPortraitPresets.BuildCustomPortraitPrompt(_styleChoicePortraitText, _styleChoiceArtText)
                : AiPortraitPresets.BuildPrompt(_styleChoicePortraitText, _styleChoiceArtText);
            // The combined "Portrait + Art" name is used only when both parts have a display name.
            // Otherwise only the portrait name is used.
            _guestChosenAiPortraitDisplayName = _styleChoicePortraitDisplayName != null && _styleChoiceArtDisplayName != null
                ? $"{_styleChoicePortraitDisplayName} + {_styleChoiceArtDisplayName}"
                : _styleChoicePortraitDisplayName;
            AiPortraitStyleChoiceOverlay.Visibility = Visibility.Collapsed;
            EnterCaptureReadyState();
        }

        // Applies a previous generation picked from the style browser's "Others" list directly
        // and continues to capture.
        private void ApplyOthersChoice(AiPortraitTestGenerationHistoryItem chosen)
        {
            _guestChosenAiPortraitPrompt = chosen.Prompt;
            _guestChosenAiPortraitDisplayName = chosen.DisplayName;
            AiPortraitStyleChoiceOverlay.Visibility = Visibility.Collapsed;
            EnterCaptureReadyState();
        }

        private void StyleChoiceSkipButton_Click(object sender, RoutedEventArgs e)
        {
            _guestSkippedAiPortraitStyleChoice = true;
            AiPortraitStyleChoiceOverlay.Visibility = Visibility.Collapsed;
            EnterCaptureReadyState();
        }

        // Plays a welcome screen's muted full-bleed background video instead of the static PNG.
        private void ShowVideoIdleScreen(Template screen, string videoPath)
        {
            IdleBackgroundImage.Visibility = Visibility.Collapsed;
            IdleDesignElementsCanvas.Children.Clear();
            _welcomeScreenService.PopulateLiveCanvas(IdleDesignElementsCanvas, screen);
            IdleBackgroundVideo.Visibility = Visibility.Visible;
            // The video always plays muted.
            IdleBackgroundVideo.Volume = 0;
            IdleBackgroundVideo.Source = new Uri(videoPath);
            IdleBackgroundVideo.Play();
            IdleOverlay.Visibility = Visibility.Visible;
        }

        private void IdleBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // The video loops by rewinding to zero when it ends.
            IdleBackgroundVideo.Position = TimeSpan.Zero;
            IdleBackgroundVideo.Play();
        }

        // Tapping anywhere on the idle screen tears it down and moves on to the tap-to-start
        // live preview.
        private void IdleOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StopIdleSlideshow();
            IdleOverlay.Visibility = Visibility.Collapsed;
            IdleLivePreviewGroup.Visibility = Visibility.Collapsed;
            IdleBackgroundVideo.Stop();
            IdleBackgroundVideo.Source = null;
            IdleBackgroundVideo.Visibility = Visibility.Collapsed;
            IdleDesignElementsCanvas.Children.Clear();
            ShowLivePreviewTapToStart();
        }

        private void LivePreviewStartOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LivePreviewStartOverlay.Visibility = Visibility.Collapsed;
            StopIdleSlideshow();
            IdleLivePreviewGroup.Visibility = Visibility.Collapsed;
            ProceedToCaptureReadyOrTemplateChoice();
        }

        private void IdleLivePreviewBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Without Handled, the same tap would bubble up to the idle overlay and also start a
            // session.
            e.Handled = true; // don't also trigger the idle overlay's own tap-to-start behavior

            var galleryWindow = new FinalPhotosGalleryWindow(_authService, _boothEvent);
            galleryWindow.Show();
        }

        private void StartIdleSlideshow()
        {
            RefreshIdleSlideshowPhotos();
            ShowCurrentIdleSlideshowPhoto();
            _idleSlideshowTimer.Start();
        }

        private void StopIdleSlideshow()
        {
            _idleSlideshowTimer.Stop();
        }

        private void RefreshIdleSlideshowPhotos()
        {
            var outputRoot = AppPaths.OutputRoot;
            var fileNamePrefix = $"event_{_boothEvent.Id}_";

            // Groups this event's captures by session (falling back to the file name without
            // extension), prefers a glam file within each session, then the most recently
            // created one, and orders the sessions newest first.
            _idleSlideshowPhotos = EventFileOrganizerService.FindFiles(_boothEvent.Id, outputRoot, "Output", "*.jpg", fileNamePrefix)
                .GroupBy(p => LocalGalleryFileNaming.ExtractSessionId(System.IO.Path.GetFileName(p), _boothEvent.Id) ?? System.IO.Path.GetFileNameWithoutExtension(p))
                .Select(g => g
                    .OrderByDescending(p => p.Contains("_glam", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(File.GetCreationTimeUtc)
                    .First())
                .OrderByDescending(File.GetCreationTimeUtc)
                .ToList();
        }

        /// <summary>
        /// Each tick re-reads the output folder, so photos from a new session show up without any
        /// extra wiring.
        /// </summary>
        private void IdleSlideshowTimer_Tick(object? sender, EventArgs e)
        {
            // Polls by re-scanning rather than relying on file system change notifications.
            RefreshIdleSlideshowPhotos();
            ShowCurrentIdleSlideshowPhoto();
        }

        private void ShowCurrentIdleSlideshowPhoto()
        {
            // Only the newest session's photo is shown. The list is sorted newest first.
            if (_idleSlideshowPhotos.Count == 0)
            {
                IdleLivePreviewGroup.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // Loaded as a thumbnail rather than decoding the full-size camera JPEG.
                IdleLivePreviewImage.Source = ThumbnailLoader.Load(_idleSlideshowPhotos[0]);
                IdleLivePreviewGroup.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void EnterCaptureReadyState()
        {
            LiveViewImage.Visibility = Visibility.Visible;
            EnsureLiveViewRunning();
            // The template worker is started before the session starts, so the first shot's frames
            // are already composited.
            StartLivePreviewTemplateWorkerIfEnabled();
            StartCaptureSessionAsync();
        }

        private string ComputeCaptureButtonDefaultContent()
        {
            if (_selectedTemplate != null)
                return $"📸  Take {_shotsPerSession} Photo{(_shotsPerSession == 1 ? "" : "s")}";

            return "▶  Start";
        }

        private void EnsureLiveViewRunning()
        {
            _camera.LogDiagnostic($"EnsureLiveViewRunning: IsConnected={_camera.IsConnected}");
            // When the camera is connected, only the live view is started again. Otherwise
            // connecting happens first.
            if (_camera.IsConnected)
            {
                _camera.StartLiveView();
                return;
            }

            ConnectCamera();
        }
    }
}
