/*
 * Ends a guest's session and either resets this window for the next guest or hands off to the
 * settings or login window. A countdown bar on the result screen animates its horizontal scale
 * from 1 to 0 over the event's result-screen timeout, and when the animation completes it calls
 * AdvanceToNextGuest. Guest actions can pause the countdown through a reference count, so nested
 * pauses need the same number of resumes before it drains again. AdvanceToNextGuest requests the
 * final photo upload, cancels the live template preview, clears per-shot, GIF, print and AI
 * portrait state, hides the result controls and restarts the capture flow. The back and logout
 * handlers stop the countdown, upload when a final image exists, dispose the camera and open
 * another window before closing this one.
 */
using PhotoBoothClient;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using System;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace PhotoBoothClient.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Font names offered for text, with the listed system fonts first and
        /// AppFonts.BundledFontNames after them; the array is built once for the type.
        /// </summary>
        private static readonly string[] TextFontChoices = new[]
        {
            "Segoe UI", "Segoe Print", "Segoe Script", "Comic Sans MS", "Georgia", "Impact"
        }.Concat(AppFonts.BundledFontNames).ToArray();

        /// <summary>
        /// Colours as #RRGGBB hex strings, white first.
        /// </summary>
        private static readonly string[] TextColorChoices =
        {
            "#FFFFFF", "#000000", "#FF0000", "#FFA500", "#FFFF00", "#008000", "#0000FF", "#800080", "#FFC0CB"
        };

        /// <summary>
        /// Pairs a PhotoTemplate with its thumbnail bitmap so one item carries both.
        /// </summary>
        private record TemplateChoiceCardItem(PhotoTemplate Template, BitmapImage Thumbnail);

        private void AdvanceToNextGuest()
        {
            // Stopping the countdown first collapses the bar, which makes a late completion of its
            // animation ignored instead of running this reset a second time.
            StopResultScreenTimeout();
            _openQrShareWindow?.Close();
            _openQrShareWindow = null;
            _openEmailWindow?.Close();
            _openEmailWindow = null;

            // Called before _finalImagePath and the shot collections are cleared below.
            UploadFinalPhotoOnceInBackground();

            // The token source is cancelled, disposed and set to null; the ?. calls make this a
            // no-op when no preview was running.
            _livePreviewTemplateCts?.Cancel();
            _livePreviewTemplateCts?.Dispose();
            _livePreviewTemplateCts = null;

            // When the booth is running multiple favorite templates, wipe the session choice
            // so the next guest gets the "Choose your template(s)" picker again. Shown indirectly
            // via the "Template: (choose at start of session)" text in the top bar.
            if (_favoriteTemplates.Count > 1)
            {
                _selectedTemplate = null;
                _shotsPerSession = 0;
                TemplateNameText.Text = "Template: (choose at start of session)";
                CropGuideOverlay.Visibility = Visibility.Collapsed;
            }

            // Per-shot collections are emptied so the next guest starts with zero shots.
            _capturedShots.Clear();
            _normalizedShotPaths.Clear();
            _shotFilters.Clear();
            _shotOverlayElements.Clear();

            _shotFinalPaths.Clear();
            _finalImagePath = null;
            // The print count goes back to zero and the copy selection back to one.
            _sessionPrintCount = 0;
            _printCopiesSelected = 1;
            _gifPlayer.Stop();
            _finalGifPath = null;
            _gifFrames = null;
            _gifFrameDelaysMs = null;
            ResultGifImage.Source = null;
            ResultGifImage.Visibility = Visibility.Collapsed;
            ResultMediaTogglePanel.Visibility = Visibility.Collapsed;
            PhotoToggleThumbnail.Source = null;
            GifToggleThumbnail.Source = null;
            PhotoToggleButton.BorderBrush = Brushes.White;
            GifToggleButton.BorderBrush = Brushes.White;
            GifToggleButton.Visibility = Visibility.Collapsed;

            // The tracker only forgets a session that has an id; _currentSessionId itself is left
            // as it is here.
            if (_currentSessionId != null)
            {
                App.AiPortraitJobTracker.ForgetSession(_currentSessionId);
            }

            _aiPortraitTogglePollTimer?.Stop();
            _aiPortraitTogglePollTimer = null;
            _aiPortraitTimeoutPausedForCurrentJob = false;
            // Zeroing the count ends every outstanding pause at once, however many Pause calls had
            // not been resumed.
            _resultScreenTimeoutPauseRefCount = 0;
            _resultScreenTimeoutPausedScale = null;
            _selectedPreviewMode = PhotoBoothClient.Models.PreviewMode.Photo;

            AiPortraitResultImage.Source = null;
            AiPortraitResultImage.Visibility = Visibility.Collapsed;
            AiPortraitToggleThumbnail.Source = null;
            AiPortraitToggleButton.Visibility = Visibility.Collapsed;
            AiPortraitToggleButton.BorderBrush = Brushes.White;
            AiPortraitGeneratingOverlay.Visibility = Visibility.Collapsed;
            AiPortraitFailedOverlay.Visibility = Visibility.Collapsed;
            RegenerateAiPortraitButton.Visibility = Visibility.Collapsed;

            // AI style choices are cleared and their labels reset to the placeholder texts, with
            // Continue disabled.
            _styleChoicePortraitPreset = null;
            _styleChoicePortraitDisplayName = null;
            _styleChoicePortraitText = null;
            _styleChoicePortraitIsCustom = false;
            _styleChoiceArtPreset = null;
            _styleChoiceArtDisplayName = null;
            _styleChoiceArtText = null;
            _guestChosenAiPortraitPrompt = null;
            _guestChosenAiPortraitDisplayName = null;
            _guestSkippedAiPortraitStyleChoice = false;
            StyleChoicePortraitText.Text = "Not chosen yet";
            StyleChoicePortraitThumbnail.Source = null;
            StyleChoicePortraitThumbnail.Visibility = Visibility.Collapsed;
            StyleChoiceArtText.Text = "None";
            StyleChoiceArtThumbnail.Source = null;
            StyleChoiceArtThumbnail.Visibility = Visibility.Collapsed;
            StyleChoiceContinueButton.IsEnabled = false;
            AiPortraitStyleChoiceOverlay.Visibility = Visibility.Collapsed;

            ResultViewbox.Visibility = Visibility.Collapsed;
            PrintButton.Visibility = Visibility.Collapsed;
            PrintCopiesPanel.Visibility = Visibility.Collapsed;
            NewSessionButton.Visibility = Visibility.Collapsed;
            ShareButton.Visibility = Visibility.Collapsed;
            EmailButton.Visibility = Visibility.Collapsed;
            ResultActionButtonsPanel.Visibility = Visibility.Collapsed;

            CaptureButton.Visibility = Visibility.Collapsed;
            ShotThumbnailStack.Children.Clear();
            SetThumbnailPanelVisible(false);

            // Live view stops before InitializeCaptureFlow, which runs last so it sees fully
            // cleared state.
            _camera.StopLiveView();
            InitializeCaptureFlow();
        }

        /// <summary>
        /// Shows the bar and drains it from 1 to 0 over ResultScreenTimeoutSeconds, never less than
        /// one second; a setting of 0 or below gives a 1 second drain.
        /// </summary>
        private void StartResultScreenTimeout()
        {
            ResultScreenTimeoutBar.Visibility = Visibility.Visible;
            if (_resultScreenTimeoutPauseRefCount > 0)
            {
                // A guest-facing action already changed the result UI and paused the countdown.
                // Leave the visible fill where it currently is until that action completes.
                _resultScreenTimeoutPausedScale = 1;
                // Passing null removes any running animation so the ScaleX written next is what
                // shows.
                ResultScreenTimeoutBarScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ResultScreenTimeoutBarScale.ScaleX = 1;
                return;
            }

            var drain = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(Math.Max(1, _boothEvent.ResultScreenTimeoutSeconds))
            };
            drain.Completed += ResultScreenTimeoutAnimation_Completed;
            ResultScreenTimeoutBarScale.BeginAnimation(ScaleTransform.ScaleXProperty, drain);
        }

        /// <summary>
        /// Only the first of nested pauses captures the bar's position; later ones just raise the
        /// count. Paused twice at 0.4, the bar stays at 0.4.
        /// </summary>
        private void PauseResultScreenTimeout()
        {
            _resultScreenTimeoutPauseRefCount++;
            if (_resultScreenTimeoutPauseRefCount > 1)
            {
                return;
            }

            _resultScreenTimeoutPausedScale = ResultScreenTimeoutBarScale.ScaleX;
            // Removing the animation returns ScaleX to its base value, so the captured value is
            // written back to hold the bar where it was.
            ResultScreenTimeoutBarScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ResultScreenTimeoutBarScale.ScaleX = _resultScreenTimeoutPausedScale.Value;
        }

        private void ResumeResultScreenTimeout()
        {
            // An unmatched Resume, such as one left over from a guest the reset already cleared,
            // changes nothing: it neither drives the count below zero nor starts a drain.
            if (_resultScreenTimeoutPauseRefCount == 0)
            {
                return;
            }
            // Only the resume that brings the count to zero restarts the drain.
            _resultScreenTimeoutPauseRefCount--;

            if (_resultScreenTimeoutPauseRefCount > 0)
            {
                return;
            }

            // With no captured scale the countdown resumes from full.
            var remainingScale = _resultScreenTimeoutPausedScale ?? 1d;
            _resultScreenTimeoutPausedScale = null;
            // A bar that had already drained to zero when paused ends the session right away.
            if (remainingScale <= 0)
            {
                AdvanceToNextGuest();
                return;
            }

            ResultScreenTimeoutBar.Visibility = Visibility.Visible;
            // The remaining time is proportional to the remaining fill: a 30 second timeout
            // resumed at 0.4 drains from 0.4 to 0 in 12 seconds.
            var remainingSeconds = Math.Max(1, _boothEvent.ResultScreenTimeoutSeconds) * remainingScale;
            var drain = new DoubleAnimation
            {
                From = remainingScale,
                To = 0,
                Duration = TimeSpan.FromSeconds(remainingSeconds)
            };
            drain.Completed += ResultScreenTimeoutAnimation_Completed;
            ResultScreenTimeoutBarScale.BeginAnimation(ScaleTransform.ScaleXProperty, drain);
        }

        private void StopResultScreenTimeout()
        {
            // Removing the animation and collapsing the bar together let the completion handler
            // tell a stopped countdown from one that ran out.
            ResultScreenTimeoutBarScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ResultScreenTimeoutBar.Visibility = Visibility.Collapsed;
        }

        private void ResultScreenTimeoutAnimation_Completed(object sender, EventArgs e)
        {
            // Only a countdown whose bar is still visible advances to the next guest.
            if (ResultScreenTimeoutBar.Visibility != Visibility.Visible)
            {
                return;
            }

            AdvanceToNextGuest();
        }

        /// <summary>
        /// Leaves for the event settings window, passing on the same auth service and event; the
        /// upload is requested only when a final image was produced.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            StopResultScreenTimeout();
            if (_finalImagePath != null) UploadFinalPhotoOnceInBackground();
            _sessionEnded = true;
            // The camera is disposed here, not just stopped, because this window is closing.
            _camera.Dispose();
            new EventSettingsWindow(_authService, _boothEvent).Show();
            Close();
        }

        /// <summary>
        /// Same shutdown sequence as the back button, but the user is logged out and the login
        /// window opens instead.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            StopResultScreenTimeout();
            if (_finalImagePath != null) UploadFinalPhotoOnceInBackground();
            _sessionEnded = true;
            _camera.Dispose();
            _authService.Logout();
            new LoginWindow().Show();
            Close();
        }
    }
}
