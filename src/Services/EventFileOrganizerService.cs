using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// Sorts each event's flat files into per-event folders under the root they were written to:
/// {OutputRoot}/{eventId}/Output (final photos), {OutputRoot}/{eventId}/GIF-MP4 and
/// {RawShotsRoot}/{eventId}/Raw. The galleries find a session's files in both places.
/// </summary>
public static class EventFileOrganizerService
{
    /// <summary>
    /// Full paths of the files matching searchPattern whose names start with fileNamePrefix, both
    /// flat in rootFolder and in {rootFolder}/{eventId}/{organizedSubfolder}; an empty eventId
    /// searches every event folder. Called on the UI thread every few seconds, so a missing or
    /// unreadable folder gives nothing instead of an error.
    /// </summary>
    public static IEnumerable<string> FindFiles(string eventId, string rootFolder, string organizedSubfolder, string searchPattern, string fileNamePrefix)
    {
        try
        {
            if (!Directory.Exists(rootFolder)) return Array.Empty<string>();
            return Directory.GetFiles(rootFolder, searchPattern)
                .Concat(OrganizedFiles(eventId, rootFolder, organizedSubfolder, searchPattern))
                .Where(p => Path.GetFileName(p).StartsWith(fileNamePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Every organized final photo (*.jpg) of every event; the caller adds the flat ones.</summary>
    public static IEnumerable<string> FindAllOrganizedOutputFiles()
    {
        try { return OrganizedFiles("", AppPaths.OutputRoot, "Output", "*.jpg").ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Moves the event's flat files event_{id}_… into its folders. The session in progress stays
    /// flat, because the capture station still reads its files there, and so does every file the
    /// upload queue still holds, because the queue drops an entry whose file is gone. Runs in a
    /// discarded task, so it never throws.
    /// </summary>
    public static void OrganizeEvent(BoothEvent boothEvent, UploadQueueService uploadQueue, string? currentSessionId)
    {
        try
        {
            MoveFlatFiles(boothEvent.Id, AppPaths.OutputRoot, "*.jpg", "Output", uploadQueue, currentSessionId);
            MoveFlatFiles(boothEvent.Id, AppPaths.OutputRoot, "*.gif", "GIF-MP4", uploadQueue, currentSessionId);
            MoveFlatFiles(boothEvent.Id, AppPaths.OutputRoot, "*.mp4", "GIF-MP4", uploadQueue, currentSessionId);
            MoveFlatFiles(boothEvent.Id, AppPaths.RawShotsRoot, "*.jpg", "Raw", uploadQueue, currentSessionId);
        }
        catch { }
    }

    /// <summary>Organizes every event; no session is in progress while the dashboard is open.</summary>
    public static void OrganizeAllEvents(List<BoothEvent> events, UploadQueueService uploadQueue)
    {
        // OrganizeEvent never throws, so one event cannot stop the others.
        foreach (var boothEvent in events)
            OrganizeEvent(boothEvent, uploadQueue, null);
    }

    private static IEnumerable<string> OrganizedFiles(string eventId, string rootFolder, string organizedSubfolder, string searchPattern)
    {
        var eventFolders = eventId.Length > 0 ? new[] { Path.Combine(rootFolder, eventId) } : Directory.GetDirectories(rootFolder);
        return eventFolders
            .Select(folder => Path.Combine(folder, organizedSubfolder))
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.GetFiles(folder, searchPattern));
    }

    private static void MoveFlatFiles(string eventId, string rootFolder, string searchPattern, string organizedSubfolder, UploadQueueService uploadQueue, string? currentSessionId)
    {
        if (!Directory.Exists(rootFolder)) return;
        string prefix = $"event_{eventId}_";
        string destinationFolder = Path.Combine(rootFolder, eventId, organizedSubfolder);
        foreach (var file in Directory.GetFiles(rootFolder, searchPattern))
        {
            string name = Path.GetFileName(file);
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || (currentSessionId != null && name.StartsWith($"{prefix}{currentSessionId}_", StringComparison.OrdinalIgnoreCase))
                || uploadQueue.IsPathPending(file))
                continue;
            try
            {
                Directory.CreateDirectory(destinationFolder);
                // File.Move never overwrites: a name already taken there leaves the file flat,
                // where FindFiles still finds it. A locked file is tried again on the next run.
                File.Move(file, Path.Combine(destinationFolder, name));
            }
            catch { }
        }
    }
}
