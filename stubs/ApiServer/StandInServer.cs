// STAND-IN for the booth's cloud server: builds the app that answers the client's routes, so
// that Program.cs and the tests (in-process, on a free loopback port) start the same thing.
namespace PhotoBoothClient.Stubs.ApiServer;

public static class StandInServer
{
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapSharingRoutes();
        return app;
    }
}
