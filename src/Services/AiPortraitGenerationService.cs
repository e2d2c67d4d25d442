using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoBoothClient.Services;

/// <summary>
/// Calls POST /api/ai-portrait/generate with a multipart form: the prompt, the photo and any
/// resolved parameter-slot reference images.
///
/// `testPreview` adds the test-mode fields (event id, display name and the optional
/// `*PreviewFileName` values) so the server handles the request as a test preview.
/// Returns the path of a temp file holding the generated image on success and throws
/// AiPortraitGenerationException on failure, so the workflow can surface the server's error message.
/// </summary>
public class AiPortraitGenerationService
{
    private readonly AuthService _authService;

    public AiPortraitGenerationService(AuthService authService)
    {
        _authService = authService;
    }

    public async Task<AiPortraitGenerationResult> GenerateAsync(
        string sourceImagePath,
        string prompt,
        IReadOnlyDictionary<string, string>? referenceImagePaths = null,
        CancellationToken cancellationToken = default,
        AiPortraitTestPreviewInfo? testPreview = null)
    {
        // 120s matches the timeout message surfaced below. Cancel still preempts this promptly.
        using var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(120) };
        // The token is read once, when the client is built. With no token, the request goes out
        // without an Authorization header.
        if (_authService.CurrentToken is not null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(prompt), "prompt");

        // Test-mode fields.
        if (testPreview is not null)
        {
            // EventId and DisplayName are always sent in test mode. The preview file names are
            // sent only when set, so the server sees an absent field rather than an empty value.
            form.Add(new StringContent(testPreview.EventId), "testPreviewEventId");
            form.Add(new StringContent(testPreview.DisplayName), "testPreviewDisplayName");
            if (testPreview.PortraitPreviewFileName is not null) form.Add(new StringContent(testPreview.PortraitPreviewFileName), "testPreviewPortraitPreviewFileName");
            if (testPreview.ArtPreviewFileName is not null) form.Add(new StringContent(testPreview.ArtPreviewFileName), "testPreviewArtPreviewFileName");
        }

        // The whole file is read into memory, and this read sits outside the try below. A missing
        // or unreadable photo therefore surfaces as an IO exception, not
        // AiPortraitGenerationException, and no request is sent.
        var photo = new ByteArrayContent(await File.ReadAllBytesAsync(sourceImagePath, cancellationToken));
        photo.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        form.Add(photo, "photo", "photo.jpg");

        if (referenceImagePaths is not null)
        {
            foreach (var (slot, referencePath) in referenceImagePaths)
            {
                var content = new ByteArrayContent(await File.ReadAllBytesAsync(referencePath, cancellationToken));
                content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                // Each slot key is used as both the form field name and the file name. For
                // example, slot "background" goes up as field "background" with file
                // "background.jpg".
                form.Add(content, slot, $"{slot}.jpg");
            }
        }

        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync("/api/ai-portrait/generate", form, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The user's own cancel - let the caller's normal cancellation path handle it.
            throw;
        }
        catch (OperationCanceledException)
        {
            // No caller cancel involved, so this is the 120s client timeout.
            throw new AiPortraitGenerationException(
                "The AI portrait service is taking longer than usual to respond (over 2 minutes). It may be under heavy load right now - please try again in a moment.");
        }
        catch (Exception ex)
        {
            // Any other send failure, such as DNS or a refused connection, is wrapped so the
            // workflow shows one kind of error.
            throw new AiPortraitGenerationException($"Couldn't reach the server: {ex.Message}");
        }

        if (!response.IsSuccessStatusCode)
        {
            // The server's message is preferred, with the status code as a fallback, e.g. "Image
            // transformation failed (502).". The server's error code travels separately as the
            // second argument.
            GenerateErrorResponse? error = null;
            try
            {
                error = await response.Content.ReadFromJsonAsync<GenerateErrorResponse>(cancellationToken);
            }
            catch (JsonException)
            {
                // An empty, HTML or plain-text body (e.g. from a proxy) leaves only the fallback.
            }
            throw new AiPortraitGenerationException(error?.Message ?? $"Image transformation failed ({(int)response.StatusCode}).", error?.Error);
        }

        var result = await response.Content.ReadFromJsonAsync<GenerateSuccessResponse>(cancellationToken);
        // This covers a null body as well as a missing or empty imageBase64. Either way, no temp
        // file is written.
        if (string.IsNullOrEmpty(result?.ImageBase64))
            throw new AiPortraitGenerationException("Image transformation returned no image.");

        // Write to a temp file instead of handing back base64; the caller owns cleanup.
        var pngBytes = Convert.FromBase64String(result.ImageBase64);
        // A fresh GUID per call keeps concurrent or repeated generations from overwriting each
        // other's output.
        var tempPath = Path.Combine(Path.GetTempPath(), $"ai-portrait-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(tempPath, pngBytes, cancellationToken);

        // The temp file is not deleted here. Whoever receives this result is responsible for
        // removing it.
        return new AiPortraitGenerationResult(tempPath, result.GenerationsUsed, result.CreditBalancePhp);
    }

    /// <summary>
    /// Fields absent from the JSON bind to defaults, e.g. GenerationsUsed becomes 0, rather than
    /// failing deserialization.
    /// </summary>
    private record GenerateSuccessResponse(
        [property: JsonPropertyName("imageBase64")] string ImageBase64,
        [property: JsonPropertyName("generationsUsed")] int GenerationsUsed,
        [property: JsonPropertyName("creditBalancePhp")] decimal CreditBalancePhp);

