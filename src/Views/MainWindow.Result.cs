using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using QRCoder;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.IO;
using System.ComponentModel;

namespace PhotoBoothClient.Views;

public partial class MainWindow : Window
{
    // ---------- AI portrait toggle ----------
    private void ShowResultAiPortrait()
    {
        _selectedPreviewMode = PreviewMode.AiPortrait;
        PhotoToggleButton.BorderBrush = Brushes.White;
        GifToggleButton.BorderBrush = Brushes.White;
        AiPortraitToggleButton.BorderBrush = (System.Windows.Media.Brush)FindResource("BrandAccentBrush");

        var aiJob = _currentSessionId == null ? null : App.AiPortraitJobTracker.GetCurrentJob(_currentSessionId);
        if (aiJob == null) { AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed; AiPortraitFailedOverlay.Visibility = Visibility.Collapsed; RegenerateAiPortraitButton.Visibility = Visibility.Collapsed; return; }

        var aiQueueStatus = App.AiPortraitAutoQueue.GetJobStatus(aiJob.JobId);
        // A job the auto-queue does not report yet is treated as generating, which shows the
        // "Generating" overlay.
        var aiStatus = aiQueueStatus?.Status ?? AiPortraitGenerationJobStatus.Generating;

        // Success alone is not enough; without a result path the tile stays in the "Generating"
        // branch.
        if (aiStatus == AiPortraitGenerationJobStatus.Succeeded && aiQueueStatus?.ResultImagePath != null)
        {
            AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed;
            AiPortraitFailedOverlay.Visibility = Visibility.Collapsed;
            RegenerateAiPortraitButton.Visibility = Visibility.Visible;
            _gifPlayer.Stop();
            ResultViewbox.Visibility = Visibility.Collapsed;
            ResultGifImage.Visibility = Visibility.Collapsed;
            AiPortraitResultImage.Source = new BitmapImage(new Uri(aiQueueStatus.Value.ResultImagePath));
            AiPortraitToggleThumbnail.Source = AiPortraitResultImage.Source;
            AiPortraitResultImage.Visibility = Visibility.Visible;
        }
        else if (aiStatus is AiPortraitGenerationJobStatus.Failed or AiPortraitGenerationJobStatus.Cancelled)
        {
            AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed;
            AiPortraitFailedOverlay.Visibility = Visibility.Visible;
            RegenerateAiPortraitButton.Visibility = Visibility.Visible;
        }
        else
        {
            AiPortraitGeneratingOverlay.Visibility = Visibility.Visible;
            AiPortraitFailedOverlay.Visibility = Visibility.Collapsed;
            RegenerateAiPortraitButton.Visibility = Visibility.Collapsed;
            AiPortraitResultImage.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Re-checks the result-screen AI portrait toggle tile against the current job state
    /// and updates visibility + thumbnail accordingly. Returns true once the tile has left
    /// the "Generating" state (done, failed or skipped) so the poll timer can stop, and also
    /// resumes the result-screen timeout that auto-generation paused up front, once the result
    /// screen is shown.
    ///
    /// <paramref name="allowReveal"/> controls whether this call is allowed to show or hide the
    /// whole toggle button. Calls without it keep the button as it is and only sync the tile
    /// overlays, so a poll tick never pulls an already-revealed button back down.
    /// </summary>
    private bool RefreshAiPortraitToggleTile(bool allowReveal = false)
    {
        var aiJob = _currentSessionId == null ? null : App.AiPortraitJobTracker.GetCurrentJob(_currentSessionId);
        bool tileReady;
        // No job for this session counts as finished: the tile is hidden and the poll timer may
        // stop.
        if (aiJob == null) { AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed; AiPortraitFailedOverlay.Visibility = Visibility.Collapsed; if (allowReveal) AiPortraitToggleButton.Visibility = Visibility.Collapsed; tileReady = true; }
        else
        {
            var aiQueueStatus = App.AiPortraitAutoQueue.GetJobStatus(aiJob.JobId);
            // A job the auto-queue does not report yet is treated as still generating, so the tile
            // keeps showing "Generating".
            var aiStatus = aiQueueStatus?.Status ?? AiPortraitGenerationJobStatus.Generating;

            // Skipped means no portrait will ever come, so the button is hidden and a guest
            // viewing the portrait toggle falls back to the photo view.
            if (aiStatus == AiPortraitGenerationJobStatus.Skipped)
            {
                if (allowReveal) AiPortraitToggleButton.Visibility = Visibility.Collapsed;
                if (_selectedPreviewMode == PreviewMode.AiPortrait) ShowResultPhoto();
                tileReady = true;
            }
            else if (aiStatus == AiPortraitGenerationJobStatus.Succeeded && aiQueueStatus?.ResultImagePath != null)
            {
                if (allowReveal) AiPortraitToggleButton.Visibility = Visibility.Visible;
                AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed;
                AiPortraitFailedOverlay.Visibility = Visibility.Collapsed;
                AiPortraitToggleThumbnail.Source = new BitmapImage(new Uri(aiQueueStatus.Value.ResultImagePath));
                if (_selectedPreviewMode == PreviewMode.AiPortrait)
                {
                    // Guest tapped into the toggle while it was still generating; show the
                    // result now that it has landed.
                    _gifPlayer.Stop();
                    ResultViewbox.Visibility = Visibility.Collapsed;
                    ResultGifImage.Visibility = Visibility.Collapsed;
                    AiPortraitResultImage.Source = AiPortraitToggleThumbnail.Source;
                    AiPortraitResultImage.Visibility = Visibility.Visible;
                    RegenerateAiPortraitButton.Visibility = Visibility.Visible;
                }
                tileReady = true;
            }
            else if (aiStatus is AiPortraitGenerationJobStatus.Failed or AiPortraitGenerationJobStatus.Cancelled)
            {
                if (allowReveal) AiPortraitToggleButton.Visibility = Visibility.Visible;
                AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed;
                AiPortraitFailedOverlay.Visibility = Visibility.Visible;
                // The regenerate button only appears when the guest is already on the portrait
                // view; on other views only the failed overlay on the tile changes.
                if (_selectedPreviewMode == PreviewMode.AiPortrait) RegenerateAiPortraitButton.Visibility = Visibility.Visible;
                tileReady = true;
            }
            else
            {
                if (allowReveal) AiPortraitToggleButton.Visibility = Visibility.Visible;
                AiPortraitGeneratingOverlay.Visibility = Visibility.Visible;
                AiPortraitFailedOverlay.Visibility = Visibility.Collapsed;
                tileReady = false;
            }
        }

        // The timeout is resumed only once per job; clearing the flag first stops later poll ticks
        // or refreshes from resuming it again.
        // The bar is visible only on the result screen; a job that finishes before it is shown is
        // resumed there by the call that reveals the tile.
        if (tileReady && _aiPortraitTimeoutPausedForCurrentJob && ResultScreenTimeoutBar.Visibility == Visibility.Visible)
        {
            _aiPortraitTimeoutPausedForCurrentJob = false;
            ResumeResultScreenTimeout();
        }
        return tileReady;
    }

    private void PhotoToggleButton_Click(object sender, RoutedEventArgs e) => ShowResultPhoto();

    private void GifToggleButton_Click(object sender, RoutedEventArgs e) => ShowResultGif();

    private void AiPortraitToggleButton_Click(object sender, RoutedEventArgs e) => ShowResultAiPortrait();

    private void RegenerateAiPortraitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSessionId == null) return;
        var resolved = ResolveCurrentAiPortraitPromptForSession();
        // Nothing is started when no prompt can be resolved, for example a theme-locked event with
        // a blank prompt or a guest who never picked a style.
        if (resolved is not var (prompt, displayName, referenceImages)) return;
        StartAutoAiPortraitGeneration(prompt, displayName, referenceImages);
        // Show the "Generating" overlay right away instead of leaving the previous attempt's
        // image up while the new one runs.
        ShowResultAiPortrait();
    }

