/*
 * Lists and deletes the session images saved on this machine, tying each file to its event and
 * session through the name pattern event_{eventId}_{sessionId}_… that LocalGalleryFileNaming
 * parses. Both loaders group matching .jpg files by the parsed id and pick one representative per
 * group, preferring a "_glam" file and then the newest creation time. They then order the groups
 * newest first by that file's creation time. Deletion builds the same prefix, collects matches
 * from the output, GIF-MP4 and raw locations, and retries files that fail to delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PhotoBoothClient.Services;

public static class LocalGalleryFileNaming
{
    /// <summary>
    /// The case-insensitive prefix includes the known event id, so the session id is the text up to
    /// the next underscore: "event_42_s7_photo.jpg" with eventId "42" gives "s7". It returns null
    /// when no underscore follows or the remainder starts with one.
    /// </summary>
    public static string? ExtractSessionId(string fileName, string eventId)
    {
        string prefix = $"event_{eventId}_";
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        string rest = fileName[prefix.Length..];
        int underscore = rest.IndexOf('_');
        return underscore > 0 ? rest[..underscore] : null;
    }

    /// <summary>
    /// Without a known event id it splits on every underscore and takes the first two segments:
    /// "event_42_s7_photo.jpg" gives ("42", "s7"). Both segments must be non-empty.
    /// </summary>
    public static (string EventId, string SessionId)? ExtractEventAndSessionId(string fileName)
    {
        if (!fileName.StartsWith("event_", StringComparison.OrdinalIgnoreCase))
            return null;

        string rest = fileName["event_".Length..];
        string[] parts = rest.Split('_');
        return parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0
            ? ((string EventId, string SessionId)?)(parts[0], parts[1])
            : null;
    }
}

/// <summary>
/// Collects the session thumbnails saved on this machine for the admin gallery.
/// </summary>
public static class LocalSessionGallery
{
    public static string OutputFolder => AppPaths.OutputRoot;

    public static List<(string SessionId, string FilePath)> LoadSessionThumbnails(string eventId)
    {
        // A file whose session id can't be parsed falls back to its own name without extension, so
        // it forms a group of its own rather than being dropped.
        return EventFileOrganizerService.FindFiles(eventId, OutputFolder, "Output", "*.jpg", $"event_{eventId}_")
            .GroupBy(p => LocalGalleryFileNaming.ExtractSessionId(Path.GetFileName(p), eventId) ?? Path.GetFileNameWithoutExtension(p))
            .Select(g =>
            {
                // Descending order on a bool puts true first, so any "_glam" file wins; ties go to
                // the newest creation time.
                var representative = g
                    .OrderByDescending(p => p.Contains("_glam", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(File.GetCreationTimeUtc)
                    .First();
                // The creation time travels with each group only so the groups can be sorted
                // newest first, and it is dropped from the result.
                return (SessionId: g.Key, FilePath: representative, CreationTimeUtc: File.GetCreationTimeUtc(representative));
            })
            .OrderByDescending(x => x.CreationTimeUtc)
            .Select(x => (x.SessionId, x.FilePath))
            .ToList();
    }

    /// <summary>Every session thumbnail on this machine across all events, newest first.</summary>
    public static List<(string EventId, string SessionId, string FilePath)> LoadAllSessionThumbnails()
    {
        // A missing output folder yields no flat files instead of throwing from GetFiles.
        IEnumerable<string> flat = Directory.Exists(OutputFolder)
            ? Directory.GetFiles(OutputFolder, "*.jpg")
            : Enumerable.Empty<string>();

        // Files whose names don't parse are filtered out here. The key pairs event and session, so
        // the same session id under two events stays separate.
        return flat.Concat(EventFileOrganizerService.FindAllOrganizedOutputFiles())
            .Select(p => (FilePath: p, Parts: LocalGalleryFileNaming.ExtractEventAndSessionId(Path.GetFileName(p))))
            .Where(x => x.Parts is not null)
            .GroupBy(x => (EventId: x.Parts!.Value.EventId, SessionId: x.Parts.Value.SessionId))
            .Select(g =>
            {
                var rep = g
                    .OrderByDescending(x => x.FilePath.Contains("_glam", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(x => File.GetCreationTimeUtc(x.FilePath))
                    .First();
                return (g.Key.EventId, g.Key.SessionId, rep.FilePath, CreationTimeUtc: File.GetCreationTimeUtc(rep.FilePath));
            })
            .OrderByDescending(x => x.CreationTimeUtc)
            .Select(x => (x.EventId, x.SessionId, x.FilePath))
            .ToList();
    }

    /// <summary>
    /// Deletes this machine's local copy of a session: the output images (including
    /// the animated GIF/MP4 variants) and the raw captures. Files still locked by
    /// another process are retried briefly, then reported back so the admin can
    /// tell the photographer what was left behind.
    /// </summary>
    public static async Task<List<string>> DeleteSessionFilesAsync(string eventId, string sessionId)
    {
        // The trailing underscore keeps session "s1" from also matching files of session "s10".
        string prefix = $"event_{eventId}_{sessionId}_";
        var stillLocked = new List<string>();
        var files = EventFileOrganizerService.FindFiles(eventId, OutputFolder, "Output", "*.*", prefix)
            .Concat(EventFileOrganizerService.FindFiles(eventId, OutputFolder, "GIF-MP4", "*.*", prefix))
            .Concat(EventFileOrganizerService.FindFiles(eventId, AppPaths.RawShotsRoot, "Raw", "*.*", prefix))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            // Each file gets up to five attempts 250 ms apart, about one second of waiting, and
            // any exception counts as a failed attempt.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try { File.Delete(file); break; }
                catch
                {
                    if (attempt == 5) stillLocked.Add(file);
                    else await Task.Delay(250);
                }
            }
        }
        // An empty list means every matched file was deleted.
        return stillLocked;
    }
}
