namespace PhotoBoothClient.Services;

/// <summary>
/// Raised when an AI portrait generation fails.
/// </summary>
public class AiPortraitGenerationException : Exception
{
    /// <summary>
    /// Optional short error code.
    /// </summary>
    public string? ErrorCode { get; }

    public AiPortraitGenerationException(string message, string? errorCode = null)
        : base(message)
    {
        ErrorCode = errorCode;
    }
}

// ── Background job tracking ────────────────────────────────────────

/// <summary>
/// Represents a single async AI-Portrait generation job running in the background.
/// </summary>
public class AiPortraitGenerationJob
{
    public required string SessionId { get; init; }
    public required string EventId { get; init; }
    public required string Prompt { get; init; }

    /// <summary>
    /// Friendly event name, when available.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// CancelJob compares this ID, so a stale reference cannot cancel the session's replacement
    /// job.
    /// </summary>
    public string JobId { get; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    public CancellationTokenSource Cts { get; } = new();

    public AiPortraitGenerationJobStatus Status { get; set; }
    public string? ResultImagePath { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Set when a print was requested before the job finished.
    /// </summary>
    public bool PrintPending { get; set; }
}

/// <summary>
/// Tracks the current generation job per session.
/// </summary>
public class AiPortraitGenerationJobTracker
{
    private readonly object _lock = new();
    private readonly Dictionary<string, AiPortraitGenerationJob> _jobsBySessionId = new();

    public AiPortraitGenerationJob StartJob(string sessionId, string eventId, string prompt, string? displayName)
    {
        lock (_lock)
        {
            // A session holds at most one job; the old one is cancelled and replaced under one
            // lock.
            if (_jobsBySessionId.TryGetValue(sessionId, out var existing))
                CancelJobCore(existing);

            var job = new AiPortraitGenerationJob
            {
                SessionId = sessionId,
                EventId   = eventId,
                Prompt    = prompt,
                DisplayName = displayName,
            };
            _jobsBySessionId[sessionId] = job;
            return job;
        }
    }

    public AiPortraitGenerationJob? GetCurrentJob(string sessionId)
    {
        lock (_lock)
            return _jobsBySessionId.TryGetValue(sessionId, out var job) ? job : null;
    }

    public void CancelJob(AiPortraitGenerationJob job)
    {
        lock (_lock)
        {
            // Acts only on the session's current job; a replaced or forgotten job is left
            // untouched.
            if (_jobsBySessionId.TryGetValue(job.SessionId, out var current) && current.JobId == job.JobId)
                CancelJobCore(current);
        }
    }

    private static void CancelJobCore(AiPortraitGenerationJob job)
    {
        // A job that already ended keeps its final status; PrintPending is cleared either way.
        if (job.Status == AiPortraitGenerationJobStatus.Generating)
            job.Status = AiPortraitGenerationJobStatus.Cancelled;

        job.PrintPending = false;
        // Swallowing ObjectDisposedException lets cancellation run more than once.
        try { job.Cts.Cancel(); }
        catch (ObjectDisposedException) { /* already disposed */ }
    }

    /// <summary>
    /// Removes without cancelling: a running job continues, and CancelJob on it then does nothing.
    /// </summary>
    public void ForgetSession(string sessionId)
    {
        lock (_lock)
            _jobsBySessionId.Remove(sessionId);
    }
}
