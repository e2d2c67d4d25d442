using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace PhotoBoothClient.Services;

/// <summary>
/// Durable upload queue for derived client results (forwarded photos and video proxies). Upload truth lives
/// on disk: each pending item is a small JSON entry that references its source file, so a crash or
/// reboot loses nothing. Entries are drained every 60s in the background and after each enqueue, retrying for
/// up to <see cref="MaxAgeDays"/> days.
/// </summary>
public class UploadQueueService
{
    public readonly record struct UploadQueueStatus(
        int PendingCount,
        DateTime? OldestPendingUtc,
        DateTime? LastSuccessUtc,
        bool LastAttemptFailed,
        bool LastFailureWasAuth,
        int TotalEnqueuedCount)
    {
        /// <summary>
        /// TotalEnqueuedCount is in memory and counts this process's enqueues only, while
        /// PendingCount includes entries left on disk by earlier runs. With 2 enqueued and 5
        /// pending, this gives 0 rather than -3.
        /// </summary>
        public int UploadedCount => Math.Max(0, TotalEnqueuedCount - PendingCount);
    }

    private const int MaxAgeDays = 14;

    private AuthService? _authService;
    private Timer? _timer;
    private bool _processing;
    private readonly object _lock = new();
    private DateTime? _lastSuccessUtc;
    private bool _lastAttemptFailed;
    private bool _lastFailureWasAuth;
    private int _totalEnqueuedCount;

    public UploadQueueStatus GetStatus()
    {
        int pendingCount = 0;
        DateTime? oldestPendingUtc = null;
        try
        {
            if (Directory.Exists(AppPaths.UploadQueueRoot))
            {
                foreach (string path in Directory.GetFiles(AppPaths.UploadQueueRoot, "*.json"))
                {
                    try
                    {
                        QueueEntry? entry = JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(path));
                        // A file holding JSON null falls back to its write time. Corrupt files
                        // throw, are skipped and are not counted.
                        DateTime enqueuedUtc = entry?.EnqueuedUtc ?? File.GetLastWriteTimeUtc(path);
                        pendingCount++;
                        if (oldestPendingUtc is null || enqueuedUtc < oldestPendingUtc.Value)
                            oldestPendingUtc = enqueuedUtc;
                    }
                    catch
                    {
                        // Skip corrupt/unreadable entries; the next ProcessQueueAsync drain drops them.
                    }
                }
            }
        }
        catch (Exception exception)
        {
            LogQueueError(exception);
        }

