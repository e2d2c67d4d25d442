/*
 * Edits a welcome screen, held as a PhotoTemplate, on a fixed 1920x1080 canvas: a solid or
 * gradient background colour, an optional background image or video, and movable text, sticker and
 * image elements. The constructor adopts or creates the screen, builds the background swatch rows,
 * then calls RebuildCanvas, which draws the background layers and one Border per DesignElement,
 * indexed by element Id in _elementVisuals. Mouse handlers on each Border select and drag it.
 * Selection rebuilds the properties panel, whose controls write straight into the selected
 * DesignElement and call UpdateVisual to patch its existing Border. Save stores the screen through
 * WelcomeScreenService, records SavedScreenId and closes the window.
 */
using Microsoft.Win32;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;

namespace PhotoBoothClient.Views;

public partial class WelcomeScreenDesignerWindow : Window
{
    // Editing canvas size, logical pixels, in a 16:9 aspect ratio.
    private const int CanvasWidth = 1920;
    private const int CanvasHeight = 1080;

    private readonly AuthService _authService;
    private readonly PhotoTemplate _screen;
    /// <summary>
    /// One service instance resolves background media paths, copies picked images and saves the
    /// screen.
    /// </summary>
    private readonly WelcomeScreenService _screenService = new();

    /// <summary>
    /// Maps DesignElement.Id to its Border on the canvas; UpdateVisual and DeleteElement find
    /// visuals only through it, so every visual added to DesignCanvas must be registered here, and
    /// the map is cleared whenever the canvas is cleared.
    /// </summary>
    private readonly Dictionary<string, Border> _elementVisuals = new();

    /// <summary>
    /// The selected element and its Border are always set or cleared together, by SelectElement and
    /// DeselectAll.
    /// </summary>
    private DesignElement? _selectedElement;
    private Border? _selectedBorder;

    /// <summary>
    /// Drag state is captured once at mouse-down, so each move computes the new position from the
    /// starting point rather than adding up small deltas.
    /// </summary>
    private bool _dragging;
    private Border? _draggingBorder;
    private DesignElement? _draggingElement;
    private Point _dragStartMouse;
    private double _dragStartX;
    private double _dragStartY;

    /// <summary>
    /// Stays null unless SaveButton_Click completes, so the caller can tell a saved screen from a
    /// closed one after the window shuts.
    /// </summary>
    public string? SavedScreenId { get; private set; }

    public WelcomeScreenDesignerWindow(AuthService authService, PhotoTemplate? existing = null)
    {
        InitializeComponent();
        _authService = authService;
        BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

        // A new screen gets a fresh Guid Id, and that Id also names the folder its images are
        // stored under, as CreateImageContent and AddImageButton_Click show.
        _screen = existing ?? new PhotoTemplate
        {
            Id = Guid.NewGuid().ToString(),
            Name = "Welcome Screen",
            CanvasWidth = CanvasWidth,
            CanvasHeight = CanvasHeight
        };
        NameBox.Text = _screen.Name;
        // The gradient box starts ticked only when a second colour was stored.
        GradientCheckBox.IsChecked = _screen.BackgroundColorHex2 != null;
        BuildBackgroundSwatches();
        // RebuildCanvas also applies the background colour and leaves nothing selected.
        RebuildCanvas();
    }

    // Background and gradient-end colour are picked from two separate swatch
    // rows rather than typed as hex values.
    private void BuildBackgroundSwatches()
    {
        BackgroundSwatchPanel.Children.Clear();
        GradientEndSwatchPanel.Children.Clear();
        foreach (var hex in ColorSwatchChoices)
        {
            // Each foreach iteration has its own hex variable, so each swatch's lambda sets its
            // own colour.
            var swatch = MakeSwatch(hex, () => { _screen.BackgroundColorHex = hex; ApplyBackground(); });
            BackgroundSwatchPanel.Children.Add(swatch);

            // Picking an end colour also ticks the gradient box, so the gradient appears at once
            // without a second click.
            var endSwatch = MakeSwatch(hex, () => { _screen.BackgroundColorHex2 = hex; GradientCheckBox.IsChecked = true; ApplyBackground(); });
            GradientEndSwatchPanel.Children.Add(endSwatch);
        }
    }

