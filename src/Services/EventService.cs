using System.IO;
using System.Text.Json;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// The signed-in tenant's events, kept as one JSON array in <see cref="AppPaths.EventsJsonPath"/>.
/// Default serializer options give the same shape EventSyncService sends to the server.
/// </summary>
public class EventService
{
    // EventSettingsWindow starts several saves at once, so every read-modify-write runs under one
    // lock; without it two saves would each drop the other's change.
    private static readonly object FileLock = new();

    /// <summary>
    /// Events in file order. A missing, unreadable or corrupt file gives an empty list; window
    /// constructors and Task.Run call this, so it never throws.
    /// </summary>
    public List<BoothEvent> LoadAll()
    {
        try
        {
            lock (FileLock) return Read();
        }
        catch
        {
            return new List<BoothEvent>();
        }
    }

    public void Save(BoothEvent ev)
    {
        lock (FileLock)
        {
            // Read, not LoadAll: a corrupt file makes the save throw instead of being overwritten
            // with this one event.
            var events = Read();
            int index = events.FindIndex(e => e.Id == ev.Id);
            if (index >= 0) events[index] = ev;
            else events.Add(ev);
            Write(events);
        }
    }

    /// <summary>
    /// The BoothEvent constructor already sets a new Id and CreatedUtc.
    /// </summary>
    public BoothEvent Create(string name)
    {
        var ev = new BoothEvent { Name = name };
        Save(ev);
        return ev;
    }

    public BoothEvent Duplicate(BoothEvent source)
    {
        // A JSON round trip is a deep copy, so the lists are not shared with the source.
        var copy = JsonSerializer.Deserialize<BoothEvent>(JsonSerializer.Serialize(source))!;
        copy.Id = Guid.NewGuid().ToString();
        copy.CreatedUtc = DateTime.UtcNow;
        copy.IsArchived = false;
        copy.Name = $"{source.Name} (Copy)";
        // The settings window deletes an event's icon file when it is replaced or reset, so the
        // copy gets a file of its own, named like an upload; a missing file is not carried over.
        if (copy.LivePreviewIconPath != null && File.Exists(copy.LivePreviewIconPath))
        {
            var iconPath = Path.Combine(AppPaths.LivePreviewIconsRoot,
                $"{copy.Id}_{Guid.NewGuid():N}{Path.GetExtension(copy.LivePreviewIconPath)}");
            File.Copy(copy.LivePreviewIconPath, iconPath);
            copy.LivePreviewIconPath = iconPath;
        }
        else copy.LivePreviewIconPath = null;
        Save(copy);
        return copy;
    }

    public void Delete(string eventId)
    {
        lock (FileLock)
        {
            var events = Read();
            events.RemoveAll(e => e.Id == eventId);
            Write(events);
        }
    }

    // The path is read on every call, so it follows the tenant signed in at that moment.
    private static List<BoothEvent> Read()
    {
        var path = AppPaths.EventsJsonPath;
        if (!File.Exists(path)) return new List<BoothEvent>();
        return JsonSerializer.Deserialize<List<BoothEvent>>(File.ReadAllText(path)) ?? new List<BoothEvent>();
    }

    private static void Write(List<BoothEvent> events)
    {
        AtomicFile.WriteAllText(AppPaths.EventsJsonPath, JsonSerializer.Serialize(events));
    }
}
