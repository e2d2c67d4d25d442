/*
 * Runs the per-shot overlay editing step and the final compose for the result screen. Guests add
 * sticker images or text to the shot at _editingShotIndex from the picker and text panels. Each
 * new element is added to that shot's overlay list, gets an edit visual and becomes the selected
 * element, and RefreshSelectedElementPanel rebuilds its rotation, font and color controls. Leaving
 * a shot bakes its overlays into _shotFinalPaths and then either shows the next shot or composes
 * every shot into the template off the UI thread, with a 20-second limit and a generation counter.
 * A successful compose fills the result screen, can start an automatic AI portrait, the result
 * timeout and auto print, and can then build an animated GIF and optional MP4 from burst frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the controls from scratch on every call, so controls whose handlers close over
        /// a previously selected element are dropped. With nothing selected the panel stays empty.
        /// </summary>
        private void RefreshSelectedElementPanel()
        {
            SelectedElementPanel.Children.Clear();
            if (_selectedOverlayElement == null)
            {
                return;
            }

            var el = _selectedOverlayElement;

            SelectedElementPanel.Children.Add(new TextBlock { Text = "Rotation", Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            // The slider covers 0 to 360 degrees and writes straight into the element, then
            // re-applies only the visual's rotation, not its content.
            var rotationSlider = new Slider { Minimum = 0, Maximum = 360, Value = el.RotationDegrees, Margin = new Thickness(0, 0, 0, 10) };
            rotationSlider.ValueChanged += (_, _) =>
            {
                el.RotationDegrees = rotationSlider.Value;
                RefreshOverlayVisualTransform(el);
            };
            SelectedElementPanel.Children.Add(rotationSlider);

            // Font and color apply only to text elements, so image stickers get just the rotation
            // slider.
            if (el.Type == DesignElementType.Text)
            {
                SelectedElementPanel.Children.Add(new TextBlock { Text = "Font", Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
                var fontCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
                foreach (var font in TextFontChoices)
                {
                    fontCombo.Items.Add(new ComboBoxItem { Content = font, FontFamily = AppFonts.Resolve(font), FontSize = 16, Tag = font });
                }
                // Preselects the item whose Tag equals the element's font, or nothing if the font
                // is not among the choices. This runs before the handler is attached, so the
                // preselection does not write back to the element.
                fontCombo.SelectedItem = fontCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == el.FontFamily);
                fontCombo.SelectionChanged += (_, _) =>
                {
                    // The selection can become null, so the element is only updated when a real
                    // item is chosen.
                    if (fontCombo.SelectedItem is ComboBoxItem item)
                    {
                        el.FontFamily = (string)item.Tag;
                        // A font change alters the text layout, so the visual's content is redrawn
                        // instead of only its transform.
                        RefreshStickerVisualContent(el);
                    }
                };
                SelectedElementPanel.Children.Add(fontCombo);

                SelectedElementPanel.Children.Add(new TextBlock { Text = "Color", Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
                SelectedElementPanel.Children.Add(BuildTextColorSwatches(el));
            }
        }

        /// <summary>
        /// Builds one swatch per color choice. The swatch whose hex string exactly equals the
        /// element's ColorHex gets the thick accent border, so "#ffffff" would not match "#FFFFFF".
        /// </summary>
        private UIElement BuildTextColorSwatches(DesignElement el)
        {
            var panel = new WrapPanel();
            foreach (var hex in TextColorChoices)
            {
                // The swatch fill is parsed from the hex string by BrushConverter, which throws on
                // a string it cannot parse.
                var swatch = new Border
                {
                    Width = 26,
                    Height = 26,
                    Margin = new Thickness(3),
                    Background = (Brush)new BrushConverter().ConvertFromString(hex)!,
                    BorderBrush = hex == el.ColorHex ? (Brush)FindResource("BrandAccentBrush") : Brushes.Gray,
                    BorderThickness = new Thickness(hex == el.ColorHex ? 3 : 1),
                    Cursor = Cursors.Hand
                };
                // The whole panel is rebuilt after a pick so the highlight moves to the new
                // swatch. This also recreates the rotation slider and font combo for the same
                // element.
                swatch.MouseLeftButtonDown += (_, _) =>
                {
                    el.ColorHex = hex;
                    RefreshStickerVisualContent(el);
                    RefreshSelectedElementPanel();
                };
                panel.Children.Add(swatch);
            }
            return panel;
        }

        /// <summary>
        /// Elements without an edit visual are ignored. The visual is cast to Border, and the new
        /// RotateTransform replaces any transform it had before.
        /// </summary>
        private void RefreshOverlayVisualTransform(DesignElement el)
        {
            if (!_stickerEditVisuals.TryGetValue(el.Id, out var visual))
            {
                return;
            }
            ((Border)visual).RenderTransform = new RotateTransform(el.RotationDegrees);
        }

        /// <summary>
        /// Removes the selected element from the current shot's model and canvas, then clears the
        /// selection so the property panel empties.
        /// </summary>
        private void StickerDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedOverlayElement == null)
            {
                return;
            }

            // Removal is by reference from the overlay list of the shot being edited.
            _shotOverlayElements[_editingShotIndex].Remove(_selectedOverlayElement);
            // The resize-handle entry is only dropped when an edit visual was found for the
            // element.
            if (_stickerEditVisuals.TryGetValue(_selectedOverlayElement.Id, out var visual))
            {
                StickerEditCanvas.Children.Remove(visual);
                _stickerEditVisuals.Remove(_selectedOverlayElement.Id);
                _stickerResizeHandles.Remove(_selectedOverlayElement.Id);
            }
            _selectedOverlayElement = null;
            RefreshSelectedElementPanel();
        }

        /// <summary>
        /// Any tab value other than "stickers" shows the text entry panel.
        /// </summary>
        private void ShowStickerTab(string tab)
        {
            StickerPanelContent.Children.Clear();
            if (tab == "stickers")
            {
                BuildStickerPickerPanel();
            }
            else
            {
                BuildTextEntryPanel();
            }
        }

        private void StickerTabButton_Click(object sender, RoutedEventArgs e) => ShowStickerTab("stickers");
        private void TextTabButton_Click(object sender, RoutedEventArgs e) => ShowStickerTab("text");

        private void BuildStickerPickerPanel()
        {
            var panel = new WrapPanel { Width = 260 };
            // The sticker library is reloaded every time this tab is built, so its contents are
            // read fresh each time.
            var allStickers = new CustomStickerLibraryService().LoadAll();
            // When the event has favorite stickers, only those are offered;
            // otherwise every available sticker is listed.
            var favoriteIds = _boothEvent.FavoriteStickerIds;
            // The favorites filter keeps the library's order. With no favorites the full list is
            // used unchanged.
            var shownStickers = favoriteIds.Count > 0
                ? allStickers.Where(s => favoriteIds.Contains(s.Id)).ToList()
                : allStickers;
            foreach (var entry in shownStickers)
            {
                // ImagePath goes straight into a Uri, whose string constructor rejects relative
                // paths, so it must be absolute.
                var image = new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(new System.Uri(entry.ImagePath)),
                    Width = 36,
                    Height = 36,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };

                var button = new Button
                {
                    Content = image,
                    Width = 56,
                    Height = 56,
                    Margin = new Thickness(2),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    ToolTip = entry.IsBundled ? "Sticker" : "Custom sticker"
                };
                button.Click += (_, _) =>
                {
                    // A sticker starts square, at 15% of the canvas width, and centered. For a
                    // 1000x750 host the size is 150, X = 500 - 75 = 425 and Y = 375 - 75 = 300.
                    var size = StickerEditCanvasHost.Width * 0.15;
                    // ImageFileName stores the library entry's Id, not its file path.
                    var element = new DesignElement
                    {
                        Type = DesignElementType.Image,
                        ImageFileName = entry.Id,
                        Width = size,
                        Height = size,
                        X = (StickerEditCanvasHost.Width / 2) - (size / 2),
                        Y = (StickerEditCanvasHost.Height / 2) - (size / 2)
                    };
                    // Adds the element to the shot's model, creates its visual, then selects and
                    // highlights it, the same order the text panel uses. The list for
                    // _editingShotIndex must already exist.
                    _shotOverlayElements[_editingShotIndex].Add(element);
                    AddStickerEditVisual(element);
                    _selectedOverlayElement = element;
                    UpdateSelectionHighlight();
                };

                panel.Children.Add(button);
            }

            StickerPanelContent.Children.Add(panel);
        }

        private void BuildTextEntryPanel()
        {
            var textBox = new System.Windows.Controls.TextBox
            {
                Width = 220,
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var addButton = new Button
            {
                Content = "Add",
                Style = (Style)FindResource("PrimaryButton"),
                Height = 36
            };
            addButton.Click += (_, _) =>
            {
                // Blank or whitespace-only input adds nothing and leaves the box as it is.
                if (string.IsNullOrWhiteSpace(textBox.Text))
                {
                    return;
                }
                // The font size is 6% of the canvas width, and X roughly centers the text by
                // treating each character as 0.6 font sizes wide. For width 1000 the size is 60,
                // and "Hello" gives X = 500 - 5 × 60 × 0.3 = 410. Y is the vertical center minus
                // 30.
                var fontSize = StickerEditCanvasHost.Width * 0.06;
                // New text starts as white Segoe UI. Unlike stickers, no Width or Height is set
                // here.
                var element = new DesignElement
                {
                    Type = DesignElementType.Text,
                    Text = textBox.Text.Trim(),
                    FontFamily = "Segoe UI",
                    FontSize = fontSize,
                    ColorHex = "#FFFFFF",
                    X = (StickerEditCanvasHost.Width / 2) - (textBox.Text.Length * fontSize * 0.3),
                    Y = (StickerEditCanvasHost.Height / 2) - (fontSize / 2)
                };
                _shotOverlayElements[_editingShotIndex].Add(element);
                AddStickerEditVisual(element);
                _selectedOverlayElement = element;
                UpdateSelectionHighlight();
                // The box is cleared after each add so the next line of text can be typed straight
                // away.
                textBox.Clear();
            };

            StickerPanelContent.Children.Add(new StackPanel
            {
                Children = { textBox, addButton }
            });
        }

        // Bakes whatever overlays the guest placed for the CURRENT shot into its
        // own correctly-sized image file, so the composite uses the edited
        // version of every shot. A shot with no overlays keeps its filtered path.
        private void SaveCurrentStickerEdits()
        {
            // The bake receives the edit canvas size, truncated to whole pixels, together with
            // element coordinates in that canvas's units.
            var currentElements = _shotOverlayElements[_editingShotIndex];
            var canvasWidth = (int)StickerEditCanvasHost.Width;
            var canvasHeight = (int)StickerEditCanvasHost.Height;
            _shotFinalPaths[_editingShotIndex] = currentElements.Count == 0
                ? _currentShotFilteredPath
                : _resultEditingService.BakeOverlayElements(_currentShotFilteredPath, currentElements, canvasWidth, canvasHeight);
        }

        /// <summary>
        /// Edits are baked before the index changes, because the bake writes to _editingShotIndex.
        /// With 3 shots at index 2, 2 &lt; 2 is false, so the compose runs.
        /// </summary>
        private async void StickerNextButton_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentStickerEdits();
            StickerEditOverlay.Visibility = Visibility.Collapsed;

            if (_editingShotIndex < _capturedShots.Count - 1)
            {
                _editingShotIndex++;
                ShowStickerScreenForCurrentShot();
            }
            else
            {
                await FinishAllShotsAndCompose();
            }
        }

        /// <summary>
        /// Done composes straight away. Shots not yet edited keep what _shotFinalPaths holds or
        /// fall back when composing.
        /// </summary>
        private async void StickerDoneButton_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentStickerEdits();
            StickerEditOverlay.Visibility = Visibility.Collapsed;

            await FinishAllShotsAndCompose();
        }

        // Shared "all shots are now edited" finish path (both "Next Shot" from
        // the last shot and "Done" from any shot compose the same way).
        private async Task FinishAllShotsAndCompose()
        {
            // A shot with no baked path (null) falls back to ResolveShotImage for its index, so
            // the shot order is kept. The compose uses no mirroring and no extra rotation.
            var finalPaths = _shotFinalPaths.Select((p, i) => p ?? ResolveShotImage(i)).ToList();
            await ComposeAndShowFinalResult(finalPaths, mirror: false, manualRotationDegrees: 0);
        }

        // Composes the final image off the UI thread, then applies the result
        // on the UI thread.
        private async Task ComposeAndShowFinalResult(IReadOnlyList<string> perShotPaths, bool mirror, int manualRotationDegrees)
        {
            // Without shots or a template this returns silently, and the processing overlay is
            // never shown.
            if (perShotPaths.Count == 0 || _selectedTemplate == null)
            {
                return;
            }

            ProcessingOverlayText.Text = "Finalizing your photo...";
            ProcessingOverlay.Visibility = Visibility.Visible;
            // Let this one WPF message finish so the user sees the processing
            // overlay before the compose starts.
            await Task.Delay(50);

            var outputFolder = AppPaths.OutputRoot;

            // Bounded wait (20s): a stalled or superseded compose recovers to the
            // start screen instead of leaving the screen frozen.
            var generation = ++_composeGeneration;
            // An exception in the compose is logged and turned into null, so a failure is handled
            // the same way as a timeout.
            var composeTask = Task.Run(() =>
            {
                try
                {
                    return _templates.ComposeFinalImage(_selectedTemplate, perShotPaths, outputFolder, _boothEvent.Id, mirror, manualRotationDegrees, _currentSessionId, _virtualBackgroundHQ);
                }
                catch (Exception ex)
                {
                    _camera.LogDiagnostic($"ComposeAndShowFinalResult: ComposeFinalImage threw: {ex}");
                    return null;
                }
            });
            var timeout = Task.Delay(TimeSpan.FromSeconds(20));

            // If the timeout wins, the compose task keeps running in the background and its result
            // is ignored.
            var finished = await Task.WhenAny(composeTask, timeout);
            // The compose task has already completed here, so this await only unwraps its result.
            var finalPath = finished == composeTask ? await composeTask : null;
            if (finalPath == null || generation != _composeGeneration)
            {
                _camera.LogDiagnostic($"ComposeAndShowFinalResult: no usable result (timed out, threw, or superseded - generation {generation} vs {_composeGeneration}); recovering to idle screen instead of staying frozen.");
                // Only the newest compose shows the message and returns to the idle screen. The
                // check is repeated after the 2.5-second pause because another compose may have
                // started in the meantime.
                if (generation == _composeGeneration)
                {
                    ProcessingOverlayText.Text = "This is taking longer than expected. Returning to the start screen...";
                    await Task.Delay(2500);
                    if (generation == _composeGeneration)
                    {
                        ProcessingOverlay.Visibility = Visibility.Collapsed;
                        AdvanceToNextGuest();
                    }
                }
                return;
            }
            _finalImagePath = finalPath;
            // The final image is queued for backup as soon as the path is known, before the result
            // screen is set up.
            App.BackupQueue.Enqueue(_finalImagePath, _boothEvent.Id, _boothEvent.Name, _boothEvent.CreatedUtc, "final");

            // The result host takes the template's canvas size, so the image is laid out in
            // template units.
            ResultCanvasHost.Width = _selectedTemplate.CanvasWidth;
            ResultCanvasHost.Height = _selectedTemplate.CanvasHeight;
            ResultImage.Source = new BitmapImage(new System.Uri(_finalImagePath));
            ShowResultPhoto();
            UpdatePrintButtonAvailability();
            UpdatePrintCopiesStepper();

            NewSessionButton.Visibility = Visibility.Visible;
            ResultActionButtonsPanel.Visibility = Visibility.Visible;
            EmailButton.Visibility = Visibility.Visible;
            ShareButton.Visibility = _cloudGalleryAllowed ? Visibility.Visible : Visibility.Collapsed;
            // The manual AI Portrait button is only offered when the event does
            // not generate the portrait automatically.
            AiPortraitButton.Visibility = ((_authService.CurrentTenant?.AllowAiPortraitGeneration ?? false)
                                           && _capturedShots.Count > 0
                                           && !_boothEvent.AiPortraitAutoGenerateEnabled)
                ? Visibility.Visible
                : Visibility.Collapsed;

            CaptureButton.Visibility = Visibility.Collapsed;

            // Auto-generates the portrait right away when the tenant and event
            // allow it and no job is running for this session yet.
            if ((_authService.CurrentTenant?.AllowAiPortraitGeneration ?? false)
                && _boothEvent.AiPortraitAutoGenerateEnabled
                && _capturedShots.Count > 0)
            {
                // Without a session id no job lookup can be made, so auto generation goes ahead.
                if (_currentSessionId == null || App.AiPortraitJobTracker.GetCurrentJob(_currentSessionId) == null)
                {
                    var auto = ResolveCurrentAiPortraitPromptForSession();
                    // When no prompt can be resolved for the session, nothing is started
                    // automatically.
                    if (auto.HasValue)
                    {
                        StartAutoAiPortraitGeneration(auto.Value.Item1, auto.Value.Item2, auto.Value.Item3);
                    }
                }
            }

            // Start the result screen lockout (see StartResultScreenTimeout).
            // It starts before the portrait tile is revealed, so the reveal can resume a countdown
            // that the portrait job paused.
            StartResultScreenTimeout();

            // Uses the same tenant, event and shot test as the auto-generation block, whether or
            // not a job was started there.
            if ((_authService.CurrentTenant?.AllowAiPortraitGeneration ?? false)
                && _boothEvent.AiPortraitAutoGenerateEnabled
                && _capturedShots.Count > 0)
            {
                ResultMediaTogglePanel.Visibility = Visibility.Visible;
                RefreshAiPortraitToggleTile(true);
            }

            if (_appSettings.AutoPrintEnabled)
            {
                // Auto print sends one copy as soon as the result is shown.
                DoPrint(false, 1);
            }

            if (_cloudGalleryAllowed)
            {
                // The GIF work is awaited before the processing overlay is hidden, so the overlay
                // stays up until the GIF and MP4 are done.
                await EncodeAndUploadSessionGif();
            }

            ProcessingOverlay.Visibility = Visibility.Collapsed;
        }

        // Composes each shot's burst frames, frame by frame, into the template
        // and encodes them as a GIF (plus an MP4 twin when a writer is
        // available), then queues both for upload and the onsite backup.
        private async Task EncodeAndUploadSessionGif()
        {
            if (_selectedTemplate == null)
            {
                return;
            }

            // Shots without burst frames are dropped, so slot numbers below follow this filtered
            // list and not the original shot numbers.
            var shotFrames = _perShotBurstFrames.Where(f => f.Count > 0).ToList();
            if (shotFrames.Count == 0)
            {
                return;
            }

            // The animation is as long as the shortest shot's burst.
            var commonFrameCount = shotFrames.Min(f => f.Count);
            if (commonFrameCount < 1)
            {
                return;
            }

            var overlay = TemplateService.LoadOverlay(_selectedTemplate);
            var background = TemplateService.LoadBackground(_selectedTemplate);
            var renderPlanImportedBase = TemplateService.LoadImportedBase(_selectedTemplate);
            var renderPlanRunImages = TemplateService.LoadRenderPlanImages(_selectedTemplate);
            // Limits the longest side to 1400 px, and smaller templates keep a scale of 1.0. An
            // 1800x1200 template gives 1400 / 1800 ≈ 0.78.
            var scale = Math.Min(1.0, 1400.0 / Math.Max(_selectedTemplate.CanvasWidth, _selectedTemplate.CanvasHeight));
            _camera.LogDiagnostic($"EncodeAndUploadSessionGif: {shotFrames.Count} shot(s), {commonFrameCount} merged frame(s)");

            var composedFrames = new List<BitmapSource>(commonFrameCount);
            for (var frame = 0; frame < commonFrameCount; frame++)
            {
                var framesBySlot = new Dictionary<int, BitmapSource>();
                for (var shot = 0; shot < shotFrames.Count; shot++)
                {
                    // Spread each shot's own frames evenly over the common frame count.
                    var frameIndex = commonFrameCount == 1
                        ? 0
                        : (int)Math.Round((double)(frame * (shotFrames[shot].Count - 1)) / (commonFrameCount - 1));
                    // Slot keys are 1-based: the first listed shot fills slot 1.
                    framesBySlot[shot + 1] = ProcessAnimatedFrame(shotFrames[shot][frameIndex]);
                }
                composedFrames.Add(_templates.ComposeFrame(_selectedTemplate, framesBySlot, overlay, scale, background, _virtualBackground, renderPlanImportedBase, renderPlanRunImages));
                // On frames 4, 9, 14 and so on, a short delay yields so the UI thread can process
                // messages during this long loop.
                if (frame % 5 == 4)
                {
                    await Task.Delay(1);
                }
            }

            var outputFolder = AppPaths.OutputRoot;
            var gifPath = _gifEncoder.EncodeGif(composedFrames, outputFolder, _boothEvent.Id, BurstFrameIntervalMs, _currentSessionId);
            _camera.LogDiagnostic("EncodeAndUploadSessionGif: encoded, queuing upload");

            _finalGifPath = gifPath;
            // The encoded file is read back so _gifFrames, the toggle thumbnail and ShowResultGif
            // all use the same frames.
            LoadGifFrames(gifPath);
            if (_gifFrames != null && _gifFrames.Length > 0)
            {
                GifToggleThumbnail.Source = _gifFrames[0];
            }
            GifToggleButton.Visibility = Visibility.Visible;
            ResultMediaTogglePanel.Visibility = Visibility.Visible;

            // The GIF is uploaded and backed up before the MP4 attempt, so an MP4 failure cannot
            // hold it back.
            UploadInBackground(gifPath, "gif");
            App.BackupQueue.Enqueue(gifPath, _boothEvent.Id, _boothEvent.Name, _boothEvent.CreatedUtc, "gif");

            try
            {
                // On success the early return skips the null-result log. A null result or an
                // exception is only logged, and the GIF remains.
                var mp4Path = _mp4Encoder.EncodeMp4(composedFrames, outputFolder, _boothEvent.Id, BurstFrameIntervalMs, _currentSessionId);
                if (mp4Path != null)
                {
                    UploadInBackground(mp4Path, "video");
                    App.BackupQueue.Enqueue(mp4Path, _boothEvent.Id, _boothEvent.Name, _boothEvent.CreatedUtc, "video");
                    return;
                }
                _camera.LogDiagnostic("EncodeAndUploadSessionGif: MP4 encode returned null (no working avc1/mp4v writer on this machine) - guests at this booth will only get the GIF for Save/Share, which Facebook/Instagram may flatten to a static image.");
            }
            catch (Exception ex)
            {
                _camera.LogDiagnostic($"EncodeAndUploadSessionGif: MP4 encode failed, continuing without it: {ex}");
            }
        }

        /// <summary>
        /// Switches to the still photo: stops GIF playback, shows the viewbox and moves the accent
        /// border to the photo toggle.
        /// </summary>
        private void ShowResultPhoto()
        {
            _selectedPreviewMode = PreviewMode.Photo;
            _gifPlayer.Stop();
            ResultGifImage.Visibility = Visibility.Collapsed;
            AiPortraitResultImage.Visibility = Visibility.Collapsed;
            ResultViewbox.Visibility = Visibility.Visible;
            PhotoToggleThumbnail.Source = ResultImage.Source;
            PhotoToggleButton.BorderBrush = (Brush)FindResource("BrandAccentBrush");
            GifToggleButton.BorderBrush = Brushes.White;
            AiPortraitToggleButton.BorderBrush = Brushes.White;
        }

        /// <summary>
        /// Frames are loaded on first use. With no GIF path or no frames, the current view is left
        /// unchanged.
        /// </summary>
        private void ShowResultGif()
        {
            if (_finalGifPath == null)
            {
                return;
            }
            if (_gifFrames == null)
            {
                LoadGifFrames(_finalGifPath);
            }
            if (_gifFrames == null || _gifFrames.Length == 0)
            {
                return;
            }

            _selectedPreviewMode = PreviewMode.Gif;
            ResultViewbox.Visibility = Visibility.Collapsed;
            AiPortraitResultImage.Visibility = Visibility.Collapsed;
            ResultGifImage.Visibility = Visibility.Visible;
            PhotoToggleButton.BorderBrush = Brushes.White;
            GifToggleButton.BorderBrush = (Brush)FindResource("BrandAccentBrush");
            AiPortraitToggleButton.BorderBrush = Brushes.White;

            _gifPlayer.Play(_gifFrames, _gifFrameDelaysMs);
        }
    }
}