    /// <summary>
    /// A 26x26 square filled with the given colour, which fires onClick on left-button down. The
    /// hex must be a string BrushConverter can parse, or ConvertFromString throws.
    /// </summary>
    internal static Border MakeSwatch(string hex, Action onClick)
    {
        var border = new Border
        {
            Width = 26,
            Height = 26,
            Margin = new Thickness(3, 0, 3, 0),
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        border.MouseLeftButtonDown += (_, _) => onClick();
        return border;
    }

    private void GradientCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Unticking clears the second colour so the model holds a solid background; ticking alone
        // picks no colour, so the canvas stays solid until an end swatch is chosen.
        if (GradientCheckBox.IsChecked != true)
        {
            _screen.BackgroundColorHex2 = null;
        }
        ApplyBackground();
    }

    private void ApplyBackground()
    {
        // A gradient needs both the ticked box and a stored second colour; an angle of 90 runs it
        // from the first colour at the top to the second at the bottom.
        if (GradientCheckBox.IsChecked == true && _screen.BackgroundColorHex2 is { } color2)
        {
            DesignCanvas.Background = new LinearGradientBrush(
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(_screen.BackgroundColorHex)!,
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(color2)!,
                90);
        }
        else
        {
            DesignCanvas.Background = new SolidColorBrush(
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(_screen.BackgroundColorHex)!);
        }
    }

