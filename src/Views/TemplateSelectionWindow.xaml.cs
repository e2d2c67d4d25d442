using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Modal picker for which templates are available on this kiosk (showing star
/// button for selected state). Browse categories on the left; click a
/// category to see its templates in a
/// grid, click any template's card to add/remove it.
/// </summary>
public partial class TemplateSelectionWindow : Window
{
	/// <summary>
	/// Rebuilt on each refresh, so the derived star and border need no change notification.
	/// </summary>
	private record TemplateCardItem(PhotoTemplate Template, bool IsSelected, BitmapImage Thumbnail)
	{
		public string StarGlyph => IsSelected ? "★" : "☆";
		public Thickness CardBorderThickness => IsSelected ? new Thickness(5) : new Thickness(2);
	}
	
	private const string AllCategoriesLabel = "All";

	private readonly AuthService _authService;
	private readonly Action<List<PhotoTemplate>> _onChosen;
	private readonly Action _onCancel;
    
	// Tracks the on-screen selection (by template Id) independent of which
	// category is currently shown, so switching categories doesn't lose it.
	private readonly HashSet<string> _selectedIds;

	private List<PhotoTemplate> _allTemplates = new();

	public TemplateSelectionWindow(
		AuthService authService,
		IEnumerable<string> initiallySelectedIds,
		Action<List<PhotoTemplate>> onChosen,
		Action onCancel)
	{
		InitializeComponent();
		_authService = authService;
		_onChosen = onChosen;
		_onCancel = onCancel;
		_selectedIds = new HashSet<string>(initiallySelectedIds);

		BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);
		LoadTemplates();
	}

	private void LoadTemplates()
	{
		var templateService = new TemplateService(
			AppPaths.BundledTemplatesRoot,
			AppPaths.CustomTemplatesRoot);
		// Falls back to a cap of 3 when there is no current tenant.
		_allTemplates = templateService.LoadAvailableTemplates(_authService.CurrentTenant?.MaxTemplates ?? 3);

		var categories = new List<string> { AllCategoriesLabel };
		// "All" stays first at index 0; real categories follow, de-duplicated and sorted, so
		// selecting index 0 shows every template.
		categories.AddRange(_allTemplates.Select(t => t.Category).Distinct().OrderBy(c => c));
		CategoryList.ItemsSource = categories;
		// Setting SelectedIndex raises SelectionChanged, which fills the grid; no explicit refresh
		// is needed here.
		CategoryList.SelectedIndex = 0;

		NoTemplatesText.Visibility = _allTemplates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void CategoryList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		RefreshTemplateGrid();
	}

	private void RefreshTemplateGrid()
	{
		var selectedCategory = CategoryList.SelectedItem as string;
		// SelectedItem is null if the list has no selection; that case shows every template like
		// "All".
		var filtered = (selectedCategory == null || selectedCategory == AllCategoriesLabel)
			? _allTemplates
			: _allTemplates.Where(t => t.Category == selectedCategory).ToList();

		TemplateList.ItemsSource = filtered
			.Select(t => new TemplateCardItem(
				t,
				_selectedIds.Contains(t.Id),
				ThumbnailLoader.Load(t.ThumbnailPath, ignoreCache: true)))
			.ToList();
	}

	private void TemplateButton_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement { Tag: PhotoTemplate template })
		{
			return;
		}

		// Add returns false for an Id already present, so a second click removes it; the refresh
		// then redraws only the shown category.
		if (!_selectedIds.Add(template.Id))
		{
			_selectedIds.Remove(template.Id);
		}

		RefreshTemplateGrid();
	}

	private void DoneButton_Click(object sender, RoutedEventArgs e)
	{
		// Only Ids of loaded templates count, so Ids for templates not loaded cannot pass an
		// empty list.
		if (!_allTemplates.Any(t => _selectedIds.Contains(t.Id)))
		{
			MessageBox.Show("Choose at least one template.", "Choose Templates");
			return;
		}

		// Built from _allTemplates, so only loaded templates are returned, in load order, whatever
		// category is on screen.
		var chosen = _allTemplates.Where(t => _selectedIds.Contains(t.Id)).ToList();
		_onChosen(chosen);
		Close();
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		_onCancel();
		Close();
	}
}
