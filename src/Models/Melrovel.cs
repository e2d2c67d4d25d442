/*
 * Shared option enums for booth display, camera, print and design settings, plus the
 * IResizableRect contract that PhotoSlot implements to expose its position and size.
 */
using System.Text.Json;

namespace PhotoBoothClient.Models;

public enum ChromaKeyColor { Green, Blue }

public enum PreviewMode { Photo, Gif, AiPortrait }
public enum ScreenOrientation { Landscape, Portrait }
public enum CameraKind { Canon, Webcam }

public enum ThumbnailPosition { Left, Right, Top, Bottom }

public enum PrintSharpeningLevel { Off, Low, Medium, High }
public enum DesignElementType { Text, Sticker, Image }
/// <summary>
/// All four members are doubles, which matches the X, Y, Width and Height properties on PhotoSlot.
/// </summary>
public interface IResizableRect
{
    double X { get; set; }
    double Y { get; set; }
    double Width { get; set; }
    double Height { get; set; }
}

public enum AiPortraitStyleRule
{
    EnforceSamePreset,
    GuestChoosesOwnStyle,
}

public enum AiPortraitDeliveryRule
{
    DigitalOnly,
    AllowPrinting,
}
