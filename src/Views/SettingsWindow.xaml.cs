/*
 * Backs the settings dialog. The constructor loads stored settings into an in-memory AppSettings
 * copy, fills every control from it, creates a camera provider for the stored kind, and starts a
 * two-second timer that redraws upload and backup status. Most control handlers write changes
 * straight into that copy, but nothing reaches disk until SaveButton_Click reads the remaining
 * controls and calls Save; Cancel closes without saving. The provider in _camera is disposed and
 * recreated whenever the kind or the chosen device changes, and each new instance is rewired
 * before it connects. Camera scanning and connecting run on pool threads and post their results
 * back through the Dispatcher.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Captures location handed to every provider built through CameraProviderFactory.Create, at
    /// startup and on each rebuild.
    /// </summary>
    private static string CapturesFolder => AppPaths.CapturesRoot;

    private readonly SettingsService _settingsService = new();
    private readonly AuthService _authService;
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Calls RefreshUploadStatus and RefreshBackupStatus every two seconds while the window is
    /// open. The Closed handler stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _uploadStatusTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2),
    };
    /// <summary>
    /// Working copy of the settings. Handlers change it as controls change, but only
    /// SaveButton_Click writes it out, so Cancel leaves the stored settings as they were.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Current provider. It is disposed and replaced on a kind switch or a device pick, and
    /// disposed again when the window closes.
    /// </summary>
    private ICameraProvider _camera;
    /// <summary>
    /// Raised while PopulateCombo fills a property combo, so ApplyPropertyChange ignores the
    /// selection events that the filling raises instead of sending those values back to the camera.
    /// </summary>
    private bool _populatingCombo;
    /// <summary>
    /// Set around the programmatic re-selection in ScanForCameras, so CameraList_SelectionChanged
    /// does not treat it as a user pick and rebuild the provider.
    /// </summary>
    private bool _populatingCameraList;
    /// <summary>
    /// True while a captured test photo is on screen. Live-view frames are dropped while it is set
    /// so they can't replace the photo, and the test button then means resume.
    /// </summary>
    private bool _showingTestPhoto;
    /// <summary>
    /// Set first in the Closed handler. A background connect that finishes later checks it and
    /// disposes the provider instead of starting live view.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Kept so ConnectForPreview can detach the previous frame subscription before attaching a new
    /// one.
    /// </summary>
    private Action<BitmapSource>? _liveViewFrameHandler;

    public SettingsWindow(AuthService authService)
    {
        InitializeComponent();

        _authService = authService;

        // Loaded before any control is touched, because every assignment below reads from
        // _settings.
        _settings = _settingsService.Load();

        LoadAccountSettings();

        // Any kind other than Webcam checks the first radio and shows the property and auto-focus
        // panels. KindRadio_Changed returns early until Loaded, so these assignments don't rebuild
        // the provider.
        CanonKindRadio.IsChecked = _settings.CameraKind != CameraKind.Webcam;
        WebcamKindRadio.IsChecked = _settings.CameraKind == CameraKind.Webcam;
        CanonPropertiesPanel.Visibility = _settings.CameraKind == CameraKind.Webcam ? Visibility.Collapsed : Visibility.Visible;
        AutoFocusPanel.Visibility = _settings.CameraKind == CameraKind.Webcam ? Visibility.Collapsed : Visibility.Visible;
        // The auto-focus flag lives on the provider instance, so it is copied onto every new
        // CameraService. The same step repeats after a kind switch and after a device pick.
        _camera = CameraProviderFactory.Create(_settings.CameraKind, CapturesFolder);
        if (_camera is CameraService canonOnStartup)
        {
            canonOnStartup.AutoFocusBeforeCapture = _settings.AutoFocusBeforeCapture;
        }
        // Must follow creation, because the handlers attach to this specific instance.
        WireCameraEvents();

        AutoDetectRadio.IsChecked = _settings.AutoDetectCamera;
        ChooseCameraRadio.IsChecked = !_settings.AutoDetectCamera;
        MirrorLiveViewCheckBox.IsChecked = _settings.MirrorLiveView;
        AutoFocusBeforeCaptureCheckBox.IsChecked = _settings.AutoFocusBeforeCapture;
        // Makes CameraList usable only when the manual-choice radio is checked, matching the
        // loaded mode.
        UpdateListEnabled();

        LandscapeOrientationRadio.IsChecked = _settings.ScreenOrientation != ScreenOrientation.Portrait;
        PortraitOrientationRadio.IsChecked = _settings.ScreenOrientation == ScreenOrientation.Portrait;

        OverlayThumbnailsCheckBox.IsChecked = _settings.OverlayThumbnailsOnLiveView;
        ThumbnailPositionCombo.IsEnabled = _settings.OverlayThumbnailsOnLiveView;
        // Enum values are used directly as indexes, so the combo items must follow the enum order.
        // The SelectionChanged handlers cast the index back the same way.
        ThumbnailPositionCombo.SelectedIndex = (int)_settings.ThumbnailPosition;
        ResultActionButtonsPositionCombo.SelectedIndex = (int)_settings.ResultActionButtonsPosition;
        StickerThumbnailsAtBottomCheckBox.IsChecked = _settings.StickerShotThumbnailsAtBottom;

        // Each printer combo reads the installed printers itself. It falls back to its sentinel
        // entry when the saved name is missing or no longer installed.
        PopulatePrinterCombo();
        PopulateSecondaryPrinterCombo();
        PopulateAiPortraitPrinterCombo();

        // Setting these values raises ValueChanged, but those handlers skip writing settings
        // before Loaded. The boxes show the values rounded to whole numbers, e.g. 97.6 shows as
        // 98.
        PrintScaleSlider.Value = _settings.PrintScale;
        PrintOffsetXSlider.Value = _settings.PrintOffsetX;
        PrintOffsetYSlider.Value = _settings.PrintOffsetY;
        PrintScaleValueBox.Text = $"{_settings.PrintScale:0}";
        PrintOffsetXValueBox.Text = $"{_settings.PrintOffsetX:0}";
        PrintOffsetYValueBox.Text = $"{_settings.PrintOffsetY:0}";
        PrintSharpeningCombo.SelectedIndex = (int)_settings.PrintSharpening;
        AutoPrintCheckBox.IsChecked = _settings.AutoPrintEnabled;
        ShowPrintButtonCheckBox.IsChecked = _settings.ShowPrintButtonEnabled;
        PrintToBothPrintersCheckBox.IsChecked = _settings.PrintToBothPrinters;

        AutoRotateToFitCheckBox.IsChecked = _settings.AutoRotateToFit;

        PrintLimitEnabledCheckBox.IsChecked = _settings.PrintLimitEnabled;
        PrintLimitFieldsPanel.IsEnabled = _settings.PrintLimitEnabled;
        // Limits are shown as plain integers. The LostFocus handlers accept only positive integers
        // back.
        MaxPrintsPerEventBox.Text = _settings.MaxPrintsPerEvent.ToString();
        MaxPrintsPerSessionBox.Text = _settings.MaxPrintsPerSession.ToString();
        PrintWindowMaxBox.Text = _settings.PrintWindowMax.ToString();

        BackupEnabledCheckBox.IsChecked = _settings.BackupEnabled;
        BackupDestinationPanel.IsEnabled = _settings.BackupEnabled;
        // A null destination shows as an empty box.
        BackupDestinationPathBox.Text = _settings.BackupDestinationPath ?? "";

        // The first scan waits for Loaded, so the connect it may start runs against a window that
        // is ready to show frames.
        Loaded += (_, _) => ScanForCameras();
        // _closed is set before Dispose, so a connect still in flight releases the provider
        // instead of starting live view on it. Stopping the timer ends the status refreshes.
        Closed += (_, _) =>
        {
            _closed = true;
            _camera.Dispose();
            _uploadStatusTimer.Stop();
        };

        // One immediate refresh, so status text shows before the first two-second tick.
        RefreshUploadStatus();
        RefreshBackupStatus();
        _uploadStatusTimer.Tick += (_, _) =>
        {
            RefreshUploadStatus();
            RefreshBackupStatus();
        };
        _uploadStatusTimer.Start();
    }

    /// <summary>
    /// Reads a snapshot from the upload queue and picks one of four displays in priority order:
    /// nothing pending, auth failure, other failure, then syncing.
    /// </summary>
    private void RefreshUploadStatus()
    {
        var status = App.UploadQueue.GetStatus();

        // Headline: how many photos are still waiting to upload, or - if the
        // queue is empty - how many have uploaded so far this session. This
        // is queue-only (no DB round-trip), so it refreshes live without
        // hitting the server.
        string headline;
        if (status.PendingCount > 0)
        {
            // Singular and plural example: 1 pending gives "1 photo waiting to upload" and 3 gives
            // "3 photos waiting to upload".
            headline = $"{status.PendingCount} photo{(status.PendingCount == 1 ? "" : "s")} waiting to upload";
        }
        else if (status.TotalEnqueuedCount == 0)
        {
            headline = "No photos uploaded yet";
        }
        else
        {
            // E.g. nothing pending, 10 enqueued and 9 uploaded gives "9 of 10 photos uploaded".
            headline = $"{status.UploadedCount} of {status.TotalEnqueuedCount} photos uploaded";
        }

        // An empty queue wins over the failure flags: with nothing pending the check mark shows
        // even if the last attempt failed.
        if (status.PendingCount == 0)
        {
            UploadStatusIcon.Text = "✓";
            UploadStatusText.Text = headline;
            UploadStatusText.Foreground = Brushes.White;
            UploadStatusDetailText.Text = status.LastSuccessUtc is { } ok
                ? $"Last synced {FormatAgo(DateTime.UtcNow - ok)}."
                : "Nothing uploaded yet this session.";
            return;
        }

        // Tested before the general failure flag, so an expired session gets the log-in message
        // rather than the connectivity one.
        if (status.LastFailureWasAuth)
        {
            UploadStatusIcon.Text = "⚠";
            UploadStatusText.Text = headline;
            UploadStatusText.Foreground = Brushes.Orange;
            // The waiting suffix is left out when OldestPendingUtc is null.
            string since = status.OldestPendingUtc is { } oldest ? $" (waiting {FormatAgo(DateTime.UtcNow - oldest)})" : "";
            UploadStatusDetailText.Text = $"Your session has expired{since} - please log out and log in again to resume uploading.";
            return;
        }

        if (status.LastAttemptFailed)
        {
            UploadStatusIcon.Text = "⚠";
            UploadStatusText.Text = headline;
            UploadStatusText.Foreground = Brushes.Orange;
            string since = status.OldestPendingUtc is { } oldest ? $" (waiting {FormatAgo(DateTime.UtcNow - oldest)})" : "";
            UploadStatusDetailText.Text = $"Upload failed - check the internet connection{since}. Retries automatically every minute.";
            return;
        }

        // Reached only when items are pending and neither failure flag is set.
        UploadStatusIcon.Text = "↻";
        UploadStatusText.Text = headline;
        UploadStatusText.Foreground = Brushes.LightSkyBlue;
        UploadStatusDetailText.Text = "Syncing to the cloud gallery.";
    }

    /// <summary>
    /// Truncates rather than rounds. 119 seconds gives "1m ago", 90 minutes gives "1h ago" and 47
    /// hours gives "1d ago". A negative span, from a timestamp later than now, falls into the first
    /// branch and reads "just now".
    /// </summary>
    private static string FormatAgo(TimeSpan ago)
    {
        if (ago < TimeSpan.FromSeconds(60))
        {
            return "just now";
        }
        if (ago < TimeSpan.FromMinutes(60))
        {
            return $"{(int)ago.TotalMinutes}m ago";
        }
        if (ago < TimeSpan.FromHours(24))
        {
            return $"{(int)ago.TotalHours}h ago";
        }
        return $"{(int)ago.TotalDays}d ago";
    }

    /// <summary>
    /// When backup is off, the queue is not consulted at all. Otherwise the order is empty queue,
    /// then missing drive, then copying in progress.
    /// </summary>
    private void RefreshBackupStatus()
    {
        if (!_settings.BackupEnabled)
        {
            BackupStatusIcon.Text = "–";
            BackupStatusText.Text = "Backup is off";
            BackupStatusText.Foreground = Brushes.White;
            BackupStatusDetailText.Text = "Turn on \"Back up to external drive\" above and choose a destination to start.";
            return;
        }

        var status = App.BackupQueue.GetStatus();

        if (status.PendingCount == 0)
        {
            BackupStatusIcon.Text = "✓";
            BackupStatusText.Text = "All photos backed up";
            BackupStatusText.Foreground = Brushes.White;
            BackupStatusDetailText.Text = status.LastSuccessUtc is { } ok
                ? $"Last backed up {FormatAgo(DateTime.UtcNow - ok)}."
                : "Nothing to back up yet this session.";
            return;
        }

        if (status.DriveNotFound)
        {
            BackupStatusIcon.Text = "⚠";
            // The "(s)" form is used here instead of the upload headline's singular and plural
            // logic.
            BackupStatusText.Text = $"{status.PendingCount} photo(s) waiting - drive not found";
            BackupStatusText.Foreground = Brushes.Orange;
            string since = status.OldestPendingUtc is { } oldest ? $" (waiting {FormatAgo(DateTime.UtcNow - oldest)})" : "";
            BackupStatusDetailText.Text = $"Plug in the backup drive{since}. Retries automatically every minute.";
            return;
        }

        BackupStatusIcon.Text = "↻";
        BackupStatusText.Text = $"Backing up {status.PendingCount} photo(s)...";
        BackupStatusText.Foreground = Brushes.LightSkyBlue;
        BackupStatusDetailText.Text = "Copying to the backup drive.";
    }

    /// <summary>
    /// Refreshes the status at once, so the panel reflects the toggle before Save. The choice is
    /// stored on disk only by Save.
    /// </summary>
    private void BackupEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.BackupEnabled = BackupEnabledCheckBox.IsChecked == true;
        BackupDestinationPanel.IsEnabled = _settings.BackupEnabled;
        RefreshBackupStatus();
    }

    /// <summary>
    /// Starts in the current destination when one is set. Cancelling the folder dialog leaves both
    /// the box and the setting unchanged.
    /// </summary>
    private void BrowseBackupDestinationButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (!string.IsNullOrWhiteSpace(_settings.BackupDestinationPath))
        {
            dialog.InitialDirectory = _settings.BackupDestinationPath;
        }
        if (dialog.ShowDialog() != true) return;

        BackupDestinationPathBox.Text = dialog.FolderName;
        _settings.BackupDestinationPath = dialog.FolderName;
        RefreshBackupStatus();
    }

    /// <summary>
    /// Without a current tenant, everything below is skipped, the version line included, and those
    /// texts stay as the XAML defines them.
    /// </summary>
    private void LoadAccountSettings()
    {
        var tenant = _authService.CurrentTenant;
        if (tenant == null) return;

        // A null cadence shows a dash. The status has underscores replaced and then its first
        // letter raised, so "past_due" shows as "Past due".
        SubscriptionPlanText.Text = tenant.PlanCadence == null ? "—" : Capitalize(tenant.PlanCadence);
        SubscriptionStatusText.Text = Capitalize(tenant.SubscriptionStatus.Replace('_', ' '));
        SubscriptionExpiresText.Text =
            $"{tenant.SubscriptionExpiresUtc:yyyy-MM-dd} ({DaysRemainingText(tenant.SubscriptionExpiresUtc)})";
        // N2 gives two decimals with group separators, e.g. 1234.5 shows as ₱1,234.50 under a
        // culture that groups with commas.
        AiCreditBalanceText.Text = $"₱{tenant.AiCreditBalancePhp:N2}";
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        CurrentVersionText.Text = $"Version {version}";
    }

    private void TopUpAiCreditButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the shell, so it opens in the default browser
            // rather than being started as an executable.
            Process.Start(new ProcessStartInfo("https://vendor.example/account/topup")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Couldn't launch the browser - nothing else to do on a kiosk.
        }
    }

    /// <summary>
    /// Filled by a successful update check. InstallUpdateButton_Click reads them after the button's
    /// Click handler has been swapped.
    /// </summary>
    private string _pendingUpdateDownloadUrl = "";
    private string _pendingUpdateVersion = "";
    private string _pendingReleaseNotes = "";

    /// <summary>
    /// The button stays disabled while the check runs. When an update is found, the same button is
    /// repurposed: its label changes and its Click handler is swapped, so later clicks go to the
    /// install path.
    /// </summary>
    private async void CheckForUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        CheckForUpdateButton.IsEnabled = false;
        UpdateCheckStatusText.Visibility = Visibility.Visible;
        UpdateCheckStatusText.Text = "Checking for updates...";
        UpdateCheckStatusText.Foreground = Brushes.LightGray;

        var (available, version, url, notes) = await _updateService.CheckForUpdateAsync();

        if (!available)
        {
            UpdateCheckStatusText.Text = "You're on the latest version.";
            CheckForUpdateButton.IsEnabled = true;
            return;
        }

        _pendingUpdateDownloadUrl = url;
        _pendingUpdateVersion = version;
        _pendingReleaseNotes = notes;
        UpdateCheckStatusText.Text = $"Version {version} is available.";
        CheckForUpdateButton.Content = "Download and Install";
        CheckForUpdateButton.IsEnabled = true;
        // The old handler is removed before the new one is added, so a single click never runs
        // both the check and the install.
        CheckForUpdateButton.Click -= CheckForUpdateButton_Click;
        CheckForUpdateButton.Click += InstallUpdateButton_Click;
    }

    /// <summary>
    /// Nothing is downloaded unless the release-notes dialog returns true. Closing it any other way
    /// leaves the button ready for another try.
    /// </summary>
    private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var whatsNew = new WhatsNewWindow(_pendingUpdateVersion, _pendingReleaseNotes)
        {
            Owner = this,
        };
        var proceed = whatsNew.ShowDialog();
        if (proceed != true) return;

        CheckForUpdateButton.IsEnabled = false;

        // Progress<T> posts reports to the UI context it was created on, so the label can be set
        // directly. P0 shows 0.42 as 42 percent with no decimals.
        var progress = new Progress<double>(p => CheckForUpdateButton.Content = $"Downloading... {p:P0}");
        try
        {
            var installerPath = await _updateService.DownloadInstallerAsync(_pendingUpdateDownloadUrl, progress);
            // Any exception from the download or the launch lands in the catch, which restores the
            // button so the operator can retry.
            _updateService.LaunchInstallerAndExit(installerPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't download the update: {ex.Message}\n\nYou can still update manually from vendor.example.", "MELROVEL Booth");
            CheckForUpdateButton.Content = "Download and Install";
            CheckForUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Only the first character is uppercased; the rest
    /// is kept as is.
    /// </summary>
    private static string Capitalize(string value)
        => string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Compares UTC calendar dates, so the time of day is ignored. Expiring tomorrow gives "1 day
    /// left", today gives "expires today", and two days ago gives "expired 2 days ago".
    /// </summary>
    private static string DaysRemainingText(DateTime expiresUtc)
    {
        long days = (long)(expiresUtc.Date - DateTime.UtcNow.Date).TotalDays;
        return days > 0 ? $"{days} day{(days == 1 ? "" : "s")} left"
             : days == 0 ? "expires today"
             : $"expired {-days} day{(-days == 1 ? "" : "s")} ago";
    }

    /// <summary>
    /// Checks run locally before any network call: a current password is required, the new one
    /// needs at least 8 characters, and both new entries must match. The service returns null on
    /// success or a message to display.
    /// </summary>
    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        ChangePasswordStatusText.Visibility = Visibility.Collapsed;

        string current = CurrentPasswordBox.Password;
        string next = NewPasswordBox.Password;
        string confirm = ConfirmNewPasswordBox.Password;

        if (String.IsNullOrEmpty(current))
        {
            ShowChangePasswordStatus("Enter your current password.", isError: true);
            return;
        }

        if (next.Length < 8)
        {
            ShowChangePasswordStatus("New password must be at least 8 characters.", isError: true);
            return;
        }

        if (next != confirm)
        {
            ShowChangePasswordStatus("New passwords don't match.", isError: true);
            return;
        }

        // The button is disabled across the await, so a second click can't send a parallel
        // request.
        ChangePasswordButton.IsEnabled = false;
        var error = await _authService.ChangePasswordAsync(current, next);
        ChangePasswordButton.IsEnabled = true;

        if (error != null)
        {
            ShowChangePasswordStatus(error, isError: true);
            return;
        }

        // The boxes are cleared only after success, so a rejected attempt keeps the typed values
        // for correction.
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        ConfirmNewPasswordBox.Clear();
        ShowChangePasswordStatus("Password changed.", isError: false);
    }

    /// <summary>
    /// A new brush is built on every call, and the status is made visible after the text and colour
    /// are set.
    /// </summary>
    private void ShowChangePasswordStatus(string message, bool isError)
    {
        ChangePasswordStatusText.Text = message;
        ChangePasswordStatusText.Foreground =
            new SolidColorBrush(isError
                ? Color.FromRgb(0xFF, 0x6B, 0x6B)
                : Color.FromRgb(0x7C, 0xE0, 0xA0));
        ChangePasswordStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Wires (or re-wires) the test-capture events to the current <see cref="_camera"/>.
    /// Called once at startup and again every time the user toggles between Canon and
    /// Webcam, since that swaps in a brand-new provider instance.
    /// </summary>
    private void WireCameraEvents()
    {
        // Provider events can arrive off the UI thread, so each handler posts its work to the
        // Dispatcher before touching controls.
        _camera.PhotoCaptured += path => Dispatcher.BeginInvoke(() => ShowTestPhoto(path));
        _camera.CameraError += message => Dispatcher.BeginInvoke(() =>
        {
            StatusText.Text = $"⚠ {message}";
            // Re-enables the button that TakeTestPhotoButton_Click disabled, so a failed capture
            // doesn't leave it stuck.
            TakeTestPhotoButton.IsEnabled = true;
        });
    }

    private void KindRadio_Changed(object sender, RoutedEventArgs e)
    {
        // Returns before Loaded, so the constructor's own radio assignments don't rebuild the
        // provider.
        if (!IsLoaded) return;

        // Both radios share this handler; only act when the picked kind
        // actually differs from the current one.
        var newKind = WebcamKindRadio.IsChecked == true ? CameraKind.Webcam : CameraKind.Canon;
        if (newKind == _settings.CameraKind) return;

        _settings.CameraKind = newKind;

        // The old provider is disposed before its replacement is created and wired, and then a
        // fresh scan runs for the new kind.
        _camera.Dispose();
        _camera = CameraProviderFactory.Create(newKind, CapturesFolder);
        if (_camera is CameraService canonAfterSwitch)
        {
            canonAfterSwitch.AutoFocusBeforeCapture = _settings.AutoFocusBeforeCapture;
        }
        WireCameraEvents();

        CanonPropertiesPanel.Visibility = newKind == CameraKind.Webcam ? Visibility.Collapsed : Visibility.Visible;
        AutoFocusPanel.Visibility = newKind == CameraKind.Webcam ? Visibility.Collapsed : Visibility.Visible;

        // Any test photo on screen came from the old provider, so the preview goes back to the
        // placeholder.
        _showingTestPhoto = false;
        PreviewImage.Source = null;
        PreviewPlaceholderText.Visibility = Visibility.Visible;
        TakeTestPhotoButton.Content = "📸  Take Test Photo";

        ScanForCameras();
    }

    /// <summary>
    /// Only toggles the list. AutoDetectCamera itself changes when a camera is picked or on Save.
    /// </summary>
    private void ModeRadio_Changed(object sender, RoutedEventArgs e) => UpdateListEnabled();

    private void OrientationRadio_Changed(object sender, RoutedEventArgs e)
    {
        // Returns before Loaded, so the constructor's assignments don't rewrite the loaded
        // orientation.
        if (!IsLoaded) return;
        _settings.ScreenOrientation = PortraitOrientationRadio.IsChecked == true
            ? ScreenOrientation.Portrait
            : ScreenOrientation.Landscape;
    }

    private void OverlayThumbnailsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.OverlayThumbnailsOnLiveView = OverlayThumbnailsCheckBox.IsChecked == true;
        ThumbnailPositionCombo.IsEnabled = _settings.OverlayThumbnailsOnLiveView;
    }

    private void ResultActionButtonsPositionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // An index of -1 (no selection) is ignored. The index is cast to the same
        // ThumbnailPosition enum that the thumbnail combo uses.
        if (!IsLoaded || ResultActionButtonsPositionCombo.SelectedIndex < 0)
        {
            return;
        }
        _settings.ResultActionButtonsPosition = (ThumbnailPosition)ResultActionButtonsPositionCombo.SelectedIndex;
    }

    private void ThumbnailPositionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsLoaded || ThumbnailPositionCombo.SelectedIndex < 0)
        {
            return;
        }
        _settings.ThumbnailPosition = (ThumbnailPosition)ThumbnailPositionCombo.SelectedIndex;
    }

    private void StickerThumbnailsAtBottomCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.StickerShotThumbnailsAtBottom = StickerThumbnailsAtBottomCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Sentinel entries placed first in the printer combos. Save turns each of them into a null
    /// printer name.
    /// </summary>
    private const string AlwaysAskPrinterOption = "Always ask (show print dialog)";
    private const string NoSecondaryPrinterOption = "(None)";

    /// <summary>
    /// If the saved printer is no longer installed, the selection falls back to always-ask, and a
    /// later Save then stores null.
    /// </summary>
    private void PopulatePrinterCombo()
    {
        var installed = PrintService.GetInstalledPrinters().ToList();
        var options = new List<string> { AlwaysAskPrinterOption };
        options.AddRange(installed);

        PrinterCombo.ItemsSource = options;
        string? savedPrinter = _settings.PrinterName;
        PrinterCombo.SelectedItem = (savedPrinter != null && installed.Contains(savedPrinter))
            ? savedPrinter
            : AlwaysAskPrinterOption;
    }

    /// <summary>
    /// Re-reads the installed printers and reapplies the saved name from _settings. An unsaved pick
    /// in the combo is not kept.
    /// </summary>
    private void RefreshPrintersButton_Click(object sender, RoutedEventArgs e) => PopulatePrinterCombo();

    private void OpenPrinterPreferencesButton_Click(object sender, RoutedEventArgs e)
    {
        string? printerName = PrinterCombo.SelectedItem as string;
        if (string.IsNullOrEmpty(printerName) || printerName == AlwaysAskPrinterOption)
        {
            MessageBox.Show("Pick a specific printer above first - \"Always ask\" doesn't have its own preferences.", "MELROVEL Booth");
            return;
        }

        // printui.dll /e opens the standard Windows printer preferences
        // window for a named printer.
        try
        {
            // Double quotes are stripped so the name can sit inside the quoted /n argument without
            // closing it early.
            string unquotedName = printerName.Replace("\"", "");
            Process.Start(new ProcessStartInfo
            {
                FileName = "rundll32.exe",
                Arguments = $"printui.dll,PrintUIEntry /e /n \"{unquotedName}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't open printer preferences: {ex.Message}", "MELROVEL Booth");
        }
    }

    /// <summary>
    /// Same pattern as the main printer list, with "(None)" as the fallback. Save stores that entry
    /// as null.
    /// </summary>
    private void PopulateSecondaryPrinterCombo()
    {
        var installed = PrintService.GetInstalledPrinters().ToList();
        var options = new List<string> { NoSecondaryPrinterOption };
        options.AddRange(installed);

        SecondaryPrinterCombo.ItemsSource = options;
        string? saved = _settings.SecondaryPrinterName;
        SecondaryPrinterCombo.SelectedItem = (saved != null && installed.Contains(saved))
            ? saved
            : NoSecondaryPrinterOption;
    }

    private void RefreshSecondaryPrintersButton_Click(object sender, RoutedEventArgs e)
    {
        PopulateSecondaryPrinterCombo();
    }

    private const string NoAiPortraitPrinterOption = "(None)";

    /// <summary>
    /// Same pattern again for the portrait printer. The test-print handler refuses the "(None)"
    /// entry.
    /// </summary>
    private void PopulateAiPortraitPrinterCombo()
    {
        var installed = PrintService.GetInstalledPrinters().ToList();
        var options = new List<string> { NoAiPortraitPrinterOption };
        options.AddRange(installed);

        AiPortraitPrinterCombo.ItemsSource = options;
        string? saved = _settings.AiPortraitPrinterName;
        AiPortraitPrinterCombo.SelectedItem = (saved != null && installed.Contains(saved))
            ? saved
            : NoAiPortraitPrinterOption;
    }

    private void RefreshAiPortraitPrintersButton_Click(object sender, RoutedEventArgs e)
    {
        PopulateAiPortraitPrinterCombo();
    }

    /// <summary>
    /// Prints a stored sample image straight to the selected printer without saving the choice. The
    /// boolean result from PrintDirect decides whether the error message appears.
    /// </summary>
    private void TestPrintAiPortraitButton_Click(object sender, RoutedEventArgs e)
    {
        string? printerName = AiPortraitPrinterCombo.SelectedItem as string;
        if (string.IsNullOrEmpty(printerName) || printerName == NoAiPortraitPrinterOption)
        {
            MessageBox.Show("Pick a specific printer above first.", "MELROVEL Booth");
            return;
        }

        var printService = new PrintService();
        bool ok = printService.PrintDirect(AppPaths.DefaultAiPortraitTestPhotoPath, printerName, 1, true);
        if (!ok)
        {
            MessageBox.Show($"Couldn't print to '{printerName}'. Check that it's turned on and has paper.", "MELROVEL Booth");
        }
    }

    private void PrintScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // PrintScaleValueBox is null until InitializeComponent returns: that
        // assignment itself is what raises the first ValueChanged, which
        // runs before the box has been parsed out of the XAML.
        if (PrintScaleValueBox != null)
        {
            PrintScaleValueBox.Text = $"{PrintScaleSlider.Value:0}";
        }
        // Before Loaded the constructor is still seeding the sliders, so nothing is written back
        // to settings.
        if (!IsLoaded) return;
        _settings.PrintScale = PrintScaleSlider.Value;
    }

    private void PrintOffsetXSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PrintOffsetXValueBox != null)
        {
            PrintOffsetXValueBox.Text = $"{PrintOffsetXSlider.Value:0}";
        }
        if (!IsLoaded) return;
        _settings.PrintOffsetX = PrintOffsetXSlider.Value;
    }

    private void PrintOffsetYSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PrintOffsetYValueBox != null)
        {
            PrintOffsetYValueBox.Text = $"{PrintOffsetYSlider.Value:0}";
        }
        if (!IsLoaded) return;
        _settings.PrintOffsetY = PrintOffsetYSlider.Value;
    }

    /// <summary>
    /// Parses the typed number and clamps it into the slider range, e.g. a number above Maximum
    /// becomes Maximum. The slider's ValueChanged then stores the setting and reformats the box.
    /// Unparseable text is replaced by the slider's current value.
    /// </summary>
    private void PrintScaleValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(PrintScaleValueBox.Text, out double percent))
        {
            PrintScaleSlider.Value = Math.Clamp(percent, PrintScaleSlider.Minimum, PrintScaleSlider.Maximum);
        }
        else
        {
            PrintScaleValueBox.Text = $"{PrintScaleSlider.Value:0}";
        }
    }

    /// <summary>
    /// Same parse, clamp and revert flow for the horizontal offset slider.
    /// </summary>
    private void PrintOffsetXValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(PrintOffsetXValueBox.Text, out double mm))
        {
            PrintOffsetXSlider.Value = Math.Clamp(mm, PrintOffsetXSlider.Minimum, PrintOffsetXSlider.Maximum);
        }
        else
        {
            PrintOffsetXValueBox.Text = $"{PrintOffsetXSlider.Value:0}";
        }
    }

    /// <summary>
    /// Same parse, clamp and revert flow for the vertical offset slider.
    /// </summary>
    private void PrintOffsetYValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(PrintOffsetYValueBox.Text, out double mm))
        {
            PrintOffsetYSlider.Value = Math.Clamp(mm, PrintOffsetYSlider.Minimum, PrintOffsetYSlider.Maximum);
        }
        else
        {
            PrintOffsetYValueBox.Text = $"{PrintOffsetYSlider.Value:0}";
        }
    }

    private void PrintSharpeningCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The index is cast to PrintSharpeningLevel, so the combo items must follow the enum
        // order. -1 and pre-load events are ignored.
        if (!IsLoaded || PrintSharpeningCombo.SelectedIndex < 0) return;
        _settings.PrintSharpening = (PrintSharpeningLevel)PrintSharpeningCombo.SelectedIndex;
    }

    private void AutoPrintCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.AutoPrintEnabled = AutoPrintCheckBox.IsChecked == true;
    }

    private void ShowPrintButtonCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.ShowPrintButtonEnabled = ShowPrintButtonCheckBox.IsChecked == true;
    }

    private void PrintToBothPrintersCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.PrintToBothPrinters = PrintToBothPrintersCheckBox.IsChecked == true;
    }

    private void AutoRotateToFitCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _settings.AutoRotateToFit = AutoRotateToFitCheckBox.IsChecked == true;
    }

    private void PrintLimitEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // The limit fields are enabled together with the switch, but their stored values are kept
        // while it is off.
        _settings.PrintLimitEnabled = PrintLimitEnabledCheckBox.IsChecked == true;
        PrintLimitFieldsPanel.IsEnabled = _settings.PrintLimitEnabled;
    }

    /// <summary>
    /// Zero, negative or unparseable input reverts to the previous value and rewrites the box. E.g.
    /// "0" or "abc" restores the old number, while "12" stores 12.
    /// </summary>
    private void MaxPrintsPerEventBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _settings.MaxPrintsPerEvent = ParsePositiveIntOrFallback(MaxPrintsPerEventBox.Text, _settings.MaxPrintsPerEvent);
        MaxPrintsPerEventBox.Text = _settings.MaxPrintsPerEvent.ToString();
    }

    private void MaxPrintsPerSessionBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _settings.MaxPrintsPerSession = ParsePositiveIntOrFallback(MaxPrintsPerSessionBox.Text, _settings.MaxPrintsPerSession);
        MaxPrintsPerSessionBox.Text = _settings.MaxPrintsPerSession.ToString();
    }

    private void PrintWindowMaxBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _settings.PrintWindowMax = ParsePositiveIntOrFallback(PrintWindowMaxBox.Text, _settings.PrintWindowMax);
        PrintWindowMaxBox.Text = _settings.PrintWindowMax.ToString();
    }

    /// <summary>
    /// Succeeds only for text that int.TryParse accepts and that is greater than zero; anything
    /// else returns the fallback.
    /// </summary>
    private static int ParsePositiveIntOrFallback(string text, int fallback)
        => int.TryParse(text, out int value) && value > 0 ? value : fallback;

    /// <summary>
    /// Uses the current, unsaved slider values and selection, so placement can be checked before
    /// saving. Always-ask is passed as a null printer name.
    /// </summary>
    private void PrintTestPageButton_Click(object sender, RoutedEventArgs e)
    {
        string? printerName = PrinterCombo.SelectedItem as string == AlwaysAskPrinterOption
            ? null
            : PrinterCombo.SelectedItem as string;
        var printService = new PrintService();
        printService.PrintTestPage(printerName, PrintScaleSlider.Value, PrintOffsetXSlider.Value, PrintOffsetYSlider.Value);
    }

    private void UpdateListEnabled()
        => CameraList.IsEnabled = ChooseCameraRadio.IsChecked == true;

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
        => ScanForCameras();

    private void CameraList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores programmatic selections and events before Loaded.
        if (_populatingCameraList || !IsLoaded) return;
        if (CameraList.SelectedItem is not CameraInfo camera) return;

        // Re-selecting the camera that is already the saved manual choice does nothing, which
        // avoids a needless provider rebuild.
        if (!_settings.AutoDetectCamera && camera.PortName == _settings.SelectedCameraPortName)
            return;

        // Picking a camera switches to manual mode at once. The provider is then rebuilt so it
        // connects to that port.
        _settings.AutoDetectCamera = false;
        _settings.SelectedCameraPortName = camera.PortName;

        _camera.Dispose();
        _camera = CameraProviderFactory.Create(_settings.CameraKind, CapturesFolder);
        if (_camera is CameraService canonAfterSelect)
        {
            canonAfterSelect.AutoFocusBeforeCapture = _settings.AutoFocusBeforeCapture;
        }
        WireCameraEvents();

        _showingTestPhoto = false;
        PreviewImage.Source = null;
        PreviewPlaceholderText.Visibility = Visibility.Visible;
        TakeTestPhotoButton.Content = "📸  Take Test Photo";

        // Connects directly without rescanning, preferring the port just stored.
        ConnectForPreview();
    }

    /// <summary>
    /// Asks the camera provider for the connected device list on a background
    /// thread and updates the UI via Dispatcher once it returns.
    /// </summary>
    private void ScanForCameras()
    {
        StatusText.Text = "Scanning for connected cameras...";
        RefreshButton.IsEnabled = false;

        // The task is discarded, but exceptions from the factory are caught inside it and turned
        // into a message, so the UI always gets a result.
        _ = Task.Run(() =>
        {
            List<CameraInfo> cameras;
            string? error = null;
            try
            {
                cameras = CameraProviderFactory.GetAvailableCameras(_settings.CameraKind);
            }
            catch (Exception ex)
            {
                cameras = new List<CameraInfo>();
                error = ex.Message;
            }

            // Invoke blocks the pool thread until the list and status are updated on the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                CameraList.ItemsSource = cameras;

                if (error != null)
                {
                    // An underlying error is shown rather than assumed
                    // to just mean "no cameras found".
                    StatusText.Text = $"⚠ {error}";
                }
                else if (cameras.Count == 0)
                {
                    StatusText.Text = "No cameras found. Check the USB cable and that the camera is powered on.";
                }
                else
                {
                    StatusText.Text = $"{cameras.Count} camera(s) found.";
                }

                if (!string.IsNullOrEmpty(_settings.SelectedCameraPortName))
                {
                    var saved = cameras.Find(c => c.PortName == _settings.SelectedCameraPortName);
                    if (saved != null)
                    {
                        // The guard flag is set around the assignment, so
                        // CameraList_SelectionChanged skips it instead of rebuilding the provider.
                        _populatingCameraList = true;
                        CameraList.SelectedItem = saved;
                        _populatingCameraList = false;
                    }
                }

                RefreshButton.IsEnabled = true;

                // Connects only when at least one camera was listed. A failed scan yields an empty
                // list, so it never connects.
                if (cameras.Count > 0)
                {
                    ConnectForPreview();
                }
            });
        });
    }

    private void ConnectForPreview()
    {
        // Appends to the status left by the scan rather than replacing it.
        StatusText.Text += " Connecting for live preview...";

        // The port is read on the UI thread before the background work starts. Auto-detect passes
        // null.
        string? preferredPort = _settings.AutoDetectCamera ? null : _settings.SelectedCameraPortName;

        _ = Task.Run(() =>
        {
            bool connected = false;
            try
            {
                // Connect blocks, so it runs on a pool thread. An exception is reported and leaves
                // connected false, so live view is not started.
                connected = _camera.Connect(preferredPort);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => StatusText.Text = $"⚠ Camera error: {ex.Message}");
            }

            if (connected)
            {
                Dispatcher.Invoke(() =>
                {
                    // A connect that finishes after the window closed is released again rather
                    // than started on a camera that was already disposed.
                    if (_closed) { _camera.Dispose(); return; }
                    StatusText.Text = "● Camera connected";

                    // Frames arrive off the UI thread. Each one is posted to the Dispatcher. The
                    // previous handler is removed first, so reconnecting the same provider draws
                    // each frame once.
                    _camera.LiveViewFrameReady -= _liveViewFrameHandler;
                    _liveViewFrameHandler = frame =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (_showingTestPhoto) return;
                            PreviewPlaceholderText.Visibility = Visibility.Collapsed;
                            PreviewImage.Source = frame;
                            // A warning status is replaced once frames flow again.
                            if (StatusText.Text.StartsWith('⚠'))
                            {
                                StatusText.Text = "● Camera connected";
                            }
                        });
                    };
                    _camera.LiveViewFrameReady += _liveViewFrameHandler;
                    // Live view starts only after the frame handler is attached.
                    _camera.StartLiveView();

                    // The property combos are filled only when the provider is a CameraService.
                    if (_camera is CameraService)
                    {
                        PopulateAllPropertyCombos();
                    }
                });
            }
        });
    }

    /// <summary>
    /// Property identifiers passed to CameraService for the four exposure combos, each paired below
    /// with a label table from CameraService.
    /// </summary>
    private const uint PropIdTv = 0x406;
    private const uint PropIdAv = 0x405;
    private const uint PropIdISOSpeed = 0x402;
    private const uint PropIdWhiteBalance = 0x106;

    private void PopulateAllPropertyCombos()
    {
        PopulateCombo(ShutterSpeedCombo, PropIdTv, CameraService.TvLabels);
        PopulateCombo(ApertureCombo, PropIdAv, CameraService.AvLabels);
        PopulateCombo(IsoCombo, PropIdISOSpeed, CameraService.IsoLabels);
        PopulateCombo(WhiteBalanceCombo, PropIdWhiteBalance, CameraService.WhiteBalanceLabels);
    }

    /// <summary>
    /// Offers the values the camera reports as supported, labelling any without an entry in hex,
    /// e.g. a value 0x1F with no label shows "0x1F". If none are reported, the whole label table is
    /// offered. The camera's current value is selected, or else the first option; an empty list
    /// selects nothing.
    /// </summary>
    private void PopulateCombo(System.Windows.Controls.ComboBox combo, uint propertyId, IReadOnlyDictionary<uint, string> labels)
    {
        if (_camera is not CameraService cameraService) return;

        var supported = cameraService.GetSupportedValues(propertyId);
        var options = supported.Count > 0
            ? supported.Select(v => new PropertyOption(v, labels.TryGetValue(v, out var name) ? name : $"0x{v:X}")).ToList()
            : labels.Select(kv => new PropertyOption(kv.Key, kv.Value)).ToList();

        // Set before ItemsSource and the selection change, so the SelectionChanged events they
        // raise don't write back to the camera.
        _populatingCombo = true;
        combo.ItemsSource = options;

        uint? current = cameraService.GetProperty(propertyId);
        combo.SelectedItem = options.FirstOrDefault(o => o.Value == current) ?? options.FirstOrDefault();

        _populatingCombo = false;
    }

    private void ShutterSpeedCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ApplyPropertyChange(ShutterSpeedCombo, PropIdTv);

    private void ApertureCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ApplyPropertyChange(ApertureCombo, PropIdAv);

    private void IsoCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ApplyPropertyChange(IsoCombo, PropIdISOSpeed);

    private void WhiteBalanceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ApplyPropertyChange(WhiteBalanceCombo, PropIdWhiteBalance);

    /// <summary>
    /// Skips while a combo is being filled, when the camera is disconnected, when the provider is
    /// not a CameraService, or when nothing is selected. Otherwise it writes the chosen value to
    /// the camera, not to settings; Save copies the combo values later.
    /// </summary>
    private void ApplyPropertyChange(System.Windows.Controls.ComboBox combo, uint propertyId)
    {
        if (_populatingCombo || !_camera.IsConnected) return;
        if (_camera is not CameraService cameraService) return;
        if (combo.SelectedItem is not PropertyOption option) return;

        cameraService.SetProperty(propertyId, option.Value);
    }

    private void AutoFocusBeforeCaptureCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Applies to the live provider at once. The setting itself is stored only on Save, which
        // reads this checkbox.
        if (_camera is CameraService cameraService)
        {
            cameraService.AutoFocusBeforeCapture = AutoFocusBeforeCaptureCheckBox.IsChecked == true;
        }
    }

    private void CalibrateFocusButton_Click(object sender, RoutedEventArgs e)
    {
        // Requires both a CameraService provider and a live connection; otherwise it asks the
        // operator to connect first.
        if (_camera is not CameraService cameraService || !_camera.IsConnected)
        {
            MessageBox.Show("Connect the camera above first (wait for \"Camera connected\"), then try again.", "Settings");
            return;
        }

        cameraService.CalibrateFocus();
    }

    private void TakeTestPhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles. While a test photo is shown, a click resumes live view; otherwise it
        // captures a new photo.
        if (_showingTestPhoto)
        {
            // Resume live view instead of taking another photo.
            _showingTestPhoto = false;
            TakeTestPhotoButton.Content = "📸  Take Test Photo";
            PreviewImage.Source = null;
            PreviewPlaceholderText.Visibility = Visibility.Visible;

            if (_camera.IsConnected)
            {
                _camera.StartLiveView();
            }
            return;
        }

        if (!_camera.IsConnected)
        {
            MessageBox.Show("Camera isn't connected yet.", "Settings");
            return;
        }

        // The button stays disabled until the PhotoCaptured or CameraError handler re-enables it.
        TakeTestPhotoButton.IsEnabled = false;
        _camera.StopLiveView();
        _camera.Capture();
    }

    /// <summary>
    /// Runs on the UI thread through the PhotoCaptured handler. The flag is set first, so any
    /// frames still queued behind it are skipped and the photo stays. new Uri needs an absolute
    /// path.
    /// </summary>
    private void ShowTestPhoto(string path)
    {
        _showingTestPhoto = true;
        PreviewPlaceholderText.Visibility = Visibility.Collapsed;
        PreviewImage.Source = new BitmapImage(new Uri(path));
        TakeTestPhotoButton.IsEnabled = true;
        TakeTestPhotoButton.Content = "▶  Resume Live View";
    }

    /// <summary>
    /// Copies the controls that have no immediate handler into settings, then saves. In manual mode
    /// a camera must be selected, or Save stops without saving or closing.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _settings.AutoDetectCamera = AutoDetectRadio.IsChecked == true;

        if (!_settings.AutoDetectCamera)
        {
            if (CameraList.SelectedItem is not CameraInfo camera)
            {
                MessageBox.Show("Choose a camera from the list, or switch to auto-detect.", "Settings");
                return;
            }
            _settings.SelectedCameraPortName = camera.PortName;
            _settings.SelectedCameraDescription = camera.Description;
        }

        _settings.MirrorLiveView = MirrorLiveViewCheckBox.IsChecked == true;
        _settings.AutoFocusBeforeCapture = AutoFocusBeforeCaptureCheckBox.IsChecked == true;
        // Sentinel printer entries become null names. A non-string or missing selection also
        // yields null.
        _settings.PrinterName = PrinterCombo.SelectedItem as string == AlwaysAskPrinterOption
            ? null
            : PrinterCombo.SelectedItem as string;
        _settings.SecondaryPrinterName = SecondaryPrinterCombo.SelectedItem as string == NoSecondaryPrinterOption
            ? null
            : SecondaryPrinterCombo.SelectedItem as string;
        _settings.AiPortraitPrinterName = AiPortraitPrinterCombo.SelectedItem as string == NoAiPortraitPrinterOption
            ? null
            : AiPortraitPrinterCombo.SelectedItem as string;

        // Only overwrite the saved camera preference when the Canon panel is
        // actually what was on screen; otherwise these combos still hold
        // whatever the previously-selected camera's properties looked like. An empty combo (no
        // camera connected) keeps the stored value.
        if (_settings.CameraKind == CameraKind.Canon)
        {
            _settings.PreferredTv = (ShutterSpeedCombo.SelectedItem as PropertyOption)?.Value ?? _settings.PreferredTv;
            _settings.PreferredAv = (ApertureCombo.SelectedItem as PropertyOption)?.Value ?? _settings.PreferredAv;
            _settings.PreferredIso = (IsoCombo.SelectedItem as PropertyOption)?.Value ?? _settings.PreferredIso;
            _settings.PreferredWhiteBalance = (WhiteBalanceCombo.SelectedItem as PropertyOption)?.Value ?? _settings.PreferredWhiteBalance;
        }

        // The only place these settings reach disk. DialogResult true tells the caller that the
        // dialog was saved.
        _settingsService.Save(_settings);
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without saving, so every change made in this window stays in memory only.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Combo item pairing a raw property value with its display label. Record equality compares by
    /// value.
    /// </summary>
    private record PropertyOption(uint Value, string Label);
}
