using System.Collections.Concurrent;
using System.IO;

namespace PhotoBoothClient.Services;

public readonly record struct AiPortraitQueueJobStatus(
    AiPortraitGenerationJobStatus Status,
    string? ResultImagePath,
    string? ErrorMessage,
    bool PrintPending,
    bool PrintFulfilled);

/// <summary>
/// Durable background queue that generates each AI Portrait image and saves it to the local cloud-upload queue,
/// independently of the booth screen. Each job is one JSON file on disk. The 60s tick and any kick share one
/// drain, serialized by a lock so those two threads can never process the same job twice.
///
/// <see cref="RequestPrint"/> flips a job's PrintPending flag, which the drain picks up and sends to the
/// configured AI Portrait printer once the image exists.
/// </summary>
public class AiPortraitAutoGenerationQueueService
{
    /// <summary>
    /// The age limit is measured from EnqueuedUtc, not from the last attempt, so retries never
    /// extend a job past 12 hours.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);
    private const int MaxAttempts = 6;

    private class QueueEntry
    {
        public string JobId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string EventId { get; set; } = "";
        public string SourceImagePath { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public Dictionary<string, string>? ReferenceImagePaths { get; set; }
        public DateTime EnqueuedUtc { get; set; }
        public string Status { get; set; } = "Generating"; // Generating | Succeeded | Failed | Skipped
        public int AttemptCount { get; set; }
        public DateTime NextAttemptUtc { get; set; }
        public string? ResultImagePath { get; set; }
        public string? ErrorMessage { get; set; }
        public bool PrintPending { get; set; }
        public bool PrintFulfilled { get; set; }
    }

    private readonly object _lock = new();
    private AuthService? _authService;
    private Timer? _timer;
    private bool _processing;
    private readonly HashSet<string> _printingJobs = new();

    /// <summary>
    /// Calling this again only swaps the auth service; the timer is created once, first firing
    /// after 20s and then every 60s.
    /// </summary>
    public void Configure(AuthService authService)
    {
        _authService = authService;
        if (_timer is null)
        {
            Directory.CreateDirectory(AppPaths.AiPortraitAutoQueueRoot);
            _timer = new Timer(_ => _ = ProcessQueueAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60));
        }
    }

    public void Enqueue(string jobId, string sessionId, string eventId, string sourceImagePath, string prompt,
        string displayName, IReadOnlyDictionary<string, string>? referenceImagePaths)
    {
        Directory.CreateDirectory(AppPaths.AiPortraitAutoQueueRoot);
        var entry = new QueueEntry
        {
            JobId = jobId,
            SessionId = sessionId,
            EventId = eventId,
            SourceImagePath = sourceImagePath,
            Prompt = prompt,
            DisplayName = displayName,
            ReferenceImagePaths = referenceImagePaths is null ? null : new Dictionary<string, string>(referenceImagePaths),
            EnqueuedUtc = DateTime.UtcNow,
            NextAttemptUtc = DateTime.UtcNow,
            Status = "Generating"
        };
        // The entry is on disk before the drain is kicked, so the job survives a crash even if
        // this drain never runs.
        SaveEntry(entry);

        // Kick the drain now instead of waiting for the next 60s tick.
        _ = ProcessQueueAsync();
    }

    /// <summary>
    /// A missing or unreadable entry, or one already printed, is ignored, so a repeated request
    /// never prints twice.
    /// </summary>
    public void RequestPrint(string jobId)
    {
        QueueEntry? entry;
        // Under the lock, so the drain's read of PrintPending and its save cannot fall between
        // this read and this save and undo either.
        lock (_lock)
        {
            entry = LoadEntry(jobId);
            if (entry is null || entry.PrintFulfilled) return;

            entry.PrintPending = true;
            SaveEntry(entry);
        }

        // Before generation succeeds only the flag is stored, and the drain prints once the image
        // exists.
        if (entry.Status == "Succeeded" && entry.ResultImagePath is not null)
        {
            DelegatePrint(entry);
        }
    }

