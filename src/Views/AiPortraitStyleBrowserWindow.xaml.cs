using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Picks one portrait or art preset by category, or a custom text when the caller allows it.
/// The choice is handed to onSelected and the window closes; Cancel closes without a choice.
/// With a generation service and an onOthersChoice callback, an "Others" category lists earlier
/// test generations, and picking one hands it to onOthersChoice instead.
/// </summary>
public partial class AiPortraitStyleBrowserWindow : Window
{
    private const string OthersCategory = "Others";

    private readonly IReadOnlyList<AiPortraitPreset> _presets;
    private readonly Action<AiPortraitPreset?, string, string, string?> _onSelected;
    private readonly Action _onRemoved;
    private readonly bool _reinforceReferenceOnCustom;
    private readonly string _customPreamble;
    private readonly AiPortraitGenerationService? _generationService;
    private readonly Action<AiPortraitTestGenerationHistoryItem>? _onOthersChoice;
    private List<AiPortraitTestGenerationHistoryItem>? _othersHistory;

    /// <summary>
    /// onSelected receives the matched preset (null for custom text), the display name, the text
    /// the caller builds its prompt from, and the preset's preview path (null for custom text).
    /// </summary>
    public AiPortraitStyleBrowserWindow(
        AuthService authService,
        string title,
        string subtitle,
        IReadOnlyList<string> categories,
        IReadOnlyList<AiPortraitPreset> presets,
        bool includeCustom,
        Action<AiPortraitPreset?, string, string, string?> onSelected,
        Action onRemoved,
        bool includeRemove,
        bool reinforceReferenceOnCustom,
        string customPreamble,
        AiPortraitGenerationService? generationService = null,
        Action<AiPortraitTestGenerationHistoryItem>? onOthersChoice = null)
    {
        InitializeComponent();

        _presets = presets;
        _onSelected = onSelected;
        _onRemoved = onRemoved;
        _reinforceReferenceOnCustom = reinforceReferenceOnCustom;
        _customPreamble = customPreamble;
        _generationService = generationService;
        _onOthersChoice = onOthersChoice;

        BrandingHelper.Apply(authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        CustomPanel.Visibility = includeCustom ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.Visibility = includeRemove ? Visibility.Visible : Visibility.Collapsed;

        foreach (var category in categories)
            CategoryList.Items.Add(category);
        // The "Others" list needs both the service to fetch it and a callback to hand a pick to.
        if (_generationService != null && _onOthersChoice != null)
            CategoryList.Items.Add(OthersCategory);
        if (CategoryList.Items.Count > 0)
            CategoryList.SelectedIndex = 0;
    }

    private async void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CardsPanel.Children.Clear();
        StatusText.Visibility = Visibility.Collapsed;
        if (CategoryList.SelectedItem is not string category) return;

        if (category == OthersCategory && _generationService != null && _onOthersChoice != null)
        {
            await ShowOthersAsync(_generationService, _onOthersChoice);
            return;
        }

        // Presets keep the order they are listed in; a category without presets shows nothing.
        foreach (var preset in _presets.Where(p => p.Category == category))
        {
            var card = BuildCard(preset.DisplayName, preset.PreviewPath);
            card.Click += (_, _) =>
            {
                _onSelected(preset, preset.DisplayName, preset.Text, preset.PreviewPath);
                Close();
            };
            CardsPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Lists earlier test generations; picking one hands it to onOthersChoice and closes.
    /// </summary>
    private async Task ShowOthersAsync(AiPortraitGenerationService generationService, Action<AiPortraitTestGenerationHistoryItem> onOthersChoice)
    {
        // The history is fetched once per window; a failed fetch comes back as an empty list.
        if (_othersHistory == null)
        {
            StatusText.Text = "Loading...";
            StatusText.Visibility = Visibility.Visible;
            _othersHistory = await generationService.GetTestGenerationHistoryAsync();
            // The guest may have picked another category while the list loaded.
            if (!Equals(CategoryList.SelectedItem, OthersCategory)) return;
        }

        StatusText.Text = "No earlier choices yet.";
        StatusText.Visibility = _othersHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var cards = new List<(Button Card, AiPortraitTestGenerationHistoryItem Item)>();
        foreach (var item in _othersHistory)
        {
            var card = BuildCard(item.DisplayName, null);
            card.Click += (_, _) =>
            {
                onOthersChoice(item);
                Close();
            };
            CardsPanel.Children.Add(card);
            cards.Add((card, item));
        }

        // Thumbnails arrive one by one; a failed download leaves the card without a picture.
        foreach (var (card, item) in cards)
        {
            var path = await generationService.DownloadTestGenerationThumbnailAsync(item.GenerationId);
            if (path != null && CardsPanel.Children.Contains(card))
                SetCardImage(card, path);
        }
    }

    /// <summary>
    /// One clickable card: a square picture area and the name below it. A preview that does not
    /// exist on disk (the bundled previews are optional) leaves the picture area empty.
    /// </summary>
    private static Button BuildCard(string name, string? imagePath)
    {
        var picture = new Border
        {
            Width = 140,
            Height = 140,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF))
        };
        var stack = new StackPanel();
        stack.Children.Add(picture);
        stack.Children.Add(new TextBlock
        {
            Text = name,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Width = 140,
            Margin = new Thickness(0, 6, 0, 0)
        });

        var card = new Button
        {
            Content = stack,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 10, 10),
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x33)),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top
        };
        if (imagePath != null)
            SetCardImage(card, imagePath);
        return card;
    }

    private static void SetCardImage(Button card, string imagePath)
    {
        if (!File.Exists(imagePath)) return;
        var picture = (Border)((StackPanel)card.Content).Children[0];
        picture.Child = new Image { Stretch = Stretch.UniformToFill, Source = ThumbnailLoader.Load(imagePath) };
    }

    private void UseCustomButton_Click(object sender, RoutedEventArgs e)
    {
        // Blank text is ignored: the custom prompt builders expect a non-blank description.
        var description = CustomTextBox.Text.Trim();
        if (description.Length == 0) return;

        // With reinforceReferenceOnCustom the caller's preamble goes first, so the request leans
        // on the attached reference photo as well as on the typed description.
        var text = _reinforceReferenceOnCustom ? $"{_customPreamble} {description}" : description;
        // Callers show a custom pick as "Custom: {name}", so the typed description is the name.
        _onSelected(null, description, text, null);
        Close();
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        _onRemoved();
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
