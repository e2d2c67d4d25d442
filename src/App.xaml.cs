/*
 * Holds the app-wide settings and services: the API base URL, plus one shared instance of each
 * background queue and job tracker, kept as static fields. The static fields are created before
 * OnStartup runs. At startup the URL is read from a JSON file next to the executable, and a
 * default file is written when none exists. Two crash handlers are then attached; each appends to
 * a crash log and shows a message. Exceptions on the UI thread are marked handled so the app keeps
 * running, while other unhandled exceptions are only logged and reported.
 */
using System.IO;
using System.Windows;
using PhotoBoothClient.Services;

namespace PhotoBoothClient;

public partial class App : Application
{
    /// <summary>
    /// Default used when appconfig.json is missing, unreadable or has a blank value;
    /// LoadApiBaseUrlFromConfig may replace it at startup.
    /// </summary>
    public static string ApiBaseUrl { get; set; } = "http://localhost:5080";

    /// <summary>
    /// Static readonly so every window shares one instance of each service; they are created when
    /// App is first touched, before OnStartup.
    /// </summary>
    public static readonly UploadQueueService UploadQueue = new UploadQueueService();
    public static readonly EventDeleteQueueService EventDeleteQueue = new EventDeleteQueueService();
    public static readonly LocalBackupQueueService BackupQueue = new LocalBackupQueueService();
    public static readonly AiPortraitGenerationJobTracker AiPortraitJobTracker = new AiPortraitGenerationJobTracker();
    public static readonly AiPortraitAutoGenerationQueueService AiPortraitAutoQueue = new AiPortraitAutoGenerationQueueService();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before the handlers below are attached, so it is not covered by them; the method
        // catches its own errors instead.
        LoadApiBaseUrlFromConfig();

        // Catch exceptions thrown on the UI thread (most startup/crash paths) before they kill the process.
        DispatcherUnhandledException += (_, args) =>
        {
            // The try/catch keeps a failed log write, such as an unwritable folder, from throwing
            // again inside the handler.
            try
            {
                Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
                File.AppendAllText(AppPaths.CrashLogPath, $"{DateTime.Now}: [recovered on UI thread] {args.Exception}\n");
            }
            catch { }

            MessageBox.Show(
                $"Something went wrong, but MELROVEL Booth is still running.\nDetails were saved to {AppPaths.CrashLogPath}.",
                "MELROVEL Booth",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Marking the exception handled stops WPF from ending the process after it.
            args.Handled = true;
        };

        // Last-resort net for any exception not caught on the UI thread (e.g. inside a Task).
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception; then ex is null and the log line holds
            // only the time stamp.
            var ex = args.ExceptionObject as Exception;
            try
            {
                Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
                File.AppendAllText(AppPaths.CrashLogPath, $"{DateTime.Now}: {ex}\n");
            }
            catch { }

            // Unlike the UI-thread handler, this event has no Handled flag, so the message cannot
            // keep the process alive.
            MessageBox.Show(
                $"The photobooth app hit an unexpected error and needs to restart.\nDetails were saved to {AppPaths.CrashLogPath}.",
                "MELROVEL Booth",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        };
    }

    private static void LoadApiBaseUrlFromConfig()
    {
        // BaseDirectory is the executable's folder, so the config file sits beside the installed
        // app.
        var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appconfig.json");
        try
        {
            if (File.Exists(configPath))
            {
                var config = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(configPath));
                // A null result or a blank value keeps the current default URL.
                if (!string.IsNullOrWhiteSpace(config?.ApiBaseUrl))
                    ApiBaseUrl = config.ApiBaseUrl;
            }
            else
            {
                // Writes the current default out so there is a file to edit; a write failure, like
                // a bad read above, is swallowed by the catch.
                var defaults = new AppConfig { ApiBaseUrl = ApiBaseUrl };
                File.WriteAllText(configPath,
                    System.Text.Json.JsonSerializer.Serialize(defaults, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch { }
    }

    /// <summary>
    /// Shape of appconfig.json; the default serializer options match names case-sensitively, so the
    /// JSON key must be spelled ApiBaseUrl.
    /// </summary>
    private class AppConfig
    {
        public string ApiBaseUrl { get; set; } = "";
    }
}
