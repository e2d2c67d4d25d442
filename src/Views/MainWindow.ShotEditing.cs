/*
 * Drives the photo review and per-shot editing flow of the booth window. It builds thumbnails of
 * captured shots, queues raw and final images for cloud upload and local backup, then walks the
 * guest through an effect (filter) screen and a sticker screen. BeginPerShotEditing is the entry
 * point. It stops live view, mirrors and queues the raw shots, builds _normalizedShotPaths cropped
 * to the template slots, and resets the per-shot filter, overlay-element and final-path lists to
 * one entry per captured shot. On the sticker canvas, visuals and resize handles are looked up by
 * element Id, and drag and resize state lives in fields from mouse-down through mouse-up.
 */
using Microsoft.Win32;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using QRCoder;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
namespace PhotoBoothClient.Views
{
    public partial class MainWindow : Window
    {
        // ----- Review screen: shot thumbnails ---------------------------------------------

        private Border BuildShotThumbnailBorder(int index, bool interactive)
        {
            // Index must be valid for _capturedShots, which is read again by the diagnostic line
            // below.
            BitmapSource thumbnail = LoadReviewShotVisual(index);
            _camera.LogDiagnostic($"BuildShotThumbnailBorder: shot {index} (interactive={interactive}) - path={_capturedShots[index]}, decoded {thumbnail.PixelWidth}x{thumbnail.PixelHeight}");

            // Center-crop the thumbnail to the target photo slot's aspect ratio — the same
            // framing the printed photo will have — rather than showing the camera's native one.
            var slot = _selectedTemplate?.Slots.FirstOrDefault(s => s.PhotoNumber == index + 1);
            // Slot PhotoNumber is one-based while index is zero-based, so shot 0 matches the slot
            // numbered 1. With no template, no matching slot, or a zero-sized slot, the thumbnail
            // keeps the camera's full frame.
            if (slot != null && slot.Width > 0 && slot.Height > 0)
            {
                // The ratio passed is slot width divided by slot height, and the returned
                // rectangle is in the thumbnail's pixel coordinates.
                var cropRect = TemplateService.ComputeCoverCropRect(
                    thumbnail.PixelWidth, thumbnail.PixelHeight, slot.Width / slot.Height);
                var cropped = new CroppedBitmap(thumbnail, cropRect);
                // Freezing makes the cropped bitmap immutable, so WPF does not track changes on
                // it.
                cropped.Freeze();
                thumbnail = cropped;
            }

            var image = new Image { Source = thumbnail, Stretch = Stretch.Uniform };
            // The clipping grid keeps the image inside the tile's rounded area.
            var content = new Grid { ClipToBounds = true };
            content.Children.Add(image);

            // Tile size follows the strip's layout: 110x140 with a right gap when horizontal,
            // 150x200 with a bottom gap when vertical.
            bool horizontal = ShotThumbnailStack.Orientation == Orientation.Horizontal;

            // The active (currently enlarged) thumbnail gets an accent border.
            bool isActive = interactive && index == _previewShotIndex;

            var border = new Border
            {
                Child = content,
                Width = horizontal ? 110 : 150,
                Height = horizontal ? 140 : 200,
                Background = new SolidColorBrush(Color.FromRgb(42, 42, 69)),
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Margin = horizontal ? new Thickness(0, 0, 10, 0) : new Thickness(0, 0, 0, 10),
                Cursor = interactive ? Cursors.Hand : Cursors.Arrow,
                BorderThickness = new Thickness(isActive ? 4 : 0),
                BorderBrush = isActive
                    ? (Brush)FindResource("BrandAccentBrush")
                    : Brushes.Transparent
            };
            // Only interactive tiles react to clicks; tiles built by AddShotThumbnail pass false
            // and are display-only.
            if (interactive)
            {
                // The lambda captures this call's index, so each tile opens its own shot.
                border.MouseLeftButtonDown += (_, _) => ShowShotPreviewOverlay(index);
            }
            return border;
        }

        // ----- Review screen: per-shot actions --------------------------------------------

