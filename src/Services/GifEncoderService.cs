/*
 * Turns a list of WPF bitmaps into an endlessly looping animated GIF on disk. Each frame is shrunk
 * if it is too wide, converted to an ImageSharp image and appended to the first image, which ends
 * up holding every frame. It is then saved with one global color table. All frames get the same
 * delay.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace PhotoBoothClient.Services;

public class GifEncoderService
{
    public const int MaxFrameWidth = 1400;

    public string EncodeGif(IReadOnlyList<BitmapSource> frames, string outputFolder, string eventId,
        int frameDelayMs = 120, string? filenameTag = null)
    {
        if (frames.Count == 0)
            throw new ArgumentException("At least one frame is required.", nameof(frames));

        Directory.CreateDirectory(outputFolder);

        // GIF delays are in hundredths of a second. So 120 ms gives 12, 125 ms truncates to 12,
        // and anything under 20 ms is raised to 2.
        var delayCentiseconds = Math.Max(2, frameDelayMs / 10);

        using var first = ToImageSharp(frames[0]);
        first.Metadata.GetGifMetadata().RepeatCount = 0; // 0 = loop forever
        first.Frames.RootFrame.Metadata.GetFormatMetadata(GifFormat.Instance)
            .FrameDelay = delayCentiseconds;

        for (var i = 1; i < frames.Count; i++)
        {
            using var next = ToImageSharp(frames[i]);
            next.Frames.RootFrame.Metadata.GetFormatMetadata(GifFormat.Instance)
                .FrameDelay = delayCentiseconds;
            // AddFrame clones the frame into first's collection, so next can be disposed when this
            // iteration ends.
            first.Frames.AddFrame(next.Frames.RootFrame);
        }

        var tag = filenameTag == null ? "" : filenameTag + "_";
        // Example: event_42_booth_yyyyMMdd_HHmmss.gif. With no tag, the tag and its underscore are
        // left out.
        var filePath = Path.Combine(outputFolder, $"event_{eventId}_{tag}{DateTime.Now:yyyyMMdd_HHmmss}.gif");
        first.Save(filePath, new GifEncoder { ColorTableMode = GifColorTableMode.Global });
        return filePath;
    }

    private static Image<Rgba32> ToImageSharp(BitmapSource source)
    {
        BitmapSource working = source;
        if (source.PixelWidth > MaxFrameWidth)
        {
            // Uniform scaling keeps the aspect ratio. A 2800-pixel-wide frame gets 0.5 on both
            // axes.
            var scale = (double)MaxFrameWidth / source.PixelWidth;
            working = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        }

        // A lossless PNG round-trip gives ImageSharp an encoded stream to decode. The position is
        // rewound so Load reads from the start.
        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(working));
        encoder.Save(stream);
        stream.Position = 0;

        return Image.Load<Rgba32>(stream);
    }
}
