using System.IO;

namespace PhotoBoothClient.Services;

public static class AppPaths
{
    // Everything the operator accumulated at runtime (user templates, captures,
    // uploaded backgrounds, the offline event queue) lives under LocalAppData --
    // NEVER next to the exe, so replacing the install folder doesn't lose it.
    public static readonly string LocalAppDataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PhotoBooth");

    /// <summary>The currently signed-in tenant's id — the segment between
    /// "Tenants" and the actual data folder so two tenants signing into the same
    /// Windows account can't overwrite each other's captures or pick up each
    /// other's queued uploads.</summary>
    public static string CurrentTenantId { get; set; } = "";

    /// <summary>Every per-tenant path below funnels through here — each is a
    /// per-property getter (not a constant captured once at startup), so all of
    /// them switch to the right <see cref="TenantDataRoot"/> the moment the
    /// operator signs in as a different tenant.</summary>
    public static string TenantDataRoot
    {
        // SafeTenantFolderName falls back to "_signedout" for empty/null itself,
        // so this needs no null check of its own.
        get => Path.Combine(LocalAppDataRoot, "Tenants", SafeTenantFolderName(CurrentTenantId));
    }

    /// <summary>
    /// Characters invalid in file names are dropped rather than replaced, so two ids differing only
    /// in such characters map to the same folder.
    /// </summary>
    private static string SafeTenantFolderName(string tenantId)
    {
        // Empty, null or whitespace-only ids share the "_signedout" folder, so anything written
        // before sign-in never lands in a real tenant's data.
        if (string.IsNullOrWhiteSpace(tenantId)) return "_signedout";
        // Defense in depth against a tenant id ever carrying a path-unsafe char.
        var invalid = Path.GetInvalidFileNameChars();
        string safe = new string(tenantId.Where(c => !invalid.Contains(c)).ToArray());
        // An id made only of invalid characters also ends up in "_signedout" instead of yielding
        // an empty segment that would collapse onto the "Tenants" folder itself.
        return safe.Length == 0 ? "_signedout" : safe;
    }

    /// <summary>
    /// Each of these is re-evaluated on every read, so never cache the returned string across a
    /// sign-in or sign-out.
    /// </summary>
    public static string CustomTemplatesRoot => Path.Combine(TenantDataRoot, "Templates");
    public static string CustomVirtualBackgroundsRoot => Path.Combine(TenantDataRoot, "VirtualBackgrounds");
    public static string AiPortraitsRoot => Path.Combine(TenantDataRoot, "AiPortraits");
    public static string WelcomeScreensRoot => Path.Combine(TenantDataRoot, "WelcomeScreens");
    public static string CustomStickersRoot => Path.Combine(TenantDataRoot, "Stickers");
    public static string LivePreviewIconsRoot => Path.Combine(TenantDataRoot, "LivePreviewIcons");
    public static string AiPortraitReferenceCacheRoot => Path.Combine(TenantDataRoot, "AiPortraitReferences");
    public static string EventsJsonPath => Path.Combine(TenantDataRoot, "events.json");
    public static string OutputRoot => Path.Combine(TenantDataRoot, "Output");
    public static string CapturesRoot => Path.Combine(TenantDataRoot, "Captures");

    // Raw per-shot images, one flat folder.
    public static string RawShotsRoot => Path.Combine(TenantDataRoot, "RawShots");

    // Bundled defaults, shipped alongside the exe — tenants get the same set.
    public static readonly string BundledTemplatesRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Templates");
    /// <summary>
    /// The bundled paths are fixed at type load from the exe folder and do not depend on the
    /// tenant.
    /// </summary>
    public static readonly string BundledModelsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Models");
    public static readonly string BundledVirtualBackgroundsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "VirtualBackgrounds");
    public static readonly string DefaultLogoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Icons", "logo.png");
    public static readonly string DefaultLivePreviewIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Icons", "camera_ready_icon.png");
    // Bundled sticker images.
    public static readonly string BundledStickersRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Stickers");
    // Bundled preview images for AI Portraits prompt cards.
    public static readonly string AiPortraitPreviewsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "AiPortraitPreviews");
    // Bundled default test photo for the AI Portrait "Generate Preview" — a
    // stock image the operator can run before any real session photo exists.
    public static readonly string DefaultAiPortraitTestPhotoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "AiPortraitDefaultTestPhoto", "default-test-photo.jpg");

    // Machine-wide (not Tenants/{id}/).
    public static readonly string CrashLogPath = Path.Combine(LocalAppDataRoot, "crash.log");
    /// <summary>
    /// These queues sit outside the tenant folder, so they are shared by every tenant signed in on
    /// this Windows account.
    /// </summary>
    public static readonly string UploadQueueRoot = Path.Combine(LocalAppDataRoot, "UploadQueue");
    public static readonly string UploadQueueLogPath = Path.Combine(LocalAppDataRoot, "upload-queue.log");
    public static readonly string DeleteQueueRoot = Path.Combine(LocalAppDataRoot, "DeleteQueue");
    public static readonly string DeleteQueueLogPath = Path.Combine(LocalAppDataRoot, "delete-queue.log");
    public static readonly string BackupQueueRoot = Path.Combine(LocalAppDataRoot, "BackupQueue");
    public static readonly string BackupQueueLogPath = Path.Combine(LocalAppDataRoot, "backup-queue.log");
    public static readonly string AiPortraitAutoQueueRoot = Path.Combine(LocalAppDataRoot, "AiPortraitAutoQueue");
    public static readonly string AiPortraitAutoQueueLogPath = Path.Combine(LocalAppDataRoot, "ai-portrait-auto-queue.log");
}
