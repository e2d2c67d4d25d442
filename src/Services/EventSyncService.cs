/*
 * Pushes a booth event's configuration to a server API and uploads each of its resolved favorite
 * templates as a zip of the matching folder under the custom templates root. Pulling works the
 * other way: it fetches an event's configuration, then downloads each template unless a bundled
 * copy exists or the local copy is at least as new as the server's Last-Modified. Every request
 * uses a fresh HttpClient from CreateClient, and template ids become folders only through
 * ResolveTemplateFolder. Listing, fetching and template deletion log failures and return empty or
 * null, while event push, event delete and template upload throw.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

public class EventSyncService
{
    /// <summary>
    /// Read on every CreateClient call, so a token set or changed after construction applies to
    /// later requests.
    /// </summary>
    private readonly AuthService _authService;
    /// <summary>
    /// Name of the file written inside a downloaded template folder that holds the server's
    /// Last-Modified in round-trip format, compared on the next download to skip unchanged
    /// templates.
    /// </summary>
    private const string LastSyncMarkerFileName = ".lastsync";

    public EventSyncService(AuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Uses App.ApiBaseUrl as the base address and a 20-second default timeout, while uploads and
    /// downloads pass 100 seconds; no Authorization header is sent while the token is null.
    /// </summary>
    private HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = timeout ?? TimeSpan.FromSeconds(20) };
        if (_authService.CurrentToken != null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authService.CurrentToken);
        return http;
    }

    /// <summary>
    /// Returns the full path of templateId under root, or null when it resolves to the root itself,
    /// above it, or to another rooted path. Example: root C:\T with id "a" gives C:\T\a, "..\x"
    /// gives null, and an empty id gives "." and null. A rooted id makes Path.Combine drop the
    /// root, which the rooted-relative check catches.
    /// </summary>
    internal static string? ResolveTemplateFolder(string root, string templateId)
    {
        var rootFull = Path.GetFullPath(root);
        var folder = Path.GetFullPath(Path.Combine(rootFull, templateId));
        var relative = Path.GetRelativePath(rootFull, folder);
        // Checking both separator forms rejects "../x" as well as "..\x"; a name that merely
        // starts with two dots, such as "..a", still passes.
        if (relative == "." || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            || Path.IsPathRooted(relative))
            return null;
        return folder;
    }

    /// <summary>
    /// Appends a timestamped line to event-sync.log under the local app data root; every exception
    /// is swallowed, so logging cannot make a sync call fail.
    /// </summary>
    private static void LogSync(string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
            File.AppendAllText(Path.Combine(AppPaths.LocalAppDataRoot, "event-sync.log"), $"{DateTime.Now}: {message}\n");
        }
        catch { }
    }

    /// <summary>
    /// A non-success status on the config PUT throws before any template is uploaded; templates
    /// then go up one at a time, and an exception from one stops the rest.
    /// </summary>
    public async Task SyncEventAsync(BoothEvent evt)
    {
        using var http = CreateClient();
        var json = JsonSerializer.Serialize(evt);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await http.PutAsync($"/api/events/{Uri.EscapeDataString(evt.Id)}/config", content);
        response.EnsureSuccessStatusCode();

        foreach (var templateId in evt.ResolvedFavoriteTemplateIds)
        {
            await UploadTemplateAsync(templateId);
        }
    }

    /// <summary>
    /// Ids that resolve outside the custom root or have no local folder are skipped without error;
    /// errors from zipping or the upload reach the caller.
    /// </summary>
    public async Task UploadTemplateAsync(string templateId)
    {
        var folder = ResolveTemplateFolder(AppPaths.CustomTemplatesRoot, templateId);
        if (folder == null || !Directory.Exists(folder))
            return;

        var zipPath = Path.Combine(Path.GetTempPath(), $"photobooth-template-{Path.GetFileName(folder)}.zip");
        // CreateFromDirectory throws when the target file exists, so a leftover zip with the same
        // name is removed first.
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // Compression runs on the thread pool so the caller's thread stays free.
        await Task.Run(() => System.IO.Compression.ZipFile.CreateFromDirectory(folder, zipPath));

        try
        {
            var zipBytes = await File.ReadAllBytesAsync(zipPath);
            using var http = CreateClient(TimeSpan.FromSeconds(100));
            using var content = new ByteArrayContent(zipBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            var response = await http.PutAsync($"/api/templates/{Uri.EscapeDataString(templateId)}", content);
            response.EnsureSuccessStatusCode();
        }
        finally
        {
            // Runs whether or not the upload succeeded, so no zip stays in the temp folder.
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Expects a JSON array of objects with an eventId property and drops null ids. Any failure
    /// status, parse error or network error is logged and yields an empty list, so an empty result
    /// can mean either no events or a failure.
    /// </summary>
    public async Task<List<string>> PullMyEventIdsAsync()
    {
        try
        {
            using var http = CreateClient();
            var response = await http.GetAsync("/api/events");
            if (!response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                LogSync($"PullMyEventIdsAsync: GET /api/events returned {(int)response.StatusCode} {response.StatusCode} - {responseBody}");
                return new List<string>();
            }
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var ids = doc.RootElement.EnumerateArray()
                .Select(el => el.GetProperty("eventId").GetString())
                .Where(id => id != null)
                .Select(id => id!)
                .ToList();
            LogSync($"PullMyEventIdsAsync: server has {ids.Count} event(s) for this tenant.");
            return ids;
        }
        catch (Exception ex)
        {
            LogSync($"PullMyEventIdsAsync FAILED: {ex}");
            return new List<string>();
        }
    }

    /// <summary>
    /// Same handling as PullMyEventIdsAsync, but the body is an object whose templateIds property
    /// is an array of strings.
    /// </summary>
    public async Task<List<string>> PullMyTemplateIdsAsync()
    {
        try
        {
            using var http = CreateClient();
            var response = await http.GetAsync("/api/templates");
            if (!response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                LogSync($"PullMyTemplateIdsAsync: GET /api/templates returned {(int)response.StatusCode} {response.StatusCode} - {responseBody}");
                return new List<string>();
            }
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var ids = doc.RootElement.GetProperty("templateIds").EnumerateArray()
                .Select(el => el.GetString())
                .Where(id => id != null)
                .Select(id => id!)
                .ToList();
            LogSync($"PullMyTemplateIdsAsync: server has {ids.Count} template(s) for this tenant.");
            return ids;
        }
        catch (Exception ex)
        {
            LogSync($"PullMyTemplateIdsAsync FAILED: {ex}");
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns null on a non-success status, a null deserialization or any exception, including one
    /// from a template download, so a single template that cannot be fetched without a local copy
    /// makes the whole fetch return null.
    /// </summary>
    public async Task<BoothEvent?> FetchEventAsync(string eventId)
    {
        try
        {
            using var http = CreateClient();
            var response = await http.GetAsync($"/api/events/{Uri.EscapeDataString(eventId)}/config");
            if (!response.IsSuccessStatusCode)
            {
                LogSync($"FetchEventAsync({eventId}): GET .../config returned {(int)response.StatusCode} {response.StatusCode}");
                return null;
            }
            var body = await response.Content.ReadAsStringAsync();
            var evt = JsonSerializer.Deserialize<BoothEvent>(body);
            if (evt == null) return null;
            foreach (var templateId in evt.ResolvedFavoriteTemplateIds)
            {
                await DownloadTemplateIfMissingAsync(templateId);
            }
            return evt;
        }
        catch (Exception ex)
        {
            LogSync($"FetchEventAsync({eventId}) FAILED: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Unlike template deletion, a failure status here throws to the caller.
    /// </summary>
    public async Task DeleteEventAsync(string eventId)
    {
        using var http = CreateClient();
        var response = await http.DeleteAsync($"/api/events/{Uri.EscapeDataString(eventId)}");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Failures are only logged and never reach the caller.
    /// </summary>
    public async Task DeleteTemplateAsync(string templateId)
    {
        try
        {
            using var http = CreateClient();
            var response = await http.DeleteAsync($"/api/templates/{Uri.EscapeDataString(templateId)}");
            if (!response.IsSuccessStatusCode)
            {
                LogSync($"DeleteTemplateAsync({templateId}): DELETE returned {(int)response.StatusCode} {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            LogSync($"DeleteTemplateAsync({templateId}) FAILED: {ex}");
        }
    }

    public async Task DownloadTemplateIfMissingAsync(string templateId)
    {
        var folder = ResolveTemplateFolder(AppPaths.CustomTemplatesRoot, templateId);
        if (folder == null)
            return;

        // A bundled template with the same id takes precedence, so nothing is fetched for it.
        var bundledFolder = ResolveTemplateFolder(AppPaths.BundledTemplatesRoot, templateId);
        if (bundledFolder != null && Directory.Exists(bundledFolder))
            return;
        var hadLocalCopy = Directory.Exists(folder);
        DateTimeOffset? localLastSync = null;
        var markerPath = Path.Combine(folder, LastSyncMarkerFileName);
        // The marker counts only when it parses; a missing or unreadable marker forces a download.
        if (hadLocalCopy && File.Exists(markerPath)
            && DateTimeOffset.TryParse(await File.ReadAllTextAsync(markerPath), out var parsed))
        {
            localLastSync = parsed;
        }

        try
        {
            using var http = CreateClient(TimeSpan.FromSeconds(100));
            // ResponseHeadersRead lets Last-Modified be checked before the zip body is read, so an
            // up-to-date copy costs only the headers.
            using var response = await http.SendAsync(
                new HttpRequestMessage(HttpMethod.Get, $"/api/templates/{Uri.EscapeDataString(templateId)}"),
                HttpCompletionOption.ResponseHeadersRead);
            // A non-success status ends quietly and keeps any local copy.
            if (!response.IsSuccessStatusCode)
                return;
            var serverLastModified = response.Content.Headers.LastModified;

            // Skips when the server copy is no newer than the last sync, for example server 10:00
            // and marker 10:00 keeps the local files; without a server Last-Modified the template
            // is downloaded again.
            if (hadLocalCopy
                && localLastSync != null
                && serverLastModified != null
                && serverLastModified <= localLastSync)
            {
                return;
            }

            var zipBytes = await response.Content.ReadAsByteArrayAsync();
            var tempZip = Path.Combine(Path.GetTempPath(), $"photobooth-template-download-{Path.GetFileName(folder)}.zip");
            await File.WriteAllBytesAsync(tempZip, zipBytes);
            try
            {
                // Extraction overwrites files in place and does not remove files that are already
                // in the folder.
                Directory.CreateDirectory(folder);
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, folder, overwriteFiles: true);
                // The marker is written only after a successful extract and only when the server
                // sent Last-Modified.
                if (serverLastModified != null)
                    await File.WriteAllTextAsync(markerPath, serverLastModified.Value.ToString("o"));
            }
            finally
            {
                File.Delete(tempZip);
            }
        }
        catch when (hadLocalCopy)
        {
            // If we already have the template locally, an offline check or failed download
            // shouldn't reset the app back to the default template selection.
        }
    }
}
