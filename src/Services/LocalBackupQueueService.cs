using System.IO;
using System.Text.Json;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// Local backup queue. Each enqueued file is recorded as a JSON entry in the queue
/// folder and copied to the configured backup destination in the background; entries
/// stay queued while the destination drive is unavailable and are retried later.
/// </summary>
public class LocalBackupQueueService
{
    /// <summary>
    /// Entries older than this, measured from EnqueuedUtc, are dropped without being copied.
    /// </summary>
    private const int MaxAgeDays = 30;

    // PendingCount/OldestPendingUtc mirror the queue directory; LastSuccessUtc is the
    // most recent successful copy; DriveNotFound is true while the configured
    // destination's drive isn't ready.
    public readonly record struct BackupQueueStatus(
        int PendingCount,
        DateTime? OldestPendingUtc,
        DateTime? LastSuccessUtc,
        bool DriveNotFound);

    private readonly SettingsService _settingsService = new();
    private readonly object _lock = new();
    private Timer? _timer;
    private bool _processing;
    private DateTime? _lastSuccessUtc;
    private bool _driveNotFound;

    /// <summary>
    /// Rereads the queue folder on each call. Entry files that cannot be read are not counted, and
    /// an entry that deserializes to null is dated by its file write time.
    /// </summary>
    public BackupQueueStatus GetStatus()
    {
        var pendingCount = 0;
        DateTime? oldest = null;

        if (Directory.Exists(AppPaths.BackupQueueRoot))
        {
            foreach (var entryFile in Directory.GetFiles(AppPaths.BackupQueueRoot, "*.json"))
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(entryFile));
                    var enqueued = entry?.EnqueuedUtc ?? File.GetLastWriteTimeUtc(entryFile);
                    pendingCount++;
                    if (oldest == null || enqueued < oldest)
                        oldest = enqueued;
                }
                catch { }
            }
        }

        return new BackupQueueStatus(pendingCount, oldest, _lastSuccessUtc, _driveNotFound);
    }

    /// <summary>
    /// Starts the periodic drain loop. Safe to call repeatedly — only one timer is
    /// created. The first tick comes 20s after the call, then every 60s.
    /// </summary>
    public void Configure()
    {
        if (_timer != null) return;

        Directory.CreateDirectory(AppPaths.BackupQueueRoot);
        // The returned task is discarded, so exceptions in ProcessQueueAsync are not observed
        // here.
        _timer = new Timer(_ => _ = ProcessQueueAsync(), null,
            TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60));
    }

    public void Enqueue(string filePath, string eventId, string eventName, DateTime eventCreatedUtc, string kind)
    {
        Directory.CreateDirectory(AppPaths.BackupQueueRoot);
        var entry = new QueueEntry
        {
            FilePath = filePath,
            EventId = eventId,
            EventName = eventName,
            EventCreatedUtc = eventCreatedUtc,
            Kind = kind,
            EnqueuedUtc = DateTime.UtcNow
        };

        // A GUID name keeps concurrent enqueues from colliding, and writing the entry before
        // processing means it survives a crash or restart.
        File.WriteAllText(
            Path.Combine(AppPaths.BackupQueueRoot, $"{Guid.NewGuid():N}.json"),
            JsonSerializer.Serialize(entry));

        // Triggers an immediate attempt on a pool thread, so a slow copy never blocks the caller;
        // if a pass is already running, this entry waits for the next tick.
        _ = Task.Run(ProcessQueueAsync);
    }

    private async Task ProcessQueueAsync()
    {
        // The _processing flag keeps timer ticks and Enqueue calls from running overlapping
        // passes, which could copy or delete the same entry twice.
        lock (_lock)
        {
            if (_processing) return;
            _processing = true;
        }

        try
        {
            if (!Directory.Exists(AppPaths.BackupQueueRoot)) return;

            var settings = _settingsService.Load();
            if (!settings.BackupEnabled || string.IsNullOrWhiteSpace(settings.BackupDestinationPath))
                return;

            // An unready drive stops the pass before any entry is looked at, so entries are
            // neither aged out nor dropped while the drive is missing.
            if (!IsDriveReady(settings.BackupDestinationPath))
            {
                lock (_lock) { _driveNotFound = true; }
                return;
            }
            lock (_lock) { _driveNotFound = false; }

            var entryFiles = Directory.GetFiles(AppPaths.BackupQueueRoot, "*.json");
            foreach (var entryFile in entryFiles)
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

                if (entry == null)
                {
                    TryDelete(entryFile);
                    continue;
                }

                // EventFileOrganizerService may have moved the file into its event folder since it
                // was queued; back it up from there.
                if (!File.Exists(entry.FilePath))
                    entry.FilePath = EventFileOrganizerService.FindFiles(entry.EventId, Path.GetDirectoryName(entry.FilePath) ?? "",
                        entry.Kind == "raw" ? "Raw" : entry.Kind == "final" ? "Output" : "GIF-MP4",
                        Path.GetFileName(entry.FilePath), Path.GetFileName(entry.FilePath)).FirstOrDefault() ?? entry.FilePath;

                if (!File.Exists(entry.FilePath))
                {
                    LogDropped(entryFile, "source file no longer exists: " + entry.FilePath);
                    TryDelete(entryFile);
                    continue;
                }

                // The age check comes after the source-exists check and before the copy, so an
                // expired entry is discarded even if the drive is now ready.
                if (DateTime.UtcNow - entry.EnqueuedUtc > TimeSpan.FromDays(MaxAgeDays))
                {
                    LogDropped(entryFile, $"exceeded {MaxAgeDays}-day retry limit for {entry.FilePath}");
                    TryDelete(entryFile);
                    continue;
                }

                try
                {
                    var destPath = BuildDestinationPath(settings.BackupDestinationPath, entry);
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                    // Overwrite keeps a retry after a partial copy, or a second copy of the same
                    // file, from failing on the existing destination.
                    File.Copy(entry.FilePath, destPath, overwrite: true);
                    // The entry is removed only after a successful copy; if the delete fails, the
                    // file will be copied again on the next pass.
                    TryDelete(entryFile);
                    lock (_lock) { _lastSuccessUtc = DateTime.UtcNow; }
                }
                catch
                {
                    // Left in the queue and retried on the next tick.
                }
            }
        }
        finally
        {
            lock (_lock)
            {
                _processing = false;
            }
        }
    }

    private static bool IsDriveReady(string destinationPath)
    {
        try
        {
            var root = Path.GetPathRoot(destinationPath);
            // Relative paths have no root and are treated as not ready.
            if (string.IsNullOrEmpty(root)) return false;
            // DriveInfo takes no network share (\\server\share); a share is ready when it can be reached.
            if (root.StartsWith(@"\\")) return Directory.Exists(root);
            return new DriveInfo(root).IsReady;
        }
        catch
        {
            return false;
        }
    }

    private static string BuildDestinationPath(string destinationRoot, QueueEntry entry)
    {
        // Uses at most the first 6 characters of the event id; shorter ids are used whole.
        var shortId = entry.EventId.Length >= 6 ? entry.EventId.Substring(0, 6) : entry.EventId;
        // Example: "2024-05-01 - Smith Wedding - a1b2c3". The date is formatted from
        // EventCreatedUtc, not local time.
        var eventFolderName = $"{entry.EventCreatedUtc:yyyy-MM-dd} - {SanitizeForFolderName(entry.EventName)} - {shortId}";

        var subfolder = entry.Kind switch
        {
            "raw" => "Raw Shots",
            "final" => "Final Photos",
            "gif" => "GIF",
            "video" => "Videos",
            _ => "Other"
        };

        // Files with the same name from the same event and kind land on one path and overwrite
        // each other.
        return Path.Combine(destinationRoot, eventFolderName, subfolder, Path.GetFileName(entry.FilePath));
    }

    private static string SanitizeForFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // A name made up entirely of invalid characters or whitespace becomes "Untitled Event".
        var cleaned = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return cleaned.Length > 0 ? cleaned : "Untitled Event";
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static void LogDropped(string entryFile, string reason)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
            File.AppendAllText(AppPaths.BackupQueueLogPath,
                $"{DateTime.Now}: dropped {Path.GetFileName(entryFile)} - {reason}\n");
        }
        catch { }
    }

    private class QueueEntry
    {
        public string FilePath { get; set; } = "";
        public string EventId { get; set; } = "";
        public string EventName { get; set; } = "";
        public DateTime EventCreatedUtc { get; set; }
        public string Kind { get; set; } = "";
        public DateTime EnqueuedUtc { get; set; }
    }
}
