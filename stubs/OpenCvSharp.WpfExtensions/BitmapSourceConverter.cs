// STAND-IN for the OpenCvSharp4.WpfExtensions package (not served by the registry): the two
// members the booth calls, BitmapSourceConverter.ToMat (FaceDetectionService) and the extension
// Mat.ToBitmapSource (WebcamCameraProvider), copying 8-bit pixels between WPF bitmaps and Mats.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    /// <summary>
    /// Copies the bitmap's pixels into a new Mat: Gray8 gives one channel, Bgr24 three, and
    /// Bgra32/Pbgra32/Bgr32 four (B, G, R, A/unused). Other formats are converted to Bgra32 first.
    /// </summary>
    public static Mat ToMat(this BitmapSource source)
    {
        int channels;
        if (source.Format == PixelFormats.Gray8) channels = 1;
        else if (source.Format == PixelFormats.Bgr24) channels = 3;
        else if (source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32 || source.Format == PixelFormats.Bgr32) channels = 4;
        else
        {
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            channels = 4;
        }

        var mat = new Mat(source.PixelHeight, source.PixelWidth, MatType.CV_8UC(channels));
        var stride = (int)mat.Step();
        source.CopyPixels(Int32Rect.Empty, mat.Data, stride * mat.Rows, stride);
        return mat;
    }

    /// <summary>
    /// Copies an 8-bit Mat into a new bitmap: one channel gives Gray8, three Bgr24, four Bgra32.
    /// </summary>
    public static BitmapSource ToBitmapSource(this Mat mat)
    {
        if (mat.Depth() != MatType.CV_8U)
            throw new ArgumentException("Only 8-bit Mats are supported.", nameof(mat));
        var format = mat.Channels() switch
        {
            1 => PixelFormats.Gray8,
            3 => PixelFormats.Bgr24,
            4 => PixelFormats.Bgra32,
            _ => throw new ArgumentException($"{mat.Channels()}-channel Mats are not supported.", nameof(mat)),
        };

        // A sub-region's rows are not contiguous, so it is copied into a continuous Mat first.
        using var continuous = mat.IsContinuous() ? null : mat.Clone();
        var src = continuous ?? mat;
        var stride = (int)src.Step();
        return BitmapSource.Create(src.Cols, src.Rows, 96, 96, format, null, src.Data, stride * src.Rows, stride);
    }
}
