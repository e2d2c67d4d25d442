/*
 * Decodes a GIF file into fully composed frames plus per-frame delays in milliseconds, returned as
 * index-aligned arrays. A decoded frame can be a smaller patch placed at an offset. So each patch
 * is drawn over the previous composed result, and the rendered bitmap becomes both the output
 * frame and the canvas for the next patch.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoBoothClient.Services;

public static class GifPlaybackService
{
    public static (BitmapSource[] frames, int[] delaysMs) LoadFrames(string gifPath)
    {
        // OnLoad reads all image data at construction instead of on demand.
        var decoder = new GifBitmapDecoder(new Uri(gifPath), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var logicalWidth = decoder.Frames[0].PixelWidth;
        var logicalHeight = decoder.Frames[0].PixelHeight;

        BitmapSource canvas = new RenderTargetBitmap(logicalWidth, logicalHeight, 96, 96, PixelFormats.Pbgra32);
        var composed = new List<BitmapSource>(decoder.Frames.Count);
        var delays = new List<int>(decoder.Frames.Count);

        foreach (var frame in decoder.Frames)
        {
            var (left, top) = GetFrameOffset(frame);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The previous canvas is drawn first so pixels outside the current patch are kept,
                // and each patch stacks on those before it.
                dc.DrawImage(canvas, new Rect(0, 0, logicalWidth, logicalHeight));
                dc.DrawImage(frame, new Rect(left, top, frame.PixelWidth, frame.PixelHeight));
            }

            var target = new RenderTargetBitmap(logicalWidth, logicalHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            // Freezing makes the bitmap immutable and shareable across threads before it is reused
            // as the next canvas.
            target.Freeze();
            canvas = target;

            composed.Add(canvas);
            delays.Add(GetFrameDelayMs(frame));
        }

        return (composed.ToArray(), delays.ToArray());
    }

    private static (int left, int top) GetFrameOffset(BitmapFrame frame)
    {
        if (frame.Metadata is BitmapMetadata meta)
        {
            try
            {
                var left = meta.GetQuery("/imgdesc/Left");
                var top = meta.GetQuery("/imgdesc/Top");
                // Non-ushort results or a query exception fall back to offset (0, 0).
                if (left is ushort l && top is ushort t)
                    return (l, t);
            }
            catch { }
        }
        return (0, 0);
    }

    private static int GetFrameDelayMs(BitmapFrame frame)
    {
        if (frame.Metadata is BitmapMetadata meta)
        {
            try
            {
                var delay = meta.GetQuery("/grctlext/Delay");
                // A stored 2 (20 ms) becomes 30 ms and 5 becomes 50 ms. A missing delay gives 100
                // ms.
                if (delay is ushort centiseconds)
                    return Math.Max(centiseconds * 10, 30);
            }
            catch { }
        }
        return 100;
    }
}