        /// <summary>
        /// Shows the clicked shot enlarged in the preview overlay and rebuilds the thumbnail
        /// strip so the active tile's accent border follows the selection.
        /// </summary>
        private void ShowShotPreviewOverlay(int shotIndex)
        {
            // Set before the refresh so the rebuilt strip puts the accent border on the newly
            // chosen tile.
            _previewShotIndex = shotIndex;
            ShotPreviewImage.Source = LoadReviewShotVisual(shotIndex);
            ShotPreviewOverlay.Visibility = Visibility.Visible;
            RefreshReviewThumbnails();
        }

        /// <summary>Retake Photo on the enlarged-photo preview overlay.</summary>
        private void ShotPreviewRetakeButton_Click(object sender, RoutedEventArgs e)
        {
            // Retakes whichever shot the overlay is currently showing, as recorded by
            // ShowShotPreviewOverlay.
            RetakeShotAsync(_previewShotIndex);
        }

        /// <summary>
        /// Puts a display-only tile for shot index into the strip. The tile replaces the one
        /// already at that position, or is appended when the strip is shorter. Any exception is
        /// logged and swallowed, so the caller carries on.
        /// </summary>
        private void AddShotThumbnail(int index)
        {
            try
            {
                var border = BuildShotThumbnailBorder(index, interactive: false);
                // For example, with 2 tiles present, index 1 replaces the second tile and index 2
                // appends a third.
                if (index < ShotThumbnailStack.Children.Count)
                {
                    ShotThumbnailStack.Children.RemoveAt(index);
                    ShotThumbnailStack.Children.Insert(index, border);
                }
                else
                {
                    ShotThumbnailStack.Children.Add(border);
                }
                _camera.LogDiagnostic($"AddShotThumbnail: added shot {index} - stack now has {ShotThumbnailStack.Children.Count} item(s), panel visibility={ShotThumbnailPanel.Visibility}, column width={ShotThumbnailColumn.ActualWidth}");
            }
            catch (Exception ex)
            {
                _camera.LogDiagnostic($"AddShotThumbnail FAILED for shot {index}: {ex}");
            }
        }
        /// <summary>
        /// Reads the event id once and queues every path under it with the "raw" tag; the sending
        /// itself is left to App.UploadQueue.
        /// </summary>
        private void UploadRawShotsInBackground(IReadOnlyList<string> rawShotPaths, string sessionId)
        {
            string eventId = _boothEvent.Id;
            foreach (string path in rawShotPaths)
                App.UploadQueue.Enqueue(path, eventId, sessionId, "raw");
        }

        /// <summary>
        /// Writes a horizontally-mirrored copy of each raw shot for the gallery backup folder
        /// and the cloud upload. Skipped when mirroring is off or a virtual background is
        /// active; a shot that can't be mirrored falls back to its original file.
        /// </summary>
        private List<string> BuildGuestFacingRawShotPaths(IReadOnlyList<string> capturedShotPaths)
        {
            // BeginPerShotEditing uses the same condition for normalization. Keeping them matched
            // gives the backup copies and the edited shots the same orientation.
            bool shouldMirror = _appSettings.MirrorLiveView && _virtualBackgroundImagePath == null;
            if (!shouldMirror)
                return capturedShotPaths.ToList();

            var mirroredPaths = new List<string>(capturedShotPaths.Count);
            foreach (string path in capturedShotPaths)
            {
                try
                {
                    // Applies the horizontal flip together with the event's camera rotation in one
                    // load.
                    BitmapSource mirrored = TemplateService.LoadOriented(path, flipHorizontal: true, _boothEvent.CameraRotationDegrees);
                    // The copy lands in CapturesRoot as "mirrored_" plus the source file name.
                    // FileMode.Create below overwrites an earlier copy of the same name.
                    string mirroredPath = Path.Combine(AppPaths.CapturesRoot, "mirrored_" + Path.GetFileName(path));
                    // 100 is the highest quality JpegBitmapEncoder accepts.
                    var encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                    encoder.Frames.Add(BitmapFrame.Create(mirrored));
                    using (var stream = new FileStream(mirroredPath, FileMode.Create))
                        encoder.Save(stream);
                    mirroredPaths.Add(mirroredPath);
                }
                catch (Exception ex)
                {
                    _camera.LogDiagnostic($"BuildGuestFacingRawShotPaths: couldn't mirror {path}, using the original: {ex.Message}");
                    // The fallback keeps the output the same length and order as the input, so
                    // index i still means shot i.
                    mirroredPaths.Add(path);
                }
            }
            return mirroredPaths;
        }