    private void RebuildCanvas()
    {
        // Old Borders are discarded here, so the map and the selection that point at them are
        // reset too.
        DesignCanvas.Children.Clear();
        _elementVisuals.Clear();
        _selectedElement = null;
        _selectedBorder = null;

        ApplyBackground();

        // Background media sits at the canvas root, below every element.
        if (_screen.BackgroundImageFileName != null)
        {
            var bgPath = _screenService.GetBackgroundMediaPath(_screen, _screen.BackgroundImageFileName);
            if (File.Exists(bgPath))
            {
                var bg = new Image
                {
                    Width = CanvasWidth,
                    Height = CanvasHeight,
                    Stretch = Stretch.UniformToFill,
                    Source = new BitmapImage(new Uri(bgPath)),
                    IsHitTestVisible = false
                };
                DesignCanvas.Children.Add(bg);
            }
        }
        else if (_screen.BackgroundVideoFileName != null)
        {
            // The designer shows a placeholder rather than a live video preview.
            var placeholder = new Border
            {
                Width = CanvasWidth,
                Height = CanvasHeight,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x11, 0x20)),
                IsHitTestVisible = false,
                Child = new StackPanel
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "🎥",
                            FontSize = 120,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Video Background: " + _screen.BackgroundVideoFileName,
                            FontSize = 20,
                            Foreground = System.Windows.Media.Brushes.White,
                            Margin = new Thickness(0, 16, 0, 0),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                        }
                    }
                }
            };
            DesignCanvas.Children.Add(placeholder);
        }

        // Elements are added in list order, so later ones draw on top of earlier ones.
        foreach (var element in _screen.DesignElements)
        {
            var visual = CreateVisual(element);
            DesignCanvas.Children.Add(visual);
            _elementVisuals[element.Id] = visual;
        }

        // Selection was cleared above, so the panel shows its empty prompt.
        RefreshPropertiesPanel();
    }

    private void UploadBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images and Videos|*.png;*.jpg;*.jpeg;*.mp4;*.mov;*.wmv;*.avi;*.mkv"
        };
        if (dialog.ShowDialog() != true) return;

        _screenService.SetBackgroundMedia(_screen, dialog.FileName);
        // The canvas is rebuilt so the new media sits under the elements, which also drops the
        // current selection.
        RebuildCanvas();
    }

    private Border CreateVisual(DesignElement el)
    {
        // Anything not a Sticker or an Image is rendered as text.
        FrameworkElement content = el.Type switch
        {
            DesignElementType.Sticker => VectorStickerLibrary.BuildScaled(el.Text, el.ColorHex, el.Width, el.Height),
            DesignElementType.Image => CreateImageContent(el),
            _ => CreateTextContent(el)
        };

        // Tag carries the model element so the mouse handlers can recover it from sender; rotation
        // turns about the Border's centre.
        var border = new Border
        {
            Child = content,
            Tag = el,
            Cursor = Cursors.SizeAll,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(el.RotationDegrees)
        };
        Canvas.SetLeft(border, el.X);
        Canvas.SetTop(border, el.Y);

        // Tunnelling Preview events reach the Border before its content, and marking the press
        // handled keeps the canvas handler from deselecting the element just clicked.
        border.PreviewMouseLeftButtonDown += ElementVisual_MouseDown;
        border.PreviewMouseMove += ElementVisual_MouseMove;
        border.PreviewMouseLeftButtonUp += ElementVisual_MouseUp;

        return border;
    }

    /// <summary>
    /// Text takes its size from its font and content, so the element's Width and Height play no
    /// part here.
    /// </summary>
    private static TextBlock CreateTextContent(DesignElement el) => new()
    {
        Text = el.Text,
        FontFamily = new System.Windows.Media.FontFamily(el.FontFamily),
        FontSize = el.FontSize,
        Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(el.ColorHex)!
    };

    private Image CreateImageContent(DesignElement el)
    {
        var image = new Image
        {
            Width = el.Width,
            Height = el.Height,
            Stretch = Stretch.Fill
        };
        if (el.ImageFileName != null)
        {
            // The path follows the same root/screen Id/images/file name layout that
            // AddImageButton_Click uses; a missing file leaves an empty Image that still takes the
            // element's size.
            var path = Path.Combine(AppPaths.WelcomeScreensRoot, _screen.Id, "images", el.ImageFileName);
            if (File.Exists(path))
            {
                image.Source = new BitmapImage(new Uri(path));
            }
        }
        return image;
    }

    private void UpdateVisual(DesignElement el)
    {
        // Elements without a registered visual are skipped.
        if (!_elementVisuals.TryGetValue(el.Id, out var border)) return;
        border.RenderTransform = new RotateTransform(el.RotationDegrees);
        // Text is patched in place and images are only resized, while a sticker is rebuilt because
        // BuildScaled fixes its colour and size when it builds it.
        switch (el.Type)
        {
            case DesignElementType.Text when border.Child is TextBlock tb:
                tb.Text = el.Text;
                tb.FontFamily = new System.Windows.Media.FontFamily(el.FontFamily);
                tb.FontSize = el.FontSize;
                tb.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(el.ColorHex)!;
                break;
            case DesignElementType.Sticker:
                border.Child = VectorStickerLibrary.BuildScaled(el.Text, el.ColorHex, el.Width, el.Height);
                break;
            case DesignElementType.Image when border.Child is Image image:
                image.Width = el.Width;
                image.Height = el.Height;
                break;
        }
    }

    private void AddElement(DesignElement el)
    {
        // The model comes first, then the visual and its map entry, and then selection, so the
        // properties panel opens for the new element.
        _screen.DesignElements.Add(el);
        var visual = CreateVisual(el);
        DesignCanvas.Children.Add(visual);
        _elementVisuals[el.Id] = visual;
        SelectElement(el, visual);
    }

    private void DeleteElement(DesignElement el)
    {
        // The element leaves both the model and the canvas, and the selection is cleared because
        // the panel's delete button always acts on the selected element.
        _screen.DesignElements.Remove(el);
        if (_elementVisuals.TryGetValue(el.Id, out var visual))
        {
            DesignCanvas.Children.Remove(visual);
            _elementVisuals.Remove(el.Id);
        }
        DeselectAll();
    }

    private void AddTextButton_Click(object sender, RoutedEventArgs e)
    {
        // At (810,480) the text's top-left corner sits near the middle of the 1920x1080 canvas.
        AddElement(new DesignElement
        {
            Type = DesignElementType.Text,
            Text = "Welcome!",
            FontSize = 90,
            ColorHex = "#FFFFFF",
            X = 810,
            Y = 480
        });
    }

    // Stickers are vector shapes from the sticker library, offered in a popup
    // that is opened on every click of the Add Sticker button.
    private void AddStickerButton_Click(object sender, RoutedEventArgs e)
    {
        // The popup content is rebuilt on every click of the Add Sticker button.
        var panel = new WrapPanel { Width = 280 };
        foreach (var (key, displayName, defaultColor) in VectorStickerLibrary.Catalog)
        {
            // Each catalogue entry is previewed at 36x36 in its default colour; the chosen key is
            // stored in the element's Text, which CreateVisual and UpdateVisual pass back to
            // BuildScaled.
            var geometry = VectorStickerLibrary.BuildScaled(key, defaultColor, 36, 36);
            var button = new Button
            {
                Content = geometry,
                Width = 56,
                Height = 56,
                Margin = new Thickness(2),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = displayName
            };
            button.Click += (_, _) =>
            {
                AddElement(new DesignElement
                {
                    Type = DesignElementType.Sticker,
                    Text = key,
                    ColorHex = defaultColor,
                    Width = 200,
                    Height = 200,
                    X = 860,
                    Y = 440
                });
                StickerPopup.IsOpen = false;
            };
            panel.Children.Add(button);
        }

        StickerPopup.Child = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1e, 0x1e, 0x33)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = panel
        };
        StickerPopup.IsOpen = true;
    }

    private void AddImageButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog() != true) return;

        // SaveImage returns the stored file name, and the full path is rebuilt from the same
        // layout that CreateImageContent reads.
        var fileName = _screenService.SaveImage(_screen.Id, dialog.FileName);
        var fullPath = Path.Combine(AppPaths.WelcomeScreensRoot, _screen.Id, "images", fileName);

        // Default display size: scale whatever was picked to fit inside 500px,
        // preserving its aspect ratio.
        double w = 400, h = 400;
        try
        {
            var bitmap = new BitmapImage(new Uri(fullPath));
            const double maxDim = 500;
            // Example: a 1000x500 picture gives min(0.5, 1) = 0.5 and becomes 500x250; a 200x100
            // picture gives min(2.5, 5) = 2.5, so small pictures are enlarged to 500x250 as well.
            // If loading throws, the 400x400 default stays.
            var scale = Math.Min(maxDim / bitmap.PixelWidth, maxDim / bitmap.PixelHeight);
            w = bitmap.PixelWidth * scale;
            h = bitmap.PixelHeight * scale;
        }
        catch { }

        AddElement(new DesignElement
        {
            Type = DesignElementType.Image,
            ImageFileName = fileName,
            X = 960 - w / 2,
            Y = 540 - h / 2,
            Width = w,
            Height = h
        });
    }

    private void ElementVisual_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var border = (Border)sender;
        var element = (DesignElement)border.Tag;
        SelectElement(element, border);

        _dragging = true;
        _draggingBorder = border;
        _draggingElement = element;
        // Positions are read relative to DesignCanvas, so offsets are in canvas units and the same
        // units as X and Y.
        _dragStartMouse = e.GetPosition(DesignCanvas);
        _dragStartX = element.X;
        _dragStartY = element.Y;
        // Capturing the mouse keeps move and up events coming to this Border even when the pointer
        // outruns it.
        border.CaptureMouse();
        e.Handled = true;
    }

    private void ElementVisual_MouseMove(object sender, MouseEventArgs e)
    {
        // PreviewMouseMove also fires on plain hover, so moves outside a drag are ignored.
        if (!_dragging || _draggingElement == null || _draggingBorder == null) return;
        var pos = e.GetPosition(DesignCanvas);
        // Example: the element starts at X = 100 and the mouse goes from 300 to 350, so X becomes
        // 150; the model is updated first, then the Border follows.
        _draggingElement.X = _dragStartX + (pos.X - _dragStartMouse.X);
        _draggingElement.Y = _dragStartY + (pos.Y - _dragStartMouse.Y);
        Canvas.SetLeft(_draggingBorder, _draggingElement.X);
        Canvas.SetTop(_draggingBorder, _draggingElement.Y);
    }

    private void ElementVisual_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        // Releasing capture and clearing the drag fields ends the drag, so later moves are
        // ignored.
        _draggingBorder?.ReleaseMouseCapture();
        _draggingBorder = null;
        _draggingElement = null;
    }

    private void DesignCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on an element are handled in its Preview handler, so only clicks on empty canvas
        // get here.
        DeselectAll();
    }

    private void SelectElement(DesignElement el, Border border)
    {
        if (_selectedBorder != null)
        {
            // Setting the thickness to zero hides the old outline while keeping its brush.
            _selectedBorder.BorderThickness = new Thickness(0);
        }
        _selectedElement = el;
        _selectedBorder = border;
        // FindResource throws if BrandAccentBrush is not found in the resources it searches.
        border.BorderBrush = (Brush)FindResource("BrandAccentBrush");
        border.BorderThickness = new Thickness(2);
        RefreshPropertiesPanel();
    }

    private void DeselectAll()
    {
        if (_selectedBorder != null)
        {
            _selectedBorder.BorderThickness = new Thickness(0);
        }
        _selectedElement = null;
        _selectedBorder = null;
        RefreshPropertiesPanel();
    }

    private void RefreshPropertiesPanel()
    {
        // The panel is rebuilt on every selection change, and each control's handler captures el
        // and writes straight into that model element.
        PropertiesPanel.Children.Clear();
        if (_selectedElement == null)
        {
            PropertiesPanel.Children.Add(new TextBlock
            {
                Text = "Select an element to edit it.",
                Foreground = System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        var el = _selectedElement;
        // Text and sticker colours are swatch grids sharing the same preset
        // palette as the background/gradient-end rows.
        if (el.Type == DesignElementType.Text)
        {
            PropertiesPanel.Children.Add(PropertyLabel("Text"));
            var textBox = new TextBox { Text = el.Text, Margin = new Thickness(0, 0, 0, 12) };
            // Every keystroke updates the model and the visual.
            textBox.TextChanged += (_, _) => { el.Text = textBox.Text; UpdateVisual(el); };
            PropertiesPanel.Children.Add(textBox);

            PropertiesPanel.Children.Add(PropertyLabel("Size"));
            var sizeSlider = new Slider { Minimum = 20, Maximum = 200, Value = el.FontSize, Margin = new Thickness(0, 0, 0, 12) };
            sizeSlider.ValueChanged += (_, _) => { el.FontSize = sizeSlider.Value; UpdateVisual(el); };
            PropertiesPanel.Children.Add(sizeSlider);

            PropertiesPanel.Children.Add(PropertyLabel("Color"));
            PropertiesPanel.Children.Add(BuildColorSwatches(el));
        }
        else if (el.Type == DesignElementType.Sticker)
        {
            PropertiesPanel.Children.Add(PropertyLabel("Size"));
            var sizeSlider = new Slider { Minimum = 60, Maximum = 800, Value = el.Width, Margin = new Thickness(0, 0, 0, 12) };
            // Stickers stay square because both Width and Height take the slider value.
            sizeSlider.ValueChanged += (_, _) => { el.Width = sizeSlider.Value; el.Height = sizeSlider.Value; UpdateVisual(el); };
            PropertiesPanel.Children.Add(sizeSlider);

            PropertiesPanel.Children.Add(PropertyLabel("Color"));
            PropertiesPanel.Children.Add(BuildColorSwatches(el));
        }
        else if (el.Type == DesignElementType.Image)
        {
            PropertiesPanel.Children.Add(PropertyLabel("Size"));
            var sizeSlider = new Slider { Minimum = 60, Maximum = 1600, Value = el.Width, Margin = new Thickness(0, 0, 0, 12) };
            sizeSlider.ValueChanged += (_, _) =>
            {
                // Preserve the image's original aspect ratio rather than forcing a square.
                var ratio = el.Height / el.Width;
                el.Width = sizeSlider.Value;
                el.Height = sizeSlider.Value * ratio;
                UpdateVisual(el);
            };
            PropertiesPanel.Children.Add(sizeSlider);
        }

        PropertiesPanel.Children.Add(PropertyLabel("Rotation"));
        // Rotation from 0 to 360 degrees is offered for every element type.
        var rotSlider = new Slider { Minimum = 0, Maximum = 360, Value = el.RotationDegrees, Margin = new Thickness(0, 0, 0, 12) };
        rotSlider.ValueChanged += (_, _) => { el.RotationDegrees = rotSlider.Value; UpdateVisual(el); };
        PropertiesPanel.Children.Add(rotSlider);

        var deleteButton = new Button { Content = "Delete", Margin = new Thickness(0, 8, 0, 0), Height = 40 };
        deleteButton.Click += (_, _) => DeleteElement(el);
        PropertiesPanel.Children.Add(deleteButton);
    }

    // Wraps MakeSwatch's small coloured squares in a WrapPanel - shared by the
    // text and sticker properties.
    private UIElement BuildColorSwatches(DesignElement el)
    {
        var panel = new WrapPanel();
        foreach (var hex in ColorSwatchChoices)
        {
            // Text recolours in place through this swatch, while a sticker is rebuilt in the new
            // colour.
            panel.Children.Add(MakeSwatch(hex, () => { el.ColorHex = hex; UpdateVisual(el); }));
        }
        return panel;
    }

    // Eleven preset hues shared by every colour property on this page
    // (background, gradient end, text, sticker), and FrameDesignerWindow's background rows.
    internal static readonly string[] ColorSwatchChoices =
    {
        "#2D2D44", "#16162A", "#E94560", "#0F3460", "#533483",
        "#FF6B9D", "#00D2D3", "#FFA502", "#2ECC71", "#000000", "#FFFFFF"
    };

    private static TextBlock PropertyLabel(string text) => new()
    {
        Text = text,
        Foreground = System.Windows.Media.Brushes.LightGray,
        FontSize = 12,
        Margin = new Thickness(0, 0, 0, 4)
    };

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name keeps the window open and saves nothing.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Give this welcome screen a name.", "Welcome Screen Designer");
            return;
        }
        _screen.Name = NameBox.Text.Trim();
        _screenService.Save(_screen);
        // SavedScreenId is set only after Save returns, just before the window closes.
        SavedScreenId = _screen.Id;
        Close();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without calling Save, so SavedScreenId stays null; edits already applied to
        // _screen remain on that object, including one passed in as existing.
        Close();
    }
}
