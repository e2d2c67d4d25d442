using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views
{
    public partial class DashboardWindow : Window
    {
        private readonly AuthService _authService;
        private readonly EventService _eventService = new();
        private readonly SharingService _sharingService;
        private readonly EventSyncService _eventSyncService;
        private readonly UpdateService _updateService = new();
        private string _pendingUpdateDownloadUrl = "";
        private string _pendingUpdateVersion = "";
        private string _pendingReleaseNotes = "";

        public DashboardWindow(AuthService authService)
        {
            InitializeComponent();
            _authService = authService;

            _sharingService = new SharingService(_authService);
            _eventSyncService = new EventSyncService(_authService);
            // The shared queues are pointed at the current login. This runs again on every new
            // dashboard, for example after a fresh login.
            App.EventDeleteQueue.Configure(_authService);
            App.UploadQueue.Configure(_authService);
            App.AiPortraitAutoQueue.Configure(_authService);
            App.BackupQueue.Configure();

            // Branding is applied before Loaded, so the first render already shows the tenant's
            // name and logo.
            BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

            // Fill the event list from local data as soon as the window has loaded.
            Loaded += (_, _) => LoadEvents();
            // Then look for events created on other booths; the list is refreshed again if any are found.
            Loaded += (_, _) => SyncMissingEventsFromServerAsync();

            // Organizes every event's photo files in the background each time the dashboard opens.
            _ = Task.Run(() => EventFileOrganizerService.OrganizeAllEvents(_eventService.LoadAll(), App.UploadQueue));

            // The task is discarded on purpose. The banner only appears if the check finds a newer
            // version.
            Loaded += (_, _) => _ = CheckForUpdateAsync();

            // Tenant-level feature gates: hide custom designs and the online sharing station when the
            // account has them disabled.
            DesignsButton.Visibility = _authService.CurrentTenant?.AllowCustomTemplates == false
                ? Visibility.Collapsed : Visibility.Visible;
            // Comparing with false means a null tenant, or an unset flag on it, keeps the button
            // visible.
            OnlineStationButton.Visibility = _authService.CurrentTenant?.AllowOnlineSharingStation == false
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void LoadEvents()
        {
            // Archived events are hidden and the newest appear first. The full local set is still
            // used for sync and for capture lookups.
            var events = _eventService.LoadAll()
                .Where(e => !e.IsArchived)
                .OrderByDescending(e => e.CreatedUtc)
                .ToList();
            EventsList.ItemsSource = events;
            // The empty-state text shows only when no unarchived event is left.
            NoEventsText.Visibility = events.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Pulls in events created on another booth under the same account so an event
        /// designed on one station shows up in this station's dashboard too. Intentionally only ADDS
        /// missing ids (never overwrites or deletes a local event that may have un-synced changes), so a
        /// genuinely-synced event already on this machine is left completely alone.
        /// </summary>
        private async Task SyncMissingEventsFromServerAsync()
        {
            try
            {
                // A HashSet keeps each membership test constant time while filtering the server
                // list.
                var localIds = _eventService.LoadAll().Select(e => e.Id).ToHashSet();
                var serverIds = await _eventSyncService.PullMyEventIdsAsync();
                var newIds = serverIds.Where(id => !localIds.Contains(id)).ToList();
                if (newIds.Count == 0)
                {
                    return;
                }

                var addedAny = false;
                // Events are fetched and saved one at a time. If one throws, the ones saved before
                // it stay on disk, but the list is not refreshed until the next LoadEvents.
                foreach (var id in newIds)
                {
                    var synced = await _eventSyncService.FetchEventAsync(id);
                    // A null fetch result is skipped, so that id is tried again on the next
                    // dashboard open.
                    if (synced != null)
                    {
                        _eventService.Save(synced);
                        addedAny = true;
                    }
                }

                // The list is reloaded only when something was actually saved, which avoids
                // rebinding for nothing.
                if (addedAny)
                {
                    LoadEvents();
                }
            }
            catch (Exception)
            {
                // Purely background sync: a failed pull just leaves the local list as-is this time.
            }
        }

        private async Task CheckForUpdateAsync()
        {
            var (hasUpdate, latestVersion, downloadUrl, releaseNotes) = await _updateService.CheckForUpdateAsync();
            if (!hasUpdate)
            {
                return;
            }

            // These values are kept for UpdateNowButton_Click. The banner button works only after
            // a check has found an update.
            _pendingUpdateDownloadUrl = downloadUrl;
            _pendingUpdateVersion = latestVersion;
            _pendingReleaseNotes = releaseNotes;
            UpdateBannerText.Text = $"MELROVEL Booth {latestVersion} is available - you're on an older version.";
            UpdateBanner.Visibility = Visibility.Visible;
        }

        private async void UpdateNowButton_Click(object sender, RoutedEventArgs e)
        {
            // This guards against a click before any update was found, when the URL is still
            // empty.
            if (string.IsNullOrEmpty(_pendingUpdateDownloadUrl))
            {
                return;
            }

            // Show the release notes first so the user knows what they're getting before this
            // downloads and launches an installer that closes/replaces the app.
            var notesWindow = new WhatsNewWindow(_pendingUpdateVersion, _pendingReleaseNotes) { Owner = this };
            // ShowDialog returns a nullable bool. Null or false, meaning the notes window closed
            // without accepting, cancels the update.
            if (!notesWindow.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            UpdateNowButton.IsEnabled = false;
            UpdateNowButton.Content = "Downloading...";
            UpdateProgressPanel.Visibility = Visibility.Visible;
            UpdateProgressBar.Value = 0;
            UpdateProgressText.Text = "Downloading update... 0%";

            // This Progress is created on the UI thread, so the callback runs there and may touch
            // controls. P0 multiplies by 100, so 0.42 shows as "42%".
            var progress = new Progress<double>(p =>
            {
                UpdateProgressBar.Value = p;
                UpdateProgressText.Text = $"Downloading update... {p:P0}";
            });

            try
            {
                var installerPath = await _updateService.DownloadInstallerAsync(_pendingUpdateDownloadUrl, progress);
                UpdateProgressText.Text = "Download complete - launching installer...";
                // On success the installer takes over and the app exits, so nothing after this
                // runs.
                _updateService.LaunchInstallerAndExit(installerPath);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Couldn't download the update: {ex.Message}\n\nYou can still update manually from vendor.example.",
                    "MELROVEL Booth");
                // On failure the button and panel go back to their idle state, so the user can
                // retry.
                UpdateNowButton.IsEnabled = true;
                UpdateNowButton.Content = "Update Now";
                UpdateProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Subscription enforcement: the single place every "create/open new work" entry point checks first.
        /// Viewing/sharing what already exists (Sharing Station) deliberately never goes through here, so a
        /// lapsed booth can still get its event's photos to guests. Returns true (and shows why) when this
        /// booth is blocked from starting NEW work.
        /// </summary>
        private bool BlockedBySubscriptionExpiry()
        {
            // A missing tenant counts as valid, so nothing is blocked when no tenant is loaded.
            // The `!` on the next statement holds only because a null tenant returns here.
            if (_authService.CurrentTenant?.IsSubscriptionValid ?? true)
            {
                return false;
            }

            System.Windows.MessageBox.Show(
                _authService.CurrentTenant!.RestrictionMessage ??
                    "This account's subscription has expired, so new events and designs can't be created or opened right now. " +
                    "You can still view and share existing photos from Sharing Station. Renew anytime at vendor.example/account.",
                "MELROVEL Booth");
            return true;
        }

        private void NewEventButton_Click(object sender, RoutedEventArgs e)
        {
            if (BlockedBySubscriptionExpiry()) return;
            var newEvent = _eventService.Create("New Event");
            new EventSettingsWindow(_authService, newEvent).Show();
            // The dashboard closes once the settings window is shown. Getting back to it means
            // opening it again.
            Close();
        }

        private void EventCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag is bound to its BoothEvent in the item template. Any other sender is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not BoothEvent ev)
            {
                return;
            }
            if (BlockedBySubscriptionExpiry()) return;
            new EventSettingsWindow(_authService, ev).Show();
            Close();
        }

        private void DuplicateEventButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not BoothEvent ev)
            {
                return;
            }

            // Duplicating does not go through the subscription check, and it stays on the
            // dashboard and reloads the list.
            _eventService.Duplicate(ev);
            LoadEvents();
        }

        /// <summary>
        /// Opens this event's read-only summary report in whatever browser this machine already uses.
        /// </summary>
        private async void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not BoothEvent ev)
            {
                return;
            }

            try
            {
                var (_, _, reviewUrl) = await _sharingService.GetEventAccessCodeAsync(ev.Id);
                // A null review URL means the server offered no report for this event, so no
                // browser is launched.
                if (reviewUrl == null)
                {
                    System.Windows.MessageBox.Show(
                        "Event reports aren't available for this account - either your photobooth provider hasn't " +
                        "enabled them, or this booth's licensing server needs to be updated to a newer version.",
                        "MELROVEL Booth");
                    return;
                }

                // UseShellExecute must be true on .NET to hand a URL to the default browser.
                // Without it, Process.Start tries to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(reviewUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Couldn't open this event's report: {ex.Message}", "MELROVEL Booth");
            }
        }

        private async void CaptureStationButton_Click(object sender, RoutedEventArgs e)
        {
            if (BlockedBySubscriptionExpiry()) return;

            // Asks for the 6-digit code shown on the event's settings screen; an event not yet on this
            // machine is fetched from the server.
            var dialog = new EnterEventCodeWindow(
                _sharingService,
                "Load Event for Capture",
                "Enter the 6-digit code shown on that event's settings screen.") { Owner = this };
            // Only a confirmed dialog that resolved an id continues. Cancelling, closing the
            // dialog or an unresolved code does nothing.
            if (dialog.ShowDialog() != true || dialog.ResolvedEventId == null)
            {
                return;
            }

            // A copy already on this machine is used as is, with no server fetch and no template
            // check. Only an unknown id goes down the fetch path below.
            var ev = _eventService.LoadAll().FirstOrDefault(e => e.Id == dialog.ResolvedEventId);
            if (ev == null)
            {
                CaptureStationButton.IsEnabled = false;
                CaptureStationButton.Content = "Loading event...";
                try
                {
                    ev = await _eventSyncService.FetchEventAsync(dialog.ResolvedEventId);
                }
                finally
                {
                    // The finally block puts the button back even if the fetch throws. The label
                    // must match the XAML content.
                    CaptureStationButton.IsEnabled = true;
                    CaptureStationButton.Content = "🎥  Capture Station";
                }

                if (ev == null)
                {
                    System.Windows.MessageBox.Show(
                        "That code matches an event, but it hasn't been synced from the machine it was created on " +
                        "yet (open its Event Settings there once to sync it), or this app couldn't reach the server just now.",
                        "MELROVEL Booth");
                    return;
                }
                // The event can start only if at least one favorite template folder exists, in
                // either the bundled or the custom templates root.
                var hasTemplateOnDisk = ev.ResolvedFavoriteTemplateIds.Any(id =>
                    System.IO.Directory.Exists(System.IO.Path.Combine(AppPaths.BundledTemplatesRoot, id)) ||
                    System.IO.Directory.Exists(System.IO.Path.Combine(AppPaths.CustomTemplatesRoot, id)));

                // This save runs before the template check, so a fetched event stays cached and
                // listed even when it can't be started here yet.
                _eventService.Save(ev);  // cache locally for subsequent loads/offline use, even without a template on disk

                if (!hasTemplateOnDisk)
                {
                    System.Windows.MessageBox.Show(
                        "This event's settings were loaded, but its template couldn't be downloaded (it may never have " +
                        "been synced from the machine it was designed on). Open this event from the dashboard and " +
                        "choose a template before starting it here.",
                        "MELROVEL Booth");
                    // The list is refreshed so the event just saved appears on the dashboard,
                    // where the operator can pick a template.
                    LoadEvents();
                    return;
                }
            }

            new MainWindow(_authService, ev).Show();
            Close();
        }

        private void SharingStationButton_Click(object sender, RoutedEventArgs e)
        {
            // Accessible even after a subscription lapse - this is how guests still get their photos afterward.
            new SharingStationWindow(_authService, null).Show();
        }

        private void OnlineStationButton_Click(object sender, RoutedEventArgs e)
        {
            // The online station opens as a modal dialog owned by the dashboard, which stays open
            // underneath.
            new OnlineSharingStationWindow
            {
                Owner = this
            }.ShowDialog();
        }

        private void DesignsButton_Click(object sender, RoutedEventArgs e)
        {
            // Designs count as new work, so they are blocked after the subscription lapses.
            if (BlockedBySubscriptionExpiry()) return;
            new DesignsListWindow(_authService).Show();
            Close();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(_authService)
            {
                Owner = this
            }.ShowDialog();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The session is cleared before the login window opens, so the next window starts
            // signed out.
            _authService.Logout();
            new LoginWindow().Show();
            Close();
        }
    }
}
