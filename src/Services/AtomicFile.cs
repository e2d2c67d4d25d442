using System.IO;

namespace PhotoBoothClient.Services;

/// <summary>
/// Crash-/power-cut-safe file writes. <see cref="File.WriteAllText(string,string)"/>
/// truncates then rewrites the file in place, so a strike mid-write leaves a
/// zero-length or half-written file. Instead the contents are written to a
/// same-directory temp file first and then moved over the real one
/// (<see cref="File.Replace(string,string,string)"/>), so the real path always
/// holds either the previous complete file or the new complete one — never a
/// torn one. A strike leaves at worst a stray ".tmp" file.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Random suffix so two writers of the same path never collide on the
        // temp name.
        string tmp = path + ".tmp" + Path.GetRandomFileName();
        // The temp file sits next to the target, keeping the Replace or Move on the same volume; a
        // cross-volume move would not be a single rename.
        File.WriteAllText(tmp, contents);

        // Up to 5 attempts (~0.5s): a concurrent writer on the same path, or
        // transient AV/indexer/cloud-sync lock on either file, makes the first
        // File.Replace/Move throw IOException momentarily. Only the last attempt
        // propagates, so a genuinely broken volume still surfaces to the caller.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // File.Replace requires the destination to exist, so a first-time write has to use
                // Move instead.
                if (File.Exists(path))
                    File.Replace(tmp, path, null); // keeps no stray .bak
                else
                    File.Move(tmp, path);
                break;
            }
            catch when (attempt < 5)
            {
                // Four sleeps of 100 ms between five attempts give about 0.4 s of waiting before
                // the fifth attempt's exception reaches the caller.
                Thread.Sleep(100);
            }
        }
    }
}
