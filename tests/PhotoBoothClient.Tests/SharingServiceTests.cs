using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class SharingServiceTests : IClassFixture<StandInServerFixture>
{
    private readonly StandInServerFixture _server;
    private readonly SharingService _sharing = new(new AuthService());

    public SharingServiceTests(StandInServerFixture server)
    {
        _server = server;
        App.ApiBaseUrl = server.BaseUrl;
    }

    private static string WritePhoto(string name)
    {
        var path = Path.Combine(TestEnvironment.Root, name);
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes("photo " + name));
        return path;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
    }

    [Fact]
    public async Task QueuedUploadReachesTheServerAndLeavesTheQueue()
    {
        var path = WritePhoto("queued.jpg");
        var queue = new UploadQueueService();
        queue.Configure(new AuthService());

        queue.Enqueue(path, "ev-queue", "s1", "final");
        await WaitUntil(() => queue.GetStatus().PendingCount == 0);

        Assert.Equal(0, queue.GetStatus().PendingCount);
        Assert.Equal(File.ReadAllBytes(path), _server.Sharing.Photos[("ev-queue", "s1", "queued.jpg")]);
    }

    [Fact]
    public async Task EmailOfTwoPhotosRecordsBoth()
    {
        await _sharing.EmailPhotosAsync(new[] { WritePhoto("a.jpg"), WritePhoto("b.jpg") }, "guest@example.com", "ev-email", "s1", "final");

        var email = Assert.Single(_server.Sharing.Emails, e => e.EventId == "ev-email");
        Assert.Equal("guest@example.com", email.ToEmail);
        Assert.Equal(new[] { "a.jpg", "b.jpg" }, email.FileNames);
    }

    [Fact]
    public async Task AccessCodeResolvesBackToItsEvent()
    {
        var (code, _, _) = await _sharing.GetEventAccessCodeAsync("ev-code");

        Assert.Equal("ev-code", await _sharing.GetEventIdByCodeAsync(code));
    }

    [Fact]
    public async Task UnknownCodeFailsWithNoEventFound()
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() => _sharing.GetEventIdByCodeAsync("000000"));

        Assert.Contains("No event found", error.Message);
    }

    [Fact]
    public async Task DeletingASessionRemovesItsPhotos()
    {
        var downloadUrl = await _sharing.UploadPhotoAsync(WritePhoto("deleted.jpg"), "ev-delete", "s1", "final");
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(downloadUrl)).StatusCode);

        await _sharing.DeleteSessionAsync("ev-delete", "s1");

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(downloadUrl)).StatusCode);
    }

    [Fact]
    public async Task UploadRefusedWith401StaysQueuedAndReportsAnAuthFailure()
    {
        await using var refusing = WebApplication.Create();
        refusing.Urls.Add($"http://127.0.0.1:{StandInServerFixture.FreeLoopbackPort()}");
        refusing.MapPost("/api/events/{eventId}/photos", () => Results.Unauthorized());
        await refusing.StartAsync();
        App.ApiBaseUrl = refusing.Urls.First();
        var queue = new UploadQueueService();
        queue.Configure(new AuthService());

        queue.Enqueue(WritePhoto("refused.jpg"), "ev-401", "s1", "final");
        await WaitUntil(() => queue.GetStatus().LastAttemptFailed);

        var status = queue.GetStatus();
        Assert.True(status.LastFailureWasAuth);
        Assert.Equal(1, status.PendingCount);
        // The entry would otherwise be drained by later tests' queues.
        Directory.Delete(AppPaths.UploadQueueRoot, recursive: true);
    }
}