        /// <summary>
        /// Copies each shot into RawShotsRoot as event_{event id}_{session}_{i}.jpg and queues the
        /// copy for backup with the event's id, name and creation time. For example, event 7,
        /// session "abc", shot 2 gives event_7_abc_2.jpg. overwrite: true replaces an existing file
        /// of that name. A failed shot is logged and the loop moves on.
        /// </summary>
        private void CopyRawShotsToLocalGallery(IReadOnlyList<string> rawShotPaths, string sessionId)
        {
            string rawShotsFolder = AppPaths.RawShotsRoot;
            Directory.CreateDirectory(rawShotsFolder);
            for (int i = 0; i < rawShotPaths.Count; i++)
            {
                try
                {
                    string destinationPath = Path.Combine(
                        rawShotsFolder,
                        $"event_{_boothEvent.Id}_{sessionId}_{i}.jpg");
                    File.Copy(sourceFileName: rawShotPaths[i], destFileName: destinationPath, overwrite: true);
                    App.BackupQueue.Enqueue(destinationPath, _boothEvent.Id, _boothEvent.Name, _boothEvent.CreatedUtc, "raw");
                }
                catch (Exception ex)
                {
                    _camera.LogDiagnostic($"CopyRawShotsToLocalGallery: couldn't copy shot {i}: {ex.Message}");
                }
            }
        }

        /// <summary>Uploads the finalized composed photo once per session, and only when the
        /// cloud gallery is allowed.</summary>
        private void UploadFinalPhotoOnceInBackground()
        {
            // The flag is set before enqueueing, so further calls in the same session do nothing;
            // BeginPerShotEditing clears it for each new session.
            if (_finalPhotoUploaded || _finalImagePath == null)
                return;
            if (!_cloudGalleryAllowed)
                return;
            _finalPhotoUploaded = true;
            App.UploadQueue.Enqueue(_finalImagePath, _boothEvent.Id, _currentSessionId, "final");
        }

        /// <summary>
        /// Returns the shot normalized at session start (BeginPerShotEditing) with this shot's
        /// own chosen filter applied.
        /// </summary>
        private string ResolveShotImage(int shotIndex)
        {
            // Returns a file path, unlike ApplyFilterToBitmap, which returns an in-memory bitmap.
            return _resultEditingService.ApplyFilter(_normalizedShotPaths[shotIndex], _shotFilters[shotIndex]);
        }

        private void BeginPerShotEditing()
        {
            // Tears down the capture UI and stops the camera's live view before editing begins.
            SetThumbnailPanelVisible(false);
            ShotThumbnailStack.Children.Clear();
            LiveViewImage.Visibility = Visibility.Collapsed;
            ShotPreviewOverlay.Visibility = Visibility.Collapsed;
            _camera.StopLiveView();
            CaptureButton.Visibility = Visibility.Collapsed;
            // Lets this session's final photo be uploaded once.
            _finalPhotoUploaded = false;
            // _capturedShots stays untouched; the mirrored copies only feed upload and local
            // backup.
            var mirroredRawShotPaths = BuildGuestFacingRawShotPaths(_capturedShots);
            // Raw shots go to the cloud only when the gallery allows it, but they are always
            // copied to the local gallery.
            if (_cloudGalleryAllowed)
                UploadRawShotsInBackground(mirroredRawShotPaths, _currentSessionId);
            CopyRawShotsToLocalGallery(mirroredRawShotPaths, _currentSessionId);
            // Must stay the same as the condition in BuildGuestFacingRawShotPaths.
            bool mirror = _appSettings.MirrorLiveView && _virtualBackgroundImagePath == null;
            int rotation = _boothEvent.CameraRotationDegrees;
            // Normalization applies the same mirror and rotation as the backup copies, then crops
            // each shot to its slot. A shot whose number has no slot, or whose slot has zero width
            // or height, stays uncropped.
            _normalizedShotPaths = _capturedShots
                .Select((p, i) =>
                {
                    // Works from the unmirrored original, applying mirror and rotation itself.
                    string normalized = _resultEditingService.NormalizeForEditing(p, mirror, rotation);
                    var slot = _selectedTemplate.Slots.FirstOrDefault(s => s.PhotoNumber == i + 1);
                    // Crop to the slot's aspect ratio once here, so every later screen works
                    // from the already-cropped file.
                    return slot == null || slot.Width <= 0 || slot.Height <= 0 ? normalized : _resultEditingService.CropToAspect(normalized, slot.Width / slot.Height);
                })
                .ToList();
            // _shotFilters, _shotOverlayElements and _shotFinalPaths are parallel lists indexed by
            // shot. All start with one entry per captured shot: the Original filter, an empty
            // overlay list and null.
            _shotFilters = Enumerable.Repeat(PhotoFilterType.Original, _capturedShots.Count).ToList();
            _shotOverlayElements.Clear();
            for (int i = 0; i < _capturedShots.Count; i++)
                _shotOverlayElements.Add(new List<DesignElement>());
            _shotFinalPaths = Enumerable.Repeat<string>(null!, _capturedShots.Count).ToList();
            // Editing starts at the first shot. As a result, the effect screen writes its choice
            // into _shotFilters[0].
            _editingShotIndex = 0;

            // If filter editing is off, the effect screen is skipped and the sticker screen opens
            // directly.
            if (_filterEditingAllowed)
                ShowEffectScreenForCurrentShot();
            else
                ShowStickerScreenForCurrentShot();
        }

