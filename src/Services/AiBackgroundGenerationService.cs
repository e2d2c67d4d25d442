/*
 * Sends a text prompt to the server's background-generation endpoint and writes the returned image
 * to a PNG in the temp folder. A new HttpClient is built for each call and carries the signed-in
 * user's token from AuthService when there is one. Unreachable server, error status and empty
 * image all surface as AiBackgroundGenerationException, so callers can catch one type.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoBoothClient.Services;

/// <summary>
/// Calls the server's AI background generation endpoint and saves the generated image to a local
/// temp file.
/// </summary>
public class AiBackgroundGenerationService
{
    private readonly AuthService _authService;

    public AiBackgroundGenerationService(AuthService authService)
    {
        _authService = authService;
    }

    /// <returns>The path of the saved temp file. Caller owns it.</returns>
    public async Task<string> GenerateAsync(string prompt)
    {
        // The 120-second limit covers the whole request. When it runs out, the resulting
        // cancellation lands in the catch below and is reported like a connection error.
        using var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(120) };

        if (_authService.CurrentToken is not null)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);
        }

        HttpResponseMessage response;
        try
        {
            // The anonymous object becomes a JSON body with a single prompt field.
            response = await http.PostAsJsonAsync("/api/ai-background/generate", new { prompt });
        }
        catch (Exception ex)
        {
            throw new AiBackgroundGenerationException($"Couldn't reach the server: {ex.Message}");
        }

        if (!response.IsSuccessStatusCode)
        {
            GenerateErrorResponse? error = null;
            try
            {
                error = await response.Content.ReadFromJsonAsync<GenerateErrorResponse>();
            }
            catch (JsonException)
            {
                // An empty, HTML or plain-text body (e.g. from a proxy) leaves only the fallback.
            }
            // The server's own message wins. Otherwise the status code is shown: a 502 with an
            // HTML body gives "Image generation failed (502)."
            throw new AiBackgroundGenerationException(
                error?.Message ?? $"Image generation failed ({(int)response.StatusCode}).");
        }

        var body = await response.Content.ReadFromJsonAsync<GenerateSuccessResponse>();
        // Treats a null body, a missing field and an empty string the same way; past this check,
        // body is known to be non-null.
        if (string.IsNullOrEmpty(body?.ImageBase64))
        {
            throw new AiBackgroundGenerationException("Image generation returned no image.");
        }

        var bytes = Convert.FromBase64String(body.ImageBase64);
        // The N format gives 32 hex digits without hyphens, so each call writes to its own file
        // name.
        var tempPath = Path.Combine(Path.GetTempPath(), $"ai-background-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(tempPath, bytes);
        return tempPath;
    }

    private record GenerateSuccessResponse([property: JsonPropertyName("imageBase64")] string ImageBase64);
    private record GenerateErrorResponse([property: JsonPropertyName("message")] string Message);
}

public class AiBackgroundGenerationException : Exception
{
    public AiBackgroundGenerationException(string message) : base(message) { }
}
