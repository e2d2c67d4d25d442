/*
 * Stores welcome screens as one folder per screen under the welcome-screens root, and each folder
 * name serves as the screen's Id. A folder holds manifest.json, the rendered welcome.png and
 * thumbnail.png, and images and background subfolders for copied media. Save renders a 1920 by
 * 1080 bitmap, writes both PNGs and then the manifest. Loading reads the manifest and points the
 * PNG paths at its folder. PopulateLiveCanvas builds the same visuals on a caller's canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

public class WelcomeScreenService
{
    private readonly string _root;

    public WelcomeScreenService()
    {
        _root = AppPaths.WelcomeScreensRoot;
    }

    public List<PhotoTemplate> LoadAll()
    {
        var list = new List<PhotoTemplate>();
        // A missing root yields an empty list, and subfolders without a parsable manifest are
        // skipped.
        if (!Directory.Exists(_root)) return list;
        foreach (var dir in Directory.GetDirectories(_root))
        {
            var screen = LoadFromFolder(dir);
            if (screen is not null) list.Add(screen);
        }
        return list;
    }

    public PhotoTemplate? LoadById(string id)
    {
        return LoadFromFolder(Path.Combine(_root, id));
    }

    public string GetScreenFolder(string screenId) => Path.Combine(_root, screenId);

    private PhotoTemplate? LoadFromFolder(string dir)
    {
        var manifestPath = Path.Combine(dir, "manifest.json");
        if (!File.Exists(manifestPath)) return null;

        PhotoTemplate? screen;
        try
        {
            screen = JsonSerializer.Deserialize<PhotoTemplate>(File.ReadAllText(manifestPath));
        }
        catch (JsonException)
        {
            return null;
        }

        if (screen is null) return null;
        // The Id and PNG paths come from the folder and override what the manifest stored, so
        // renaming a folder changes the screen's Id.
        screen.Id = Path.GetFileName(dir);
        screen.OverlayPngPath = Path.Combine(dir, "welcome.png");
        screen.ThumbnailPath = Path.Combine(dir, "thumbnail.png");
        return screen;
    }

    public string SaveImage(string screenId, string sourceFilePath)
    {
        var imagesFolder = Path.Combine(_root, screenId, "images");
        Directory.CreateDirectory(imagesFolder);
        // Copies the file under a new GUID name with the source's extension, so repeated imports
        // never collide. PopulateLiveCanvas resolves the returned bare name under the images
        // folder.
        var destName = $"{Guid.NewGuid()}{Path.GetExtension(sourceFilePath)}";
        var destPath = Path.Combine(imagesFolder, destName);
        File.Copy(sourceFilePath, destPath, true);
        return destName;
    }

    public void SetBackgroundMedia(PhotoTemplate screen, string sourceFilePath)
    {
        // The lower-cased extension decides the kind, so ".MP4" counts as video and any extension
        // not listed counts as an image. Exactly one of the two background fields is left set.
        var ext = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        bool isVideo = ext is ".mp4" or ".mov" or ".wmv" or ".avi" or ".mkv";
        var folder = Path.Combine(_root, screen.Id, "background");
        Directory.CreateDirectory(folder);
        var destName = $"{Guid.NewGuid()}{ext}";
        File.Copy(sourceFilePath, Path.Combine(folder, destName), true);
        if (isVideo)
        {
            screen.BackgroundVideoFileName = destName;
            screen.BackgroundImageFileName = null;
        }
        else
        {
            screen.BackgroundImageFileName = destName;
            screen.BackgroundVideoFileName = null;
        }
    }

    public string GetBackgroundMediaPath(PhotoTemplate screen, string fileName)
    {
        return Path.Combine(_root, screen.Id, "background", fileName);
    }

    public void Save(PhotoTemplate screen)
    {
        var dir = Path.Combine(_root, screen.Id);
        Directory.CreateDirectory(dir);

        var canvasPng = Render(screen, 1920, 1080);
        SaveBitmap(canvasPng, Path.Combine(dir, "welcome.png"));

        // Scales both axes by 300/1920, so the 1920 by 1080 render becomes a thumbnail of 300 by
        // about 169 with its aspect ratio kept.
        var thumb = new TransformedBitmap(canvasPng, new ScaleTransform(300.0 / 1920.0, 300.0 / 1920.0));
        SaveBitmap(thumb, Path.Combine(dir, "thumbnail.png"));

        // The manifest is written last; since loading requires it, a new folder becomes loadable
        // only after both PNGs exist.
        AtomicFile.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(screen));
    }

    private BitmapSource Render(PhotoTemplate screen, int width, int height)
    {
        var canvas = new Canvas { Width = width, Height = height, Background = BuildBackgroundBrush(screen) };

        // An image background covers the brush with UniformToFill, cropping rather than distorting
        // it. A video can't go into a still, so a label stands in for it. A missing image file
        // leaves only the brush.
        if (screen.BackgroundImageFileName is not null)
        {
            var src = GetBackgroundMediaPath(screen, screen.BackgroundImageFileName);
            if (File.Exists(src))
            {
                canvas.Children.Add(new Image
                {
                    Width = width,
                    Height = height,
                    Stretch = Stretch.UniformToFill,
                    Source = new BitmapImage(new Uri(src))
                });
            }
        }
        else if (screen.BackgroundVideoFileName is not null)
        {
            canvas.Children.Add(new TextBlock
            {
                Text = "🎥 Video Background",
                FontSize = 64,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, height / 2.0 - 40, 0, 0)
            });
        }

        PopulateLiveCanvas(canvas, screen);

        var size = new Size(width, height);
        // The canvas is never shown in a window, so layout must run by hand before rendering;
        // without it the children would have no size or position.
        canvas.Measure(size);
        canvas.Arrange(new Rect(size));
        canvas.UpdateLayout();

        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(canvas);
        return rtb;
    }

    internal static Brush BuildBackgroundBrush(PhotoTemplate screen)
    {
        // With no second colour the background is solid. Otherwise a 90-degree gradient runs from
        // the first colour to the second. An unparsable colour string makes ConvertFromString
        // throw.
        if (screen.BackgroundColorHex2 is null)
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(screen.BackgroundColorHex));
        return new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(screen.BackgroundColorHex),
            (Color)ColorConverter.ConvertFromString(screen.BackgroundColorHex2),
            90);
    }

    public void PopulateLiveCanvas(Canvas target, PhotoTemplate screen)
    {
        foreach (var el in screen.DesignElements)
        {
            FrameworkElement visual;
            // Elements that are neither Image nor Sticker are drawn as text. An image keeps its
            // box size even when the file is missing, and Stretch.Fill can distort the picture to
            // that box.
            if (el.Type == DesignElementType.Image)
            {
                var img = new Image { Width = el.Width, Height = el.Height, Stretch = Stretch.Fill };
                if (el.ImageFileName is not null)
                {
                    var src = Path.Combine(_root, screen.Id, "images", el.ImageFileName);
                    if (File.Exists(src)) img.Source = new BitmapImage(new Uri(src));
                }
                visual = img;
            }
            else if (el.Type == DesignElementType.Sticker)
            {
                visual = VectorStickerLibrary.BuildScaled(el.Text, el.ColorHex, el.Width, el.Height);
            }
            else
            {
                visual = new TextBlock
                {
                    Text = el.Text,
                    FontFamily = new FontFamily(el.FontFamily),
                    FontSize = el.FontSize,
                    Foreground = (Brush)new BrushConverter().ConvertFromString(el.ColorHex)!
                };
            }

            // Rotation is about the element's centre and is applied as a render transform, so the
            // Canvas position from X and Y stays the unrotated top-left corner.
            visual.RenderTransformOrigin = new Point(0.5, 0.5);
            visual.RenderTransform = new RotateTransform(el.RotationDegrees);
            Canvas.SetLeft(visual, el.X);
            Canvas.SetTop(visual, el.Y);
            target.Children.Add(visual);
        }
    }

    private static void SaveBitmap(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var fs = new FileStream(path, FileMode.Create);
        encoder.Save(fs);
    }
}
