/*
 * Tests how EventFileOrganizerService moves an event's flat files, named event_{id}_{name} in the
 * output and raw-shot roots, into per-event subfolders. It also checks that LocalSessionGallery,
 * the backup queue and session deletion still find files after the move. Flat creates the before
 * path and Organized computes the expected after path for the test's one event.
 */
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class EventFileOrganizerServiceTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test's files carry a fresh event id.
    /// </summary>
    private readonly BoothEvent _event = new();

    /// <summary>
    /// Creates the root if needed, writes a one-character file at the flat path and returns that
    /// path.
    /// </summary>
    private string Flat(string root, string name)
    {
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, $"event_{_event.Id}_{name}");
        File.WriteAllText(path, "x");
        return path;
    }

    /// <summary>
    /// Only computes a path and creates nothing; for example, s1_a.jpg under Output becomes
    /// root/{id}/Output/event_{id}_s1_a.jpg.
    /// </summary>
    private string Organized(string root, string subfolder, string name) =>
        Path.Combine(root, _event.Id, subfolder, $"event_{_event.Id}_{name}");

    [Fact]
    public void GalleryGivesOneThumbnailPerSessionFromFlatAndOrganizedFiles()
    {
        Flat(AppPaths.OutputRoot, "s1_a.jpg");
        string flat = Flat(AppPaths.OutputRoot, "s2_a.jpg");
        // s2 is passed as the current session, so only s1's file is moved.
        EventFileOrganizerService.OrganizeEvent(_event, new UploadQueueService(), "s2");

        var thumbnails = LocalSessionGallery.LoadSessionThumbnails(_event.Id);

        // One thumbnail per session: s1's comes from its organized file and s2's from its
        // still-flat file.
        Assert.Equal(2, thumbnails.Count);
        Assert.Equal(Organized(AppPaths.OutputRoot, "Output", "s1_a.jpg"), thumbnails.Single(t => t.SessionId == "s1").FilePath);
        Assert.Equal(flat, thumbnails.Single(t => t.SessionId == "s2").FilePath);
    }

    [Fact]
    public void OrganizeMovesAllButTheCurrentSessionAndPendingUploads()
    {
        string current = Flat(AppPaths.OutputRoot, "now_a.jpg");
        string pending = Flat(AppPaths.OutputRoot, "old_b.jpg");
        Flat(AppPaths.OutputRoot, "old_a.jpg");
        Flat(AppPaths.OutputRoot, "old_a.mp4");
        Flat(AppPaths.RawShotsRoot, "old_0.jpg");
        var uploadQueue = new UploadQueueService();
        // Queued for upload, so the organizer is expected to leave this file where it is.
        uploadQueue.Enqueue(pending, _event.Id, "old", "final");

        EventFileOrganizerService.OrganizeEvent(_event, uploadQueue, "now");

        Assert.True(File.Exists(current));
        Assert.True(File.Exists(pending));
        // Where each kind ends up: an output .jpg goes to Output, an .mp4 to GIF-MP4, and a raw
        // shot to Raw under the raw root.
        Assert.True(File.Exists(Organized(AppPaths.OutputRoot, "Output", "old_a.jpg")));
        Assert.True(File.Exists(Organized(AppPaths.OutputRoot, "GIF-MP4", "old_a.mp4")));
        Assert.True(File.Exists(Organized(AppPaths.RawShotsRoot, "Raw", "old_0.jpg")));
        // The entry would otherwise be drained or counted by later tests' queues.
        Directory.Delete(AppPaths.UploadQueueRoot, recursive: true);
    }

    [Fact]
    public void FileMovedBeforeItsBackupIsStillBackedUp()
    {
        string backupFolder = Path.Combine(TestEnvironment.Root, "Backup");
        var settingsService = new SettingsService();
        var settings = settingsService.Load();
        settings.BackupEnabled = true;
        settings.BackupDestinationPath = backupFolder;
        settingsService.Save(settings);
        string raw = Flat(AppPaths.RawShotsRoot, "s1_0.jpg");
        // No current session, so the raw shot is moved before the backup is queued with its old
        // flat path.
        EventFileOrganizerService.OrganizeEvent(_event, new UploadQueueService(), null);

        new LocalBackupQueueService().Enqueue(raw, _event.Id, _event.Name, _event.CreatedUtc, "raw");

        // The copy runs in the background.
        SpinWait.SpinUntil(() => Directory.Exists(backupFolder) && Directory.EnumerateFiles(backupFolder, "*", SearchOption.AllDirectories).Any(), 10000);
        // Exactly one file with that name anywhere under the backup folder, which shows the queue
        // found the moved file.
        Assert.Single(Directory.GetFiles(backupFolder, Path.GetFileName(raw), SearchOption.AllDirectories));
    }

    [Fact]
    public async Task DeleteSessionFilesRemovesOrganizedFilesToo()
    {
        Flat(AppPaths.OutputRoot, "s1_a.jpg");
        Flat(AppPaths.OutputRoot, "s1_a.gif");
        Flat(AppPaths.RawShotsRoot, "s1_0.jpg");
        EventFileOrganizerService.OrganizeEvent(_event, new UploadQueueService(), null);
        // Written after organizing, so session s1 now has both organized and flat files.
        string flat = Flat(AppPaths.OutputRoot, "s1_b.jpg");

        // The result lists the files that could not be deleted; an empty list together with the
        // checks below means organized and flat files alike were removed.
        var stillLocked = await LocalSessionGallery.DeleteSessionFilesAsync(_event.Id, "s1");

        Assert.Empty(stillLocked);
        Assert.False(File.Exists(flat));
        Assert.False(File.Exists(Organized(AppPaths.OutputRoot, "Output", "s1_a.jpg")));
        Assert.False(File.Exists(Organized(AppPaths.OutputRoot, "GIF-MP4", "s1_a.gif")));
        Assert.False(File.Exists(Organized(AppPaths.RawShotsRoot, "Raw", "s1_0.jpg")));
    }
}
