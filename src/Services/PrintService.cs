using System;
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

public class PrintService
{
    private readonly SettingsService _settingsService = new SettingsService();

    /// <summary>
    /// Alternation state is per instance, so a new PrintService always starts on the primary
    /// printer.
    /// </summary>
    private bool _nextPrintUsesSecondary;

    /// <param name="showDialog">
    /// When <c>true</c> (default) the standard Windows print dialog is shown, for manual
    /// admin reprints. Pass <c>false</c> to print silently to the configured default printer
    /// with no dialog – used for automatic after-event printing.
    /// </param>
    public bool PrintImage(string imagePath, bool showDialog = true, bool autoRotate = true)
    {
        // Without ShowDialog the dialog uses the default print queue and ticket, so nothing is
        // shown.
        var printDialog = new PrintDialog();
        if (showDialog)
        {
            if (printDialog.ShowDialog() != true) return false;
        }
        // When showDialog is false, PrintDialog uses the system default printer silently.

        var bitmap = LoadForPrint(imagePath);
        ApplyAutoRotate(printDialog, bitmap, autoRotate);

        var pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
        var image = BuildPrintVisual(bitmap, pageSize);
        printDialog.PrintVisual(image, $"MELROVEL Booth Print - {DateTime.Now:g}");
        return true;
    }

    /// <summary>
    /// Print silently to a specific printer by name (no dialog), with optional multiple copies.
    /// Used for automatic after-event printing.
    /// </summary>
    public void PrintSilently(string imagePath, string printerName, int copies = 1, bool autoRotate = true)
    {
        var printDialog = new PrintDialog();
        // GetPrintQueue throws when the name is unknown. PrintDirect checks that the printer is
        // installed first.
        using var server = new PrintServer();
        using var queue = server.GetPrintQueue(printerName);
        printDialog.PrintQueue = queue;
        queue.Refresh();
        // The user's saved ticket is preferred, so the printer's configured paper and quality
        // settings apply.
        printDialog.PrintTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;

        var bitmap = LoadForPrint(imagePath);
        // Must run after the ticket is set. ApplyAutoRotate does nothing when there is no ticket.
        ApplyAutoRotate(printDialog, bitmap, autoRotate);

        var pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
        var image = BuildPrintVisual(bitmap, pageSize);
        // One job per copy, instead of a ticket copy count, so copies arrive as separate jobs.
        for (int i = 0; i < copies; i++)
            printDialog.PrintVisual(image, $"MELROVEL Booth Print {i + 1}/{copies}");
    }

    /// <summary>Lists installed Windows printer names (for populating the admin printer pickers).</summary>
    public static IEnumerable<string> GetInstalledPrinters()
    {
        using var server = new PrintServer();
        using var queues = server.GetPrintQueues();
        foreach (var queue in queues)
            using (queue) yield return queue.FullName;
    }

