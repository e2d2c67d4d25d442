/*
 * Lets the user toggle which library stickers are offered on the kiosk. Chosen Ids live in a set
 * that outlives every rebuild of the card list. The constructor loads the stickers, each card
 * click flips one Id and rebuilds the cards, and Done returns only Ids of loaded stickers in
 * library order. Cancel only runs its callback, and both buttons then close the window.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Modal picker for which custom stickers are available on this kiosk.
/// </summary>
public partial class StickerSelectionWindow : Window
{
	/// <summary>
	/// IsSelected is fixed per record, so the star and border change only when a new card list is
	/// built.
	/// </summary>
	private record StickerCardItem(CustomStickerEntry Entry, bool IsSelected, BitmapImage Thumbnail)
	{
		public string StarGlyph => IsSelected ? "★" : "☆";
		public Thickness CardBorderThickness => IsSelected ? new Thickness(5) : new Thickness(2);
	}

	private readonly Action<List<string>> _onChosen;
	private readonly Action _onCancel;
	private readonly HashSet<string> _selectedIds;

	private List<CustomStickerEntry> _allStickers = new();

	public StickerSelectionWindow(
		AuthService authService,
		IEnumerable<string> initiallySelectedIds,
		Action<List<string>> onChosen,
		Action onCancel)
	{
		InitializeComponent();
		_onChosen = onChosen;
		_onCancel = onCancel;
		// The set is built from the given Ids, so toggling never changes the caller's sequence.
		_selectedIds = new HashSet<string>(initiallySelectedIds);

		BrandingHelper.Apply(authService.CurrentTenant, Resources, BrandNameText, BrandLogo);
		LoadStickers();
	}

	private void LoadStickers()
	{
		_allStickers = new CustomStickerLibraryService().LoadAll();

		// Nothing selected yet: start with every sticker selected.
		if (_selectedIds.Count == 0)
		{
			foreach (var sticker in _allStickers)
			{
				_selectedIds.Add(sticker.Id);
			}
		}

		// Built after the defaults above, so on first open every card shows as selected.
		RefreshStickerGrid();
		NoStickersText.Visibility = _allStickers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void RefreshStickerGrid()
	{
		StickerList.ItemsSource = _allStickers
			.Select(s => new StickerCardItem(
				s,
				_selectedIds.Contains(s.Id),
				ThumbnailLoader.Load(s.ImagePath, ignoreCache: false)))
			.ToList();
	}

	private void StickerButton_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement { Tag: CustomStickerEntry sticker })
		{
			return;
		}

		// Add returns false when the Id is already present, so a second click on the same card
		// removes it.
		if (!_selectedIds.Add(sticker.Id))
		{
			_selectedIds.Remove(sticker.Id);
		}

		// Cards are immutable records, so the whole list is rebuilt to show the changed star.
		RefreshStickerGrid();
	}

	private void DoneButton_Click(object sender, RoutedEventArgs e)
	{
		// Only Ids still in the library count, so stale saved Ids cannot pass an empty list.
		if (!_allStickers.Any(s => _selectedIds.Contains(s.Id)))
		{
			MessageBox.Show("Choose at least one sticker.", "Choose Stickers");
			return;
		}

		var chosenIds = _allStickers
			.Where(s => _selectedIds.Contains(s.Id))
			.Select(s => s.Id)
			.ToList();

		_onChosen(chosenIds);
		Close();
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		_onCancel();
		Close();
	}
}
