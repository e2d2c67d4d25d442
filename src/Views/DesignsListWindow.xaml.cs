/*
 * Shows the saved designs as a grid of thumbnail cards and lets the operator start a new design,
 * open one for editing, delete one or go back to the dashboard. The grid is filled from the local
 * designer service when the window is built. Once the window has loaded, a background pass asks
 * the server which template ids this booth may use, downloads any not held locally and rebuilds
 * the grid. Each navigation opens the next window before closing this one and hands it the same
 * auth service.
 */
using PhotoBoothClient.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PhotoBoothClient.Views
{
    public partial class DesignsListWindow : Window
    {
        private readonly DesignerService _designerService = new();
        private readonly AuthService _authService;
        private readonly EventSyncService _eventSyncService;

        public DesignsListWindow(AuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            _eventSyncService = new EventSyncService(_authService);
            BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

            LoadDesigns();
            // The sync is started without being awaited so the local list shows at once; the
            // method catches its own exceptions, so discarding the task hides nothing from this
            // handler.
            Loaded += async (_, _) => _ = SyncMissingDesignsFromServerAsync();
        }

        private void LoadDesigns()
        {
            var designs = _designerService.LoadAllDesigns();

            // Each design is paired with its thumbnail so the grid binds to one item per card, and
            // ToList loads every thumbnail once here rather than on each enumeration by the grid.
            DesignsGrid.ItemsSource = designs.Select(t => new DesignListItem(
                t,
                PhotoBoothClient.Services.ThumbnailLoader.Load(t.ThumbnailPath, true))).ToList();

            NoDesignsText.Visibility = designs.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Reconciles designs allowed on this booth against what's cached locally.
        // Downloads ones that are missing. Nothing is deleted locally here.
        private async Task SyncMissingDesignsFromServerAsync()
        {
            try
            {
                // Local ids go into a set so each server id is checked directly; for example,
                // local {a, b} and server {b, c} leave missing as [c].
                var localIds = _designerService.LoadAllDesigns().Select(t => t.Id).ToHashSet();
                var serverIds = await _eventSyncService.PullMyTemplateIdsAsync();
                var missing = serverIds.Where(id => !localIds.Contains(id)).ToList();
                // Returning here skips a needless grid rebuild when nothing has to be downloaded.
                if (missing.Count == 0) return;

                // Downloads run one after another, and because the catch wraps the whole loop, a
                // failure stops the remaining downloads and also skips the refresh.
                foreach (var id in missing)
                    await _eventSyncService.DownloadTemplateIfMissingAsync(id);

                LoadDesigns(); // Refresh to include any newly downloaded designs
            }
            catch (Exception)
            {
                // Best-effort — offline or API trouble just means no fresh designs this open.
            }
        }

        private void NewDesignButton_Click(object sender, RoutedEventArgs e)
        {
            new FrameDesignerWindow(_authService, null).Show();
            Close();
        }

        private void DesignButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries its card's DesignListItem; a click from anything
            // else is ignored.
            if ((sender as FrameworkElement)?.Tag is not DesignListItem item) return;
            new FrameDesignerWindow(_authService, item.Template).Show();
            Close();
        }

        private void DeleteDesignButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not DesignListItem item) return;

            var confirm = MessageBox.Show(
                $"Delete \"{item.Template.Name}\" permanently?\n\nThis cannot be undone. Any event still set to use this design will need a different one chosen before it can run.",
                "Delete Design",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // The local copy is removed first and the server delete is not awaited, so the grid
            // refreshes without waiting on the network and the server call's outcome is not
            // observed here.
            _designerService.Delete(item.Template.Id);
            _ = _eventSyncService.DeleteTemplateAsync(item.Template.Id);
            LoadDesigns();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            new DashboardWindow(_authService).Show();
            Close();
        }

        private record DesignListItem(PhotoBoothClient.Models.PhotoTemplate Template, BitmapImage? Thumbnail);
    }
}
