// STAND-IN for the sharing routes of the booth's cloud server (SharingService's calls): photo
// uploads and their download links, event access codes, emails and session deletion, and the
// plain HTML pages the booth's QR codes and links open (a session's photos, an event's gallery,
// the online sharing station and the event report). Everything is kept in memory for as long as
// the server runs; no mail is sent, emails are only recorded.
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.StaticFiles;

namespace PhotoBoothClient.Stubs.ApiServer;

/// <summary>What the sharing routes keep, reachable by tests through <see cref="SharingRoutes.GetSharingStore"/>.</summary>
public sealed class SharingStore
{
    /// <summary>Keyed by (eventId, sessionId, file name): the booth uploads the same file again and again, so an upload replaces it.</summary>
    public ConcurrentDictionary<(string EventId, string SessionId, string FileName), byte[]> Photos { get; } = new();
    public ConcurrentDictionary<string, string> CodesByEvent { get; } = new();
    public ConcurrentQueue<SentEmail> Emails { get; } = new();
}

public sealed record SentEmail(string EventId, string SessionId, string Kind, string ToEmail, IReadOnlyList<string> FileNames);

public static class SharingRoutes
{
    private static readonly ConditionalWeakTable<WebApplication, SharingStore> Stores = new();

    public static SharingStore GetSharingStore(this WebApplication app) => Stores.GetOrCreateValue(app);

    public static void MapSharingRoutes(this WebApplication app)
    {
        var store = app.GetSharingStore();

        app.MapPost("/api/events/{eventId}/photos", async (string eventId, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var sessionId = form["sessionId"].ToString();
            var file = form.Files.GetFile("file");
            if (file == null)
                return Results.BadRequest(new { message = "No file." });
            var fileName = await StoreAsync(store, eventId, sessionId, file);
            return Results.Ok(new { downloadUrl = DownloadUrl(request, eventId, sessionId, fileName) });
        });

        // The download URL an upload answers with; it serves the stored file back.
        app.MapGet("/api/events/{eventId}/photos/{fileName}", (string eventId, string fileName, string? sessionId) =>
        {
            if (!store.Photos.TryGetValue((eventId, sessionId ?? "", fileName), out var bytes))
                return Results.NotFound();
            if (!new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var contentType))
                contentType = "application/octet-stream";
            return Results.File(bytes, contentType, fileName);
        });

        // The photos are stored as the session's, as an upload would, and the email is recorded.
        app.MapPost("/api/events/{eventId}/email", async (string eventId, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var sessionId = form["sessionId"].ToString();
            var fileNames = new List<string>();
            foreach (var file in form.Files.GetFiles("files"))
                fileNames.Add(await StoreAsync(store, eventId, sessionId, file));
            store.Emails.Enqueue(new SentEmail(eventId, sessionId, form["kind"].ToString(), form["toEmail"].ToString(), fileNames));
            return Results.Ok(new { sent = true });
        });

        // An event gets its code on first request and keeps it.
        app.MapGet("/api/events/{eventId}/access-code", (string eventId, HttpRequest request) =>
        {
            string code;
            lock (store)
                code = store.CodesByEvent.GetOrAdd(eventId, _ => NewCode(store));
            var galleryUrl = $"{request.Scheme}://{request.Host}/gallery/{code}";
            var reviewUrl = $"{request.Scheme}://{request.Host}/report/{Uri.EscapeDataString(eventId)}";
            return Results.Ok(new { accessCode = code, galleryUrl, reviewUrl });
        });

        app.MapGet("/api/events/by-code/{code}", (string code) =>
        {
            var eventId = store.CodesByEvent.FirstOrDefault(pair => pair.Value == code).Key;
            return eventId == null ? Results.NotFound(new { message = "No event found for that code." }) : Results.Ok(new { eventId });
        });

        app.MapDelete("/api/events/{eventId}/sessions/{sessionId}", (string eventId, string sessionId) =>
        {
            var keys = store.Photos.Keys.Where(key => key.EventId == eventId && key.SessionId == sessionId).ToList();
            foreach (var key in keys)
                store.Photos.TryRemove(key, out _);
            return keys.Count == 0 ? Results.NotFound() : Results.NoContent();
        });

