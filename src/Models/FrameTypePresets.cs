/*
 * Supplies the built-in photo layouts as static PhotoTemplate instances, plus a Custom template
 * with no canvas or slots set here, and a lookup by Id. Each preset's slots are rectangles in
 * canvas pixels inside a fixed canvas size. GetById returns the shared instance held in the static
 * list, so a caller that edits it edits it for every later caller.
 */
using System.Collections.Generic;
using System.Linq;

namespace PhotoBoothClient.Models;

public static class FrameTypePresets
{
    /// <summary>
    /// The slot rectangles leave margins. In strip-3, each 520-pixel slot starts 560 below the
    /// previous one (50, 610, 1170), which leaves a 40-pixel gap. The last slot ends at 1690,
    /// leaving 110 pixels at the bottom of the 1800 canvas.
    /// </summary>
    public static readonly List<PhotoTemplate> All = new()
    {
        new PhotoTemplate
        {
            Id = "single-4x6",
            Name = "Single Photo (4x6)",
            CanvasWidth = 1200,
            CanvasHeight = 1800,
            Slots = new()
            {
                new PhotoSlot { X = 100, Y = 100, Width = 1000, Height = 1400 }
            }
        },
        new PhotoTemplate
        {
            Id = "strip-3",
            Name = "3-Photo Strip (2x6)",
            CanvasWidth = 600,
            CanvasHeight = 1800,
            Slots = new()
            {
                new PhotoSlot { X = 50, Y = 50, Width = 500, Height = 520 },
                new PhotoSlot { X = 50, Y = 610, Width = 500, Height = 520 },
                new PhotoSlot { X = 50, Y = 1170, Width = 500, Height = 520 },
            }
        },
        new PhotoTemplate
        {
            Id = "grid-2x2",
            Name = "2x2 Grid (4x6)",
            CanvasWidth = 1200,
            CanvasHeight = 1800,
            Slots = new()
            {
                new PhotoSlot { X = 60, Y = 60, Width = 530, Height = 700 },
                new PhotoSlot { X = 610, Y = 60, Width = 530, Height = 700 },
                new PhotoSlot { X = 60, Y = 800, Width = 530, Height = 700 },
                new PhotoSlot { X = 610, Y = 800, Width = 530, Height = 700 },
            }
        },
        new PhotoTemplate
        {
            Id = "single-a4",
            Name = "Single Photo (A4)",
            CanvasWidth = 2481,
            CanvasHeight = 3507,
            Slots = new()
            {
                new PhotoSlot { X = 200, Y = 200, Width = 2081, Height = 3107 }
            }
        },
        new PhotoTemplate
        {
            Id = "grid-2x2-a4",
            Name = "2x2 Grid (A4)",
            CanvasWidth = 2481,
            CanvasHeight = 3507,
            Slots = new()
            {
                new PhotoSlot { X = 120, Y = 120, Width = 1090, Height = 1580 },
                new PhotoSlot { X = 1271, Y = 120, Width = 1090, Height = 1580 },
                new PhotoSlot { X = 120, Y = 1807, Width = 1090, Height = 1580 },
                new PhotoSlot { X = 1271, Y = 1807, Width = 1090, Height = 1580 },
            }
        },
    };

    public static readonly PhotoTemplate Custom = new()
    {
        Id = "custom",
        Name = "Custom",
    };

    /// <summary>
    /// Uses First, so an unknown id throws InvalidOperationException instead of returning null.
    /// Custom is not in All, so this lookup can't find it.
    /// </summary>
    public static PhotoTemplate GetById(string id) => All.First(f => f.Id == id);
}
