/*
 * Converts WPF frames to OpenCV BGR matrices and writes the whole sequence LoopCount times into a
 * timestamped .mp4 through OpenCV's VideoWriter. The avc1 codec is tried first, then mp4v. It
 * returns null when there are no frames or neither writer opens, and the matrices are disposed in
 * every case.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace PhotoBoothClient.Services;

/// <summary>
/// Encodes an animated MP4 socials clip from an ordered list of frames using OpenCvSharp,
/// looping 3 times so it plays several seconds. No ffmpeg binaries required.
/// </summary>
public class Mp4EncoderService
{
    private const int LoopCount = 3;

    public string? EncodeMp4(IReadOnlyList<BitmapSource> frames, string outputFolder, string eventId,
                             int frameDelayMs = 120, string? filenameTag = null)
    {
        if (frames.Count == 0) return null;

        Directory.CreateDirectory(outputFolder);
        string tag = filenameTag == null ? "" : filenameTag + "_";
        string outputPath = Path.Combine(outputFolder, $"event_{eventId}_{tag}{System.DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        // Frame rate is 1000 / delay clamped to 1–30: 120 ms gives about 8.33 fps, 20 ms gives 30,
        // and 2000 ms gives 1.
        double fps = System.Math.Max(1, System.Math.Min(30, 1000.0 / frameDelayMs));

        var mats = new List<Mat>();
        foreach (var f in frames) mats.Add(ToBgrMat(f));

        try
        {
            // The first frame fixes the video size. Frames of any other size are skipped in the
            // write loop below.
            var size = new Size(mats[0].Width, mats[0].Height);
            VideoWriter? writer = OpenWriter(outputPath, VideoWriter.FourCC('a', 'v', 'c', '1'), fps, size)
                                  ?? OpenWriter(outputPath, VideoWriter.FourCC('m', 'p', '4', 'v'), fps, size);
            if (writer is null) return null;

            try
            {
                for (int loop = 0; loop < LoopCount; loop++)
                    foreach (var m in mats)
                        if (m.Width == size.Width && m.Height == size.Height)
                            writer.Write(m);
            }
            finally
            {
                // Release finalizes the file before the writer is disposed.
                writer.Release();
                writer.Dispose();
            }
        }
        finally
        {
            foreach (var m in mats) m.Dispose();
        }

        return outputPath;
    }

    private static VideoWriter? OpenWriter(string path, int fourCc, double fps, Size size)
    {
        var writer = new VideoWriter(path, (FourCC)fourCc, fps, size, true);
        if (writer.IsOpened()) return writer;
        // A writer that failed to open is freed here, so callers only ever receive an opened one.
        writer.Release();
        writer.Dispose();
        return null;
    }

    private static Mat ToBgrMat(BitmapSource source)
    {
        // Bgr24 matches the byte layout of a CV_8UC3 Mat.
        BitmapSource src = source.Format == System.Windows.Media.PixelFormats.Bgr24
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgr24, null, 0);

        int w = src.PixelWidth, h = src.PixelHeight;
        // Rows are copied tightly packed straight into the Mat's buffer: 640×480 gives a stride of
        // 1920 and 921,600 bytes.
        int stride = w * 3;
        var mat = new Mat(h, w, MatType.CV_8UC3);
        src.CopyPixels(new System.Windows.Int32Rect(0, 0, w, h), mat.Data, stride * h, stride);
        return mat;
    }
}
