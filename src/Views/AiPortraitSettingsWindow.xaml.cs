using System.IO;
using System.Windows;
using Microsoft.Win32;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Edits an event's AI portrait rules in place: auto-generation, guest choice or one locked
/// theme (with its guest questions and reference images), and whether portraits may be printed.
/// Every change is written to the event at once and reported through onChanged, which saves it.
/// </summary>
public partial class AiPortraitSettingsWindow : Window
{
    private const string CustomPreamble = "Match the attached reference photo's scene, subject, and styling as closely as possible.";

    private readonly AuthService _authService;
    private readonly BoothEvent _event;
    private readonly Action _onChanged;
    private readonly AiPortraitReferenceImageService _referenceImages;

    // The event keeps only the built prompt and the presets' preview file names, so the two picks
    // are restored from those file names. A custom text pick can't be restored, so after reopening
    // it shows as none and must be chosen again before the other pick is changed.
    private AiPortraitPreset? _portraitPreset;
    private string? _portraitDisplayName;
    private string? _portraitText;
    private bool _portraitIsCustom;

    private AiPortraitPreset? _artPreset;
    private string? _artDisplayName;
    private string? _artText;

    public AiPortraitSettingsWindow(AuthService authService, BoothEvent ev, Action onChanged)
    {
        InitializeComponent();
        _authService = authService;
        _event = ev;
        _onChanged = onChanged;
        _referenceImages = new AiPortraitReferenceImageService(authService);

        BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

        _portraitPreset = AiPortraitPresets.PortraitStylePresets.FirstOrDefault(p => p.PreviewFileName == _event.AiPortraitThemeLockPortraitPreviewFileName);
        _portraitDisplayName = _portraitPreset?.DisplayName;
        _portraitText = _portraitPreset?.Text;
        _artPreset = AiPortraitPresets.ArtStylePresets.FirstOrDefault(p => p.PreviewFileName == _event.AiPortraitThemeLockArtPreviewFileName);
        _artDisplayName = _artPreset?.DisplayName;
        _artText = _artPreset?.Text;

        // As in EventSettingsWindow, assigning IsChecked raises the handlers, which write the
        // shown value back. A rule that was never set is shown (and stored) as the reading the
        // capture station and the summary already give it: guest choice, digital only.
        AutoGenerateEnabledCheckBox.IsChecked = _event.AiPortraitAutoGenerateEnabled;
        if (_event.AiPortraitStyleRule == AiPortraitStyleRule.EnforceSamePreset)
            LockThemeRadio.IsChecked = true;
        else
            GuestChoosesRadio.IsChecked = true;
        if (_event.AiPortraitDeliveryRule == AiPortraitDeliveryRule.AllowPrinting)
            AllowPrintingRadio.IsChecked = true;
        else
            DigitalOnlyRadio.IsChecked = true;
        GuestQuestion1Box.Text = _event.AiPortraitGuestQuestion1 ?? "";
        GuestQuestion2Box.Text = _event.AiPortraitGuestQuestion2 ?? "";
        GuestQuestion3Box.Text = _event.AiPortraitGuestQuestion3 ?? "";
        RefreshThemeRows();
        RefreshReferenceRows();
    }

