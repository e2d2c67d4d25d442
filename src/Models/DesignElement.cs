/*
 * Describes one placed element on a design canvas, such as text, an image or a sticker, with its
 * position, size, rotation, font, colour, visibility and lock flags. A new element gets a GUID Id
 * and a 200 by 80 size.
 */
using System;

namespace PhotoBoothClient.Models;

public class DesignElement : IResizableRect
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DesignElementType Type { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 80;
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 36;
    public string ColorHex { get; set; } = "#FFFFFF";
    public double RotationDegrees { get; set; }
    public string? ImageFileName { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsBackground { get; set; }
    public string? CustomName { get; set; }
}
