using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media.Imaging;

namespace PhotoBoothClient.Services;

/// <summary>
/// Uploads + serves the per-event AI Portrait reference images, one per slot.
/// Uploads are re-encoded through WPF as a size-capped JPEG. The local disk
/// mirror lets a cached copy be used without another download.
/// </summary>
public class AiPortraitReferenceImageService
{
    /// <summary>
    /// Slot names become the last segment of both the API route and the cache file name, so they
    /// must stay path- and URL-safe as they are; the slot is not escaped like the event id.
    /// </summary>
    public const string SlotSubject = "subject";
    public const string SlotScene = "scene"; // background / color reference
    public const string SlotStyle = "style";
    public const string SlotLogo = "logo";

    private readonly AuthService _authService;

    public AiPortraitReferenceImageService(AuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Each call builds a fresh client carrying whatever token is current at that moment, so a
    /// sign-in as another tenant takes effect on the next request without re-creating this service.
    /// </summary>
    private HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = timeout ?? TimeSpan.FromSeconds(60) };
        if (_authService.CurrentToken != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);
        }
        return client;
    }

    // One folder per event, one file per slot.
    private static string CachePath(string eventId, string slot) =>
        Path.Combine(AppPaths.AiPortraitReferenceCacheRoot, eventId, slot + ".jpg");

    public async Task UploadAsync(string eventId, string slot, string sourceImagePath)
    {
        // Re-encoding happens before any network call, so an unreadable or non-image source throws
        // here and nothing is uploaded or cached.
        byte[] jpegBytes = ReencodeCapped(sourceImagePath, maxDimension: 1024, quality: 85);

        using var http = CreateClient();
        using var content = new ByteArrayContent(jpegBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        (await http.PostAsync($"/api/events/{Uri.EscapeDataString(eventId)}/ai-portrait-reference/{slot}", content)).EnsureSuccessStatusCode();

        // Mirror the freshly uploaded image into the local cache.
        string cachePath = CachePath(eventId, slot);
        // The cache is only written after the server accepted the upload, so a failed POST never
        // leaves a local copy the server doesn't have.
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        await File.WriteAllBytesAsync(cachePath, jpegBytes);
    }

    /// <summary>
    /// Returns the local cached path, downloading it if missing. Null on any
    /// failure.
    /// </summary>
    public async Task<string?> DownloadIfMissingAsync(string eventId, string slot)
    {
        string cachePath = CachePath(eventId, slot);
        // Any existing file counts as current; a newer upload from another machine is not picked
        // up until this copy is deleted.
        if (File.Exists(cachePath)) return cachePath;

        try
        {
            using var http = CreateClient();
            var response = await http.GetAsync($"/api/events/{Uri.EscapeDataString(eventId)}/ai-portrait-reference/{slot}");
            // A 404 or any other non-success status is reported as null, the same as a network
            // failure, so callers cannot tell "no image" from "unreachable".
            if (!response.IsSuccessStatusCode) return null;

            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            await File.WriteAllBytesAsync(cachePath, bytes);
            return cachePath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes BOTH the uploaded reference image (via the API) and the local
    /// cached copy. Best-effort throughout: a failed API delete still clears
    /// the local copy, and this never throws.
    /// </summary>
    public async Task DeleteAsync(string eventId, string slot)
    {
        try
        {
            using var http = CreateClient();
            await http.DeleteAsync($"/api/events/{Uri.EscapeDataString(eventId)}/ai-portrait-reference/{slot}");
        }
        catch { }

        // The local delete runs even when the API call threw, per the summary; a non-success
        // status from the API is also ignored.
        string cachePath = CachePath(eventId, slot);
        try
        {
            if (File.Exists(cachePath)) File.Delete(cachePath);
        }
        catch { }
    }

    // Decode through WPF, scale down so the longer side is at most
    // maxDimension, and re-encode as JPEG.
    private static byte[] ReencodeCapped(string sourceImagePath, int maxDimension, int quality)
    {
        using var input = File.OpenRead(sourceImagePath);
        BitmapSource source = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        // Example: a 4000x3000 photo gives scale 1024/4000 = 0.256, so 1024x768; an image already
        // at or under 1024 on its longer side is re-encoded at its own size.
        int longer = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longer > maxDimension)
        {
            double scale = (double)maxDimension / longer;
            source = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(source));

        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
