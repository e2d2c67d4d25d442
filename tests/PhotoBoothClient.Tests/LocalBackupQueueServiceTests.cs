using System.Diagnostics;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class LocalBackupQueueServiceTests
{
    [Fact]
    public async Task EnqueueReturnsWhileTheCopyIsStillWaiting()
    {
        var settingsService = new SettingsService();
        var settings = settingsService.Load();
        settings.BackupEnabled = true;
        settings.BackupDestinationPath = Path.Combine(TestEnvironment.Root, "SlowBackup");
        settingsService.Save(settings);
        // A named pipe stands in for a slow copy: reading it waits until something writes to it.
        string shot = Path.Combine(TestEnvironment.Root, "slow.jpg");
        Process.Start("mkfifo", shot).WaitForExit();

        var enqueue = Task.Run(() => new LocalBackupQueueService().Enqueue(shot, "event1", "Party", DateTime.UtcNow, "raw"));
        bool returned = await Task.WhenAny(enqueue, Task.Delay(5000)) == enqueue;
        using (var writer = new FileStream(shot, FileMode.Open, FileAccess.Write)) writer.WriteByte(1);
        await enqueue;
        // Gone before a later test's pass could open it and wait for a writer.
        File.Delete(shot);

        Assert.True(returned);
    }
}
