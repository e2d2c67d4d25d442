using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;

namespace PhotoBoothClient.Services;

/// <summary>
/// Client-side auto-update plumbing: a single GET to the API's /api/client/version to learn whether a newer
/// version than the running build is available, and a hand-off to the installer that then shuts the app down.
/// </summary>
public class UpdateService
{
    /// <summary>
    /// One client serves both the version check and the installer download, so the timeout applies
    /// to both; relative URLs resolve against the API base.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(App.ApiBaseUrl),
        Timeout = TimeSpan.FromMinutes(15),
    };

    private class ClientVersionDto
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
    }

    /// <summary>
    /// Returns (updateAvailable, latestVersion, downloadUrl, releaseNotes). Never throws back to the caller —
    /// a 404, network failure, or unset configured download_url all just degrade to "no update available".
    /// </summary>
    public async Task<(bool Available, string Latest, string DownloadUrl, string ReleaseNotes)> CheckForUpdateAsync()
    {
        try
        {
            ClientVersionDto? info = await _http.GetFromJsonAsync<ClientVersionDto>("/api/client/version");
            // A missing version or download URL means there is no update to offer.
            if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.DownloadUrl))
                return (false, "", "", "");

            // A string Version cannot parse, such as "2.0-beta", is treated as no update.
            if (!Version.TryParse(info.Version, out Version? latest))
                return (false, "", "", "");

            // An assembly with no version is compared as 1.0.0.0.
            Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            return (latest > current, info.Version, info.DownloadUrl, info.ReleaseNotes);
        }
        catch
        {
            return (false, "", "", "");
        }
    }

    /// <summary>
    /// Downloads the installer to a temp file that keeps the URL's file name, because the shell
    /// needs its .exe or .msi extension to launch it. Progress is a 0..1 fraction and is reported
    /// only when the server sends a Content-Length. A partial file is deleted on failure.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(string downloadUrl, IProgress<double>? progress = null)
    {
        using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Resolved against BaseAddress, so a relative URL names its file too.
        var fileName = Path.GetFileName(new Uri(_http.BaseAddress!, downloadUrl).LocalPath);
        // File.Create truncates an existing file, so a repeat download of the same name overwrites
        // the earlier one.
        var installerPath = Path.Combine(Path.GetTempPath(), fileName);
        var total = response.Content.Headers.ContentLength;
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(installerPath))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // "> 0" skips both a missing and a zero Content-Length. For example, 40,960 of
                    // 163,840 bytes reports 0.25.
                    if (total > 0) progress?.Report((double)received / total.Value);
                }
            }
            return installerPath;
        }
        catch
        {
            // A failed delete is swallowed so the download's own exception is the one rethrown.
            try { File.Delete(installerPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Starts the installer through the shell and shuts the application down.
    /// </summary>
    public void LaunchInstallerAndExit(string installerPath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true,
        });
        // Reached only if Process.Start returns. If it throws, the app keeps running.
        Application.Current.Shutdown();
    }
}