    /// <summary>
    /// Resolves the prompt/display-name/reference-image-paths to use for regenerating this
    /// session's AI portrait. Uses the event's locked theme when the event locks it, otherwise
    /// the guest's in-session pick; null when there is nothing to regenerate from.
    /// </summary>
    private (string Prompt, string DisplayName, IReadOnlyDictionary<string, string>? ReferenceImages)? ResolveCurrentAiPortraitPromptForSession()
    {
        // A locked theme wins over the guest's own pick, even if the guest chose a style earlier.
        if (_boothEvent.AiPortraitStyleRule == AiPortraitStyleRule.EnforceSamePreset)
        {
            if (string.IsNullOrWhiteSpace(_boothEvent.AiPortraitThemeLockPrompt)) return null;
            var portraitPath = ResolvePresetPreviewPath(_boothEvent.AiPortraitThemeLockPortraitPreviewFileName);
            var artPath = ResolvePresetPreviewPath(_boothEvent.AiPortraitThemeLockArtPreviewFileName);
            return (_boothEvent.AiPortraitThemeLockPrompt, _boothEvent.AiPortraitThemeLockDisplayName, BuildPresetReferenceImages(portraitPath, artPath));
        }
        if (_guestChosenAiPortraitPrompt == null) return null;
        // The guest's display name may be null here; only the prompt is checked.
        return (_guestChosenAiPortraitPrompt, _guestChosenAiPortraitDisplayName, BuildPresetReferenceImages(_styleChoicePortraitPreset?.PreviewPath, _styleChoiceArtPreset?.PreviewPath));
    }