        private BitmapImage LoadNormalizedShot(int shotIndex)
        {
            return ThumbnailLoader.Load(_normalizedShotPaths[shotIndex], false);
        }

        private void ShowEffectScreenForCurrentShot()
        {
            EffectOverlay.Visibility = Visibility.Visible;
            // Shows the large preview first, then builds one preview tile per filter.
            RefreshEffectPreview();
            BuildEffectFilmstrip();
        }

        private void RefreshEffectPreview()
        {
            var source = LoadNormalizedShot(_editingShotIndex);
            // Filters an in-memory bitmap for the preview; nothing is written to disk here.
            EffectPreviewImage.Source = _resultEditingService.ApplyFilterToBitmap(source, _shotFilters[_editingShotIndex]);
        }

        private void BuildEffectFilmstrip()
        {
            EffectFilmstrip.Children.Clear();
            var source = LoadNormalizedShot(_editingShotIndex);
            const double thumbWidth = 140;
            // Example: a 4000x6000 shot gives a scale of 140/4000 = 0.035, so the thumbnail source
            // is 140x210.
            double thumbScale = thumbWidth / source.PixelWidth;
            // Shrinks the loaded source once up front rather than filtering the full-size
            // original for every style.
            var thumbSource = new TransformedBitmap(source, new ScaleTransform(thumbScale, thumbScale));

            // One tile per Catalog entry. Tag stores the filter type so the click handler can
            // re-highlight tiles without rebuilding the strip.
            foreach (var (type, label) in ResultEditingService.Catalog)
            {
                var previewSource = _resultEditingService.ApplyFilterToBitmap(thumbSource, type);
                var tile = new Border
                {
                    Tag = type,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new Image { Source = previewSource, Width = thumbWidth, Stretch = Stretch.Uniform },
                            new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) }
                        }
                    },
                    Margin = new Thickness(6),
                    Padding = new Thickness(4),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(3),
                    BorderBrush = type == _shotFilters[_editingShotIndex]
                        ? (Brush)FindResource("BrandAccentBrush")
                        : Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // A click stores the filter for the current shot, refreshes the large preview, and
                // moves the accent border to this tile by comparing each tile's Tag.
                tile.MouseLeftButtonDown += (_, _) =>
                {
                    _shotFilters[_editingShotIndex] = type;
                    RefreshEffectPreview();
                    // The cast holds because this method is the only place that adds children
                    // here, and all of them are Borders.
                    foreach (Border borderTile in EffectFilmstrip.Children)
                        borderTile.BorderBrush = (PhotoFilterType)borderTile.Tag == type
                            ? (Brush)FindResource("BrandAccentBrush")
                            : Brushes.Transparent;
                };
                EffectFilmstrip.Children.Add(tile);
            }
        }

        /// <summary>
        /// The handler is async void because it is an event handler; it awaits composition only
        /// when stickers are not allowed.
        /// </summary>
        private async void EffectNextButton_Click(object sender, RoutedEventArgs e)
        {
            // The effect applies to the whole session: copy the chosen filter to every shot.
            var chosenFilter = _shotFilters[0];
            // Index 0 holds the choice because the effect screen edits _editingShotIndex, which
            // BeginPerShotEditing set to 0.
            for (int i = 1; i < _shotFilters.Count; i++)
                _shotFilters[i] = chosenFilter;

            EffectOverlay.Visibility = Visibility.Collapsed;
            if (_stickerEditingAllowed)
                ShowStickerScreenForCurrentShot();
            else
                await FinishAllShotsAndCompose();
        }

        /// <summary>
        /// Shows the sticker editor for _editingShotIndex. It resets the selection, rebuilds that
        /// shot's sticker visuals, opens the stickers tab and redraws the shot strip.
        /// </summary>
        private void ShowStickerScreenForCurrentShot()
        {
            // The filtered shot is also the Sticker screen's background image.
            _currentShotFilteredPath = ResolveShotImage(_editingShotIndex);
            var bitmap = ThumbnailLoader.Load(_currentShotFilteredPath, false);

            StickerEditImage.Source = bitmap;
            // Sizing the canvas host to the shot's pixel dimensions matches canvas units to the
            // image's pixel grid for element X, Y and size.
            StickerEditCanvasHost.Width = bitmap.PixelWidth;
            StickerEditCanvasHost.Height = bitmap.PixelHeight;
            StickerEditOverlay.Visibility = Visibility.Visible;

            // Clears any selection carried over from the previously edited shot.
            _selectedOverlayElement = null;
            RefreshSelectedElementPanel();
            RebuildStickerCanvas();
            ShowStickerTab("stickers");
            BuildStickerShotThumbnailStrip();
        }

        /// <summary>
        /// The strip shows normalized, unfiltered shots. The shot being edited gets a 4-pixel
        /// accent border; the others get a 1-pixel gray one.
        /// </summary>
        private void BuildStickerShotThumbnailStrip()
        {
            StickerShotThumbnailStrip.Children.Clear();
            for (int i = 0; i < _capturedShots.Count; i++)
            {
                // A for-loop variable is shared across iterations, so a per-iteration copy is
                // needed for the click lambda.
                int index = i;
                var border = new Border
                {
                    Width = 80,
                    Height = 100,
                    Margin = new Thickness(6, 0, 6, 0),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Background = new SolidColorBrush(Color.FromRgb(42, 42, 69)),
                    BorderThickness = new Thickness(i == _editingShotIndex ? 4 : 1),
                    BorderBrush = i == _editingShotIndex ? (Brush)FindResource("BrandAccentBrush") : Brushes.Gray,
                    Cursor = Cursors.Hand,
                    Child = new Image
                    {
                        Source = ThumbnailLoader.Load(_normalizedShotPaths[i], false),
                        Stretch = Stretch.UniformToFill
                    }
                };
                border.MouseLeftButtonDown += (_, _) => StickerShotThumbnail_Click(index);
                StickerShotThumbnailStrip.Children.Add(border);
            }
        }

        /// <summary>
        /// Clicking the shot already open does nothing. Otherwise the current edits are saved
        /// before the index changes, so they go to the old shot.
        /// </summary>
        private void StickerShotThumbnail_Click(int shotIndex)
        {
            if (shotIndex == _editingShotIndex)
                return;
            SaveCurrentStickerEdits();
            _editingShotIndex = shotIndex;
            ShowStickerScreenForCurrentShot();
        }

        /// <summary>
        /// Rebuilds the Sticker canvas's visuals from the current shot's overlay elements.
        /// </summary>
        private void RebuildStickerCanvas()
        {
            // Clears both Id-keyed dictionaries so they only describe the shot now being edited.
            StickerEditCanvas.Children.Clear();
            _stickerEditVisuals.Clear();
            _stickerResizeHandles.Clear();
            foreach (var element in _shotOverlayElements[_editingShotIndex])
                AddStickerEditVisual(element);
        }

        /// <summary>
        /// Nesting is Border (position, rotation, drag, selection border), then Grid (temporary
        /// scale while resizing), then the content at child 0 and the handle at child 1. The -11
        /// margins center the 22-pixel handle on the bottom-right corner.
        /// </summary>
        private void AddStickerEditVisual(DesignElement el)
        {
            // Bottom-right resize handle, shown only while the element is selected.
            var resizeHandle = new Border
            {
                Width = 22,
                Height = 22,
                Background = (Brush)FindResource("BrandAccentBrush"),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -11, -11),
                Cursor = Cursors.SizeNWSE,
                Visibility = Visibility.Collapsed,
                Tag = el
            };
            // The handle gets its own preview handlers; StickerVisual_MouseDown steps aside when
            // the handle is pressed.
            resizeHandle.PreviewMouseLeftButtonDown += ResizeHandle_MouseDown;
            resizeHandle.PreviewMouseMove += ResizeHandle_MouseMove;
            resizeHandle.PreviewMouseLeftButtonUp += ResizeHandle_MouseUp;

            // Scaling from the top-left corner keeps the element's canvas position fixed, so the
            // corner and handle follow the mouse.
            var scaleGrid = new Grid
            {
                RenderTransformOrigin = new Point(0, 0),
                RenderTransform = new ScaleTransform(1, 1)
            };
            scaleGrid.Children.Add(CreateOverlayContent(el));
            scaleGrid.Children.Add(resizeHandle);

            // Rotation is applied around the element's center, independently of the resize scale
            // inside.
            var visual = new Border
            {
                Child = scaleGrid,
                Tag = el,
                Cursor = Cursors.SizeAll,
                BorderThickness = new Thickness(0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(el.RotationDegrees)
            };
            Canvas.SetLeft(visual, el.X);
            Canvas.SetTop(visual, el.Y);
            visual.PreviewMouseLeftButtonDown += StickerVisual_MouseDown;
            visual.PreviewMouseMove += StickerVisual_MouseMove;
            visual.PreviewMouseLeftButtonUp += StickerVisual_MouseUp;

            StickerEditCanvas.Children.Add(visual);
            // Visuals and handles are both keyed by element Id for later lookup by refresh,
            // highlight and resize.
            _stickerEditVisuals[el.Id] = visual;
            _stickerResizeHandles[el.Id] = resizeHandle;
        }

        /// <summary>
        /// Swaps only child 0, the content, so the resize handle at child 1 and its handlers stay
        /// in place.
        /// </summary>
        private void RefreshStickerVisualContent(DesignElement el)
        {
            if (!_stickerEditVisuals.TryGetValue(el.Id, out var visual))
                return;
            var scaleGrid = (Grid)((Border)visual).Child;
            scaleGrid.Children.RemoveAt(0);
            scaleGrid.Children.Insert(0, CreateOverlayContent(el));
        }

        /// <summary>
        /// Preview events tunnel from the outer Border before reaching the handle. Returning
        /// without marking the event handled lets it continue on to the handle's own handler.
        /// </summary>
        private void StickerVisual_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var visual = (Border)sender;
            var el = (DesignElement)visual.Tag;
            // A press on the resize handle belongs to the resize, not to a drag.
            if (_stickerResizeHandles.TryGetValue(el.Id, out var handle) && ReferenceEquals(e.OriginalSource, handle))
                return;

            _overlayDragging = true;
            _draggingOverlayVisual = visual;
            _draggingOverlayElement = el;
            // Stores the starting mouse and element positions. Each move then sets the position
            // from the total offset since the press, rather than adding step by step.
            _overlayDragStartMouse = e.GetPosition(StickerEditCanvas);
            _overlayDragStartX = el.X;
            _overlayDragStartY = el.Y;
            // Capturing the mouse keeps move and up events arriving even when the pointer leaves
            // the sticker.
            visual.CaptureMouse();
            e.Handled = true;
        }

        private void StickerVisual_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_overlayDragging || _draggingOverlayElement == null || _draggingOverlayVisual == null)
                return;
            var position = e.GetPosition(StickerEditCanvas);
            double deltaX = position.X - _overlayDragStartMouse.X;
            double deltaY = position.Y - _overlayDragStartMouse.Y;
            // Example: start X 100, mouse X 50 moving to 80 gives X = 100 + 30 = 130.
            _draggingOverlayElement.X = _overlayDragStartX + deltaX;
            _draggingOverlayElement.Y = _overlayDragStartY + deltaY;
            Canvas.SetLeft(_draggingOverlayVisual, _draggingOverlayElement.X);
            Canvas.SetTop(_draggingOverlayVisual, _draggingOverlayElement.Y);
        }

        private void StickerVisual_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_overlayDragging)
                return;
            // Ends the drag and releases capture. The dragged element becomes the selection, so a
            // simple click also selects it.
            _overlayDragging = false;
            _draggingOverlayVisual?.ReleaseMouseCapture();
            _selectedOverlayElement = _draggingOverlayElement;
            UpdateSelectionHighlight();
            _draggingOverlayVisual = null;
            _draggingOverlayElement = null;
        }

        private void ResizeHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var handle = (Border)sender;
            var el = (DesignElement)handle.Tag;
            _resizingElement = el;
            _resizingHandle = handle;
            // If the visual is missing, _resizingGrid stays null and the resize gets no live
            // scaling.
            _resizingGrid = _stickerEditVisuals.TryGetValue(el.Id, out var visual)
                ? (Grid)((Border)visual).Child
                : null;
            _resizeStartMouse = e.GetPosition(StickerEditCanvas);
            _resizeStartWidth = el.Width;
            _resizeStartHeight = el.Height;
            _resizeStartFontSize = el.FontSize;
            handle.CaptureMouse();
            e.Handled = true;
        }

        private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (_resizingElement == null)
                return;
            var position = e.GetPosition(StickerEditCanvas);
            double deltaX = position.X - _resizeStartMouse.X;
            // Scale comes from horizontal movement only, relative to the start width. Example:
            // start width 200 dragged +100 gives 1.5; the result is clamped to 0.2–5.
            double scale = Math.Clamp((_resizeStartWidth + deltaX) / _resizeStartWidth, 0.2, 5);
            if (_resizingElement.Type == DesignElementType.Text)
            {
                // Text grows through its font size, clamped to 12–400. Other elements scale width
                // and height by the same factor, each clamped to 20–2000.
                _resizingElement.FontSize = Math.Clamp(_resizeStartFontSize * scale, 12, 400);
            }
            else
            {
                _resizingElement.Width = Math.Clamp(_resizeStartWidth * scale, 20, 2000);
                _resizingElement.Height = Math.Clamp(_resizeStartHeight * scale, 20, 2000);
            }
            // Live feedback while dragging; the content is rebuilt at its new size on release.
            if (_resizingGrid?.RenderTransform is ScaleTransform scaleTransform)
            {
                scaleTransform.ScaleX = scale;
                scaleTransform.ScaleY = scale;
            }
        }

        private void ResizeHandle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The temporary scale is reset before the content is rebuilt at its new size, so the
            // element is not enlarged twice.
            if (_resizingGrid?.RenderTransform is ScaleTransform scaleTransform)
            {
                scaleTransform.ScaleX = 1;
                scaleTransform.ScaleY = 1;
            }
            if (_resizingElement != null)
                RefreshStickerVisualContent(_resizingElement);
            // Clearing _resizingElement makes any later ResizeHandle_MouseMove a no-op.
            _resizingGrid = null;
            _resizingHandle?.ReleaseMouseCapture();
            _resizingElement = null;
            _resizingHandle = null;
        }

        private void UpdateSelectionHighlight()
        {
            // The selected element gets a 3-pixel accent border and a visible resize handle. Every
            // other element gets no border and a collapsed handle.
            foreach (var (id, element) in _stickerEditVisuals)
            {
                var visual = (Border)element;
                var el = (DesignElement)visual.Tag;
                bool selected = _selectedOverlayElement != null && el.Id == _selectedOverlayElement.Id;
                visual.BorderBrush = selected ? (Brush)FindResource("BrandAccentBrush") : Brushes.Transparent;
                visual.BorderThickness = new Thickness(selected ? 3 : 0);
                if (_stickerResizeHandles.TryGetValue(id, out var handle))
                    handle.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
            // Refreshes the side panel to match the new selection, which may be none.
            RefreshSelectedElementPanel();
        }
    }
}
