using System.IO;
using System.Text.Json;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// Reads the photo templates: one folder per template under each root, the folder name being the
/// Id, holding manifest.json (the PhotoTemplate), thumbnail.png and the optional files the
/// manifest names by relative file name. The WPF half that composes pictures is in
/// TemplateService.Compose.cs, so this half also builds without WPF.
/// </summary>
public partial class TemplateService
{
    internal const string ManifestFileName = "manifest.json";
    internal const string ThumbnailFileName = "thumbnail.png";
    private const string OverlayFileName = "overlay.png";
    private const string BackgroundFileName = "background.png";

    // Hand-written (camelCase) manifests load as well as serialized (PascalCase) ones.
    private static readonly JsonSerializerOptions ManifestOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string[] _roots;

    /// <summary>
    /// Roots are searched in the given order (bundled first); a root that does not exist is
    /// simply empty.
    /// </summary>
    public TemplateService(params string[] templateRoots)
    {
        _roots = templateRoots;
    }

    /// <summary>
    /// The templates an event may use: the first template with a given Id wins, so a bundled
    /// one hides a downloaded copy, and the list is capped at the tenant's plan limit.
    /// </summary>
    public List<PhotoTemplate> LoadAvailableTemplates(int maxTemplates)
    {
        var templates = new List<PhotoTemplate>();
        foreach (var root in _roots.Where(Directory.Exists))
        {
            // Oldest folder first, so the cap keeps the templates already in use when a new one is
            // added; the name breaks ties, so the cap always keeps the same templates.
            foreach (var dir in Directory.GetDirectories(root).OrderBy(Directory.GetCreationTimeUtc).ThenBy(d => d, StringComparer.Ordinal))
            {
                var template = LoadFromFolder(dir);
                if (template != null && !templates.Any(t => t.Id == template.Id))
                    templates.Add(template);
            }
        }
        return templates.Take(maxTemplates).ToList();
    }

    /// <summary>
    /// Shot i fills the slots whose PhotoNumber is i+1, and slots may share a number, so the
    /// session takes as many shots as the highest number (0 without slots).
    /// </summary>
    public static int RequiredShotCount(PhotoTemplate template)
    {
        return template.Slots.Select(s => s.PhotoNumber).DefaultIfEmpty(0).Max();
    }

    private static PhotoTemplate? LoadFromFolder(string dir)
    {
        var manifestPath = Path.Combine(dir, ManifestFileName);
        var thumbnailPath = Path.Combine(dir, ThumbnailFileName);
        // Every picker loads the thumbnail and throws without it, so such a folder is skipped.
        if (!File.Exists(manifestPath) || !File.Exists(thumbnailPath)) return null;

        PhotoTemplate? template;
        try
        {
            template = JsonSerializer.Deserialize<PhotoTemplate>(File.ReadAllText(manifestPath), ManifestOptions);
        }
        catch
        {
            return null;
        }

        if (template is null) return null;
        // Id and paths always come from the folder, never from the manifest: stored absolute
        // paths go stale once the folder is synced to another machine or tenant.
        template.Id = Path.GetFileName(dir);
        template.ThumbnailPath = thumbnailPath;
        template.OverlayPngPath = Path.Combine(dir, OverlayFileName);
        template.BackgroundPngPath = Path.Combine(dir, BackgroundFileName);
        // Normalised once here, because the composing methods run on worker threads and must
        // not change the template.
        PhotoSlotNumbering.EnsureNumbered(template);
        template.EnsureLayerOrderSynced();
        return template;
    }
}
