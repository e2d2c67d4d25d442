// STAND-IN for the licensing server's sign-in, password and subscription routes, and for the
// release server's update check. A stand-in for a licence server always refuses: no key, account
// or setting lets a login through.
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

        // No release is published; the client reads 404 as "no update".
        app.MapGet("/api/client/version", () => Results.NotFound());
        return app;
    }
}