    private static string? ResolvePresetPreviewPath(string? previewFileName) =>
        previewFileName == null ? null : System.IO.Path.Combine(AppPaths.AiPortraitPreviewsRoot, previewFileName);

    /// <summary>
    /// Both presets' own preview images, as reference-image slot entries. Only files that
    /// still exist on disk are included so a renamed or deleted preset file can't point at
    /// something that's gone; null when neither exists.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildPresetReferenceImages(string? portraitPath, string? artPath)
    {
        var candidates = new Dictionary<string, string>();
        if (portraitPath != null && File.Exists(portraitPath)) candidates["preset_portrait"] = portraitPath;
        if (artPath != null && File.Exists(artPath)) candidates["preset_art"] = artPath;
        // An empty dictionary is never returned; callers get null when neither preset file exists.
        return candidates.Count > 0 ? candidates : null;
    }

    /// <summary>
    /// Starts a job for this session in the job tracker, hands the first captured shot to the
    /// auto-queue worker and polls the job so the result screen's toggle tile can update itself
    /// once the portrait lands (or show that it failed).
    /// </summary>
    private void StartAutoAiPortraitGeneration(string prompt, string displayName, IReadOnlyDictionary<string, string>? referenceImages = null)
    {
        // Without a session or a captured shot there is nothing to generate, so no job is started
        // and the timeout is left running.
        if (_currentSessionId == null || _capturedShots.Count == 0) return;
        var job = App.AiPortraitJobTracker.StartJob(_currentSessionId, _boothEvent.Id, prompt, displayName);
        App.AiPortraitAutoQueue.Enqueue(job.JobId, job.SessionId, job.EventId, _capturedShots[0], job.Prompt, job.DisplayName, referenceImages);

        // Hold the result-screen auto-timeout open until this job actually lands (or clearly
        // fails) — otherwise a slow generation could run past the timeout mid-flight.
        // A job started again while an earlier one still holds the pause (a retake of the first
        // shot) keeps that one pause.
        if (!_aiPortraitTimeoutPausedForCurrentJob) PauseResultScreenTimeout();
        // Set right after pausing so RefreshAiPortraitToggleTile knows it owns the matching
        // resume.
        _aiPortraitTimeoutPausedForCurrentJob = true;

        // Any timer from an earlier attempt is stopped first so two timers never poll the same
        // tile.
        _aiPortraitTogglePollTimer?.Stop();
        // An immediate refresh shows the "Generating" state now instead of after the first
        // 2-second tick.
        RefreshAiPortraitToggleTile();

        _aiPortraitTogglePollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _aiPortraitTogglePollTimer.Tick += (_, _) =>
        {
            // The timer stops itself once the tile leaves "Generating"; a job that stays queued
            // keeps it ticking every 2 seconds.
            if (RefreshAiPortraitToggleTile()) _aiPortraitTogglePollTimer!.Stop();
        };
        _aiPortraitTogglePollTimer.Start();
    }

