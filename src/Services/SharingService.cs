using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PhotoBoothClient.Services;

/// <summary>
/// How a guest's photos leave the booth: uploads, email, the event's access code and the cloud
/// copy of a session. The upload queue runs several uploads on one instance at once, so no state
/// is kept between calls. The QR image lives in SharingService.Qr.cs so this file stays WPF-free.
/// </summary>
public partial class SharingService
{
    private readonly AuthService _authService;

    public SharingService(AuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// As in EventSyncService: each call builds a new client carrying the current token, so a
    /// token refreshed since the last request is always picked up; callers dispose it.
    /// </summary>
    private HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = timeout ?? TimeSpan.FromSeconds(20) };
        if (_authService.CurrentToken != null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);
        return http;
    }

    /// <summary>
    /// Returns the photo's download URL. A refusal throws HttpRequestException with its status
    /// code, which the upload queue reads to tell an auth failure from others.
    /// </summary>
    public async Task<string> UploadPhotoAsync(string filePath, string eventId, string? sessionId, string kind)
    {
        // The same long timeout as template uploads, because the file can be an MP4.
        using var http = CreateClient(TimeSpan.FromSeconds(100));
        using var content = new MultipartFormDataContent
        {
            { new StringContent(sessionId ?? ""), "sessionId" },
            { new StringContent(kind), "kind" },
            { new StreamContent(File.OpenRead(filePath)), "file", Path.GetFileName(filePath) }
        };
        var response = await http.PostAsync($"/api/events/{Uri.EscapeDataString(eventId)}/photos", content);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("downloadUrl").GetString() ?? "";
    }

    public Task EmailPhotoAsync(string filePath, string toEmail, string eventId, string? sessionId, string kind)
        => EmailPhotosAsync(new[] { filePath }, toEmail, eventId, sessionId, kind);

    /// <summary>
    /// The server receives the photos themselves, so the email works whether or not they were
    /// uploaded before; a failure throws and its message is shown in the email window.
    /// </summary>
    public async Task EmailPhotosAsync(IReadOnlyList<string> filePaths, string toEmail, string eventId, string? sessionId, string kind)
    {
        using var http = CreateClient(TimeSpan.FromSeconds(100));
        using var content = new MultipartFormDataContent
        {
            { new StringContent(toEmail), "toEmail" },
            { new StringContent(sessionId ?? ""), "sessionId" },
            { new StringContent(kind), "kind" }
        };
        foreach (var filePath in filePaths)
            content.Add(new StreamContent(File.OpenRead(filePath)), "files", Path.GetFileName(filePath));
        var response = await http.PostAsync($"/api/events/{Uri.EscapeDataString(eventId)}/email", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The server gives the event its 6-digit code on first request. A null ReviewUrl means the
    /// event has no report.
    /// </summary>
    public async Task<(string AccessCode, string GalleryUrl, string? ReviewUrl)> GetEventAccessCodeAsync(string eventId)
    {
        using var http = CreateClient();
        var response = await http.GetAsync($"/api/events/{Uri.EscapeDataString(eventId)}/access-code");
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        var reviewUrl = root.TryGetProperty("reviewUrl", out var review) ? review.GetString() : null;
        return (root.GetProperty("accessCode").GetString() ?? "", root.GetProperty("galleryUrl").GetString() ?? "", reviewUrl);
    }

    /// <summary>
    /// An unknown code throws with "No event found" in its message, which EnterEventCodeWindow
    /// tells apart from other failures.
    /// </summary>
    public async Task<string> GetEventIdByCodeAsync(string code)
    {
        using var http = CreateClient();
        var response = await http.GetAsync($"/api/events/by-code/{Uri.EscapeDataString(code)}");
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new Exception("No event found for that code.");
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("eventId").GetString() ?? throw new Exception("No event found for that code.");
    }

    /// <summary>
    /// A 404 counts as done: the session may only ever have existed on the booth.
    /// </summary>
    public async Task DeleteSessionAsync(string eventId, string sessionId)
    {
        using var http = CreateClient();
        var response = await http.DeleteAsync($"/api/events/{Uri.EscapeDataString(eventId)}/sessions/{Uri.EscapeDataString(sessionId)}");
        if (response.StatusCode != HttpStatusCode.NotFound)
            response.EnsureSuccessStatusCode();
    }
}
