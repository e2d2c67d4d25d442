/*
 * A manual angle takes precedence over metadata. Both paths end in EnsureFrozen, which copies any
 * unfrozen result into a new 96-DPI Bgra32 bitmap.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoBoothClient.Services;

/// <summary>
/// Applies the manual rotation or, when there is none, the EXIF orientation of a
/// frame, and returns a frozen Bgra32 copy of the result.
/// </summary>
public static class ImageOrientationHelper
{
    public static BitmapSource ApplyOrientation(BitmapFrame frame, int manualRotationDegrees = 0)
    {
        BitmapSource result = manualRotationDegrees != 0
            ? ApplyManualRotation(frame, manualRotationDegrees)
            : ApplyExifOrientation(frame);

        return EnsureFrozen(result);
    }

    private static BitmapSource ApplyExifOrientation(BitmapFrame frame)
    {
        ushort? orientation = null;
        try
        {
            // Any metadata error leaves orientation null, which maps to no rotation.
            orientation = (frame.Metadata as BitmapMetadata)?.GetQuery("System.Photo.Orientation") as ushort?;
        }
        catch { }

        // Only the EXIF pure rotations are handled: 6 is 90°, 3 is 180° and 8 is 270°. Mirrored
        // values fall to 0.
        var degrees = orientation switch
        {
            6 => 90,
            3 => 180,
            8 => 270,
            _ => 0
        };

        return degrees != 0
            ? ApplyManualRotation(frame, degrees)
            : frame;
    }

    private static BitmapSource ApplyManualRotation(BitmapSource source, int degrees)
    {
        // Maps any int into 0..359. For example, -90 gives 270 and 450 gives 90.
        var normalized = ((degrees % 360) + 360) % 360;
        if (normalized == 0)
            return source;

        return new TransformedBitmap(source, new RotateTransform(normalized));
    }

    public static BitmapSource EnsureFrozen(BitmapSource source)
    {
        // A frozen source comes back unchanged, keeping its own format and DPI.
        if (source.IsFrozen)
            return source;

        var prepared = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        // Four bytes per pixel with tightly packed rows: 1000×750 needs a stride of 4000 bytes.
        var stride = prepared.PixelWidth * 4;
        var pixels = new byte[stride * prepared.PixelHeight];
        prepared.CopyPixels(pixels, stride, 0);

        var frozen = BitmapSource.Create(
            prepared.PixelWidth, prepared.PixelHeight,
            96, 96,
            PixelFormats.Bgra32, null, pixels, stride);
        frozen.Freeze();
        return frozen;
    }
}
