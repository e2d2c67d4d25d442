// STAND-IN for the cloud's event and template sync routes (EventSyncService): keeps event configs
// and template zips in memory for as long as the server runs.
using System.Collections.Concurrent;

namespace PhotoBoothClient.Stubs.ApiServer;

public static class SyncRoutes
{
    public static WebApplication MapSyncRoutes(this WebApplication app)
    {
        var events = new ConcurrentDictionary<string, string>();
        var templates = new ConcurrentDictionary<string, (byte[] Zip, DateTimeOffset Modified)>();

        // The config is kept verbatim: the client writes PascalCase and reads it back
        // case-sensitively, so re-serializing it here would lose every field.
        app.MapPut("/api/events/{id}/config", async (string id, HttpRequest request) =>
        {
            events[id] = await new StreamReader(request.Body).ReadToEndAsync();
            return Results.NoContent();
        });
        app.MapGet("/api/events", () => Results.Json(events.Keys.Select(id => new { eventId = id })));
        app.MapGet("/api/events/{id}/config", (string id) =>
            events.TryGetValue(id, out var json) ? Results.Content(json, "application/json") : Results.NotFound());
        // 204 also for an unknown id, so a queued delete of an event never synced still clears.
        app.MapDelete("/api/events/{id}", (string id) =>
        {
            events.TryRemove(id, out _);
            return Results.NoContent();
        });

        app.MapPut("/api/templates/{id}", async (string id, HttpRequest request) =>
        {
            using var zip = new MemoryStream();
            await request.Body.CopyToAsync(zip);
            templates[id] = (zip.ToArray(), DateTimeOffset.UtcNow);
            return Results.NoContent();
        });
        app.MapGet("/api/templates", () => Results.Json(new { templateIds = templates.Keys }));
        // Last-Modified lets the client skip a template it already holds.
        app.MapGet("/api/templates/{id}", (string id) =>
            templates.TryGetValue(id, out var t) ? Results.File(t.Zip, "application/zip", lastModified: t.Modified) : Results.NotFound());
        app.MapDelete("/api/templates/{id}", (string id) =>
        {
            templates.TryRemove(id, out _);
            return Results.NoContent();
        });
        return app;
    }
}
