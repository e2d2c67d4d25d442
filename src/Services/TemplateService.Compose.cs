using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// Composing: the live template preview, the animated frames and the final print. The compose
/// methods run on worker threads, so they draw with DrawingVisual and RenderTargetBitmap, build no
/// FrameworkElement, and freeze what they return. Bottom to top: background, imported base, the
/// layers (the RenderPlan's steps, else the slots in LayerOrder), overlay.
/// </summary>
public partial class TemplateService
{
    private const string ImageStepKind = "image";
    private const string SlotKind = "slot";

    /// <summary>
    /// The largest centred rectangle of <paramref name="targetAspect"/> (width/height) inside the
    /// source: exactly the full rectangle when the aspect already matches or is not a positive
    /// number (a zero-height slot gives NaN or infinity).
    /// </summary>
    public static Int32Rect ComputeCoverCropRect(int sourceWidth, int sourceHeight, double targetAspect)
    {
        if (!(targetAspect > 0) || double.IsInfinity(targetAspect))
            return new Int32Rect(0, 0, sourceWidth, sourceHeight);

        if ((double)sourceWidth / sourceHeight > targetAspect)
        {
            var width = Math.Clamp((int)Math.Round(sourceHeight * targetAspect), 1, sourceWidth);
            return new Int32Rect((sourceWidth - width) / 2, 0, width, sourceHeight);
        }
        var height = Math.Clamp((int)Math.Round(sourceWidth / targetAspect), 1, sourceHeight);
        return new Int32Rect(0, (sourceHeight - height) / 2, sourceWidth, height);
    }

    /// <summary>
    /// Loads a shot rotated (manual rotation, else EXIF), then mirrored, frozen so worker threads
    /// can read it.
    /// </summary>
    public static BitmapSource LoadOriented(string path, bool flipHorizontal, int rotationDegrees)
    {
        BitmapSource oriented;
        // OnLoad reads the whole image, so the file is not locked once the stream closes.
        using (var stream = File.OpenRead(path))
        {
            oriented = ImageOrientationHelper.ApplyOrientation(
                BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad),
                rotationDegrees);
        }