    /// <summary>
    /// Matches against queue FullName, ignoring case. Blank names count as not installed.
    /// </summary>
    private static bool IsInstalled(string printerName)
        => !string.IsNullOrWhiteSpace(printerName) &&
           System.Linq.Enumerable.Any(GetInstalledPrinters(), n => string.Equals(n, printerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fully silent direct print to <paramref name="printerName"/> – no dialog at all.
    /// Returns <c>false</c> without printing when that printer is not installed.
    /// </summary>
    public bool PrintDirect(string imagePath, string printerName, int copies = 1, bool autoRotate = true)
    {
        if (!IsInstalled(printerName))
            return false;
        PrintSilently(imagePath, printerName, copies, autoRotate);
        return true;
    }

    /// <summary>
    /// Silent direct print that, when both printers are configured, alternates between them
    /// per print (print #1 → primary, #2 → secondary, #3 → primary, …). Otherwise prints
    /// to the primary printer only. The alternation is kept per instance of this service.
    /// </summary>
    public bool PrintDirectAlternating(string imagePath, string primaryPrinterName, string secondaryPrinterName, bool printToBoth, int copies = 1, bool autoRotate = true)
    {
        // If either printer is missing, the toggle is left alone and the print falls back to the
        // primary only. It returns false if the primary is missing too.
        if (printToBoth && IsInstalled(primaryPrinterName) && IsInstalled(secondaryPrinterName))
        {
            string target = _nextPrintUsesSecondary ? secondaryPrinterName : primaryPrinterName;
            // The toggle flips before printing, so a print that throws still advances the
            // alternation.
            _nextPrintUsesSecondary = !_nextPrintUsesSecondary;
            PrintSilently(imagePath, target, copies, autoRotate);
            return true;
        }

        return PrintDirect(imagePath, primaryPrinterName, copies, autoRotate);
    }

    /// <summary>
    /// Sets the page orientation to landscape for wide images and to portrait otherwise.
    /// </summary>
    private static void ApplyAutoRotate(PrintDialog printDialog, BitmapSource bitmap, bool autoRotate)
    {
        if (!autoRotate || printDialog.PrintTicket == null) return;
        bool wide = bitmap.PixelWidth > bitmap.PixelHeight;
        printDialog.PrintTicket.PageOrientation = wide
            ? PageOrientation.Landscape
            : PageOrientation.Portrait;
    }

    /// <summary>
    /// Prints a test pattern (border frame + center crosshairs) and a
    /// text block reporting the current <paramref name="scalePercent"/> and offsets,
    /// so the operator can visually verify alignment of the live Scale/Offset knobs.
    /// If <paramref name="printerName"/> is configured and installed, it prints silently
    /// with no dialog; otherwise the Windows print dialog is shown as a fallback.
    /// </summary>
    public bool PrintTestPage(string printerName, double scalePercent, double offsetX, double offsetY)
    {
        var printDialog = new PrintDialog();
        // An uninstalled or blank name falls back to the dialog, and cancelling it returns false.
        if (!string.IsNullOrWhiteSpace(printerName) &&
            System.Linq.Enumerable.Any(GetInstalledPrinters(), name => string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase)))
        {
            // The printer ticket is not loaded here, unlike PrintSilently, so the dialog's default
            // ticket is used.
            printDialog.PrintQueue = new PrintServer().GetPrintQueue(printerName);
        }
        else if (printDialog.ShowDialog() != true)
        {
            return false;
        }

        var pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
        var visual = BuildTestPatternVisual(pageSize, scalePercent, offsetX, offsetY);
        printDialog.PrintVisual(visual, "MELROVEL Booth Print Alignment Test");
        return true;
    }

    private BitmapSource LoadForPrint(string imagePath)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file now and releases it, so the file can later be deleted.
        // Freeze makes the bitmap safe to share across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(imagePath);
        bitmap.EndInit();
        bitmap.Freeze();

        // Settings are reloaded on every print, so changes apply without a restart.
        var level = _settingsService.Load().PrintSharpening;
        return level == PrintSharpeningLevel.Off ? bitmap : ApplySharpening(bitmap, level);
    }

    private Image BuildPrintVisual(BitmapSource bitmap, Size pageSize)
    {
        var settings = _settingsService.Load();
        return BuildPrintVisual(bitmap, pageSize, settings.PrintScale, settings.PrintOffsetX, settings.PrintOffsetY);
    }

    private static Image BuildPrintVisual(BitmapSource bitmap, Size pageSize, double scalePercent, double offsetX, double offsetY)
    {
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // Sizes are in device-independent units, 1/96 inch. The image gets a page-shaped box and
        // Uniform fits it inside with letterboxing.
        var (imageSize, x, y) = ComputeAlignedRect(pageSize, scalePercent, offsetX, offsetY);
        image.Measure(imageSize);
        image.Arrange(new Rect(new Point(x, y), imageSize));
        return image;
    }

    /// <summary>
    /// Computes the scaled image size and its top-left page position for a given
    /// scale percent and offset, anchored to the page center. Shared by both the
    /// real print visual and the test pattern so their results stay identical.
    /// </summary>
    private static (Size ImageSize, double X, double Y) ComputeAlignedRect(
        Size pageSize, double scalePercent, double offsetX, double offsetY)
    {
        // Example: a 100% scale on a 400x600 page gives a 400x600 box at (offsetX, offsetY). At
        // 50% it gives 200x300 at (100+offsetX, 150+offsetY).
        double scale = scalePercent / 100.0;
        var imageSize = new Size(pageSize.Width * scale, pageSize.Height * scale);

        double x = (pageSize.Width - imageSize.Width) / 2 + offsetX;
        double y = (pageSize.Height - imageSize.Height) / 2 + offsetY;
        return (imageSize, x, y);
    }

