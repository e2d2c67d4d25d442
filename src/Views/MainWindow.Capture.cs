/*
 * Runs the booth's photo capture flow inside the main window. It connects the camera in the
 * background, then runs a session loop. For each shot, the loop samples live-view frames into a
 * burst during a countdown, fires the shutter (or renders a placeholder shot when no camera is
 * connected), waits for the capture and shows a short preview. Guest cancel and retake requests
 * travel through a shared flag and per-stage cancellation sources; the loop checks that flag after
 * each stage. Captured paths, burst frames, thumbnails and cached live-preview images are kept in
 * step by shot index. A finished session goes either to per-shot editing or straight to composing
 * the final result.
 */
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PhotoBoothClient.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts one background connection attempt. The _connectingCamera flag drops repeat calls
        /// while an attempt is running, and WaitForCameraConnectionAsync polls it to know an
        /// attempt is still in progress.
        /// </summary>
        private void ConnectCamera()
        {
            if (_connectingCamera) return;
            _connectingCamera = true;

            CameraStatusText.Text = "Connecting to camera...";

            // Resolved once up-front so the persisted camera choice and capture settings
            // are the ones in effect at this moment.
            var settings = _settingsService.Load();
            // When auto-detect is on, a null port is passed and the camera service chooses;
            // otherwise the saved port name is requested.
            string? preferredPort = settings.AutoDetectCamera ? null : settings.SelectedCameraPortName;

            // Connecting runs off the UI thread, so every control update inside goes through
            // Dispatcher.Invoke.
            Task.Run(() =>
            {
                bool connected = false;
                try
                {
                    connected = _camera.Connect(preferredPort);
                }
                catch (Exception ex)
                {
                    // The exception is reported only in the status text; connected stays false, so
                    // no settings are applied and live view is not started.
                    Dispatcher.Invoke(() => CameraStatusText.Text = $"⚠ Camera error: {ex.Message}");
                }
                finally
                {
                    // Cleared in finally, so a failed attempt also ends the polling in
                    // WaitForCameraConnectionAsync and lets ConnectCamera be called again.
                    _connectingCamera = false;
                }

                if (connected)
                {
                    // Apply the photographer-configured capture settings now that the
                    // camera is reachable.
                    if (_camera is CameraService cameraService)
                    {
                        // Each preferred value is sent only when it is set, and only when the
                        // camera object is the concrete CameraService; null settings leave the
                        // camera's current value untouched.
                        if (settings.PreferredTv is { } tv) cameraService.SetProperty(0x406, tv);            // Tv
                        if (settings.PreferredAv is { } av) cameraService.SetProperty(0x405, av);            // Av
                        if (settings.PreferredIso is { } iso) cameraService.SetProperty(0x402, iso);         // ISO speed
                        if (settings.PreferredWhiteBalance is { } wb) cameraService.SetProperty(0x106, wb);  // White balance
                    }

                    Dispatcher.Invoke(() =>
                    {
                        CameraStatusText.Text = "● Camera connected";
                        // Live view starts on the UI thread only after a successful connection.
                        _camera.StartLiveView();
                    });
                }
            });
        }

        /// <summary>
        /// Polls every 100 ms until the camera reports connected, no attempt is running any more,
        /// or the timeout passes. It returns the connection state at that moment, so false covers
        /// both a failed attempt and a timeout. With a 10-second timeout this is at most about 100
        /// checks.
        /// </summary>
        private async Task<bool> WaitForCameraConnectionAsync(TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!_camera.IsConnected && _connectingCamera && stopwatch.Elapsed < timeout)
            {
                await Task.Delay(100);
            }
            return _camera.IsConnected;
        }

        /// <summary>
        /// Acts only while shots are being reviewed, when the button reads "Next →" (set in
        /// EnterReviewState). This click restores the button's normal content and moves on to
        /// per-shot editing.
        /// </summary>
        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_reviewingShots) return;

            _reviewingShots = false;
            CaptureButton.Content = ComputeCaptureButtonDefaultContent();
            BeginPerShotEditing();
        }

        /// <summary>
        /// Chooses what Cancel means from the current stage, checked in this order.
        /// </summary>
        private void CancelCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            // During the post-shot preview, the retake flag plus cancelling the preview wait makes
            // RunCaptureLoopAsync drop the shot just shown and take the same shot number again.
            if (PostShotPreviewOverlay.Visibility == Visibility.Visible)
            {
                _retakeLastShotRequested = true;
                _postShotPreviewCts?.Cancel();
                return;
            }

            // With shots already taken and no preview showing, cancelling the countdown makes the
            // loop discard the previous shot and step back to it. For example, cancelling the
            // countdown for shot 3 discards shot 2, and the loop next shows "Shot 2".
            if (_capturedShots.Count > 0)
            {
                _retakeLastShotRequested = true;
                _countdownCts?.Cancel();
                return;
            }

            // With nothing captured yet, cancelling the session token makes
            // StartCaptureSessionAsync catch the cancellation and start over from shot 1.
            _captureCancelCts?.Cancel();
        }

        /// <summary>
        /// Runs one full capture session; _capturingSession keeps a second session from starting
        /// while one is running.
        /// </summary>
        private async Task StartCaptureSessionAsync()
        {
            if (_capturingSession) return;
            _capturingSession = true;
            bool restarted = false;

            try
            {
                // If a connection attempt is in progress, waits up to 10 seconds for it instead of
                // dropping straight into demo mode.
                if (!_camera.IsConnected && _connectingCamera)
                {
                    await WaitForCameraConnectionAsync(TimeSpan.FromSeconds(10));
                }

                // Without a connected camera the session still runs, producing generated
                // placeholder shots.
                bool demoMode = !_camera.IsConnected;
                if (demoMode)
                {
                    NoCameraText.Visibility = Visibility.Collapsed;
                }

                CaptureButton.IsEnabled = false;
                _capturedShots.Clear();
                // A fresh 32-character hex id (the "N" format has no hyphens) tags this session's
                // uploads and gallery copies.
                _currentSessionId = Guid.NewGuid().ToString("N");
                ShotCounterText.Visibility = Visibility.Visible;
                ShotThumbnailStack.Children.Clear();
                SetThumbnailPanelVisible(true);
                // Adds one numbered placeholder per expected shot; thumbnails are later swapped in
                // and out at the same index.
                for (int i = 0; i < _shotsPerSession; i++)
                {
                    ShotThumbnailStack.Children.Add(BuildPlaceholderThumbnailBorder(i + 1));
                }
                _perShotBurstFrames.Clear();

                // A new token source per session, so a cancel aimed at an earlier session cannot
                // reach this one.
                _captureCancelCts?.Dispose();
                _captureCancelCts = new CancellationTokenSource();
                var token = _captureCancelCts.Token;
                CancelCaptureButton.Visibility = Visibility.Visible;

                bool completed;
                try
                {
                    completed = await RunCaptureLoopAsync(demoMode, token);
                }
                catch (OperationCanceledException)
                {
                    // Undoes every overlay and collection the session touched, so the restarted
                    // session begins from a blank state.
                    _camera.LogDiagnostic("StartCaptureSessionAsync: cancelled by guest (CancelCaptureButton) - restarting from shot 1");
                    StopBurstCapture();
                    CancelCaptureButton.Visibility = Visibility.Collapsed;
                    ProcessingOverlay.Visibility = Visibility.Collapsed;
                    ShutterFlashOverlay.Visibility = Visibility.Collapsed;
                    PostShotPreviewOverlay.Visibility = Visibility.Collapsed;
                    ShotCounterText.Visibility = Visibility.Collapsed;
                    ShotThumbnailStack.Children.Clear();
                    SetThumbnailPanelVisible(false);
                    _capturedShots.Clear();
                    _perShotBurstFrames.Clear();
                    CaptureButton.IsEnabled = true;
                    if (!demoMode)
                    {
                        // Live view is restarted only with a real camera; demo mode never starts
                        // it here.
                        _camera.StartLiveView();
                    }
                    _capturingSession = false;
                    // Restarts a fresh session immediately after a guest cancel. The flag is
                    // cleared first because the guard at the top of this method would otherwise
                    // return at once; the restarted session then owns it, so the finally block
                    // leaves it set.
                    restarted = true;
                    // The restart is not awaited; this call returns while the new session runs.
                    _ = StartCaptureSessionAsync();
                    return;
                }

                CancelCaptureButton.Visibility = Visibility.Collapsed;
                // A false result means the camera timed out; RunCaptureLoopAsync has already
                // restored the controls and shown the message, so nothing else runs here.
                if (!completed) return;

                CaptureButton.Visibility = Visibility.Collapsed;
                // Keeps the completed thumbnail strip on screen for 700 ms before it is hidden.
                await Task.Delay(700);
                SetThumbnailPanelVisible(false);
                CropGuideOverlay.Visibility = Visibility.Collapsed;
                ProcessingOverlayText.Text = "Processing your photos...";
                ProcessingOverlay.Visibility = Visibility.Visible;
                await Task.Delay(50);
                ShotCounterText.Visibility = Visibility.Collapsed;
                ProcessingOverlay.Visibility = Visibility.Collapsed;

                // Editing is offered if either filters or stickers are allowed; with neither, the
                // shots go straight to composition.
                if (_filterEditingAllowed || _stickerEditingAllowed)
                {
                    BeginPerShotEditing();
                }
                else
                {
                    await FinishSessionWithoutEditing();
                }

                // Not reached after a cancel restart or a camera timeout; those paths re-enable
                // the button themselves.
                CaptureButton.IsEnabled = true;
            }
            finally
            {
                // Left set when a restarted session has taken it over, as explained in the catch
                // block.
                if (!restarted) _capturingSession = false;
            }
        }

        /// <summary>
        /// Takes _shotsPerSession shots in order. It returns true when all are in, or false when
        /// the camera fails to deliver a shot within 20 seconds; a session cancel surfaces as
        /// OperationCanceledException. Retakes rewind i, so the loop can make more than
        /// _shotsPerSession passes.
        /// </summary>
        private async Task<bool> RunCaptureLoopAsync(bool demoMode, CancellationToken token)
        {
            for (int i = 0; i < _shotsPerSession; i++)
            {
                ShotCounterText.Text = $"Shot {i + 1} of {_shotsPerSession}";
                UpdateCropGuideForShot(i);
                // Live-view frames are sampled into a burst for the whole countdown.
                StartBurstCapture();

                _countdownCts?.Dispose();
                // Linked to the session token, so either a countdown-only cancel (a retake) or a
                // full session cancel stops the countdown.
                _countdownCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                try
                {
                    // Only a countdown-only cancel is swallowed below; a session cancel leaves
                    // token.IsCancellationRequested set and propagates to
                    // StartCaptureSessionAsync.
                    await RunCountdownAsync(_boothEvent.CountdownSeconds, _countdownCts.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                }

                // Burst sampling stops before the shutter fires, whether or not the countdown was
                // cancelled.
                var burstFrames = StopBurstCapture();

                // The frames sampled during this interrupted countdown are dropped. i -= 2
                // followed by the loop increment lands on the previous index.
                if (_retakeLastShotRequested)
                {
                    // The guest asked to redo the previous shot during this countdown.
                    _retakeLastShotRequested = false;
                    DiscardLastShot();
                    i -= 2;
                    continue;
                }

                // Fewer than two sampled frames are replaced by generated ones, so each shot still
                // gets an entry and _perShotBurstFrames stays aligned with _capturedShots by
                // index.
                if (burstFrames.Count < 2)
                {
                    burstFrames = GeneratePlaceholderBurstFrames(BurstFrameCount);
                }
                _perShotBurstFrames.Add(burstFrames);

                ShutterFlashOverlay.Visibility = Visibility.Visible;
                // The 50 ms flash honours the session token, so a cancel during it also ends the
                // session.
                await Task.Delay(50, token);

                if (demoMode)
                {
                    _camera.LogDiagnostic($"Shot {i + 1}/{_shotsPerSession}: no camera connected - using a generated placeholder");
                    // The placeholder path goes straight into OnPhotoCaptured, with no camera
                    // event involved.
                    OnPhotoCaptured(GeneratePlaceholderShotPath(i + 1));
                }
                else
                {
                    _camera.LogDiagnostic($"Shot {i + 1}/{_shotsPerSession}: StopLiveView + Capture");
                    // Live view is stopped before the shutter is triggered, and the loop then
                    // waits up to 20 seconds for the camera's PhotoCaptured event.
                    _camera.StopLiveView();
                    _camera.Capture();
                    bool captured = await WaitForNextCaptureAsync(TimeSpan.FromSeconds(20), token);
                    _camera.LogDiagnostic($"Shot {i + 1}/{_shotsPerSession}: WaitForNextCaptureAsync returned captured={captured}");
                    // On timeout the loop restores the controls itself and reports false; the
                    // shots taken so far stay in _capturedShots.
                    if (!captured)
                    {
                        ShotCounterText.Visibility = Visibility.Collapsed;
                        SetThumbnailPanelVisible(false);
                        ShutterFlashOverlay.Visibility = Visibility.Collapsed;
                        CaptureButton.IsEnabled = true;
                        _camera.StartLiveView();
                        MessageBox.Show("The camera didn't respond to the last shot in time. Check that it's still connected and try again.", "MELROVEL Booth");
                        return false;
                    }
                }

                // The preview runs for 5 seconds unless the guest cancels, which sets the retake
                // flag checked next.
                await ShowPostShotPreviewAsync(i, token);

                if (_retakeLastShotRequested)
                {
                    _retakeLastShotRequested = false;
                    DiscardLastShot();
                    if (!demoMode)
                    {
                        _camera.StartLiveView();
                    }
                    // i-- offsets the coming increment, so the same shot number is taken again.
                    i--;
                }
                else if (i < _shotsPerSession - 1 && !demoMode)
                {
                    // Live view resumes for the next shot's countdown and burst; after the last
                    // shot it stays off.
                    _camera.StartLiveView();
                }
            }

            return true;
        }

        /// <summary>
        /// Undoes the most recent shot across all parallel stores: captured path, burst frames,
        /// cached live-preview image (keyed by 1-based shot number) and thumbnail. For example,
        /// with three shots, the third is removed, index becomes 2, key 3 is dropped, and the
        /// thumbnail at position 2 turns back into placeholder "3".
        /// </summary>
        private void DiscardLastShot()
        {
            if (_capturedShots.Count > 0)
            {
                _capturedShots.RemoveAt(_capturedShots.Count - 1);
            }
            if (_perShotBurstFrames.Count > 0)
            {
                _perShotBurstFrames.RemoveAt(_perShotBurstFrames.Count - 1);
            }

            int index = _capturedShots.Count;
            _livePreviewCapturedSources.Remove(index + 1);

            // The bounds check skips the swap when the strip holds no entry at that index, such as
            // after it has been cleared.
            if (index < ShotThumbnailStack.Children.Count)
            {
                ShotThumbnailStack.Children.RemoveAt(index);
                ShotThumbnailStack.Children.Insert(index, BuildPlaceholderThumbnailBorder(index + 1));
            }
        }

        /// <summary>
        /// Shows the shot at shotIndex, oriented and mirrored as in review, for up to 5 seconds.
        /// Cancelling its own token source from the cancel button ends the wait early without an
        /// exception, while a session cancel propagates.
        /// </summary>
        private async Task ShowPostShotPreviewAsync(int shotIndex, CancellationToken sessionToken)
        {
            ShutterFlashOverlay.Visibility = Visibility.Collapsed;
            PostShotPreviewImage.Source = LoadReviewShotVisual(shotIndex);
            PostShotPreviewOverlay.Visibility = Visibility.Visible;

            _postShotPreviewCts?.Dispose();
            // Linked to the session token and kept in a field, so CancelCaptureButton_Click can
            // end just this preview.
            _postShotPreviewCts = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
            try
            {
                await Task.Delay(5000, _postShotPreviewCts.Token);
            }
            catch (OperationCanceledException) when (!sessionToken.IsCancellationRequested)
            {
            }

            // Reached after a timeout or a preview-only cancel; a session cancel skips it, and the
            // session's cancel handler hides the overlay instead.
            PostShotPreviewOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The item list is built only on first display and reused afterwards; once ItemsSource is
        /// set, later changes to _favoriteTemplates do not reach the grid.
        /// </summary>
        private void ShowTemplateChoiceOverlay()
        {
            if (TemplateChoiceGrid.ItemsSource == null)
            {
                TemplateChoiceGrid.ItemsSource = _favoriteTemplates
                    .Select(t => new TemplateChoiceCardItem(t, ThumbnailLoader.Load(t.ThumbnailPath, false)))
                    .ToList();
            }

            CaptureButton.Visibility = Visibility.Collapsed;
            TemplateChoiceOverlay.Visibility = Visibility.Visible;
        }

        private void TemplateChoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries its template; clicks from anything else are
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not PhotoTemplate template) return;

            _selectedTemplate = template;
            // Clamped to at least one shot, so a template reporting zero still leads to a
            // single-shot session.
            _shotsPerSession = Math.Max(1, TemplateService.RequiredShotCount(_selectedTemplate));
            TemplateNameText.Text = "Template: " + _selectedTemplate.Name;
            UpdateCropGuideForShot(0);
            TemplateChoiceOverlay.Visibility = Visibility.Collapsed;
            ProceedToCaptureReadyOrAiPortraitStyleChoice();
        }

        /// <summary>
        /// Ends a session with no editing step. It stops live view, sends the raw shots to the
        /// cloud upload only when the gallery is allowed, always copies them to the local gallery,
        /// then composes the final result.
        /// </summary>
        private async Task FinishSessionWithoutEditing()
        {
            ShotThumbnailStack.Children.Clear();
            SetThumbnailPanelVisible(false);
            LiveViewImage.Visibility = Visibility.Collapsed;
            _camera.StopLiveView();
            CaptureButton.Visibility = Visibility.Collapsed;
            _finalPhotoUploaded = false;

            var rawShotPaths = BuildGuestFacingRawShotPaths(_capturedShots);
            if (_cloudGalleryAllowed)
            {
                UploadRawShotsInBackground(rawShotPaths, _currentSessionId);
            }
            CopyRawShotsToLocalGallery(rawShotPaths, _currentSessionId);

            bool hasVirtualBackground = _virtualBackgroundImagePath != null;
            // Mirroring is requested here only without a virtual background; with one,
            // OnPhotoCaptured already passed the mirror setting to the composite step.
            // LoadReviewShotVisual and CacheLivePreviewCapturedSource follow the same rule.
            await ComposeAndShowFinalResult(_capturedShots, _appSettings.MirrorLiveView && !hasVirtualBackground, _boothEvent.CameraRotationDegrees);
        }

        /// <summary>
        /// Switches to the review stage that CaptureButton_Click and RetakeShotAsync check for, and
        /// opens the preview at the first shot.
        /// </summary>
        private void EnterReviewState()
        {
            SetThumbnailPanelVisible(true);
            _reviewingShots = true;
            CaptureButton.Content = "Next →";
            _camera.StopLiveView();
            ShowShotPreviewOverlay(0);
        }

        /// <summary>
        /// Rebuilds the whole thumbnail strip from _capturedShots; OnPhotoCaptured uses it after a
        /// retake replaces a shot in place.
        /// </summary>
        private void RefreshReviewThumbnails()
        {
            ShotThumbnailStack.Children.Clear();
            for (int i = 0; i < _capturedShots.Count; i++)
            {
                ShotThumbnailStack.Children.Add(BuildShotThumbnailBorder(i, true));
            }
        }

        /// <summary>
        /// Retakes one shot during review. Setting _retakeIndex makes OnPhotoCaptured overwrite
        /// that slot instead of appending.
        /// </summary>
        private async Task RetakeShotAsync(int index)
        {
            if (!_reviewingShots) return;

            CaptureButton.IsEnabled = false;
            _retakeIndex = index;
            UpdateCropGuideForShot(index);
            ShotPreviewOverlay.Visibility = Visibility.Collapsed;
            // Live view runs for the countdown and is stopped again before the shutter.
            _camera.StartLiveView();

            try
            {
                if (!_camera.IsConnected && _connectingCamera)
                {
                    await WaitForCameraConnectionAsync(TimeSpan.FromSeconds(10));
                }

                bool demoMode = !_camera.IsConnected;
                // This countdown takes no cancel token, so a started retake always runs through to
                // the shutter.
                await RunCountdownAsync(_boothEvent.CountdownSeconds, CancellationToken.None);

                if (demoMode)
                {
                    OnPhotoCaptured(GeneratePlaceholderShotPath(index + 1));
                    // The finally block still runs on this early return.
                    return;
                }

                _camera.StopLiveView();
                _camera.Capture();
                // A timeout only shows a message; the earlier shot stays in its slot.
                if (!await WaitForNextCaptureAsync(TimeSpan.FromSeconds(20), CancellationToken.None))
                {
                    MessageBox.Show("The camera didn't respond in time. Try the retake again.", "MELROVEL Booth");
                }
            }
            finally
            {
                // Cleared in every outcome so later captures append again; the preview then
                // reopens on the retaken index.
                _retakeIndex = null;
                CaptureButton.IsEnabled = true;
                _camera.StopLiveView();
                ShowShotPreviewOverlay(index);
            }
        }

        /// <summary>
        /// Shows each whole second for one second, then the camera symbol for 200 ms. For example,
        /// seconds = 3 shows 3, 2, 1 and ends after about 3.2 seconds, while a zero or negative
        /// count shows only the symbol. A cancel throws from Task.Delay at whatever point it
        /// arrives.
        /// </summary>
        private async Task RunCountdownAsync(int seconds, CancellationToken token)
        {
            CountdownText.Visibility = Visibility.Visible;
            for (int i = seconds; i > 0; i--)
            {
                CountdownText.Text = i.ToString();
                await Task.Delay(1000, token);
            }

            CountdownText.Text = "📸";
            await Task.Delay(200, token);
            CountdownText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Races a one-time handler on PhotoCaptured against a timer. It returns true if the event
        /// fired first and false on timeout, and throws if the token is cancelled.
        /// </summary>
        private async Task<bool> WaitForNextCaptureAsync(TimeSpan timeout, CancellationToken token)
        {
            var captureWait = new TaskCompletionSource<bool>();
            // TrySetResult ignores every event after the first.
            void OnCaptured(string _) => captureWait.TrySetResult(true);

            _camera.PhotoCaptured += OnCaptured;
            try
            {
                var delayTask = Task.Delay(timeout, token);
                var completed = await Task.WhenAny(captureWait.Task, delayTask);
                if (completed == delayTask)
                {
                    // Surfaces a cancellation rather than reporting it as a timeout.
                    await delayTask;
                }
                return completed == captureWait.Task;
            }
            finally
            {
                // Unsubscribed in all outcomes, so the handler does not outlive this wait.
                _camera.PhotoCaptured -= OnCaptured;
            }
        }

        /// <summary>
        /// Stores a delivered shot path, from the camera or a placeholder, after an optional
        /// virtual-background composite.
        /// </summary>
        private void OnPhotoCaptured(string path)
        {
            if (_virtualBackgroundImagePath != null)
            {
                try
                {
                    // The key color is passed only when chroma keying is on for the event;
                    // otherwise it is null.
                    ChromaKeyColor? keyColor = _boothEvent.ChromaKeyEnabled ? _boothEvent.ChromaKeyColor : null;
                    path = _virtualBackgroundHQ.CompositeFile(path, _virtualBackgroundImagePath, _appSettings.MirrorLiveView, keyColor);
                }
                catch (Exception ex)
                {
                    // A failed composite is logged and the uncomposited shot is kept, so the
                    // session continues.
                    _camera.LogDiagnostic($"OnPhotoCaptured: virtual background composite failed, using the plain shot instead: {ex}");
                }
            }

            int shotIndex;
            // During a retake, the shot replaces its slot and the whole strip is rebuilt;
            // otherwise it is appended and only its new thumbnail is added.
            if (_retakeIndex is { } retakeIndex)
            {
                shotIndex = retakeIndex;
                _capturedShots[retakeIndex] = path;
                RefreshReviewThumbnails();
            }
            else
            {
                shotIndex = _capturedShots.Count;
                _capturedShots.Add(path);
                AddShotThumbnail(_capturedShots.Count - 1);
            }

            CacheLivePreviewCapturedSource(shotIndex, path);

            // Auto AI portrait generation starts from the first shot only. It also requires the
            // tenant to allow it, the event to enable it and a prompt to resolve.
            if (shotIndex == 0 &&
                _authService.CurrentTenant?.AllowAiPortraitGeneration == true &&
                _boothEvent.AiPortraitAutoGenerateEnabled)
            {
                if (ResolveCurrentAiPortraitPromptForSession() is { } prompt)
                {
                    StartAutoAiPortraitGeneration(prompt.Item1, prompt.Item2, prompt.Item3);
                }
            }
        }

        /// <summary>
        /// Caches the shot for the live-preview template under its 1-based shot number, oriented
        /// and mirrored like the review view. It does nothing unless that template mode is on and a
        /// template is selected.
        /// </summary>
        private void CacheLivePreviewCapturedSource(int shotIndex, string path)
        {
            if (!_boothEvent.UseLivePreviewTemplate || _selectedTemplate == null) return;

            try
            {
                bool mirror = _appSettings.MirrorLiveView && _virtualBackgroundImagePath == null;
                var source = TemplateService.LoadOriented(path, mirror, _boothEvent.CameraRotationDegrees);
                _livePreviewCapturedSources[shotIndex + 1] = source;
            }
            catch (Exception ex)
            {
                // A load failure is logged and leaves no cache entry for that shot.
                _camera.LogDiagnostic($"CacheLivePreviewCapturedSource: couldn't load shot {shotIndex} for the live preview: {ex}");
            }
        }

        /// <summary>
        /// Renders a 1600×1067 JPEG placeholder into the captures folder and returns its path. The
        /// file name carries a millisecond timestamp and the shot number, so repeated retakes of
        /// one shot get distinct files.
        /// </summary>
        private string GeneratePlaceholderShotPath(int shotNumber)
        {
            const int width = 1600;
            const int height = 1067;

            string root = AppPaths.CapturesRoot;
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, $"demo_{DateTime.Now:yyyyMMdd_HHmmssfff}_{shotNumber}.jpg");

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Centers text horizontally by its measured width; y is the top edge of the text.
                void DrawCentered(string text, double fontSize, double y, Brush brush)
                {
                    var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), fontSize, brush, 1.0);
                    dc.DrawText(formatted, new Point((width - formatted.Width) / 2, y));
                }

                dc.DrawRectangle(
                    new LinearGradientBrush(Color.FromRgb(45, 45, 68), Color.FromRgb(22, 22, 42), new Point(0, 0), new Point(1, 1)),
                    null,
                    new Rect(0, 0, width, height));

                double centerY = height / 2.0;
                DrawCentered("📷", 110, centerY - 170, Brushes.White);
                DrawCentered("DEMO PHOTO", 56, centerY - 20, Brushes.White);
                DrawCentered($"No camera connected – Shot {shotNumber}", 26, centerY + 55, Brushes.LightGray);
                DrawCentered(DateTime.Now.ToString("g"), 20, centerY + 95, Brushes.Gray);
            }

            var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);

            BitmapSource output = rendered;
            if (_boothEvent.CameraRotationDegrees != 0)
            {
                // Counter-rotate so the placeholder comes out upright once the camera rotation is applied.
                int counterRotation = (360 - _boothEvent.CameraRotationDegrees % 360) % 360;
                // For example, 90 gives 270, 450 gives 270, and -90 gives 90, since C#'s % keeps
                // the sign of the dividend.
                output = new TransformedBitmap(rendered, new RotateTransform(counterRotation));
            }

            // Written with FileMode.Create, which replaces any existing file with the same name.
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(output));
            using (var stream = new FileStream(path, FileMode.Create))
            {
                encoder.Save(stream);
            }

            return path;
        }

        /// <summary>
        /// Subscribes a throttled handler to live-view frames. The first frame is always taken
        /// because the last grab time starts at DateTime.MinValue; later ones are taken only after
        /// BurstFrameIntervalMs has passed, up to MaxBurstFrameCount frames. The handler is kept in
        /// a field so StopBurstCapture can remove it.
        /// </summary>
        private void StartBurstCapture()
        {
            _sessionBurstFrames = new List<BitmapSource>();
            _lastBurstGrabUtc = DateTime.MinValue;
            _burstFrameHandler = frame =>
            {
                if (_sessionBurstFrames.Count >= MaxBurstFrameCount) return;

                var now = DateTime.UtcNow;
                if ((now - _lastBurstGrabUtc).TotalMilliseconds < BurstFrameIntervalMs) return;

                _lastBurstGrabUtc = now;
                _sessionBurstFrames.Add(frame);
            };
            _camera.LiveViewFrameReady += _burstFrameHandler;
        }

        /// <summary>
        /// Unsubscribes and hands over the collected frames, or an empty list when no burst was
        /// running. The fields are reset, so a second call also returns an empty list.
        /// </summary>
        private List<BitmapSource> StopBurstCapture()
        {
            if (_burstFrameHandler != null)
            {
                _camera.LiveViewFrameReady -= _burstFrameHandler;
            }

            var frames = _sessionBurstFrames ?? new List<BitmapSource>();
            _burstFrameHandler = null;
            _sessionBurstFrames = null;
            return frames;
        }

        /// <summary>
        /// Builds demo burst frames in which a white circle sweeps out and back, at x = 60 +
        /// sin(progress·π)·520. For example, with five frames, progress 0, 0.25, 0.5, 0.75, 1 gives
        /// x ≈ 60, 428, 580, 428, 60.
        /// </summary>
        private static List<BitmapSource> GeneratePlaceholderBurstFrames(int frameCount)
        {
            const int width = 640;
            const int height = 427;

            var frames = new List<BitmapSource>();
            for (int i = 0; i < frameCount; i++)
            {
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(
                        new LinearGradientBrush(Color.FromRgb(45, 45, 68), Color.FromRgb(22, 22, 42), new Point(0, 0), new Point(1, 1)),
                        null,
                        new Rect(0, 0, width, height));

                    // A single frame uses progress 0, avoiding a division by zero.
                    double progress = frameCount <= 1 ? 0 : (double)i / (frameCount - 1);
                    double x = 60 + Math.Sin(progress * Math.PI) * 520;
                    dc.DrawEllipse(Brushes.White, null, new Point(x, height / 2.0), 32, 32);

                    var label = new FormattedText($"DEMO {i + 1}/{frameCount}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 24, Brushes.LightGray, 1.0);
                    dc.DrawText(label, new Point((width - label.Width) / 2, 16));
                }

                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                // Frozen so the bitmaps can be read from any thread.
                bitmap.Freeze();
                frames.Add(bitmap);
            }

            return frames;
        }

        /// <summary>
        /// Loads a captured shot fully into memory (OnLoad lets the file stream close right away)
        /// and applies the event's camera rotation. It mirrors horizontally only when live-view
        /// mirroring is on and no virtual background was composited.
        /// </summary>
        private BitmapSource LoadReviewShotVisual(int index)
        {
            BitmapSource oriented;
            using (var stream = File.OpenRead(_capturedShots[index]))
            {
                oriented = ImageOrientationHelper.ApplyOrientation(
                    BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad),
                    _boothEvent.CameraRotationDegrees);
            }

            if (!_appSettings.MirrorLiveView || _virtualBackgroundImagePath != null)
            {
                return oriented;
            }

            return ImageOrientationHelper.EnsureFrozen(new TransformedBitmap(oriented, new ScaleTransform(-1, 1)));
        }

        /// <summary>
        /// Builds a numbered empty slot sized for the strip's orientation: 110×140 when horizontal,
        /// 150×200 when vertical, with spacing on the trailing side.
        /// </summary>
        private Border BuildPlaceholderThumbnailBorder(int shotNumber)
        {
            bool horizontal = ShotThumbnailStack.Orientation == Orientation.Horizontal;
            return new Border
            {
                Width = horizontal ? 110 : 150,
                Height = horizontal ? 140 : 200,
                Background = new SolidColorBrush(Color.FromRgb(58, 58, 85)),
                CornerRadius = new CornerRadius(6),
                Margin = horizontal ? new Thickness(0, 0, 10, 0) : new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = shotNumber.ToString(),
                    FontSize = 32,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 154)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }
    }
}
