using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PhotoBoothClient.Services;

/// <summary>
/// The WPF part of SharingService, kept apart so the rest compiles without WPF.
/// </summary>
public partial class SharingService
{
    /// <summary>
    /// Frozen, so the image can be built off the UI thread and shown on it.
    /// </summary>
    public static ImageSource BuildQrCodeImage(string url)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(20));
        image.EndInit();
        image.Freeze();
        return image;
    }
}