    private record GenerateErrorResponse(
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("error")] string? Error);

    // ------------------------------------------------------------------
    // Read-only fetch of the test-mode previews from
    // GET /api/ai-portrait-test-generations.
    // ------------------------------------------------------------------

    private record TestGenerationHistoryDto(
        [property: JsonPropertyName("generationId")] string GenerationId,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("prompt")] string Prompt,
        [property: JsonPropertyName("portraitPreviewFileName")] string? PortraitPreviewFileName,
        [property: JsonPropertyName("artPreviewFileName")] string? ArtPreviewFileName,
        [property: JsonPropertyName("amountPhp")] decimal AmountPhp,
        [property: JsonPropertyName("createdUtc")] DateTime CreatedUtc,
        [property: JsonPropertyName("eventLabel")] string EventLabel);

    public async Task<List<AiPortraitTestGenerationHistoryItem>> GetTestGenerationHistoryAsync()
    {
        try
        {
            // This uses a shorter 30s limit than generation. The catch below turns a timeout here
            // into an empty list.
            using var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
            if (_authService.CurrentToken is not null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);

            var response = await http.GetAsync("/api/ai-portrait-test-generations");
            // Any failure, whether a bad status, malformed JSON or a network error, yields an
            // empty list. Callers cannot tell "no previews" from "fetch failed".
            if (!response.IsSuccessStatusCode) return new List<AiPortraitTestGenerationHistoryItem>();

            var list = await response.Content.ReadFromJsonAsync<List<TestGenerationHistoryDto>>();

            // A JSON body of literal null also ends up as an empty list.
            return list?.Select(d => new AiPortraitTestGenerationHistoryItem(
                d.GenerationId, d.DisplayName, d.Prompt, d.PortraitPreviewFileName, d.ArtPreviewFileName, d.AmountPhp, d.CreatedUtc, d.EventLabel))
                .ToList() ?? new List<AiPortraitTestGenerationHistoryItem>();
        }
        catch
        {
            return new List<AiPortraitTestGenerationHistoryItem>();
        }
    }

    /// <summary>
    /// Downloads one test-mode preview's image to a temp file; returns null on any failure so the
    /// caller can fall back to its own placeholder.
    /// </summary>
    public async Task<string?> DownloadTestGenerationThumbnailAsync(string generationId)
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
            if (_authService.CurrentToken is not null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);

            // Escaping keeps an id containing "/" or "?" inside a single path segment.
            var response = await http.GetAsync($"/api/ai-portrait-test-generations/{Uri.EscapeDataString(generationId)}/image");
            if (!response.IsSuccessStatusCode) return null;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The file name is derived from the generation id, so downloading the same preview
            // again overwrites the earlier file instead of adding a new one.
            var tempPath = Path.Combine(Path.GetTempPath(), $"ai-portrait-history-{generationId}.jpg");
            await File.WriteAllBytesAsync(tempPath, bytes);
            return tempPath;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // "Free to use" combos - same auth/failure plumbing as above (both
    // fail quietly - empty list / null).
    // ------------------------------------------------------------------

    private record FreeToUseComboDto(
        [property: JsonPropertyName("comboHash")] string ComboHash,
        [property: JsonPropertyName("comboDisplayName")] string ComboDisplayName,
        [property: JsonPropertyName("portraitPreviewFileName")] string? PortraitPreviewFileName,
        [property: JsonPropertyName("artPreviewFileName")] string? ArtPreviewFileName,
        [property: JsonPropertyName("createdUtc")] DateTime CreatedUtc);

    public async Task<List<AiPortraitFreeToUseCombo>> GetFreeToUseCombosAsync()
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
            if (_authService.CurrentToken is not null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);

            var response = await http.GetAsync("/api/ai-portrait/free-to-use");
            if (!response.IsSuccessStatusCode) return new List<AiPortraitFreeToUseCombo>();

            var list = await response.Content.ReadFromJsonAsync<List<FreeToUseComboDto>>();
            return list?.Select(d => new AiPortraitFreeToUseCombo(d.ComboHash, d.ComboDisplayName, d.PortraitPreviewFileName, d.ArtPreviewFileName, d.CreatedUtc)).ToList()
                ?? new List<AiPortraitFreeToUseCombo>();
        }
        catch
        {
            return new List<AiPortraitFreeToUseCombo>();
        }
    }

    /// <summary>
    /// Downloads one Free-to-use image to a temp file; returns null on any failure so the caller
    /// can fall back to its own placeholder.
    /// </summary>
    public async Task<string?> DownloadFreeToUseImageAsync(string comboHash)
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
            if (_authService.CurrentToken is not null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);

            var response = await http.GetAsync($"/api/ai-portrait/free-to-use/{Uri.EscapeDataString(comboHash)}/image");
            if (!response.IsSuccessStatusCode) return null;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Unlike test previews, every download gets a new GUID-named file, so repeated
            // downloads of one combo leave separate copies.
            var tempPath = Path.Combine(Path.GetTempPath(), $"ai-portrait-free-{Guid.NewGuid():N}.jpg");
            await File.WriteAllBytesAsync(tempPath, bytes);
            return tempPath;
        }
        catch
        {
            return null;
        }
    }
}
