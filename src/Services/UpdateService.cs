using System.Diagnostics;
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
            if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.DownloadUrl))
                return (false, "", "", "");

            if (!Version.TryParse(info.Version, out Version? latest))
                return (false, "", "", "");

            Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            return (latest > current, info.Version, info.DownloadUrl, info.ReleaseNotes);
        }
        catch
        {
            return (false, "", "", "");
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
        Application.Current.Shutdown();
    }
}
