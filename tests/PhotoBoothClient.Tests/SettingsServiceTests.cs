/*
 * Tests that SettingsService keeps its values across a save and a load, and that an unreadable
 * settings.json under LocalAppDataRoot loads defaults instead of throwing.
 */
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class SettingsServiceTests
{
    /// <summary>
    /// The file the corruption test overwrites directly.
    /// </summary>
    private static string SettingsPath => Path.Combine(AppPaths.LocalAppDataRoot, "settings.json");

    [Fact]
    public void SaveThenLoadReturnsTheSavedValues()
    {
        var service = new SettingsService();
        var settings = service.Load();
        settings.ThumbnailPosition = ThumbnailPosition.Left;
        settings.PrinterName = "Booth Printer";

        service.Save(settings);

        var loaded = service.Load();
        Assert.Equal(ThumbnailPosition.Left, loaded.ThumbnailPosition);
        Assert.Equal("Booth Printer", loaded.PrinterName);
    }

    [Fact]
    public void CorruptFileLoadsTheDefaults()
    {
        Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
        // Invalid JSON; the test expects Load to return defaults, meaning ThumbnailPosition.Bottom
        // and no printer name.
        File.WriteAllText(SettingsPath, "{ not json");

        var loaded = new SettingsService().Load();

        Assert.Equal(ThumbnailPosition.Bottom, loaded.ThumbnailPosition);
        Assert.Null(loaded.PrinterName);
    }
}
