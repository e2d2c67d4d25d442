/*
 * Tests EventSyncService against the in-process server. A synced event comes back identical, with
 * its favorite custom template written back to disk. A delete that failed while nothing listened
 * is kept on disk by EventDeleteQueueService and sent once a server starts at the same URL.
 */
using System.Text.Json;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class EventSyncServiceTests
{
    [Fact]
    public async Task SyncedEventIsListedAndFetchedBackWithItsTemplate()
    {
        await using var server = await ServerFixture.StartAsync();
        var sync = new EventSyncService(new AuthService());
        var evt = new BoothEvent { Name = "Wedding", CountdownSeconds = 5, ChromaKeyColor = ChromaKeyColor.Blue, FavoriteTemplateIds = { "custom-1" } };
        var templateFile = Path.Combine(AppPaths.CustomTemplatesRoot, "custom-1", "template.json");
        Directory.CreateDirectory(Path.GetDirectoryName(templateFile)!);
        // The favorite custom template's file, which the fetch below is expected to restore.
        File.WriteAllText(templateFile, "{\"Name\":\"Custom\"}");

        await sync.SyncEventAsync(evt);
        // As on another booth: the custom template is not there until the event is fetched.
        Directory.Delete(Path.GetDirectoryName(templateFile)!, recursive: true);

        Assert.Contains(evt.Id, await sync.PullMyEventIdsAsync());
        var fetched = await sync.FetchEventAsync(evt.Id);
        // Comparing serialized JSON requires every serialized property to round-trip, not just the
        // name.
        Assert.Equal(JsonSerializer.Serialize(evt), JsonSerializer.Serialize(fetched));
        // Fetching the event rewrote the deleted template file with its original contents.
        Assert.Equal("{\"Name\":\"Custom\"}", File.ReadAllText(templateFile));
    }

    [Fact]
    public async Task DeleteFailedWhileServerIsDownIsQueuedAndReachesItOnceUp()
    {
        // The URL is fixed up front; nothing listens there yet, so the first delete throws
        // HttpRequestException.
        var url = ServerFixture.FreeUrl();
        App.ApiBaseUrl = url;
        var auth = new AuthService();
        var sync = new EventSyncService(auth);
        var queue = new EventDeleteQueueService();
        // As the Dashboard does; the queue's first timed pass comes 20 s later.
        queue.Configure(auth);
        var evt = new BoothEvent();

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => sync.DeleteEventAsync(evt.Id));
        queue.Enqueue(evt.Id);
        // Gives the queue time to write its entry; exactly one .json file is then expected in
        // DeleteQueueRoot.
        await Task.Delay(500);
        Assert.Single(Directory.GetFiles(AppPaths.DeleteQueueRoot, "*.json"));

        await using var server = await ServerFixture.StartAsync(url);
        // Synced first, so the server has the event for the queued delete to remove.
        await sync.SyncEventAsync(evt);
        // Polls at most 60 times, 500 ms apart (about 30 s), which covers the queue's first pass
        // 20 s after Configure; it stops early once the id is gone.
        for (var i = 0; i < 60 && (await sync.PullMyEventIdsAsync()).Contains(evt.Id); i++)
            await Task.Delay(500);

        Assert.DoesNotContain(evt.Id, await sync.PullMyEventIdsAsync());
        // The queue's file is gone once its delete has reached the server.
        Assert.Empty(Directory.GetFiles(AppPaths.DeleteQueueRoot, "*.json"));
    }
}