    /// <summary>
    /// Uses the same ComputeAlignedRect as the real print, so the frame marks exactly where the
    /// photo box lands.
    /// </summary>
    private static FrameworkElement BuildTestPatternVisual(Size pageSize, double scalePercent, double offsetX, double offsetY)
    {
        var (imageSize, x, y) = ComputeAlignedRect(pageSize, scalePercent, offsetX, offsetY);
        var width = imageSize.Width;
        var height = imageSize.Height;

        var frame = new Grid
        {
            Width = width,
            Height = height,
            Background = Brushes.White
        };

        frame.Children.Add(new Rectangle
        {
            Stroke = Brushes.Black,
            StrokeThickness = 4,
            Margin = new Thickness(4)
        });

        frame.Children.Add(new Line { X1 = 0, Y1 = height / 2, X2 = width, Y2 = height / 2, Stroke = Brushes.Red, StrokeThickness = 2 });
        frame.Children.Add(new Line { X1 = width / 2, Y1 = 0, X2 = width / 2, Y2 = height, Stroke = Brushes.Red, StrokeThickness = 2 });

        frame.Children.Add(new TextBlock
        {
            Text = $"MELROVEL Booth Alignment Test\nScale {scalePercent:0}%   Offset ({offsetX:0}, {offsetY:0})",
            FontSize = 24,
            Foreground = Brushes.Black,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 40, 0, 0),
            TextAlignment = TextAlignment.Center
        });

        var page = new Canvas
        {
            Width = pageSize.Width,
            Height = pageSize.Height
        };
        Canvas.SetLeft(frame, x);
        Canvas.SetTop(frame, y);
        page.Children.Add(frame);

        // The visual is never shown on screen, so it has to be measured and arranged by hand, or
        // PrintVisual renders nothing.
        page.Measure(pageSize);
        page.Arrange(new Rect(new Point(0, 0), pageSize));
        return page;
    }

    private static BitmapSource ApplySharpening(BitmapSource source, PrintSharpeningLevel level)
    {
        // Levels that are not listed give 0, and the source is returned untouched.
        double amount = level switch
        {
            PrintSharpeningLevel.Low => 0.25,
            PrintSharpeningLevel.Medium => 0.5,
            PrintSharpeningLevel.High => 0.85,
            _ => 0
        };

        if (amount <= 0) return source;

        var src = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);

        int w = src.PixelWidth;
        int h = src.PixelHeight;
        int stride = w * 4;
        var pixels = new byte[h * stride];
        src.CopyPixels(pixels, stride, 0);
        var output = new byte[pixels.Length];

        for (int y = 0; y < h; y++)
        {
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                int i = row + x * 4;
                // Edge pixels are copied as they are, because the 4-neighbour kernel would read
                // past the row or the buffer.
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1)
                {
                    output[i] = pixels[i];
                    output[i + 1] = pixels[i + 1];
                    output[i + 2] = pixels[i + 2];
                    output[i + 3] = pixels[i + 3];
                    continue;
                }

                for (int c = 0; c < 3; c++)
                {
                    int center = pixels[i + c];
                    int neighborSum = pixels[i - 4 + c] + pixels[i + 4 + c] + pixels[i - stride + c] + pixels[i + stride + c];
                    // An unsharp mask: center + amount*(center - mean of the 4 neighbours).
                    // Example: with amount 0.5, center 100 and neighbours averaging 80, the result
                    // is 110. Alpha is kept.
                    double sharpened = center + amount * (center - neighborSum / 4.0);
                    output[i + c] = (byte)Math.Clamp(sharpened, 0, 255);
                }
                output[i + 3] = pixels[i + 3];
            }
        }

        // The result is set to 96 DPI, so the source's own DPI is not carried over.
        var result = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, output, stride);
        result.Freeze();
        return result;
    }
}
