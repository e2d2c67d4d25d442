/*
 * Lists background images from two folders: bundled ones sorted by file name, then custom ones
 * newest first. Ids can be resolved back to paths, and new images are copied into the custom
 * folder under generated ids. Only custom files can be deleted. An id is just the file name, so
 * Resolve checks the bundled folder before the custom one, and a bundled file hides a custom file
 * of the same name.
 */
using System.Globalization;
using System.IO;

namespace PhotoBoothClient.Services;

public record VirtualBackgroundEntry(string Id, string DisplayName, string ImagePath, bool IsBundled);

public class VirtualBackgroundLibraryService
{
    /// <summary>
    /// Matched against the lowercased extension, so ".PNG" also qualifies.
    /// </summary>
    private static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png" };
    private const string AiGeneratedPrefix = "ai-";

    public List<VirtualBackgroundEntry> LoadAll()
    {
        var result = new List<VirtualBackgroundEntry>();

        if (Directory.Exists(AppPaths.BundledVirtualBackgroundsRoot))
        {
            foreach (var path in Directory.GetFiles(AppPaths.BundledVirtualBackgroundsRoot)
                .Where(p => SupportedExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .OrderBy(Path.GetFileName))
            {
                var id = Path.GetFileName(path);
                result.Add(new VirtualBackgroundEntry(id, ToDisplayName(Path.GetFileNameWithoutExtension(path)), path, true));
            }
        }

        if (Directory.Exists(AppPaths.CustomVirtualBackgroundsRoot))
        {
            foreach (var path in Directory.GetFiles(AppPaths.CustomVirtualBackgroundsRoot)
                .Where(p => SupportedExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .OrderByDescending(File.GetCreationTimeUtc))
            {
                var id = Path.GetFileName(path);
                // The display name comes only from the prefix check, which ignores case, so
                // "AI-x.png" also shows as AI Generated.
                var name = id.StartsWith(AiGeneratedPrefix, StringComparison.OrdinalIgnoreCase) ? "AI Generated" : "My Upload";
                result.Add(new VirtualBackgroundEntry(id, name, path, false));
            }
        }

        return result;
    }

    public string? Resolve(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        var bundled = Path.Combine(AppPaths.BundledVirtualBackgroundsRoot, id);
        if (File.Exists(bundled))
            return bundled;

        var custom = Path.Combine(AppPaths.CustomVirtualBackgroundsRoot, id);
        // Returns null when neither folder holds the id.
        return File.Exists(custom) ? custom : null;
    }

    /// <summary>
    /// Copies an image into the custom-backgrounds library and returns its new
    /// library id. AI-generated imports get a recognisable prefix so the
    /// library list can show them as "AI Generated" rather than user uploads.
    /// </summary>
    public string SaveImage(string sourceFilePath, bool isAiGenerated = false)
    {
        Directory.CreateDirectory(AppPaths.CustomVirtualBackgroundsRoot);
        var prefix = isAiGenerated ? AiGeneratedPrefix : "";
        // Keeps the source's own extension after the optional prefix and a new GUID, e.g.
        // "ai-<guid>.png".
        var id = $"{prefix}{Guid.NewGuid()}{Path.GetExtension(sourceFilePath)}";
        File.Copy(sourceFilePath, Path.Combine(AppPaths.CustomVirtualBackgroundsRoot, id), true);
        return id;
    }

    public bool Delete(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return false;

        // Looks only in the custom folder, so a bundled id returns false unless a custom file
        // shares its name.
        var path = Path.Combine(AppPaths.CustomVirtualBackgroundsRoot, id);
        if (!File.Exists(path))
            return false;

        File.Delete(path);
        return true;
    }

    private static string ToDisplayName(string fileNameWithoutExtension)
    {
        // For example, "sunset-beach_2" becomes "Sunset Beach 2".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
            fileNameWithoutExtension.Replace('-', ' ').Replace('_', ' '));
    }
}
