/*
 * Edits a single BoothEvent in place. The constructor copies the event's fields into the controls
 * and hides sections the current tenant does not allow. Each control handler writes its new value
 * onto the shared _event and calls SaveAndSync, which starts a local save and a cloud sync without
 * waiting for either. The template, sticker, background and welcome-screen pickers are opened
 * after hiding this window. They report back through callbacks or a Closed handler that update
 * _event, save, refresh the summary text and show this window again. The navigation buttons open
 * the booth, dashboard or login window and close this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views
{
    public partial class EventSettingsWindow : Window
    {
        /// <summary>
        /// Used to persist the event locally (Save) and to remove it from this machine (Delete).
        /// </summary>
        private readonly EventService _eventService = new EventService();
        /// <summary>
        /// Supplies the current tenant's permissions and limits, and is handed to every window
        /// opened from here.
        /// </summary>
        private readonly AuthService _authService;
        private readonly WelcomeScreenService _welcomeScreenService = new WelcomeScreenService();
        private readonly VirtualBackgroundLibraryService _virtualBackgroundLibrary = new VirtualBackgroundLibraryService();
        private readonly CustomStickerLibraryService _customStickerLibrary = new CustomStickerLibraryService();
        private readonly SharingService _sharingService;
        private readonly EventSyncService _eventSyncService;
        /// <summary>
        /// The one event object edited by this window. It is also passed to the sharing, sessions,
        /// AI portrait, alignment and booth windows, and after the AI portrait dialog closes its
        /// fields are read back into the controls.
        /// </summary>
        private readonly BoothEvent _event;
        /// <summary>
        /// Set while StartEventButton_Click is awaiting the tenant status check, so a second click
        /// during that await returns at once instead of opening a second booth.
        /// </summary>
        private bool _startingEvent;

        /// <summary>
        /// Countdown choices in seconds. A stored CountdownSeconds that is not in this list falls
        /// back to the first entry, 3 seconds.
        /// </summary>
        private static readonly int[] TimerOptions = { 3, 5, 7, 10, 15 };
        /// <summary>
        /// Result-screen timeout choices in seconds. A stored value outside the list, such as 25,
        /// falls back to the third entry, 30.
        /// </summary>
        private static readonly int[] ResultTimeoutOptions = { 15, 20, 30, 45, 60, 90 };

        public EventSettingsWindow(AuthService authService, BoothEvent boothEvent)
        {
            // Must run before any named control below is read or set, because the XAML creates
            // those controls.
            InitializeComponent();
            _authService = authService;
            _event = boothEvent;
            // Both services are built from the auth service passed in, so they must come after
            // _authService is assigned.
            _sharingService = new SharingService(_authService);
            _eventSyncService = new EventSyncService(_authService);

            BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

            EventNameBox.Text = _event.Name;
            BuildTimerOptions();
            BuildResultTimeoutOptions();
            BuildCameraRotationOptions();
            // Shows the template summary from whatever files are present now;
            // RefreshFavoriteTemplatesFromServerAsync redraws it after any missing templates are
            // downloaded.
            RefreshSelectedTemplateText();
            PhotoEditingEnabledCheckBox.IsChecked = _event.PhotoEditingEnabled;
            StickerEditingEnabledCheckBox.IsChecked = _event.StickerEditingEnabled;
            StandbyEnabledCheckBox.IsChecked = _event.StandbyScreenEnabled;
            RefreshSelectedWelcomeScreenText();
            UseLivePreviewTemplateCheckBox.IsChecked = _event.UseLivePreviewTemplate;
            ShowLiveTemplateGuideLinesCheckBox.IsChecked = _event.ShowLiveTemplateGuideLines;
            RefreshLivePreviewIconPreview();
            VirtualBackgroundEnabledCheckBox.IsChecked = _event.VirtualBackgroundEnabled;
            RefreshSelectedVirtualBackgroundText();
            RefreshAiPortraitSettingsSummary();
            AiPortraitAutoGenerateEnabledCheckBox.IsChecked = _event.AiPortraitAutoGenerateEnabled;
            // The AI summary and settings button are enabled only while auto-generate is on; the
            // same three assignments are repeated in the checkbox handler and after the settings
            // dialog closes.
            AiPortraitSettingsSummaryText.IsEnabled = _event.AiPortraitAutoGenerateEnabled;
            AiPortraitSettingsButton.IsEnabled = _event.AiPortraitAutoGenerateEnabled;
            ChromaKeyEnabledCheckBox.IsChecked = _event.ChromaKeyEnabled;
            ChromaKeyColorPanel.Visibility = _event.ChromaKeyEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Any colour other than Blue ends up selecting the green radio.
            if (_event.ChromaKeyColor == ChromaKeyColor.Blue)
                ChromaKeyBlueRadio.IsChecked = true;
            else
                ChromaKeyGreenRadio.IsChecked = true;
            RefreshCustomStickerCountText();
            RefreshChosenStickerCountText();
            // The standby and virtual background sections are hidden only when the tenant flag is
            // explicitly false, so a null tenant shows them. The AI portrait section works the
            // other way: it is shown only when the flag is explicitly true.
            StandbyScreenSection.Visibility = _authService.CurrentTenant?.AllowWelcomeScreen == false ? Visibility.Collapsed : Visibility.Visible;
            VirtualBackgroundSection.Visibility = _authService.CurrentTenant?.AllowVirtualBackground == false ? Visibility.Collapsed : Visibility.Visible;
            AiPortraitSection.Visibility = (_authService.CurrentTenant?.AllowAiPortraitGeneration ?? false) ? Visibility.Visible : Visibility.Collapsed;
            CustomStickersSection.Visibility = _event.StickerEditingEnabled ? Visibility.Visible : Visibility.Collapsed;

            // The event code is fetched once the window has loaded; LoadEventCodeAsync catches its
            // own errors, so this async handler does not throw.
            Loaded += async (_, _) => await LoadEventCodeAsync();
            // Started without awaiting, so the window opens while templates download in the
            // background.
            _ = RefreshFavoriteTemplatesFromServerAsync();
        }

        /// <summary>
        /// Called once from the constructor and never awaited, which is why every failure is caught
        /// here rather than left for a caller.
        /// </summary>
        private async Task RefreshFavoriteTemplatesFromServerAsync()
        {
            try
            {
                // Downloads run one after another, and the summary is refreshed only after all of
                // them finish. A failed download is skipped so the rest still run.
                foreach (var templateId in _event.ResolvedFavoriteTemplateIds)
                {
                    try { await _eventSyncService.DownloadTemplateIfMissingAsync(templateId); }
                    catch { }
                }

                RefreshSelectedTemplateText();
            }
            catch
            {
                // Best-effort: the template's name just may not resolve to a local file right away,
                // so the summary text might still be stale until the next open/change.
            }
        }

        /// <summary>
        /// Counts only the uploaded custom stickers. For example, a count of 5 gives "5 custom
        /// stickers uploaded".
        /// </summary>
        private void RefreshCustomStickerCountText()
        {
            var count = _customStickerLibrary.LoadCustomOnly().Count;
            CustomStickerCountText.Text = count switch
            {
                0 => "No custom stickers uploaded",
                1 => "1 custom sticker uploaded",
                _ => $"{count} custom stickers uploaded"
            };
        }

        /// <summary>
        /// An empty FavoriteStickerIds list means guests see every sticker. The plural follows the
        /// library total, so 3 chosen out of 12 reads "3 of 12 stickers selected for this event".
        /// </summary>
        private void RefreshChosenStickerCountText()
        {
            var totalCount = _customStickerLibrary.LoadAll().Count;
            var chosenCount = _event.FavoriteStickerIds.Count;
            ChosenStickerCountText.Text = chosenCount == 0
                ? "All available stickers are shown to guests"
                : $"{chosenCount} of {totalCount} sticker{(totalCount == 1 ? "" : "s")} selected for this event";
        }

        private void ManageStickersButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the manager closes, so both counts below are recomputed from
            // the library as it stands after any uploads or removals.
            new CustomStickerManagerWindow(_authService) { Owner = this }.ShowDialog();
            RefreshCustomStickerCountText();
            RefreshChosenStickerCountText();
        }

        /// <summary>
        /// The picker is modeless. This window hides and is shown again by either callback, and
        /// only the confirm callback stores and saves the new sticker list.
        /// </summary>
        private void ChooseStickersButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            new StickerSelectionWindow(_authService, _event.FavoriteStickerIds,
                chosen =>
                {
                    _event.FavoriteStickerIds = chosen;
                    SaveAndSync();
                    RefreshChosenStickerCountText();
                    Show();
                },
                () => Show()).Show();
        }

        private async Task LoadEventCodeAsync()
        {
            try
            {
                // Only the first value of the returned tuple is used.
                var (eventCode, _, _) = await _sharingService.GetEventAccessCodeAsync(_event.Id);
                EventCodeText.Text = eventCode;
            }
            catch (Exception ex)
            {
                // Surface the real cause (e.g. an old server binary that doesn't expose the route yet,
                // a missing DB column from an unapplied migration, or a mid-rebuild blip) in the
                // crash log, instead of silently showing a bare "Unavailable".
                try
                {
                    Directory.CreateDirectory(AppPaths.LocalAppDataRoot);
                    File.AppendAllText(AppPaths.CrashLogPath,
                        $"{DateTime.Now}: LoadEventCodeAsync failed for event {_event.Id}: {ex}\n");
                }
                catch { }
                // The click handler checks for this "Unavailable" prefix and refuses to copy the
                // text.
                EventCodeText.Text = "Unavailable (check network)";
            }
        }

        /// <summary>
        /// Copies the event code only when a real code is shown: it rejects blank text, the "…"
        /// placeholder and the failure message. It then swaps the hint for the "copied" label for
        /// 1.5 seconds. A second click during that delay starts its own 1.5-second timer.
        /// </summary>
        private async void EventCodeBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var text = EventCodeText.Text;
            if (string.IsNullOrWhiteSpace(text) || text == "…" || text.StartsWith("Unavailable")) return;

            Clipboard.SetText(text);
            EventCodeHintText.Visibility = Visibility.Collapsed;
            EventCodeCopiedText.Visibility = Visibility.Visible;
            await Task.Delay(1500);
            EventCodeCopiedText.Visibility = Visibility.Collapsed;
            EventCodeHintText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Neither task is awaited, so callers continue at once and often close the window right
        /// after. The local save runs on a thread-pool thread while the cloud sync starts on the
        /// calling thread. An exception from Save stays inside the discarded task.
        /// </summary>
        private void SaveAndSync()
        {
            _ = Task.Run(() => _eventService.Save(_event));
            _ = SyncInBackgroundAsync();
        }

        private async Task SyncInBackgroundAsync()
        {
            try
            {
                // Sends the whole event as it stands when the call starts, so every setting change
                // pushes the full event.
                await _eventSyncService.SyncEventAsync(_event);
            }
            catch
            {
                // Cloud sync is best-effort; never block the UI or leave the tool unusable when offline.
            }
        }

        private void PhotoEditingEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing with true turns an indeterminate state into
            // false. Every checkbox handler below uses the same pattern.
            _event.PhotoEditingEnabled = PhotoEditingEnabledCheckBox.IsChecked == true;
            SaveAndSync();
        }

        private void StickerEditingEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.StickerEditingEnabled = StickerEditingEnabledCheckBox.IsChecked == true;
            // Keeps the custom sticker section in step with sticker editing, as the constructor
            // does.
            CustomStickersSection.Visibility = _event.StickerEditingEnabled ? Visibility.Visible : Visibility.Collapsed;
            SaveAndSync();
        }

        private void StandbyEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.StandbyScreenEnabled = StandbyEnabledCheckBox.IsChecked == true;
            SaveAndSync();
        }

        private void VirtualBackgroundEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.VirtualBackgroundEnabled = VirtualBackgroundEnabledCheckBox.IsChecked == true;
            SaveAndSync();
        }

        private void AiPortraitAutoGenerateEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.AiPortraitAutoGenerateEnabled = AiPortraitAutoGenerateEnabledCheckBox.IsChecked == true;
            AiPortraitSettingsSummaryText.IsEnabled = _event.AiPortraitAutoGenerateEnabled;
            AiPortraitSettingsButton.IsEnabled = _event.AiPortraitAutoGenerateEnabled;
            SaveAndSync();
        }

        private void RefreshAiPortraitSettingsSummary()
        {
            // The summary has two parts, for example "Locked to: Retro · Digital only". Any style
            // rule other than EnforceSamePreset reads as guest choice, and any delivery rule other than
            // AllowPrinting reads as digital only.
            var stylePart = _event.AiPortraitStyleRule == AiPortraitStyleRule.EnforceSamePreset
                ? (string.IsNullOrEmpty(_event.AiPortraitThemeLockDisplayName)
                    ? "Locked - no theme chosen yet"
                    : $"Locked to: {_event.AiPortraitThemeLockDisplayName}")
                : "Guests choose their own style";
            var deliveryPart = _event.AiPortraitDeliveryRule == AiPortraitDeliveryRule.AllowPrinting
                ? "Printing enabled"
                : "Digital only";
            // Joins the two parts. For example, EnforceSamePreset with no theme name and a
            // delivery rule other than AllowPrinting gives "Locked - no theme chosen yet · Digital
            // only".
            AiPortraitSettingsSummaryText.Text = $"{stylePart} · {deliveryPart}";
        }

        private void AiPortraitSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback saves and redraws the summary each time the dialog calls it. The dialog
            // is modal, so the lines after it run only once it has closed.
            new AiPortraitSettingsWindow(_authService, _event, () =>
            {
                SaveAndSync();
                RefreshAiPortraitSettingsSummary();
            })
            {
                Owner = this
            }.ShowDialog();

            // Reloads the checkbox and the enabled states from _event so the controls match
            // whatever the event holds after the dialog.
            AiPortraitAutoGenerateEnabledCheckBox.IsChecked = _event.AiPortraitAutoGenerateEnabled;
            AiPortraitSettingsSummaryText.IsEnabled = _event.AiPortraitAutoGenerateEnabled;
            AiPortraitSettingsButton.IsEnabled = _event.AiPortraitAutoGenerateEnabled;
            RefreshAiPortraitSettingsSummary();
        }

        private void UseLivePreviewTemplateCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.UseLivePreviewTemplate = UseLivePreviewTemplateCheckBox.IsChecked == true;
            SaveAndSync();
        }

        private void ShowLiveTemplateGuideLinesCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.ShowLiveTemplateGuideLines = ShowLiveTemplateGuideLinesCheckBox.IsChecked == true;
            SaveAndSync();
        }

        private void RefreshLivePreviewIconPreview()
        {
            // Falls back to the default icon when no custom path is set or its file is missing.
            // The reset button is still enabled whenever a custom path is stored, even if that
            // file is gone.
            var pathToShow = _event.LivePreviewIconPath != null && File.Exists(_event.LivePreviewIconPath)
                ? _event.LivePreviewIconPath
                : AppPaths.DefaultLivePreviewIconPath;
            LivePreviewIconPreview.Source = ThumbnailLoader.Load(pathToShow, true);
            ResetLivePreviewIconButton.IsEnabled = _event.LivePreviewIconPath != null;
        }

        /// <summary>
        /// Cancelling the file dialog leaves everything unchanged.
        /// </summary>
        private void UploadLivePreviewIconButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
            if (dialog.ShowDialog() != true) return;

            Directory.CreateDirectory(AppPaths.LivePreviewIconsRoot);
            // Each upload gets a new name made of the event id, a 32-hex-digit GUID and the picked
            // file's extension, such as "<id>_<guid>.png", so it never overwrites an earlier icon.
            var destPath = Path.Combine(AppPaths.LivePreviewIconsRoot,
                $"{_event.Id}_{Guid.NewGuid():N}{Path.GetExtension(dialog.FileName)}");
            File.Copy(dialog.FileName, destPath);
            // This must run before LivePreviewIconPath is reassigned, because it deletes the file
            // at the path currently stored, which is the previous icon.
            DeleteCustomLivePreviewIconFile();

            _event.LivePreviewIconPath = destPath;
            // Offsets and scales are reset to defaults whenever the icon changes.
            ResetLivePreviewAlignment();
            RefreshLivePreviewIconPreview();
            SaveAndSync();
        }

        private void ResetLivePreviewIconButton_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the custom file first, while its path is still stored, and only then clears
            // the path.
            DeleteCustomLivePreviewIconFile();
            _event.LivePreviewIconPath = null;
            ResetLivePreviewAlignment();
            RefreshLivePreviewIconPreview();
            SaveAndSync();
        }

        /// <summary>
        /// Zero offsets and a scale of 1 for both the icon and the button.
        /// </summary>
        private void ResetLivePreviewAlignment()
        {
            _event.LivePreviewIconOffsetX = 0;
            _event.LivePreviewIconOffsetY = 0;
            _event.LivePreviewIconScale = 1;
            _event.LivePreviewButtonOffsetX = 0;
            _event.LivePreviewButtonOffsetY = 0;
            _event.LivePreviewButtonScale = 1;
        }

        private void AlignElementsButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new AlignLivePreviewElementsWindow(_authService, _event) { Owner = this };
            // Saved only when the alignment dialog returns true; any other result saves nothing
            // from here.
            if (window.ShowDialog() == true)
                SaveAndSync();
        }

        private void DeleteCustomLivePreviewIconFile()
        {
            // With no custom icon there is nothing to delete.
            if (_event.LivePreviewIconPath == null) return;
            try { File.Delete(_event.LivePreviewIconPath); } catch { /* ignore — best-effort cleanup */ }
        }

        private void ChromaKeyEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _event.ChromaKeyEnabled = ChromaKeyEnabledCheckBox.IsChecked == true;
            ChromaKeyColorPanel.Visibility = _event.ChromaKeyEnabled ? Visibility.Visible : Visibility.Collapsed;
            SaveAndSync();
        }

        private void ChromaKeyColorRadio_Changed(object sender, RoutedEventArgs e)
        {
            // Reads only the blue radio, so any state in which blue is not checked stores Green.
            _event.ChromaKeyColor = ChromaKeyBlueRadio.IsChecked == true
                ? ChromaKeyColor.Blue
                : ChromaKeyColor.Green;
            SaveAndSync();
        }

        private void RefreshSelectedVirtualBackgroundText()
        {
            // A null or empty id means no background was picked; it is not treated as a missing
            // file.
            if (string.IsNullOrEmpty(_event.VirtualBackgroundId))
            {
                SelectedVirtualBackgroundText.Text = "No background chosen";
                return;
            }

            // Resolve returns null when the id no longer maps to a file. Otherwise only the file
            // name is shown, so ".../Beach.jpg" shows as "Beach".
            var path = _virtualBackgroundLibrary.Resolve(_event.VirtualBackgroundId);
            SelectedVirtualBackgroundText.Text = path != null
                ? Path.GetFileNameWithoutExtension(path)
                : "Background no longer available - choose another";
        }

        private void ChooseVirtualBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            new VirtualBackgroundPickerWindow(_authService,
                entry =>
                {
                    // Only the entry's id is stored; the file path is resolved again each time the
                    // text is refreshed.
                    _event.VirtualBackgroundId = entry.Id;
                    SaveAndSync();
                    RefreshSelectedVirtualBackgroundText();
                    Show();
                },
                () => Show()).Show();
        }

        private void RefreshSelectedWelcomeScreenText()
        {
            if (string.IsNullOrEmpty(_event.WelcomeScreenId))
            {
                SelectedWelcomeScreenText.Text = "No welcome screen chosen";
                return;
            }

            // LoadById returning null (a deleted screen) produces the "no longer available"
            // message.
            var screen = _welcomeScreenService.LoadById(_event.WelcomeScreenId);
            SelectedWelcomeScreenText.Text = screen?.Name ?? "Welcome screen no longer available - design another";
        }

        private void DesignWelcomeScreenButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the current screen to the designer for editing, or null when the event has
            // none, so the designer starts blank.
            var existing = string.IsNullOrEmpty(_event.WelcomeScreenId) ? null : _welcomeScreenService.LoadById(_event.WelcomeScreenId);
            Hide();
            var designer = new WelcomeScreenDesignerWindow(_authService, existing);
            // Closed fires however the designer is closed. A null SavedScreenId keeps the previous
            // id, yet the event is still saved and synced and this window shown again.
            designer.Closed += (_, _) =>
            {
                _event.WelcomeScreenId = designer.SavedScreenId ?? _event.WelcomeScreenId;
                SaveAndSync();
                RefreshSelectedWelcomeScreenText();
                Show();
            };
            designer.Show();
        }

        private void BuildTimerOptions()
        {
            var options = TimerOptions.Select(seconds => new ComboOption<int> { Label = $"{seconds}s", Value = seconds }).ToList();
            TimerComboBox.ItemsSource = options;
            // Selects the option matching the stored value, or the first option when there is no
            // match.
            TimerComboBox.SelectedItem = options.FirstOrDefault(o => o.Value == _event.CountdownSeconds) ?? options[0];
        }

        private void TimerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that do not carry a ComboOption, such as a cleared
            // selection.
            if (TimerComboBox.SelectedItem is not ComboOption<int> selected) return;
            _event.CountdownSeconds = selected.Value;
            SaveAndSync();
        }

        private void BuildResultTimeoutOptions()
        {
            var options = ResultTimeoutOptions.Select(seconds => new ComboOption<int> { Label = $"{seconds}s", Value = seconds }).ToList();
            ResultTimeoutComboBox.ItemsSource = options;
            ResultTimeoutComboBox.SelectedItem = options.FirstOrDefault(o => o.Value == _event.ResultScreenTimeoutSeconds) ?? options[2]; // 30s default
        }

        private void ResultTimeoutComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ResultTimeoutComboBox.SelectedItem is not ComboOption<int> selected) return;
            _event.ResultScreenTimeoutSeconds = selected.Value;
            SaveAndSync();
        }

        private void BuildCameraRotationOptions()
        {
            // Fixed quarter-turn choices. A stored rotation outside 0, 90, 180 and 270 falls back
            // to 0°.
            var options = new[] { 0, 90, 180, 270 }.Select(degrees => new ComboOption<int> { Label = $"{degrees}°", Value = degrees }).ToList();
            CameraRotationComboBox.ItemsSource = options;
            CameraRotationComboBox.SelectedItem = options.FirstOrDefault(o => o.Value == _event.CameraRotationDegrees) ?? options[0];
        }

        private void CameraRotationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CameraRotationComboBox.SelectedItem is not ComboOption<int> selected) return;
            _event.CameraRotationDegrees = selected.Value;
            SaveAndSync();
        }

        private void RefreshSelectedTemplateText()
        {
            var chosenIds = _event.ResolvedFavoriteTemplateIds;
            if (chosenIds.Count == 0)
            {
                SelectedTemplateText.Text = "No template chosen";
                return;
            }

            // Templates are loaded under the tenant's MaxTemplates limit, or 3 when there is no
            // tenant. StartEventButton_Click uses the same lookup, so the summary and the start
            // check agree.
            var availableTemplates = new TemplateService(AppPaths.BundledTemplatesRoot, AppPaths.CustomTemplatesRoot)
                .LoadAvailableTemplates(_authService.CurrentTenant?.MaxTemplates ?? 3);
            // Ids with no matching available template are dropped. For ids [a, b, c] where b is
            // missing, the text is "2 templates selected: A, C".
            var chosenNames = chosenIds
                .Select(id => availableTemplates.FirstOrDefault(t => t.Id == id)?.Name)
                .Where(name => name != null)
                .ToList();
            SelectedTemplateText.Text = chosenNames.Count == 0
                ? "Template no longer available - choose another"
                : chosenNames.Count == 1
                    ? chosenNames[0]
                    : $"{chosenNames.Count} templates selected: {string.Join(", ", chosenNames)}";
        }

        /// <summary>
        /// The name is saved only when this button is pressed, not as the user types.
        /// Whitespace-only input is rejected and valid input is trimmed.
        /// </summary>
        private void SaveNameButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EventNameBox.Text))
            {
                MessageBox.Show("Event name can't be empty.", "Event Settings");
                return;
            }

            _event.Name = EventNameBox.Text.Trim();
            SaveAndSync();
        }

        private void OpenSharingStationButton_Click(object sender, RoutedEventArgs e)
        {
            // Modeless, so this window stays open beside the sharing station.
            new SharingStationWindow(_authService, _event).Show();
        }

        private void ManageSessionsButton_Click(object sender, RoutedEventArgs e)
        {
            new ManageSessionsWindow(_authService, _event).Show();
        }

        private void ChooseTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            new TemplateSelectionWindow(_authService, _event.ResolvedFavoriteTemplateIds,
                chosen =>
                {
                    // Stores the chosen ids in order and makes the first one the event's
                    // TemplateId. An empty choice leaves TemplateId at its default.
                    _event.FavoriteTemplateIds = chosen.Select(t => t.Id).ToList();
                    _event.TemplateId = _event.FavoriteTemplateIds.FirstOrDefault();
                    SaveAndSync();
                    RefreshSelectedTemplateText();
                    Show();
                },
                () => Show()).Show();
        }

        /// <summary>
        /// Checks, in order: re-entry, revoked session, subscription and templates. Any failure
        /// returns early and the finally block turns the button back on. On success it saves and
        /// hands the event to MainWindow.
        /// </summary>
        private async void StartEventButton_Click(object sender, RoutedEventArgs e)
        {
            if (_startingEvent) return;
            _startingEvent = true;
            StartEventButton.IsEnabled = false;
            try
            {
                // A last-chance check right before actually opening a booth: if access was revoked/ended
                // while this window was open, force the logout here too rather than letting a booth be
                // used invisibly.
                await _authService.RefreshTenantStatusAsync();
                if (_authService.SessionWasRevoked)
                {
                    MessageBox.Show(
                        "This account is no longer available on the server, so you've been signed out. Please contact your provider if this is unexpected.",
                        "Event Settings");
                    new LoginWindow().Show();
                    Close();
                    return;
                }

                // Only an explicit false blocks the start, so a null tenant continues. The
                // tenant's own RestrictionMessage is shown when it has one.
                if (_authService.CurrentTenant?.IsSubscriptionValid == false)
                {
                    MessageBox.Show(
                        _authService.CurrentTenant.RestrictionMessage
                        ?? "This account's subscription is no longer active, so a new session can't be started right now. Renew anytime at renewals.example/account.",
                        "Event Settings");
                    return;
                }

                var templateService = new TemplateService(AppPaths.BundledTemplatesRoot, AppPaths.CustomTemplatesRoot);
                var availableTemplates = templateService.LoadAvailableTemplates(_authService.CurrentTenant?.MaxTemplates ?? 3);

                // At least one favorite id must match an available template, under the same
                // MaxTemplates limit the summary uses.
                if (!_event.ResolvedFavoriteTemplateIds.Any(id => availableTemplates.Any(t => t.Id == id)))
                {
                    MessageBox.Show("Choose at least one template before starting this event.", "Event Settings");
                    return;
                }

                // The save is started but not awaited before the booth opens with the same event
                // object.
                SaveAndSync();
                new MainWindow(_authService, _event).Show();
                Close();
            }
            finally
            {
                _startingEvent = false;
                StartEventButton.IsEnabled = true;
            }
        }

        private void ArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Archiving only sets the flag and saves; the event stays on this machine.
            _event.IsArchived = true;
            SaveAndSync();
            new DashboardWindow(_authService).Show();
            Close();
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the user answers Yes.
            var confirm = MessageBox.Show(
                $"Delete \"{_event.Name}\" permanently?\n\nThis removes the event and every photo/GIF/Boomerang ever uploaded for it from the cloud gallery. This cannot be undone.",
                "Delete Event", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // Disabled for the rest of the window's life, since every path after confirmation
            // closes the window.
            DeleteButton.IsEnabled = false;

            try
            {
                // The cloud delete is awaited first. On failure the id is queued and the user is
                // told that retries will continue.
                await _eventSyncService.DeleteEventAsync(_event.Id);
            }
            catch (Exception ex)
            {
                // Couldn't reach the cloud (offline/server down) — don't silently finish deleting
                // locally while leaving the cloud copy intact for good. Queue it so it's retried
                // automatically (across restarts) once the app is back online.
                App.EventDeleteQueue.Enqueue(_event.Id);
                MessageBox.Show(
                    $"Couldn't reach the cloud right now ({ex.Message}), so this event's cloud photos aren't deleted yet - it'll keep retrying in the background until it succeeds, even across restarts.\n\nThe event was still removed from this machine.",
                    "Delete Event");
            }

            // Runs whether or not the cloud delete succeeded, so the event always leaves this
            // machine once confirmed.
            _eventService.Delete(_event.Id);

            new DashboardWindow(_authService).Show();
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            new DashboardWindow(_authService).Show();
            Close();
        }

        /// <summary>
        /// Pairs the text shown in a combo box with the value it stands for; the SelectionChanged
        /// handlers read Value from the selected item.
        /// </summary>
        private class ComboOption<T>
        {
            public string Label { get; set; } = "";
            public T Value { get; set; } = default!;
        }
    }
}
