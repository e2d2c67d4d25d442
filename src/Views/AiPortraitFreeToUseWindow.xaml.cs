/*
 * Shows a modal list of free-to-use AI portrait combos and returns the one the operator picks.
 * When the window loads, it fetches the combos from the generation service and pairs each with
 * bundled portrait and art presets by preview file name. It then builds one row per matched combo
 * in code. A row's button stores the pick in Chosen and sets DialogResult to true, which closes
 * the dialog; callers read Chosen after ShowDialog returns true. The close button closes without a
 * pick, leaving Chosen null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Result returned from <see cref="AiPortraitFreeToUseWindow"/> when an operator picks a
/// combo: the combo's hash, its matched portrait and art presets, and its display name.
/// </summary>
public record AiPortraitFreeToUseChoice(
    string ComboHash,
    AiPortraitPreset? Portrait,
    AiPortraitPreset? Art,
    string? ComboDisplayName)
{
}

public partial class AiPortraitFreeToUseWindow : Window
{
    /// <summary>
    /// Supplied by the caller and used only once, in the Loaded handler, to fetch the combos.
    /// </summary>
    private readonly AiPortraitGenerationService _aiGeneration;

    /// <summary>Set when the operator picks a combo, before the dialog closes with true.</summary>
    public AiPortraitFreeToUseChoice? Chosen { get; private set; }

    public AiPortraitFreeToUseWindow(AiPortraitGenerationService aiGeneration)
    {
        InitializeComponent();
        _aiGeneration = aiGeneration;
        // The fetch waits for Loaded so the named XAML elements exist and the window is already on
        // screen while it runs.
        Loaded += AiPortraitFreeToUseWindow_Loaded;
    }

    /// <summary>
    /// Any exception from the awaited fetch leaves this async void handler and goes to the
    /// dispatcher rather than to the caller.
    /// </summary>
    private async void AiPortraitFreeToUseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var combos = await _aiGeneration.GetFreeToUseCombosAsync();
        // Hidden before the empty check so that either the empty message or the list takes its
        // place.
        LoadingText.Visibility = Visibility.Collapsed;

        // Match each combo to the bundled presets by preview file name and skip
        // any combo for which neither a portrait nor an art preset is found.
        var rows = combos
            .Select(c =>
            {
                // A null preview name, or one matching no preset, gives null for that side; if
                // several presets share a name, FirstOrDefault takes the first.
                var portrait = c.PortraitPreviewFileName is null
                    ? null
                    : AiPortraitPresets.PortraitStylePresets.FirstOrDefault(p => p.PreviewFileName == c.PortraitPreviewFileName);
                var art = c.ArtPreviewFileName is null
                    ? null
                    : AiPortraitPresets.ArtStylePresets.FirstOrDefault(p => p.PreviewFileName == c.ArtPreviewFileName);
                return (Combo: c, Portrait: portrait, Art: art);
            })
            .Where(r => r.Portrait != null || r.Art != null)
            .ToList();

        // Also reached when combos come back but none match any bundled preset.
        if (rows.Count == 0)
        {
            EmptyStateText.Visibility = Visibility.Visible;
            return;
        }

        ListScrollViewer.Visibility = Visibility.Visible;
        // Rows are added in the order the service returned the combos.
        foreach (var (combo, portrait, art) in rows)
        {
            AddRow(combo, portrait, art);
        }
    }

    private void AddRow(AiPortraitFreeToUseCombo combo, AiPortraitPreset? portrait, AiPortraitPreset? art)
    {
        // Show the portrait preview if available, else fall back to the art preview.
        var thumbSource = portrait?.PreviewPath ?? art?.PreviewPath;

        var thumbnailBorder = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF))
        };
        // With neither path available, the 48x48 box stays empty with its faint translucent
        // background.
        if (thumbSource != null)
        {
            thumbnailBorder.Child = new Image
            {
                Stretch = Stretch.UniformToFill,
                Source = ThumbnailLoader.Load(thumbSource, false)
            };
        }

        // Use the combo's display name, or a generic label when it has none.
        var nameText = new TextBlock
        {
            Text = string.IsNullOrEmpty(combo.ComboDisplayName) ? "Free-to-use combo" : combo.ComboDisplayName,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        var freeLabel = new TextBlock
        {
            Text = "Free to preview",
            Foreground = new SolidColorBrush(Color.FromRgb(0x6E, 0xE6, 0x8A)),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0)
        };
        var textStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        textStack.Children.Add(nameText);
        textStack.Children.Add(freeLabel);

        var chooseButton = new Button
        {
            Content = "Use this combo",
            Width = 110,
            Height = 30,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each lambda captures its own row's combo and presets, so the stored choice always
        // matches the clicked row.
        chooseButton.Click += (_, _) =>
        {
            Chosen = new AiPortraitFreeToUseChoice(combo.ComboHash, portrait, art, combo.ComboDisplayName);
            // Chosen is set first because setting DialogResult closes a window shown with
            // ShowDialog, and the caller reads Chosen right after.
            DialogResult = true;
        };

        // Three columns: a fixed-size thumbnail, the name text taking the remaining width, and the
        // button at its own width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(thumbnailBorder, 0);
        Grid.SetColumn(textStack, 1);
        Grid.SetColumn(chooseButton, 2);
        grid.Children.Add(thumbnailBorder);
        grid.Children.Add(textStack);
        grid.Children.Add(chooseButton);

        var row = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x33)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid
        };
        // Rows are appended, so the list follows the order of AddRow calls.
        ItemsPanel.Children.Add(row);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing without a pick leaves DialogResult unset, so ShowDialog returns false and Chosen
        // stays null.
        Close();
    }
}