    /// <summary>Withdraws every still-pending print request in the queue.</summary>
    public void ClearPendingPrints()
    {
        if (!Directory.Exists(AppPaths.AiPortraitAutoQueueRoot)) return;
        foreach (var file in Directory.GetFiles(AppPaths.AiPortraitAutoQueueRoot, "*.json"))
        {
            try
            {
                // Each file is rewritten with only PrintPending cleared, and every other field
                // keeps its value.
                var entry = System.Text.Json.JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(file));
                if (entry is null || !entry.PrintPending) continue;
                entry.PrintPending = false;
                File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(entry));
            }
            catch { /* leave unreadable/busy files for the 60s tick to pick up as-is */ }
        }
    }

    public AiPortraitQueueJobStatus? GetJobStatus(string jobId)
    {
        var entry = LoadEntry(jobId);
        if (entry is null) return null;
        // An unknown status string reads as Generating rather than failing the lookup.
        var status = Enum.TryParse<AiPortraitGenerationJobStatus>(entry.Status, out var parsed)
            ? parsed
            : AiPortraitGenerationJobStatus.Generating;
        return new AiPortraitQueueJobStatus(status, entry.ResultImagePath, entry.ErrorMessage, entry.PrintPending, entry.PrintFulfilled);
    }

    private async Task ProcessQueueAsync()
    {
        // Before Configure runs, both the timer and kicks from Enqueue do nothing.
        if (_authService is null) return;
        lock (_lock)
        {
            // A kick that arrives during a drain returns right away. Its job is picked up by a
            // later tick, or by this drain if the file was written before the listing.
            if (_processing) return;
            _processing = true;
        }
        try
        {
            if (!Directory.Exists(AppPaths.AiPortraitAutoQueueRoot)) return;
            var now = DateTime.UtcNow;
            var due = new List<QueueEntry>();
            foreach (var file in Directory.GetFiles(AppPaths.AiPortraitAutoQueueRoot, "*.json"))
            {
                QueueEntry? entry;
                try
                {
                    entry = System.Text.Json.JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(file));
                }
                catch (Exception ex)
                {
                    LogQueueError($"corrupt entry {Path.GetFileName(file)}: {ex.Message}");
                    // An entry that fails to parse is deleted outright, and its job is lost.
                    TryDelete(file); // corrupt - can't do anything with it
                    continue;
                }
                if (entry is null) { TryDelete(file); continue; }

                var isGenerating = entry.Status == "Generating";
                var isPendingPrint = entry.Status == "Succeeded" && entry.PrintPending;
                // Failed, Skipped and already-printed Succeeded entries stay on disk but are never
                // touched again.
                if (!isGenerating && !isPendingPrint) continue;
                // Expiry comes before the backoff check, so a job waiting on backoff still expires
                // on time.
                if (now - entry.EnqueuedUtc > MaxAge)
                {
                    if (isGenerating)
                    {
                        entry.Status = "Failed";
                        entry.ErrorMessage = "Gave up after exceeding the retry window.";
                    }
                    // Never let an old job's deferred print surprise anyone hours later.
                    entry.PrintPending = false;
                    LogQueueError($"job {entry.JobId} (session {entry.SessionId}) exceeded {MaxAge.TotalHours:F0}h - giving up on {(isGenerating ? "generation" : "the pending print")}");
                    SaveEntry(entry);
                    continue;
                }
                if (entry.NextAttemptUtc > now) continue; // still backing off
                due.Add(entry);
            }

            // Jobs run one at a time; one slow generation holds up the rest of the drain.
            foreach (var entry in due)
            {
                await ProcessEntryAsync(entry);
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

    private async Task ProcessEntryAsync(QueueEntry entry)
    {
        if (entry.Status == "Succeeded")
        {
            // Already generated in a previous drain - only the deferred print was left to do.
            DelegatePrint(entry);
            return;
        }

        // The attempt is counted before the call, so the first failure gives AttemptCount 1 and a
        // 20s backoff.
        entry.AttemptCount++;
        var service = new AiPortraitGenerationService(_authService!);
        try
        {
            var result = await service.GenerateAsync(entry.SourceImagePath, entry.Prompt, entry.ReferenceImagePaths, default, null);
            entry.Status = "Succeeded";
            entry.ResultImagePath = result.ImagePath;
            entry.ErrorMessage = null;
            // A print requested (or withdrawn) while generating was saved to the file meanwhile;
            // it is taken over so this save does not lose it. The lock keeps RequestPrint's own
            // read and save out of the gap.
            lock (_lock)
            {
                entry.PrintPending = LoadEntry(entry.JobId)?.PrintPending ?? entry.PrintPending;
                // The success is saved before the upload enqueue and the print, so a failure in either
                // can't cause the job to generate again.
                SaveEntry(entry);
            }
            App.UploadQueue.Enqueue(result.ImagePath, entry.EventId, entry.SessionId, "ai_portrait");
            if (entry.PrintPending)
            {
                DelegatePrint(entry);
            }
        }
        catch (AiPortraitGenerationException ex) when (ex.ErrorCode == "insufficient_credit")
        {
            // Credit shortage is final, so it skips the retry path and never spends attempts.
            entry.Status = "Skipped";
            entry.ErrorMessage = ex.Message;
            // No image will be generated, so there is nothing to print.
            entry.PrintPending = false;
            SaveEntry(entry);
            LogQueueError($"job {entry.JobId} (session {entry.SessionId}) skipped - insufficient AI Credit");
        }
        catch (AiPortraitGenerationException ex)
        {
            HandleAttemptFailure(entry, ex.Message);
        }
        catch (Exception ex)
        {
            HandleAttemptFailure(entry, ex.Message);
        }
    }

    /// <summary>
    /// With MaxAttempts 6, failures 1 to 5 back off by 20, 40, 80, 160 and 320s, and the sixth
    /// failure marks the job Failed. The 600s cap is never reached.
    /// </summary>
    private void HandleAttemptFailure(QueueEntry entry, string message)
    {
        entry.ErrorMessage = message;
        lock (_lock) // as on success
        {
            if (entry.AttemptCount >= MaxAttempts)
            {
                entry.Status = "Failed";
                entry.PrintPending = false; // nothing left to print for
                LogQueueError($"job {entry.JobId} (session {entry.SessionId}) gave up after {entry.AttemptCount} attempts: {message}");
            }
            else
            {
                // 20s, 40s, 80s, 160s, 320s, capped at 600s - biased toward recovering soon after a short blip.
                var backoffSeconds = Math.Min(600, 20 * Math.Pow(2, entry.AttemptCount - 1));
                entry.NextAttemptUtc = DateTime.UtcNow.AddSeconds(backoffSeconds);
                entry.PrintPending = LoadEntry(entry.JobId)?.PrintPending ?? entry.PrintPending; // as on success
            }
            SaveEntry(entry);
        }
    }

    private void DelegatePrint(QueueEntry entry)
    {
        if (entry.ResultImagePath is null) return;

        // Settings are read on every print, so a printer change applies without a restart.
        var settings = new SettingsService().Load();
        var aiPrinter = settings.AiPortraitPrinterName;
        if (string.IsNullOrWhiteSpace(aiPrinter))
        {
            LogQueueError($"job {entry.JobId} (session {entry.SessionId}) has a pending print but no AiPortraitPrinterName is configured - dropping the print request");
            entry.PrintPending = false;
            SaveEntry(entry);
            return;
        }

        // The guest's request and the drain's retry can reach here for the same job at once, so
        // only one of them prints it; the file is read again so a print the other just finished
        // is not repeated.
        lock (_lock)
        {
            if (!_printingJobs.Add(entry.JobId)) return;
        }
        try
        {
            if (LoadEntry(entry.JobId)?.PrintFulfilled == true) return;
            // A failed print keeps PrintPending set, so the drain retries it every tick until it
            // succeeds or the 12h limit clears it.
            // PrintDirect builds WPF visuals, so it runs on the UI thread even from the timer's thread.
            var printed = System.Windows.Application.Current.Dispatcher.Invoke(() => new PrintService().PrintDirect(entry.ResultImagePath, aiPrinter, 1, true));
            if (printed)
            {
                entry.PrintPending = false;
                entry.PrintFulfilled = true;
                SaveEntry(entry);
            }
            else
            {
                // Spooler busy, printer hiccup, or the printer isn't configured in Windows - the next tick tries again.
                LogQueueError($"job {entry.JobId} (session {entry.SessionId}) print to '{aiPrinter}' failed - will retry");
            }
        }
        finally
        {
            lock (_lock)
            {
                _printingJobs.Remove(entry.JobId);
            }
        }
    }

    /// <summary>
    /// The job id is the file name, so enqueueing the same id again overwrites the earlier entry.
    /// </summary>
    private static string EntryPath(string jobId) => Path.Combine(AppPaths.AiPortraitAutoQueueRoot, $"{jobId}.json");

    private static QueueEntry? LoadEntry(string jobId)
    {
        var path = EntryPath(jobId);
        if (!File.Exists(path)) return null;
        // Unreadable JSON reads as a missing job here; only the drain deletes corrupt files.
        try { return System.Text.Json.JsonSerializer.Deserialize<QueueEntry>(File.ReadAllText(path)); }
        catch { return null; }
    }

    /// <summary>
    /// Every entry is rewritten in full, so whichever writer saves last wins.
    /// </summary>
    private static void SaveEntry(QueueEntry entry) =>
        File.WriteAllText(EntryPath(entry.JobId), System.Text.Json.JsonSerializer.Serialize(entry));

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static void LogQueueError(string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
            // Logging failures are swallowed so they never break the queue.
            File.AppendAllText(AppPaths.AiPortraitAutoQueueLogPath, $"{DateTime.Now}: {message}\n");
        }
        catch { }
    }
}
