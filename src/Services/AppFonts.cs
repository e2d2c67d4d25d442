using System.Windows.Media;

namespace PhotoBoothClient.Services;

public static class AppFonts
{
    /// <summary>
    /// These names must match each font's internal family name, since Resolve looks them up as
    /// "./#Name" inside the fonts folder.
    /// </summary>
    public static readonly string[] BundledFontNames = { "Dancing Script", "Great Vibes", "Pacifico", "Sacramento", "Caveat" };

    /// <summary>
    /// The trailing separator makes this a folder URI; without it the relative "./#Name" would
    /// resolve against the parent directory.
    /// </summary>
    private static readonly Uri FontsFolder =
        new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts") + System.IO.Path.DirectorySeparatorChar);
    private static readonly HashSet<string> BundledSet = new(BundledFontNames, StringComparer.OrdinalIgnoreCase);

    /// <summary>Bundled script fonts live in Assets/Fonts and resolve via a
    /// folder-based FontFamily; everything else (system fonts) uses the plain
    /// name so the same name from the font picker renders here.</summary>
    public static FontFamily Resolve(string name)
    {
        // The lookup ignores case, so "pacifico" still resolves to the bundled folder font.
        return BundledSet.Contains(name) ? new FontFamily(FontsFolder, "./#" + name) : new FontFamily(name);
    }
}
