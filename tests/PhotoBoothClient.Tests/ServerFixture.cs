using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using PhotoBoothClient.Stubs.ApiServer;

namespace PhotoBoothClient.Tests;

/// <summary>
/// Runs the stand-in server in-process on a loopback port and points App.ApiBaseUrl at it, so the
/// linked services talk to it as the app would.
/// </summary>
internal sealed class ServerFixture : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ServerFixture(WebApplication app) => _app = app;

    /// <summary>What the sharing routes stored, for checks the client itself can't read back.</summary>
    public SharingStore Sharing => _app.GetSharingStore();

    /// <summary>
    /// A loopback URL on a port free right now; nothing listens there until a server starts on it.
    /// </summary>
    public static string FreeUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static async Task<ServerFixture> StartAsync(string? url = null)
    {
        url ??= FreeUrl();
        var app = StandInServer.Build(url);
        await app.StartAsync();
        App.ApiBaseUrl = url;
        return new ServerFixture(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