        if (!flipHorizontal)
            return oriented;
        return ImageOrientationHelper.EnsureFrozen(new TransformedBitmap(oriented, new ScaleTransform(-1, 1)));
    }

    /// <summary>
    /// The canvas-size background: the colour or gradient, background.png when the designer
    /// rendered one, then BackgroundImageFileName cover-fitted.
    /// </summary>
    public static BitmapSource LoadBackground(PhotoTemplate template)
    {
        var backgroundPng = LoadIfExists(template.BackgroundPngPath);
        var backgroundImage = template.BackgroundImageFileName is null
            ? null
            : LoadIfExists(TemplateFile(template, template.BackgroundImageFileName));
        return Render(template, 1.0, (dc, canvas) =>
        {
            dc.DrawRectangle(WelcomeScreenService.BuildBackgroundBrush(template), null, canvas);
            DrawIfAny(dc, backgroundPng, canvas);
            if (backgroundImage != null)
            {
                var crop = ComputeCoverCropRect(backgroundImage.PixelWidth, backgroundImage.PixelHeight, canvas.Width / canvas.Height);
                dc.DrawImage(new CroppedBitmap(backgroundImage, crop), canvas);
            }
        });
    }

    /// <summary>overlay.png, or a transparent image when the template has none.</summary>
    public static BitmapSource LoadOverlay(PhotoTemplate template)
    {
        return LoadIfExists(template.OverlayPngPath) ?? Transparent();
    }

    /// <summary>The imported ready-made frame (ImportedOverlayFileName), or null without one.</summary>
    public static BitmapSource? LoadImportedBase(PhotoTemplate template)
    {
        return template.ImportedOverlayFileName is null
            ? null
            : LoadIfExists(TemplateFile(template, template.ImportedOverlayFileName));
    }

    /// <summary>
    /// One image per "image" step of the RenderPlan, in plan order; a missing file gives a
    /// transparent image so the k-th image step still finds its image at index k.
    /// </summary>
    public static List<BitmapSource> LoadRenderPlanImages(PhotoTemplate template)
    {
        return template.RenderPlan
            .Where(step => step.Kind == ImageStepKind)
            .Select(step => (step.ImageFile is null ? null : LoadIfExists(TemplateFile(template, step.ImageFile))) ?? Transparent())
            .ToList();
    }

    /// <summary>
    /// The live preview's cached part: background, imported base and every layer below the first
    /// slot of the shot being taken (<paramref name="livePhotoNumber"/>, 1-based).
    /// </summary>
    public BitmapSource ComposeStaticBase(PhotoTemplate template, IReadOnlyDictionary<int, BitmapSource> capturedByPhotoNumber,
        double scale, BitmapSource? background, int livePhotoNumber, BitmapSource? importedBase, IReadOnlyList<BitmapSource> renderPlanImages)
    {
        // The UI thread adds captures while this runs on a worker, so it reads a snapshot.
        var captured = capturedByPhotoNumber.ToDictionary(p => p.Key, p => p.Value);
        var layers = BuildLayers(template, renderPlanImages);
        return Render(template, scale, (dc, canvas) =>
        {
            DrawIfAny(dc, background, canvas);
            DrawIfAny(dc, importedBase, canvas);
            DrawLayers(dc, canvas, layers.Take(FirstLiveLayer(layers, livePhotoNumber)), captured.GetValueOrDefault, null);
        });
    }

    /// <summary>
    /// One live preview frame: the static base, the live frame in the current shot's slots and
    /// the layers above them, the overlay, then the current slots' outlines when asked.
    /// </summary>
    public BitmapSource ComposeLiveSlotOnBase(PhotoTemplate template, BitmapSource staticBase, int livePhotoNumber,
        BitmapSource liveFrame, BitmapSource? overlay, double scale, IReadOnlyDictionary<int, BitmapSource> capturedByPhotoNumber,
        bool showGuideLines, IReadOnlyList<BitmapSource> renderPlanImages)
    {
        var captured = capturedByPhotoNumber.ToDictionary(p => p.Key, p => p.Value);
        var layers = BuildLayers(template, renderPlanImages);
        return Render(template, scale, (dc, canvas) =>
        {
            dc.DrawImage(staticBase, canvas);
            // On a retake the old capture of the live number is still in the dictionary, so the
            // live frame takes precedence.
            DrawLayers(dc, canvas, layers.Skip(FirstLiveLayer(layers, livePhotoNumber)),
                n => n == livePhotoNumber ? liveFrame : captured.GetValueOrDefault(n), null);
            DrawIfAny(dc, overlay, canvas);
            if (!showGuideLines) return;
            foreach (var slot in layers.Select(l => l.Slot).Where(s => s != null && s.PhotoNumber == livePhotoNumber))
            {
                var rect = new Rect(slot!.X, slot.Y, slot.Width, slot.Height);
                var pen = new Pen((Brush)new BrushConverter().ConvertFromString(slot.ColorHex)!, 4 / scale);
                dc.PushTransform(new RotateTransform(slot.RotationDegrees, rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
                dc.DrawRectangle(null, pen, rect);
                dc.Pop();
            }
        });
    }

    /// <summary>
    /// The whole picture at <paramref name="scale"/>, each slot showing the frame keyed by its
    /// PhotoNumber (the animated frames, and the final print at scale 1).
    /// </summary>
    public BitmapSource ComposeFrame(PhotoTemplate template, IReadOnlyDictionary<int, BitmapSource> framesByPhotoNumber,
        BitmapSource? overlay, double scale, BitmapSource? background, VirtualBackgroundService? cutoutService,
        BitmapSource? importedBase, IReadOnlyList<BitmapSource> renderPlanImages)
    {
        var layers = BuildLayers(template, renderPlanImages);
        return Render(template, scale, (dc, canvas) =>
        {
            DrawIfAny(dc, background, canvas);
            DrawIfAny(dc, importedBase, canvas);
            DrawLayers(dc, canvas, layers, framesByPhotoNumber.GetValueOrDefault, cutoutService);
            DrawIfAny(dc, overlay, canvas);
        });
    }

    /// <summary>
    /// Composes the print from one path per shot and saves it as
    /// event_{eventId}_{sessionId}_{timestamp}.jpg in <paramref name="outputFolder"/>, the name
    /// the galleries and the organizer look for. Returns the saved path.
    /// </summary>
    public string? ComposeFinalImage(PhotoTemplate template, IReadOnlyList<string> shotPaths, string outputFolder,
        string eventId, bool mirror, int manualRotationDegrees, string? sessionId, VirtualBackgroundService? cutoutService)
    {
        // Shot i fills the slots numbered i+1.
        var shots = new Dictionary<int, BitmapSource>();
        for (var i = 0; i < shotPaths.Count; i++)
            shots[i + 1] = LoadOriented(shotPaths[i], mirror, manualRotationDegrees);

        var composed = ComposeFrame(template, shots, LoadOverlay(template), 1.0, LoadBackground(template), cutoutService,
            LoadImportedBase(template), LoadRenderPlanImages(template));

        Directory.CreateDirectory(outputFolder);
        var session = sessionId == null ? "" : sessionId + "_";
        var path = Path.Combine(outputFolder, $"event_{eventId}_{session}{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg");
        var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        encoder.Frames.Add(BitmapFrame.Create(composed));
        using (var stream = new FileStream(path, FileMode.Create))
            encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// The layers in drawing order, each a slot or a pre-rendered image: the RenderPlan's steps
    /// when it has any (the k-th image step takes the k-th image), else the slots in LayerOrder.
    /// </summary>
    private static List<(PhotoSlot? Slot, BitmapSource? Image)> BuildLayers(PhotoTemplate template, IReadOnlyList<BitmapSource> renderPlanImages)
    {
        var layers = new List<(PhotoSlot? Slot, BitmapSource? Image)>();
        if (template.RenderPlan.Count > 0)
        {
            var imageIndex = 0;
            foreach (var step in template.RenderPlan)
            {
                if (step.Kind == ImageStepKind)
                {
                    if (imageIndex < renderPlanImages.Count) layers.Add((null, renderPlanImages[imageIndex]));
                    imageIndex++;
                }
                else if (step.Kind == SlotKind && template.Slots.FirstOrDefault(s => s.Id == step.SlotId) is { } slot)
                {
                    layers.Add((slot, null));
                }
            }
        }
        else
        {
            foreach (var entry in template.LayerOrder.Where(e => e.Kind == SlotKind))
                if (template.Slots.FirstOrDefault(s => s.Id == entry.Id) is { } slot)
                    layers.Add((slot, null));
        }
        // A hidden slot is left out everywhere, guide lines included.
        layers.RemoveAll(l => l.Slot is { IsVisible: false });
        return layers;
    }

    // Layers from here up are drawn on every live frame; everything below is the cached base.
    private static int FirstLiveLayer(List<(PhotoSlot? Slot, BitmapSource? Image)> layers, int livePhotoNumber)
    {
        var index = layers.FindIndex(l => l.Slot?.PhotoNumber == livePhotoNumber);
        return index < 0 ? layers.Count : index;
    }

    private static void DrawLayers(DrawingContext dc, Rect canvas, IEnumerable<(PhotoSlot? Slot, BitmapSource? Image)> layers,
        Func<int, BitmapSource?> photoForNumber, VirtualBackgroundService? cutoutService)
    {
        foreach (var (slot, image) in layers)
        {
            if (slot == null)
            {
                dc.DrawImage(image, canvas);
                continue;
            }

            // A slot without its shot yet, or without a size, stays empty.
            var photo = photoForNumber(slot.PhotoNumber);
            if (photo == null || slot.Width <= 0 || slot.Height <= 0) continue;

            var rect = new Rect(slot.X, slot.Y, slot.Width, slot.Height);
            dc.PushTransform(new RotateTransform(slot.RotationDegrees, rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
            if (slot.UseCutout && cutoutService != null)
            {
                // The cutout is already cropped to the person, so it is fitted whole, standing on
                // the slot's bottom edge, and the template art shows around it.
                var cutout = cutoutService.Cutout(photo);
                var fit = Math.Min(rect.Width / cutout.PixelWidth, rect.Height / cutout.PixelHeight);
                var size = new Size(cutout.PixelWidth * fit, cutout.PixelHeight * fit);
                dc.DrawImage(cutout, new Rect(new Point(rect.X + (rect.Width - size.Width) / 2, rect.Bottom - size.Height), size));
            }
            else
            {
                // The same crop as the capture guide and the review thumbnails.
                var crop = ComputeCoverCropRect(photo.PixelWidth, photo.PixelHeight, rect.Width / rect.Height);
                dc.DrawImage(new CroppedBitmap(photo, crop), rect);
            }
            dc.Pop();
        }
    }

    /// <summary>
    /// Draws in canvas units onto a (CanvasWidth x CanvasHeight) * scale bitmap at 96 DPI and
    /// freezes it.
    /// </summary>
    private static BitmapSource Render(PhotoTemplate template, double scale, Action<DrawingContext, Rect> draw)
    {
        var width = Math.Max(1, (int)Math.Round(template.CanvasWidth * scale));
        var height = Math.Max(1, (int)Math.Round(template.CanvasHeight * scale));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(scale, scale));
            draw(dc, new Rect(0, 0, template.CanvasWidth, template.CanvasHeight));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    // Every image is drawn into an explicit rectangle, since their DPIs differ.
    private static void DrawIfAny(DrawingContext dc, BitmapSource? image, Rect canvas)
    {
        if (image != null) dc.DrawImage(image, canvas);
    }

    // Relative file names in the manifest are relative to the template's folder.
    private static string TemplateFile(PhotoTemplate template, string fileName)
    {
        return Path.Combine(Path.GetDirectoryName(template.ThumbnailPath) ?? "", fileName);
    }

    private static BitmapSource? LoadIfExists(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return ImageOrientationHelper.EnsureFrozen(BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
    }

    private static BitmapSource Transparent()
    {
        var bitmap = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
        bitmap.Freeze();
        return bitmap;
    }
}