    private void LoadGifFrames(string gifPath)
    {
        try
        {
            (_gifFrames, _gifFrameDelaysMs) = GifPlaybackService.LoadFrames(gifPath);
        }
        catch (Exception ex)
        {
            _camera.LogDiagnostic($"LoadGifFrames failed for {gifPath}: {ex.Message}");
            // On failure both arrays are emptied together so frames and delays never differ in
            // length.
            _gifFrames = Array.Empty<BitmapSource>();
            _gifFrameDelaysMs = Array.Empty<int>();
        }
    }

    // ---------- Sharing ----------
    /// <summary>Emails all of this session's final photos to any address via the backend.</summary>
    private void EmailButton_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to email until a final image exists.
        if (_finalImagePath == null) return;

        PauseResultScreenTimeout(); // guest may take a while typing their address — don't let the session move on under them
        // Paths are collected before the dialog opens, so the email sends exactly the photos that
        // existed when the guest tapped.
        var finalPhotoPaths = GetSessionFinalImagePaths();
        _openEmailWindow = new EnterEmailWindow(async toEmail =>
        {
            await _sharingService.EmailPhotosAsync(
                finalPhotoPaths,
                toEmail,
                _boothEvent.Id,
                _currentSessionId,
                "final"
            );
            // Marked only after the send completes, so a failed send leaves Share free to upload
            // the photo.
            _finalPhotoUploaded = true;
        })
        { Owner = this };
        _openEmailWindow.ShowDialog(); // blocks until email is sent or cancelled
        _openEmailWindow = null;

