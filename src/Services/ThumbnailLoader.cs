/*
 * Decodes an image file into a frozen BitmapImage, optionally skipping the WPF image cache so that
 * a changed file is read again.
 */
using System.Windows.Media.Imaging;

namespace PhotoBoothClient.Services;

public static class ThumbnailLoader
{
    public static BitmapImage Load(string path, bool ignoreCache = false)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (ignoreCache)
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = new Uri(path);
        image.EndInit();
        // Freezing lets other threads use the image.
        image.Freeze();
        return image;
    }
}
