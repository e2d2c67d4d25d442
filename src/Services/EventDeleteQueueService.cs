/*
 * Stores each event deletion request as its own JSON file in a queue folder and retries it through
 * EventSyncService. Retries run from a timer that Configure creates, first after 20 seconds and
 * then every 60, and right after each Enqueue. Nothing is processed until Configure supplies an
 * AuthService, so earlier entries just wait on disk. A _processing flag guarded by _lock allows
 * one pass at a time, and an overlapping call returns at once. An entry file is removed after a
 * successful delete, when it cannot be parsed, or once it is older than MaxAgeDays; other failures
 * leave it for the next pass.
 */
using System.IO;
using System.Text.Json;

namespace PhotoBoothClient.Services;

/// <summary>
/// Queues failed event deletions and retries them periodically, for up
/// to 30 days.
/// </summary>
public class EventDeleteQueueService
{
    private const int MaxAgeDays = 30;

    private readonly object _lock = new();
    private AuthService? _authService;
    /// <summary>
    /// Created once; later Configure calls only replace the AuthService used by the next pass.
    /// </summary>
    private System.Threading.Timer? _timer;
    private bool _processing;

    public void Configure(AuthService authService)
    {
        _authService = authService;
        if (_timer == null)
        {
            Directory.CreateDirectory(AppPaths.DeleteQueueRoot);
            _timer = new System.Threading.Timer(
                _ => _ = ProcessQueueAsync(),
                null,
                TimeSpan.FromSeconds(20),
                TimeSpan.FromSeconds(60));
        }
    }

    public void Enqueue(string eventId)
    {
        Directory.CreateDirectory(AppPaths.DeleteQueueRoot);
        var entry = new QueueEntry { EventId = eventId, EnqueuedUtc = DateTime.UtcNow };
        // Each call gets a random file name, so enqueuing the same event twice creates two entries
        // that are retried separately.
        File.WriteAllText(
            Path.Combine(AppPaths.DeleteQueueRoot, $"{Guid.NewGuid():N}.json"),
            JsonSerializer.Serialize(entry));
        // If a pass is already running this returns at once, and the new file may wait until the
        // next timer tick.
        _ = ProcessQueueAsync();
    }

    private async Task ProcessQueueAsync()
    {
        if (_authService == null) return;
        // Checking and setting the flag under the lock stops a timer tick and an Enqueue call from
        // running passes at the same time.
        lock (_lock)
        {
            if (_processing) return;
            _processing = true;
        }

        try
        {
            // A new sync service is built for each pass with the current AuthService.
            var sync = new EventSyncService(_authService);
            if (!Directory.Exists(AppPaths.DeleteQueueRoot)) return;

            foreach (var entryFile in Directory.GetFiles(AppPaths.DeleteQueueRoot, "*.json"))
            {
                QueueEntry? entry;
                try
                {
                    entry = JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(entryFile));
                }
                catch (Exception ex)
                {
                    LogDropped(entryFile, "corrupt queue entry: " + ex.Message);
                    TryDelete(entryFile);
                    continue;
                }

                // A file holding the JSON literal null deserializes to null and is removed without
                // a log line.
                if (entry == null) { TryDelete(entryFile); continue; }

                // Age is counted from the first enqueue, so an entry queued 31 days ago is dropped
                // with no final attempt.
                if ((DateTime.UtcNow - entry.EnqueuedUtc) > TimeSpan.FromDays(MaxAgeDays))
                {
                    LogDropped(entryFile, $"exceeded {MaxAgeDays}-day retry limit for event {entry.EventId}");
                    TryDelete(entryFile);
                    continue;
                }

                try
                {
                    await sync.DeleteEventAsync(entry.EventId);
                    TryDelete(entryFile);
                }
                catch
                {
                    // stays queued; retried on the next tick
                }
            }
        }
        finally
        {
            // Clearing the flag in finally also covers the early return when the queue folder is
            // missing.
            lock (_lock) { _processing = false; }
        }
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored, so a file that cannot be deleted shows up again on the next pass.
        try { File.Delete(path); } catch { }
    }

    private static void LogDropped(string entryFile, string reason)
    {
        // The log line uses local time, and any failure to write it is ignored.
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
            File.AppendAllText(
                AppPaths.DeleteQueueLogPath,
                $"{DateTime.Now}: dropped {Path.GetFileName(entryFile)} - {reason}\n");
        }
        catch { }
    }

    private class QueueEntry
    {
        public string EventId { get; set; } = "";
        public DateTime EnqueuedUtc { get; set; }
    }
}