        return new UploadQueueStatus(pendingCount, oldestPendingUtc, _lastSuccessUtc, _lastAttemptFailed, _lastFailureWasAuth, _totalEnqueuedCount);
    }

    /// <summary>
    /// True if a pending queue entry references this exact source file. Used to keep in-flight
    /// client-result items out of the inventory prune and out of live deletion until the upload
    /// completes. Cheap: reads each entry's small JSON metadata, never the referenced file, and
    /// skips unreadable/corrupt entries.
    /// </summary>
    public bool IsPathPending(string filePath)
    {
        try
        {
            if (!Directory.Exists(AppPaths.UploadQueueRoot))
                return false;

            foreach (string path in Directory.GetFiles(AppPaths.UploadQueueRoot, "*.json"))
            {
                try
                {
                    QueueEntry? entry = JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(path));
                    // Paths are compared case-insensitively but not normalized, so a differently
                    // spelled path to the same file does not match.
                    if (entry != null && string.Equals(entry.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                    // Corrupt/unreadable/mid-rewrite entry: skip it (self-prune is ProcessQueueAsync's job).
                }
            }
        }
        catch (Exception exception)
        {
            LogQueueError(exception); // Never let a diagnostics-path failure escape into the prune or the live path.
        }
        return false;
    }

    public void Configure(AuthService authService)
    {
        _authService = authService;
        // Repeat calls only swap the auth service and never start a second timer.
        if (_timer is not null)
            return;

        Directory.CreateDirectory(AppPaths.UploadQueueRoot);
        // First drain after 20s, then every 60s. Overlapping ticks are harmless because
        // ProcessQueueAsync returns early while a drain runs.
        _timer = new Timer(_ => _ = ProcessQueueAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Queues a derived result for upload, then immediately tries to drain the queue in the background.
    /// The entry is persisted before this returns, so the item survives crashes and reboots even when
    /// immediate delivery fails.
    /// </summary>
    public void Enqueue(string filePath, string eventId, string sessionId, string kind)
    {
        Directory.CreateDirectory(AppPaths.UploadQueueRoot);

        QueueEntry entry = new()
        {
            FilePath = filePath,
            EventId = eventId,
            SessionId = sessionId,
            Kind = kind,
            EnqueuedUtc = DateTime.UtcNow
        };

        // A fresh GUID name means concurrent enqueues never overwrite each other's entries.
        string name = Guid.NewGuid().ToString("N") + ".json";
        File.WriteAllText(Path.Combine(AppPaths.UploadQueueRoot, name), JsonSerializer.Serialize(entry));
        Interlocked.Increment(ref _totalEnqueuedCount);
        // If a drain is already running this returns at once, and the new entry waits for the next
        // timer tick.
        _ = ProcessQueueAsync();
    }

    private async Task ProcessQueueAsync()
    {
        // Before Configure nothing drains; entries stay on disk until it is called.
        if (_authService is null)
            return;

        // The flag, set under the lock, lets only one drain run at a time across the timer and
        // Enqueue.
        lock (_lock)
        {
            if (_processing)
                return;
            _processing = true;
        }

        try
        {
            SharingService sharing = new(_authService);
            if (!Directory.Exists(AppPaths.UploadQueueRoot))
                return;

            List<(string Path, QueueEntry Entry)> entries = new();
            foreach (string path in Directory.GetFiles(AppPaths.UploadQueueRoot, "*.json"))
            {
                QueueEntry? entry = null;
                try
                {
                    entry = JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(path));
                }
                catch (Exception exception)
                {
                    LogDropped(path, "corrupt queue entry: " + exception.Message);
                    TryDelete(path);
                    continue;
                }

                // The JSON literal null deserializes to a null entry, which cannot be uploaded.
                if (entry is null)
                {
                    TryDelete(path);
                    continue;
                }
                if (!File.Exists(entry.FilePath))
                {
                    LogDropped(path, "source file no longer exists: " + entry.FilePath);
                    TryDelete(path);
                    continue;
                }
                // Age counts from EnqueuedUtc, so an entry enqueued 15 days ago is dropped even if
                // its file still exists.
                if (DateTime.UtcNow - entry.EnqueuedUtc > TimeSpan.FromDays(MaxAgeDays))
                {
                    LogDropped(path, $"exceeded {MaxAgeDays}-day retry limit for {entry.FilePath}");
                    TryDelete(path);
                    continue;
                }

                entries.Add((path, entry));
            }

            // Upload up to four entries at a time rather than strictly one at a time.
            using SemaphoreSlim gate = new(4);
            // A failed upload leaves its entry on disk for the next drain. Entries are only
            // removed after success.
            await Task.WhenAll(entries.Select(async item =>
            {
                await gate.WaitAsync();
                try
                {
                    await sharing.UploadPhotoAsync(item.Entry.FilePath, item.Entry.EventId, item.Entry.SessionId, item.Entry.Kind);
                    // Deleted only after the upload returns. If this delete fails, the item is
                    // uploaded again on the next drain.
                    TryDelete(item.Path);
                    lock (_lock)
                    {
                        _lastSuccessUtc = DateTime.UtcNow;
                        _lastAttemptFailed = false;
                        _lastFailureWasAuth = false;
                    }
                }
                catch (Exception exception)
                {
                    // Only a 401 marks the failure as auth. The flag stays set through later
                    // non-auth failures until a success clears it.
                    bool wasAuthFailure = exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized };
                    lock (_lock)
                    {
                        // Concurrent uploads race on these flags, so the status reflects whichever
                        // upload finished last.
                        _lastAttemptFailed = true;
                        if (wasAuthFailure)
                            _lastFailureWasAuth = true;
                    }
                }
                finally
                {
                    gate.Release();
                }
            }));
        }
        catch (Exception exception)
        {
            LogQueueError(exception);
            lock (_lock)
            {
                // A failure outside the per-item handler, such as listing the directory, also
                // counts as a failed attempt.
                _lastAttemptFailed = true;
            }
        }
        finally
        {
            // Cleared in finally so an exception can never block all future drains.
            lock (_lock)
                _processing = false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Records why a queue entry was discarded without a successful upload, so a silently dropped upload
    /// leaves a diagnostic trail. Best-effort file IO — a failure here must never throw back into the
    /// queue-processing loop.
    /// </summary>
    private static void LogDropped(string entryFile, string reason)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
            // DateTime.Now writes local time, unlike the UTC times kept in entries.
            File.AppendAllText(AppPaths.UploadQueueLogPath, $"{DateTime.Now}: dropped {Path.GetFileName(entryFile)} - {reason}\n");
        }
        catch
        {
        }
    }

    private static void LogQueueError(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
            File.AppendAllText(AppPaths.UploadQueueLogPath, $"{DateTime.Now}: queue tick failed: {ex}\n");
        }
        catch
        {
        }
    }

    private class QueueEntry
    {
        public string FilePath { get; set; } = "";
        public string EventId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string Kind { get; set; } = "";
        public DateTime EnqueuedUtc { get; set; }
    }
}