    private void AutoGenerateEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _event.AiPortraitAutoGenerateEnabled = AutoGenerateEnabledCheckBox.IsChecked == true;
        _onChanged();
    }

    private void StyleRuleRadio_Checked(object sender, RoutedEventArgs e)
    {
        var locked = LockThemeRadio.IsChecked == true;
        _event.AiPortraitStyleRule = locked ? AiPortraitStyleRule.EnforceSamePreset : AiPortraitStyleRule.GuestChoosesOwnStyle;
        // Auto-generation reads the style rule and the on-demand AI Portrait button reads
        // ThemeLockEnabled, so both follow this one choice.
        _event.AiPortraitThemeLockEnabled = locked;
        ThemeLockPanel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        _onChanged();
    }

    private void DeliveryRuleRadio_Checked(object sender, RoutedEventArgs e)
    {
        _event.AiPortraitDeliveryRule = AllowPrintingRadio.IsChecked == true
            ? AiPortraitDeliveryRule.AllowPrinting
            : AiPortraitDeliveryRule.DigitalOnly;
        _onChanged();
    }

    private void ChoosePortraitStyleButton_Click(object sender, RoutedEventArgs e)
    {
        new AiPortraitStyleBrowserWindow(
            _authService,
            title: "Choose a Portrait Style",
            subtitle: "Pick an archetype, or go Custom.",
            AiPortraitPresets.PortraitStyleCategories,
            AiPortraitPresets.PortraitStylePresets,
            includeCustom: true,
            onSelected: (matched, name, text, _) =>
            {
                _portraitPreset = matched;
                _portraitDisplayName = name;
                _portraitText = text;
                _portraitIsCustom = matched == null;
                ApplyThemeLock();
            },
            onRemoved: () =>
            {
                _portraitPreset = null;
                _portraitDisplayName = null;
                _portraitText = null;
                _portraitIsCustom = false;
                ApplyThemeLock();
            },
            includeRemove: true,
            reinforceReferenceOnCustom: true,
            customPreamble: CustomPreamble)
        {
            Owner = this
        }.ShowDialog();
    }

    private void ChooseArtStyleButton_Click(object sender, RoutedEventArgs e)
    {
        new AiPortraitStyleBrowserWindow(
            _authService,
            title: "Choose an Art Style",
            subtitle: "Pick a rendering treatment, or go Custom.",
            AiPortraitPresets.ArtStyleCategories,
            AiPortraitPresets.ArtStylePresets,
            includeCustom: true,
            onSelected: (matched, name, text, _) =>
            {
                _artPreset = matched;
                _artDisplayName = name;
                _artText = text;
                ApplyThemeLock();
            },
            onRemoved: () =>
            {
                _artPreset = null;
                _artDisplayName = null;
                _artText = null;
                ApplyThemeLock();
            },
            includeRemove: true,
            reinforceReferenceOnCustom: true,
            customPreamble: CustomPreamble)
        {
            Owner = this
        }.ShowDialog();
    }

    private void FreeToUseButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new AiPortraitFreeToUseWindow(new AiPortraitGenerationService(_authService)) { Owner = this };
        if (picker.ShowDialog() != true || picker.Chosen is not { } chosen) return;

        _portraitPreset = chosen.Portrait;
        _portraitDisplayName = chosen.Portrait?.DisplayName;
        _portraitText = chosen.Portrait?.Text;
        _portraitIsCustom = false;
        _artPreset = chosen.Art;
        _artDisplayName = chosen.Art?.DisplayName;
        _artText = chosen.Art?.Text;
        ApplyThemeLock(string.IsNullOrEmpty(chosen.ComboDisplayName) ? null : chosen.ComboDisplayName);
    }

    /// <summary>
    /// Writes the locked theme from the current picks, built the same way the guest's own pick is
    /// built at the capture station. With neither pick the theme is cleared, so a locked event
    /// shows "no theme chosen yet" and generates nothing.
    /// </summary>
    private void ApplyThemeLock(string? displayName = null)
    {
        _event.AiPortraitThemeLockPrompt = _portraitText == null && _artText == null
            ? null
            : _portraitIsCustom && _portraitText != null
                ? AiPortraitPresets.BuildCustomPortraitPrompt(_portraitText, _artText)
                : AiPortraitPresets.BuildPrompt(_portraitText, _artText);
        // For example "Viking + Oil Paint", or the one name that is set.
        _event.AiPortraitThemeLockDisplayName = displayName ?? (_portraitDisplayName == null
            ? _artDisplayName
            : _artDisplayName == null
                ? _portraitDisplayName
                : $"{_portraitDisplayName} + {_artDisplayName}");
        // The capture station sends these presets' preview images along as references.
        _event.AiPortraitThemeLockPortraitPreviewFileName = _portraitPreset?.PreviewFileName;
        _event.AiPortraitThemeLockArtPreviewFileName = _artPreset?.PreviewFileName;
        RefreshThemeRows();
        _onChanged();
    }

    private void RefreshThemeRows()
    {
        ThemeLockText.Text = string.IsNullOrEmpty(_event.AiPortraitThemeLockDisplayName)
            ? "No theme chosen yet"
            : $"Theme: {_event.AiPortraitThemeLockDisplayName}";

        PortraitStyleText.Text = _portraitText == null
            ? "Portrait style: none"
            : _portraitIsCustom ? $"Portrait style: Custom: {_portraitDisplayName}" : $"Portrait style: {_portraitDisplayName}";
        PortraitThumbnail.Source = _portraitPreset == null ? null : ThumbnailLoader.Load(_portraitPreset.PreviewPath);
        PortraitThumbnail.Visibility = _portraitPreset == null ? Visibility.Collapsed : Visibility.Visible;

        ArtStyleText.Text = _artText == null
            ? "Art style: none"
            : _artPreset == null ? $"Art style: Custom: {_artDisplayName}" : $"Art style: {_artDisplayName}";
        ArtThumbnail.Source = _artPreset == null ? null : ThumbnailLoader.Load(_artPreset.PreviewPath);
        ArtThumbnail.Visibility = _artPreset == null ? Visibility.Collapsed : Visibility.Visible;

        // A theme is set when it has a prompt, the same test the capture station makes.
        TestThemeButton.IsEnabled = !string.IsNullOrWhiteSpace(_event.AiPortraitThemeLockPrompt);
    }

    /// <summary>
    /// Generates the locked theme on the bundled test photo as a test preview, with the uploaded
    /// reference images the capture station sends. The server keeps test previews as the history
    /// the style browser's "Others" list shows and as the free-to-use combos.
    /// </summary>
    private async void TestThemeButton_Click(object sender, RoutedEventArgs e)
    {
        TestThemeButton.Content = "Testing...";
        TestThemeButton.IsEnabled = false;
        try
        {
            var references = new Dictionary<string, string>();
            foreach (var (isSet, slot) in new[]
            {
                (_event.AiPortraitReferenceSubjectSet, AiPortraitReferenceImageService.SlotSubject),
                (_event.AiPortraitReferenceSceneSet, AiPortraitReferenceImageService.SlotScene),
                (_event.AiPortraitReferenceStyleSet, AiPortraitReferenceImageService.SlotStyle),
                (_event.AiPortraitReferenceLogoSet, AiPortraitReferenceImageService.SlotLogo)
            })
            {
                if (isSet && await _referenceImages.DownloadIfMissingAsync(_event.Id, slot) is { } local)
                    references[slot] = local;
            }

            var result = await new AiPortraitGenerationService(_authService).GenerateAsync(
                AppPaths.DefaultAiPortraitTestPhotoPath,
                _event.AiPortraitThemeLockPrompt!,
                references,
                testPreview: new AiPortraitTestPreviewInfo(
                    _event.Id,
                    _event.AiPortraitThemeLockDisplayName ?? "Custom",
                    _event.AiPortraitThemeLockPortraitPreviewFileName,
                    _event.AiPortraitThemeLockArtPreviewFileName));
            // The image is read into memory, so its temp file can go at once.
            TestResultImage.Source = ThumbnailLoader.Load(result.ImagePath);
            TestResultImage.Visibility = Visibility.Visible;
            File.Delete(result.ImagePath);
        }
        catch (AiPortraitGenerationException ex)
        {
            MessageBox.Show(ex.Message, "AI Portrait Settings");
        }
        finally
        {
            TestThemeButton.Content = "Test";
            TestThemeButton.IsEnabled = !string.IsNullOrWhiteSpace(_event.AiPortraitThemeLockPrompt);
        }
    }

    private void GuestQuestionBox_LostFocus(object sender, RoutedEventArgs e) => SaveGuestQuestions();

    // Questions are saved when a box loses focus and again on close (closing from the title bar
    // doesn't take focus from the box), and only when one of them changed.
    private void SaveGuestQuestions()
    {
        if (GuestQuestion1Box.Text == (_event.AiPortraitGuestQuestion1 ?? "")
            && GuestQuestion2Box.Text == (_event.AiPortraitGuestQuestion2 ?? "")
            && GuestQuestion3Box.Text == (_event.AiPortraitGuestQuestion3 ?? ""))
            return;

        _event.AiPortraitGuestQuestion1 = GuestQuestion1Box.Text;
        _event.AiPortraitGuestQuestion2 = GuestQuestion2Box.Text;
        _event.AiPortraitGuestQuestion3 = GuestQuestion3Box.Text;
        _onChanged();
    }

    private async void UploadReferenceButton_Click(object sender, RoutedEventArgs e)
    {
        var slot = (string)((FrameworkElement)sender).Tag;
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog() != true) return;

        try
        {
            await _referenceImages.UploadAsync(_event.Id, slot, dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't upload the image: " + ex.Message, "AI Portrait Settings");
            return;
        }
        SetReferenceFlag(slot, true);
    }

    private async void RemoveReferenceButton_Click(object sender, RoutedEventArgs e)
    {
        var slot = (string)((FrameworkElement)sender).Tag;
        // Best-effort on the server; the local copy is removed either way.
        await _referenceImages.DeleteAsync(_event.Id, slot);
        SetReferenceFlag(slot, false);
    }

    // The slot names are the ones the capture station downloads for a locked theme.
    private void SetReferenceFlag(string slot, bool isSet)
    {
        switch (slot)
        {
            case AiPortraitReferenceImageService.SlotSubject: _event.AiPortraitReferenceSubjectSet = isSet; break;
            case AiPortraitReferenceImageService.SlotScene: _event.AiPortraitReferenceSceneSet = isSet; break;
            case AiPortraitReferenceImageService.SlotStyle: _event.AiPortraitReferenceStyleSet = isSet; break;
            case AiPortraitReferenceImageService.SlotLogo: _event.AiPortraitReferenceLogoSet = isSet; break;
        }
        RefreshReferenceRows();
        _onChanged();
    }

    private void RefreshReferenceRows()
    {
        ReferenceSubjectText.Text = _event.AiPortraitReferenceSubjectSet ? "Uploaded" : "Not set";
        ReferenceSceneText.Text = _event.AiPortraitReferenceSceneSet ? "Uploaded" : "Not set";
        ReferenceStyleText.Text = _event.AiPortraitReferenceStyleSet ? "Uploaded" : "Not set";
        ReferenceLogoText.Text = _event.AiPortraitReferenceLogoSet ? "Uploaded" : "Not set";
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        SaveGuestQuestions();
        base.OnClosed(e);
    }
}
