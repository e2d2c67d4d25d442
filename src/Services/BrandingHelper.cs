/*
 * Pushes a tenant's branding into a WPF view: the business name into an optional TextBlock, the
 * accent and primary colours into the resource dictionary's brand brushes, and the logo URL into
 * an optional Image. A null tenant changes nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

public static class BrandingHelper
{
    public static void Apply(Tenant? tenant, ResourceDictionary resources, TextBlock? nameText = null, Image? logo = null)
    {
        if (tenant is null) return;

        if (nameText is not null) nameText.Text = tenant.BusinessName;

        try
        {
            // Both brushes share one try, so if the accent hex is good and the primary hex is bad,
            // the new accent brush stays in place.
            resources["BrandAccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tenant.AccentColorHex));
            resources["BrandPrimaryBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tenant.PrimaryColorHex));
        }
        catch { /* malformed hex — keep the host's tokens */ }

        // Only an absolute URI is used; an empty or relative LogoUrl leaves the current image as
        // it is.
        if (logo is not null && !string.IsNullOrEmpty(tenant.LogoUrl) && Uri.TryCreate(tenant.LogoUrl, UriKind.Absolute, out var logoUri))
        {
            try { logo.Source = new BitmapImage(logoUri); }
            catch { /* keep the hardcoded host logo */ }
        }
    }
}