        // If the session ended while the dialog was open, the timeout is not restarted for a
        // session that is already gone.
        if (!_sessionEnded) ResumeResultScreenTimeout();
    }

    // ---------- AI Portrait ----------
    /// <summary>
    /// Opens the transform window for the first captured shot — generates an AI portrait
    /// (theme fixed by the event, if one is locked). An accepted result is saved to the AI
    /// portraits folder and offered by email; it deliberately does NOT overwrite
    /// AiPortraitToggleThumbnail's source (the toggle always shows the auto-generated portrait).
    /// </summary>
    private void AiPortraitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_capturedShots.Count == 0) return;
        var photoToTransform = _capturedShots[0];

        // The theme is forced only when locking is enabled and the prompt is not blank; a missing
        // display name shows as "Custom".
        var forcedTheme = _boothEvent.AiPortraitThemeLockEnabled && !string.IsNullOrWhiteSpace(_boothEvent.AiPortraitThemeLockPrompt)
            ? new AiPortraitLockedTheme(
                _boothEvent.Id,
                _boothEvent.AiPortraitThemeLockDisplayName ?? "Custom",
                _boothEvent.AiPortraitThemeLockPrompt,
                _boothEvent.AiPortraitGuestQuestion1,
                _boothEvent.AiPortraitGuestQuestion2,
                _boothEvent.AiPortraitGuestQuestion3,
                _boothEvent.AiPortraitReferenceSubjectSet,
                _boothEvent.AiPortraitReferenceSceneSet,
                _boothEvent.AiPortraitReferenceStyleSet,
                _boothEvent.AiPortraitReferenceLogoSet)
            : null;

        PauseResultScreenTimeout(); // generation can run past the result-screen timeout — don't let the session reset under them mid-window
        string? acceptedTempPath = null;
        var aiWindow = new AiPortraitTransformWindow(_authService, photoToTransform,
            path =>
            {
                acceptedTempPath = path;
            },
            () => { },
            forcedTheme);
        aiWindow.Owner = this;
        aiWindow.ShowDialog();

        if (!_sessionEnded) ResumeResultScreenTimeout();

        // Null means the guest closed the window without accepting a result, so nothing is saved
        // or emailed.
        if (acceptedTempPath == null) return;

        Directory.CreateDirectory(AppPaths.AiPortraitsRoot);
        var sessionPart = string.IsNullOrEmpty(_currentSessionId) ? "" : _currentSessionId + "_";
        // The GUID keeps repeated accepts in the same session from overwriting each other, and the
        // session part is left out when there is no session id.
        var finalPath = Path.Combine(AppPaths.AiPortraitsRoot, $"event_{_boothEvent.Id}_{sessionPart}{Guid.NewGuid():N}.png");
        File.Copy(acceptedTempPath, finalPath, overwrite: true);
        // The copy already holds the result, so a failed delete only leaves a stray temp file
        // behind.
        try { File.Delete(acceptedTempPath); } catch { /* best effort */ } // scratch temp file

        PauseResultScreenTimeout(); // guest may take a while typing their address
        _openEmailWindow = new EnterEmailWindow(toEmail => _sharingService.EmailPhotoAsync(finalPath, toEmail, _boothEvent.Id, _currentSessionId, "final"))
        {
            Owner = this
        };
        _openEmailWindow.ShowDialog();
        _openEmailWindow = null;

        if (!_sessionEnded) ResumeResultScreenTimeout();
    }

    private List<string> GetSessionFinalImagePaths()
    {
        if (_finalImagePath == null)
            return new List<string>();

        // Without a session id no prefix can match only this guest, so only the current image is
        // sent.
        if (string.IsNullOrEmpty(_currentSessionId))
            return new List<string> { _finalImagePath };

        // Every final image saved for this session (matched by file-name prefix), oldest
        // first — other guests' photos never mix in.
        string sessionPrefix = $"event_{_boothEvent.Id}_{_currentSessionId}_";
        // Only .jpg files are matched, and sorting by creation time keeps the shots in capture
        // order.
        var groupPaths = Directory.Exists(AppPaths.OutputRoot)
            ? Directory.GetFiles(AppPaths.OutputRoot, "*.jpg")
                .Where(p => Path.GetFileName(p).StartsWith(sessionPrefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(File.GetCreationTimeUtc)
                .ToList()
            : new List<string>(); // nothing saved yet — fall through to the single-image fallback below
        // The current final image is always sent, even when no file on disk matches the prefix.
        return groupPaths.Count > 0 ? groupPaths : new List<string> { _finalImagePath };
    }

    /// <summary>
    /// When a virtual background is active, composites it (chroma key or plain composite)
    /// with the animation frame. Otherwise, or if compositing fails, returns the frame
    /// mirrored when the live view is mirrored, else unchanged.
    /// </summary>
    private BitmapSource ProcessAnimatedFrame(BitmapSource rawFrame)
    {
        if (_virtualBackgroundImagePath != null)
        {
            try
            {
                // The background is reloaded from disk for every frame.
                var background = new BitmapImage(new Uri(_virtualBackgroundImagePath));
                return _boothEvent.ChromaKeyEnabled
                    ? _virtualBackground.CompositeChromaKey(rawFrame, background, _boothEvent.ChromaKeyColor, mirrorSubject: _appSettings.MirrorLiveView)
                    : _virtualBackground.Composite(rawFrame, background, mirrorSubject: _appSettings.MirrorLiveView);
            }
            catch (Exception ex)
            {
                _camera.LogDiagnostic($"ProcessAnimatedFrame: virtual background composite failed, using the plain frame instead: {ex}");
            }
        }
        // The fallback is reached both when no background is set and when compositing throws.
        if (!_appSettings.MirrorLiveView) return rawFrame;
        var mirrored = new TransformedBitmap(rawFrame, new ScaleTransform(-1, 1));
        return ImageOrientationHelper.EnsureFrozen(mirrored);
    }

    private void UploadInBackground(string path, string kind)
    {
        App.UploadQueue.Enqueue(path, _boothEvent.Id, _currentSessionId, kind);
    }

    private static FrameworkElement CreateOverlayContent(DesignElement el)
    {
        FrameworkElement content;
        if (el.Type == DesignElementType.Text)
            content = new TextBlock
            {
                Text = el.Text,
                FontFamily = AppFonts.Resolve(el.FontFamily),
                FontSize = el.FontSize,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)new BrushConverter().ConvertFromString(el.ColorHex)!
            };
        else if (el.Type == DesignElementType.Image)
        {
            // Custom PNG sticker from the uploaded sticker library, resolved by file name.
            content = BuildCustomStickerImage(el);
        }
        else
        {
            // Built-in vector sticker, identified by the element's text.
            content = VectorStickerLibrary.BuildScaled(el.Text, el.ColorHex, el.Width, el.Height, outline: true);
        }
        return content;
    }

    private static FrameworkElement BuildCustomStickerImage(DesignElement el)
    {
        var stickerFile = new CustomStickerLibraryService().Resolve(el.ImageFileName);
        // A missing sticker file becomes an empty box of the same size, so the layout does not
        // shift.
        if (stickerFile == null) return new Border { Width = el.Width, Height = el.Height };
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file now so the file is not kept open; the frozen bitmap can then
        // be shared across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(stickerFile);
        bitmap.EndInit();
        bitmap.Freeze();
        return new Image { Source = bitmap, Width = el.Width, Height = el.Height, Stretch = Stretch.Uniform };
    }

    // ---------- Print ----------
    /// <summary>Sends the number of copies chosen in the copies stepper (1 when the stepper is
    /// hidden) to the printer in one job.</summary>
    private void PrintButton_Click(object sender, RoutedEventArgs e) => DoPrint(true, PrintCopiesPanel.Visibility == Visibility.Visible ? _printCopiesSelected : 1);

    private int MaxCopiesAvailable()
    {
        // With limits off the quota is unbounded; MaxSelectableCopies then caps copies at
        // PrintWindowMax.
        if (!_appSettings.PrintLimitEnabled) return int.MaxValue;
        // Clamped at 0 so an overshoot never goes negative; for example, max 3 per session with 4
        // already printed gives 0, not -1.
        var bySession = Math.Max(0, _appSettings.MaxPrintsPerSession - _sessionPrintCount);
        var byEvent = Math.Max(0, _appSettings.MaxPrintsPerEvent - _printLimitService.GetEventPrintCount(_boothEvent.Id));
        // The tighter limit wins: 2 left for the session and 5 for the event allow 2 copies.
        return Math.Min(bySession, byEvent);
    }

    private bool CanPrintMore() => MaxCopiesAvailable() > 0;

    /// <summary>Re-evaluates both the per-session and per-event print limits before showing
    /// the Print button.</summary>
    private void UpdatePrintButtonAvailability()
    {
        // "Show Print Button" OFF forces this hidden regardless of remaining quota.
        PrintButton.Visibility = _appSettings.ShowPrintButtonEnabled && CanPrintMore() ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Max copies one Print tap can actually send — bounded by whichever print
    /// quota is left (per-event/per-session, above) AND this booth's own configured
    /// PrintWindowMax.</summary>
    private int MaxSelectableCopies() => Math.Min(_appSettings.PrintWindowMax, MaxCopiesAvailable());

    private void UpdatePrintCopiesStepper()
    {
        // For example, PrintWindowMax 4 with only 2 copies of quota left gives a max of 2.
        int max = MaxSelectableCopies();
        // Stays out of the way for the typical 1-copy-per-guest setup (and when only 1 copy
        // is left in quota) — only surfaces when the operator raised PrintWindowMax above 1
        // AND there's more than 1 copy left to choose between.
        bool stepperVisible = _appSettings.PrintWindowMax > 1 && max > 1;
        PrintCopiesPanel.Visibility = stepperVisible ? Visibility.Visible : Visibility.Collapsed;
        // A kept selection is clamped into 1..max, so a lower remaining quota pulls it down; when
        // the stepper is hidden it is reset to 1.
        _printCopiesSelected = stepperVisible ? Math.Clamp(_printCopiesSelected, 1, max) : 1;
        PrintCopiesCountText.Text = _printCopiesSelected.ToString();
    }

    private void PrintCopiesDownButton_Click(object sender, RoutedEventArgs e)
    {
        _printCopiesSelected = Math.Max(1, _printCopiesSelected - 1);
        PrintCopiesCountText.Text = _printCopiesSelected.ToString();
    }

    private void PrintCopiesUpButton_Click(object sender, RoutedEventArgs e)
    {
        // The cap is re-read on every tap because the quota can change between taps.
        _printCopiesSelected = Math.Min(_printCopiesSelected + 1, MaxSelectableCopies());
        PrintCopiesCountText.Text = _printCopiesSelected.ToString();
    }

    private void DoPrint(bool allowDialogFallback, int copies = 1)
    {
        if (_finalImagePath == null) return;
        // Every caller is capped at the remaining quota here; a request above it is quietly
        // reduced, not refused.
        copies = Math.Min(copies, MaxCopiesAvailable()); // defensive — the stepper already caps this, but every caller must honor the same quota limit
        if (copies < 1) return;

        // Prefer the configured printer silently. Alternates between PrinterName and
        // SecondaryPrinterName per job when PrintToBothPrinters is on.
        bool printed = _printService.PrintDirectAlternating(_finalImagePath, _appSettings.PrinterName, _appSettings.SecondaryPrinterName, _appSettings.PrintToBothPrinters, copies, _appSettings.AutoRotateToFit);
        // The dialog fallback is used only if the direct print fails and the caller allows it.
        if (!printed && allowDialogFallback)
            printed = _printService.PrintImage(_finalImagePath, showDialog: true, autoRotate: _appSettings.AutoRotateToFit);
        // A failed print is not counted against any limit.
        if (!printed) return;

        // Counted by copies, not jobs: printing 3 copies uses 3 of the session and event quota.
        _sessionPrintCount += copies;
        // The event count only grows while limits are on, so prints made with limits off never
        // count toward a later event limit.
        if (_appSettings.PrintLimitEnabled) _printLimitService.IncrementEventPrintCount(_boothEvent.Id, copies);
        UpdatePrintButtonAvailability();
        UpdatePrintCopiesStepper(); // re-evaluate in case the prints just counted (above) now leave fewer than PrintWindowMax available
        // An AI portrait print is requested only after a photo print succeeds.
        RequestAiPortraitPrintIfAllowed();
    }

    /// <summary>
    /// If this event auto-generates AI portraits and allows printing them, asks the auto-queue
    /// to print this session's portrait job — no-op if there's no session id or this session's
    /// job doesn't exist.
    /// </summary>
    private void RequestAiPortraitPrintIfAllowed()
    {
        if (!_boothEvent.AiPortraitAutoGenerateEnabled) return;
        if (_boothEvent.AiPortraitDeliveryRule != AiPortraitDeliveryRule.AllowPrinting) return;
        if (_currentSessionId == null) return;

        var job = App.AiPortraitJobTracker.GetCurrentJob(_currentSessionId);
        if (job == null) return;

        // The print request is passed by job id; whether the portrait is ready yet is left to the
        // auto-queue.
        App.AiPortraitAutoQueue.RequestPrint(job.JobId);
    }

    // ---------- Share to another device ----------
    /// <summary>Uploads the photo once, then shows a scannable QR/link that opens it on a guest's own phone.
    /// The upload is skipped when that event's cloud gallery is disabled, but the QR is still shown.</summary>
    private void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        if (_finalImagePath == null) return;

        // The flag is set before queuing so repeated taps never queue the same upload twice.
        if (!_finalPhotoUploaded && _cloudGalleryAllowed)
        {
            _finalPhotoUploaded = true;
            App.UploadQueue.Enqueue(_finalImagePath, _boothEvent.Id, _currentSessionId, "final");
        }

        // The QR link needs a tenant id; without one this throws instead of showing a broken link.
        var tenantId = _authService.CurrentTenant?.TenantId ?? throw new InvalidOperationException("No tenant id available for the share link.");
        // The link is built from the session id; with no session id its last part is empty.
        var url = $"{App.ApiBaseUrl}/s/{tenantId}/{_currentSessionId}";
        _openQrShareWindow = new QrShareWindow(url) { Owner = this };
        _openQrShareWindow.ShowDialog();
        _openQrShareWindow = null;
    }

    private void NewSessionButton_Click(object sender, RoutedEventArgs e)
    {
        AdvanceToNextGuest();
    }
}
