using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using PhotoBoothClient.Stubs.ApiServer;
using Xunit;

namespace PhotoBoothClient.Tests;

/// <summary>
/// Runs the stand-in server in-process on a free loopback port for the test class that takes it as
/// an IClassFixture. Tests point App.ApiBaseUrl at <see cref="BaseUrl"/> themselves (in their
/// constructor), because other tests move it.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    public string BaseUrl { get; } = $"http://127.0.0.1:{FreeLoopbackPort()}";
    public WebApplication Server { get; private set; } = null!;
    public SharingStore Sharing => Server.GetSharingStore();

    public async Task InitializeAsync()
    {
        Server = StandInServer.Build(BaseUrl);
        await Server.StartAsync();
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