        // The share QR's page: the tenant is not kept here, so the session's photos of every event are listed.
        app.MapGet("/s/{tenantId}/{sessionId}", (string sessionId, HttpRequest request) =>
            Page("Your photos", Sessions(request, store.Photos.Keys.Where(key => key.SessionId == sessionId))));

        // The event QR's page.
        app.MapGet("/gallery/{code}", (string code, HttpRequest request) =>
        {
            var eventId = store.CodesByEvent.FirstOrDefault(pair => pair.Value == code).Key;
            return eventId == null
                ? Page("Event not found", "<p>No event has that code.</p>", StatusCodes.Status404NotFound)
                : Page($"Event {code}", Sessions(request, store.Photos.Keys.Where(key => key.EventId == eventId)));
        });

        // The online sharing station: the form comes back here with the code, which opens the gallery.
        app.MapGet("/station", (string? code) => string.IsNullOrWhiteSpace(code)
            ? Page("Find your photos", "<form action=\"/station\"><label>Event code <input name=\"code\" inputmode=\"numeric\"></label> <button>Open</button></form>")
            : Results.Redirect($"/gallery/{Uri.EscapeDataString(code.Trim())}"));

        // The event report: its code, its sessions and photos, and the emails recorded for it.
        app.MapGet("/report/{eventId}", (string eventId, HttpRequest request) =>
        {
            var code = store.CodesByEvent.TryGetValue(eventId, out var c) ? c : "none";
            var emails = string.Concat(store.Emails.Where(e => e.EventId == eventId).Select(e =>
                $"<li>{Html(e.Kind)} to {Html(e.ToEmail)}, session {Html(e.SessionId)}: {Html(string.Join(", ", e.FileNames))}</li>"));
            return Page($"Report for event {eventId}", $"<p>Access code: {Html(code)}</p>"
                + Sessions(request, store.Photos.Keys.Where(key => key.EventId == eventId))
                + $"<h2>Emails</h2><ul>{emails}</ul>");
        });
    }

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    private static IResult Page(string title, string body, int statusCode = StatusCodes.Status200OK)
        => Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">"
            + $"<title>{Html(title)}</title></head><body><h1>{Html(title)}</h1>{body}</body></html>", "text/html; charset=utf-8", statusCode: statusCode);

    /// <summary>The photos grouped by session, each a link to its download URL; or a line saying there are none.</summary>
    private static string Sessions(HttpRequest request, IEnumerable<(string EventId, string SessionId, string FileName)> keys)
    {
        var sessions = keys.OrderBy(key => key.SessionId).ThenBy(key => key.FileName).GroupBy(key => key.SessionId).Select(session =>
            $"<h2>Session {Html(session.Key)}</h2><ul>" + string.Concat(session.Select(key =>
                $"<li><a href=\"{Html(DownloadUrl(request, key.EventId, key.SessionId, key.FileName))}\">{Html(key.FileName)}</a></li>")) + "</ul>");
        var html = string.Concat(sessions);
        return html.Length == 0 ? "<p>No photos have been uploaded yet.</p>" : html;
    }

    private static async Task<string> StoreAsync(SharingStore store, string eventId, string sessionId, IFormFile file)
    {
        // Only the name is kept: a path sent by the client must not become part of the key.
        var fileName = Path.GetFileName(file.FileName);
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        store.Photos[(eventId, sessionId, fileName)] = buffer.ToArray();
        return fileName;
    }

    private static string DownloadUrl(HttpRequest request, string eventId, string sessionId, string fileName)
        => $"{request.Scheme}://{request.Host}/api/events/{Uri.EscapeDataString(eventId)}/photos/{Uri.EscapeDataString(fileName)}?sessionId={Uri.EscapeDataString(sessionId)}";

    /// <summary>A random 6-digit code not yet given to another event; called under the store's lock.</summary>
    private static string NewCode(SharingStore store)
    {
        string code;
        do
            code = Random.Shared.Next(100000, 1000000).ToString();
        while (store.CodesByEvent.Values.Contains(code));
        return code;
    }
}
