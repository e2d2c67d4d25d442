// STAND-IN for the booth's cloud server: builds the app that answers the client's routes, so
// that Program.cs and the tests (in-process, on a free loopback port) start the same thing. The
// arguments are read as configuration (e.g. --Release:Version=1.1.0.0, see AccountRoutes.cs).
namespace PhotoBoothClient.Stubs.ApiServer;

public static class StandInServer
{
    public static WebApplication Build(string url, params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapSharingRoutes();
        app.MapAccountRoutes().MapSyncRoutes().MapAiRoutes();
        return app;
    }
}
