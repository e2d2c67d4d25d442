using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PhotoBoothClient.Services;

/// <summary>
/// Tracks how many prints have been made per event, so an event can be capped to a maximum number of prints.
/// <para>
/// Counts are stored in <c>%LocalAppData%\PhotoBooth\printCounts.json</c> as a flat
/// map of eventId ⇒ printCount, so the per-event counts on disk are preserved
/// across app restarts.
/// </para>
/// </summary>
public class PrintLimitService
{
    /// <summary>
    /// The file is shared by every instance. Each call reads and writes it whole, with no locking,
    /// so concurrent increments from two processes can overwrite each other.
    /// </summary>
    private static readonly string CountsPath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PhotoBooth", "printCounts.json");

    /// <summary>
    /// Returns 0 for an unknown event or when the file is missing or unreadable.
    /// </summary>
    public int GetEventPrintCount(string eventId)
    {
        var counts = Load();
        return counts.GetValueOrDefault(eventId, 0);
    }

    /// <summary>
    /// Records <paramref name="by"/> more prints for the event and returns the new total.
    /// </summary>
    public int IncrementEventPrintCount(string eventId, int by = 1)
    {
        var counts = Load(forUpdate: true);
        // by is not checked, so a negative value lowers the count.
        counts[eventId] = counts.GetValueOrDefault(eventId, 0) + by;
        Save(counts);
        return counts[eventId];
    }

    /// <summary>
    /// With <paramref name="forUpdate"/>, a file that can't be read (e.g. locked) throws instead of
    /// reading as empty, so the Save that follows never overwrites counts it didn't read.
    /// </summary>
    private static Dictionary<string, int> Load(bool forUpdate = false)
    {
        try
        {
            if (!File.Exists(CountsPath)) return new Dictionary<string, int>();
            // A corrupt or "null" JSON file is read as empty. The next Save then overwrites it,
            // and every event's count is lost.
            return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(CountsPath)) ?? new();
        }
        catch (Exception ex) when (!forUpdate || ex is JsonException)
        {
            return new Dictionary<string, int>();
        }
    }

    private static void Save(Dictionary<string, int> counts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CountsPath)!);
        File.WriteAllText(CountsPath, JsonSerializer.Serialize(counts));
    }
}
