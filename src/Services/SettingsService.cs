using System.IO;
using System.Text.Json;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// The per-booth device settings: one file for the machine, read before anyone signs in, so it
/// sits under LocalAppData rather than under a tenant's folder.
/// </summary>
public class SettingsService
{
    private static string SettingsPath => Path.Combine(AppPaths.LocalAppDataRoot, "settings.json");

    /// <summary>
    /// A fresh copy on every call, so a caller that edits it and cancels changes nothing. A missing,
    /// unreadable or corrupt file gives the defaults; this runs on timer threads and on every
    /// print, so it never throws.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        AtomicFile.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
