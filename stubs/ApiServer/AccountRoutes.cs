// STAND-IN for the licensing server's sign-in, password and subscription routes, and for the
// release server's update check and installer download. A stand-in for a licence server always
// refuses: no key, account or setting lets a login through. A release is published by starting
// the server with --Release:Installer=<file> --Release:Version=<version> [--Release:Notes=<text>].
namespace PhotoBoothClient.Stubs.ApiServer;

public static class AccountRoutes
{
    public static WebApplication MapAccountRoutes(this WebApplication app)
    {
        // The login window shows "message" verbatim; the answer is JSON and comes at once, because
        // a non-JSON 2xx or a timeout would escape the client's handler.
        app.MapPost("/api/auth/login", () =>
            Results.Json(new { message = "Sign-in is not available on this stand-in server." }, statusCode: 403));

        // The client shows a non-401 refusal's body as plain text.
        app.MapPost("/api/auth/change-password", () =>
            Results.Text("Changing the password is not available on this stand-in server.", "text/plain", statusCode: 403));

        // 401 makes the client sign out a session it restored from its cache.
        app.MapGet("/api/tenant/me", () => Results.Unauthorized());

        // With no release published the client reads 404 as "no update". The download URL ends in
        // the installer's file name, which the client keeps for the file it saves and starts.
        var installer = app.Configuration["Release:Installer"] is { } path ? Path.GetFullPath(path) : null;
        var version = app.Configuration["Release:Version"];
        app.MapGet("/api/client/version", (HttpRequest request) => installer == null || version == null
            ? Results.NotFound()
            : Results.Ok(new
            {
                version,
                downloadUrl = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(Path.GetFileName(installer))}",
                releaseNotes = app.Configuration["Release:Notes"] ?? "",
            }));
        app.MapGet("/downloads/{fileName}", (string fileName) => installer != null && fileName == Path.GetFileName(installer)
            ? Results.File(installer, "application/octet-stream", fileName)
            : Results.NotFound());
        return app;
    }
}
