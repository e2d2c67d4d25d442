/*
 * Holds the device's camera, screen-layout, printing, print-limit, exposure and backup preferences
 * as plain settable properties. Property initializers set the defaults, so a new instance already
 * has live-view mirroring, autofocus, auto-rotate and the print button on, thumbnails at the
 * bottom and action buttons on the right.
 */
namespace PhotoBoothClient.Models;

public class AppSettings
{
    public bool AutoDetectCamera { get; set; } = true;
    public CameraKind CameraKind { get; set; }
    public string? SelectedCameraPortName { get; set; }
    public string? SelectedCameraDescription { get; set; }
    public bool MirrorLiveView { get; set; } = true;
    public bool AutoFocusBeforeCapture { get; set; } = true;
    public ScreenOrientation ScreenOrientation { get; set; }
    public bool OverlayThumbnailsOnLiveView { get; set; }
    public bool StickerShotThumbnailsAtBottom { get; set; }
    public ThumbnailPosition ThumbnailPosition { get; set; } = ThumbnailPosition.Bottom;
    /// <summary>Where the Retake / Settings / Print action row renders on the Result/Processing screen (Left, Right, Top, or Bottom).</summary>
    public ThumbnailPosition ResultActionButtonsPosition { get; set; } = ThumbnailPosition.Right;
    public string? PrinterName { get; set; }
    public double PrintScale { get; set; } = 100;
    public bool ShowPrintButtonEnabled { get; set; } = true;
    public bool AutoRotateToFit { get; set; } = true;

    public string? SecondaryPrinterName { get; set; }
    public string? AiPortraitPrinterName { get; set; }
    public double PrintOffsetX { get; set; }
    public double PrintOffsetY { get; set; }
    public PrintSharpeningLevel PrintSharpening { get; set; }
    public bool AutoPrintEnabled { get; set; }
    public bool PrintToBothPrinters { get; set; }
    /// <summary>
    /// The three limits below only carry numbers. A new instance starts with the limit switched
    /// off, 100 prints per event, and 1 per session and per window.
    /// </summary>
    public bool PrintLimitEnabled { get; set; }
    public int MaxPrintsPerEvent { get; set; } = 100;
    public int MaxPrintsPerSession { get; set; } = 1;
    public int PrintWindowMax { get; set; } = 1;

    /// <summary>
    /// Each preferred exposure value is nullable, so null records that no preference was stored,
    /// which is distinct from a stored zero.
    /// </summary>
    public uint? PreferredTv { get; set; }
    public uint? PreferredAv { get; set; }
    public uint? PreferredIso { get; set; }
    public uint? PreferredWhiteBalance { get; set; }

    public bool BackupEnabled { get; set; }
    public string? BackupDestinationPath { get; set; }
}
