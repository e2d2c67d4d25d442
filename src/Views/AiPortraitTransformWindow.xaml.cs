/*
 * Shows a WPF window that turns a captured photo into an AI portrait and reports the outcome
 * through the accept and cancel callbacks. With a locked theme, the style pickers are hidden. On
 * load, the window either asks the theme's questions or generates straight from the theme prompt,
 * folding any answers into the prompt and reusing one downloaded set of reference images. Without
 * a locked theme, the user picks a portrait style, an art style or both in a browser dialog, and
 * Generate builds a prompt from them. Every run goes through GenerateAsync, which records the
 * result file; Accept hands that file on, while Try Again, Cancel or closing without accepting
 * deletes it.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Services;

namespace PhotoBoothClient.Views;

/// <summary>
/// Carries a fixed theme: its prompt, up to three optional guest questions, and four flags that
/// tell ResolveReferenceImagesAsync which reference slots (subject, scene, style, logo) to fetch
/// for EventId.
/// </summary>
public record AiPortraitLockedTheme(
    string EventId,
    string DisplayName,
    string Prompt,
    string Question1,
    string Question2,
    string Question3,
    bool ReferenceSubjectSet,
    bool ReferenceSceneSet,
    bool ReferenceStyleSet,
    bool ReferenceLogoSet);

public partial class AiPortraitTransformWindow : Window
{
    private readonly AuthService _authService;
    private readonly string _sourceImagePath;
    private readonly AiPortraitGenerationService _aiGeneration;
    private readonly AiPortraitReferenceImageService _referenceImages;
    private readonly Action<string> _onAccepted;
    private readonly Action _onCancel;
    private readonly AiPortraitLockedTheme? _lockedTheme;
    /// <summary>
    /// Path of the generated image currently previewed but not yet accepted. When non-null, a file
    /// exists that this window deletes unless it is accepted, and CloseIfLockedWithNothingToShow
    /// uses it to tell whether any preview exists.
    /// </summary>
    private string? _pendingResultPath;
    /// <summary>
    /// Stays null until the guest presses Continue; after that, Try Again reuses it instead of the
    /// raw theme prompt.
    /// </summary>
    private string? _personalizedPrompt;
    /// <summary>
    /// Per-window cache, so every generation in this window sends the same reference set.
    /// </summary>
    private Dictionary<string, string>? _resolvedReferenceImages;
    /// <summary>
    /// Set just before Close in AcceptButton_Click, so that OnClosed keeps the accepted file
    /// instead of deleting it.
    /// </summary>
    private bool _accepted;
    /// <summary>
    /// Replaced on each GenerateAsync call and cancelled in OnClosed, so only the latest run is
    /// cancelled.
    /// </summary>
    private CancellationTokenSource? _generationCts;
    /// <summary>
    /// Checked after each awaited generation so that nothing touches the UI of a window that has
    /// already closed.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// A null _portraitText means no portrait style is chosen. _portraitIsCustom is true when the
    /// browser returned text without a matched preset.
    /// </summary>
    private AiPortraitPreset? _portraitMatchedPreset;
    private string? _portraitDisplayName;
    private string? _portraitText;
    private bool _portraitIsCustom;

    /// <summary>
    /// Holds the art style choice. Unlike the portrait fields there is no custom flag: a custom art
    /// style is inferred from _artMatchedPreset being null.
    /// </summary>
    private AiPortraitPreset? _artMatchedPreset;
    private string? _artDisplayName;
    private string? _artText;

    public AiPortraitTransformWindow(
        AuthService authService,
        string sourceImagePath,
        Action<string> onAccepted,
        Action onCancel,
        AiPortraitLockedTheme? lockedTheme = null)
    {
        InitializeComponent();

        _authService = authService;
        _sourceImagePath = sourceImagePath;
        _aiGeneration = new AiPortraitGenerationService(authService);
        _referenceImages = new AiPortraitReferenceImageService(authService);
        _onAccepted = onAccepted;
        _onCancel = onCancel;
        _lockedTheme = lockedTheme;

        BrandingHelper.Apply(_authService.CurrentTenant, Resources, BrandNameText, BrandLogo);

        // Without a locked theme, nothing runs here and the window waits for the Generate button.
        if (_lockedTheme is { } locked)
        {
            // Guest mode: the pack's theme is fixed. Skip both pickers entirely.
            PickerPanel.Visibility = Visibility.Collapsed;
            TryAgainButton.Content = "↺  Try Again";

            // Deferred to Loaded so the question panel and status text change only once the window
            // is shown.
            Loaded += async (_, _) => await ShowGuestQuestionsOrGenerateAsync(locked);
        }
    }

    /// <summary>
    /// In guest mode, show the pack's questions first (if any are set) instead of
    /// generating with an unpersonalized prompt. Once the guest answers (or if the
    /// pack has no questions), the prompt is re-resolved with the answers' tokens
    /// substituted and generation runs. Reference images are resolved first (cached
    /// per window), so every Try Again reuses the same reference set.
    /// </summary>
    private async Task ShowGuestQuestionsOrGenerateAsync(AiPortraitLockedTheme theme)
    {
        // One non-blank question is enough to show the question panel.
        var hasQuestions =
            !string.IsNullOrWhiteSpace(theme.Question1) ||
            !string.IsNullOrWhiteSpace(theme.Question2) ||
            !string.IsNullOrWhiteSpace(theme.Question3);

        // Shows the questions only while no personalized prompt exists; returning here leaves
        // generation to the Continue button.
        if (hasQuestions && _personalizedPrompt == null)
        {
            SetQuestionRow(GuestQuestion1Label, GuestQuestion1AnswerBox, theme.Question1);
            SetQuestionRow(GuestQuestion2Label, GuestQuestion2AnswerBox, theme.Question2);
            SetQuestionRow(GuestQuestion3Label, GuestQuestion3AnswerBox, theme.Question3);
            GuestQuestionsPanel.Visibility = Visibility.Visible;
            return;
        }

        // A theme with no questions generates with its prompt as stored.
        var references = await ResolveReferenceImagesAsync(theme);
        await GenerateAsync(_personalizedPrompt ?? theme.Prompt, theme.DisplayName, references);
    }

    /// <summary>
    /// Downloads the pack's reference images (if any slots are set), caching the result
    /// in <see cref="_resolvedReferenceImages"/>. Returns an empty map (not null) when the
    /// pack has no references, so every generate call site is airtight by default.
    /// </summary>
    private async Task<Dictionary<string, string>> ResolveReferenceImagesAsync(AiPortraitLockedTheme theme)
    {
        // Returns the first result even if some slots failed to download. Those slots simply stay
        // absent for the rest of this window.
        if (_resolvedReferenceImages != null) return _resolvedReferenceImages;

        var references = new Dictionary<string, string>();

        // Slots are fetched one after another in a fixed order. An unset flag or a null path from
        // the service leaves that slot out of the map instead of failing the whole resolve.
        async Task RetrieveAsync(bool isSet, string slot)
        {
            if (!isSet) return;

            var local = await _referenceImages.DownloadIfMissingAsync(theme.EventId, slot);
            if (local != null) references[slot] = local;
        }

        await RetrieveAsync(theme.ReferenceSubjectSet, "subject");
        await RetrieveAsync(theme.ReferenceSceneSet, "scene");
        await RetrieveAsync(theme.ReferenceStyleSet, "style");
        await RetrieveAsync(theme.ReferenceLogoSet, "logo");

        _resolvedReferenceImages = references;
        return references;
    }

    private static void SetQuestionRow(System.Windows.Controls.TextBlock label, System.Windows.Controls.TextBox answerBox, string? question)
    {
        // A null or whitespace-only question, such as "   ", hides both the label and its answer
        // box. The box is cleared each time so an earlier answer does not carry over.
        var show = !string.IsNullOrWhiteSpace(question);
        label.Text = question ?? "";
        label.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        answerBox.Text = "";
        answerBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void GuestQuestionsContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lockedTheme is not { } theme)
            return;

        // Order matters: index 0 becomes @answer1, index 1 @answer2, and so on.
        var answers = new[] { GuestQuestion1AnswerBox.Text, GuestQuestion2AnswerBox.Text, GuestQuestion3AnswerBox.Text };
        // Stored in the field so that Try Again regenerates with the same answers without asking
        // again.
        _personalizedPrompt = ApplyGuestAnswers(theme.Prompt, answers);
        GuestQuestionsPanel.Visibility = Visibility.Collapsed;

        var references = await ResolveReferenceImagesAsync(theme);
        await GenerateAsync(_personalizedPrompt, theme.DisplayName, references);
    }

    /// <summary>
    /// Substitutes @answer1–@answer3 tokens in the prompt with the guest's wording. Any
    /// answer the prompt doesn't explicitly reference gets naturally appended after the
    /// full prompt instead, so a pack that defines no personalization tokens still uses
    /// the answer. An empty answer leaves the token untouched (nothing useful to say).
    /// </summary>
    private static string ApplyGuestAnswers(string prompt, IReadOnlyList<string?> answers)
    {
        // Worked example: the prompt "A knight named @answer1" with answers ["Sam", "", "dragons"]
        // skips the blank second answer. The result is "A knight named Sam" followed by the
        // personalize sentence ending in "dragons.", because no @answer3 token appears in the
        // prompt.
        var result = prompt;
        var unreferencedAnswers = new List<string>();

        for (var i = 0; i < answers.Count; i++)
        {
            // Answers are trimmed before they are used, so padding never reaches the prompt.
            var answer = answers[i]?.Trim();
            if (string.IsNullOrWhiteSpace(answer))
                continue;

            // Tokens are numbered from 1, so the loop index is offset by one.
            var token = $"@answer{i + 1}";
            // The check and the replacement both ignore case, so "@Answer1" in a pack prompt is
            // filled as well. Regex.Escape keeps the token literal, and the evaluator inserts the
            // answer as plain text, so a "$" in guest text is kept as typed.
            if (result.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                result = Regex.Replace(
                    result,
                    Regex.Escape(token),
                    _ => answer,
                    RegexOptions.IgnoreCase);
            }
            else
            {
                unreferencedAnswers.Add(answer);
            }
        }

        // Unreferenced answers are joined with commas into one trailing sentence, in question
        // order.
        if (unreferencedAnswers.Count > 0)
            result += " Personalize naturally using these guest-provided details where it makes sense: " + string.Join(", ", unreferencedAnswers) + ".";

        return result;
    }

    private void ChoosePortraitStyleButton_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the browser closes. The selection arrives only through
        // onSelected, whose fourth argument is ignored here, and removal is turned off, so
        // onRemoved has nothing to do.
        var browser = new AiPortraitStyleBrowserWindow(
            _authService,
            title: "Choose a Portrait Style",
            subtitle: "Pick an archetype, or go Custom.",
            PhotoBoothClient.Services.AiPortraitPresets.PortraitStyleCategories,
            PhotoBoothClient.Services.AiPortraitPresets.PortraitStylePresets,
            includeCustom: true,
            onSelected: (matched, name, text, _) =>
            {
                _portraitMatchedPreset = matched;
                _portraitDisplayName = name;
                _portraitText = text;
                // A null matched preset means the user typed custom text, which later selects the
                // custom prompt builder.
                _portraitIsCustom = matched == null;
                RefreshPortraitRow();
            },
            onRemoved: () => { },
            includeRemove: false,
            reinforceReferenceOnCustom: false,
            customPreamble: "Match the attached reference photo's scene, subject, and styling as closely as possible.")
        {
            Owner = this
        };

        browser.ShowDialog();
    }

    private void ClearPortraitStyleButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing resets every portrait field, including the custom flag, so a later art-only
        // choice is not treated as a custom portrait.
        _portraitMatchedPreset = null;
        _portraitDisplayName = null;
        _portraitText = null;
        _portraitIsCustom = false;
        RefreshPortraitRow();
    }

    private void RefreshPortraitRow()
    {
        if (_portraitText == null)
        {
            PortraitStyleText.Text = "Not chosen yet";
            PortraitThumbnail.Visibility = Visibility.Collapsed;
            ClearPortraitStyleButton.Visibility = Visibility.Collapsed;
            return;
        }

        // A custom entry named "Pirate" shows as "Custom: Pirate"; a preset shows its plain name.
        PortraitStyleText.Text = _portraitIsCustom ? $"Custom: {_portraitDisplayName}" : _portraitDisplayName;
        if (_portraitMatchedPreset != null)
        {
            // A thumbnail exists only for a matched preset. Custom text has no preview image, so
            // the image is hidden.
            PortraitThumbnail.Source = ThumbnailLoader.Load(_portraitMatchedPreset.PreviewPath);
            PortraitThumbnail.Visibility = Visibility.Visible;
        }
        else
        {
            PortraitThumbnail.Visibility = Visibility.Collapsed;
        }

        ClearPortraitStyleButton.Visibility = Visibility.Visible;
    }

    private void ChooseArtStyleButton_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors the portrait picker but uses the art style catalogs and keeps no custom flag.
        var browser = new AiPortraitStyleBrowserWindow(
            _authService,
            title: "Choose an Art Style",
            subtitle: "Pick a rendering treatment, or go Custom.",
            PhotoBoothClient.Services.AiPortraitPresets.ArtStyleCategories,
            PhotoBoothClient.Services.AiPortraitPresets.ArtStylePresets,
            includeCustom: true,
            onSelected: (matched, name, text, _) =>
            {
                _artMatchedPreset = matched;
                _artDisplayName = name;
                _artText = text;
                RefreshArtRow();
            },
            onRemoved: () => { },
            includeRemove: false,
            reinforceReferenceOnCustom: false,
            customPreamble: "Match the attached reference photo's scene, subject, and styling as closely as possible.")
        {
            Owner = this
        };

        browser.ShowDialog();
    }

    private void ClearArtStyleButton_Click(object sender, RoutedEventArgs e)
    {
        _artMatchedPreset = null;
        _artDisplayName = null;
        _artText = null;
        RefreshArtRow();
    }

    private void RefreshArtRow()
    {
        if (_artText == null)
        {
            ArtStyleText.Text = "None";
            ArtThumbnail.Visibility = Visibility.Collapsed;
            ClearArtStyleButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Custom is inferred here from the missing preset rather than from a stored flag.
        ArtStyleText.Text = _artMatchedPreset == null ? $"Custom: {_artDisplayName}" : _artDisplayName;
        if (_artMatchedPreset != null)
        {
            ArtThumbnail.Source = ThumbnailLoader.Load(_artMatchedPreset.PreviewPath);
            ArtThumbnail.Visibility = Visibility.Visible;
        }
        else
        {
            ArtThumbnail.Visibility = Visibility.Collapsed;
        }

        ClearArtStyleButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Used only outside guest mode. In guest mode the result panel has its own
    /// "Try Again" path that calls into the locked-theme flow.
    /// </summary>
    private async void GenerateButton_Click(object sender, RoutedEventArgs e)
    {
        // At least one style must be chosen. Either may be null on its own, and both builders
        // below receive the possibly null art text.
        if (_portraitText == null && _artText == null)
        {
            MessageBox.Show("Choose a Portrait Style and/or an Art Style first.", "MELROVEL Booth");
            return;
        }

        // The custom builder is used only when a custom portrait text exists; every other
        // combination goes through BuildPrompt.
        var prompt = _portraitIsCustom && _portraitText != null
            ? PhotoBoothClient.Services.AiPortraitPresets.BuildCustomPortraitPrompt(_portraitText, _artText)
            : PhotoBoothClient.Services.AiPortraitPresets.BuildPrompt(_portraitText, _artText);

        // Worked example: "Viking" and "Watercolor" give "Viking + Watercolor"; "Watercolor" alone
        // gives just that name; no names gives null, which selects the generic status message.
        var displayName = _portraitDisplayName == null && _artDisplayName == null
            ? null
            : _portraitDisplayName == null
                ? _artDisplayName
                : _artDisplayName == null
                    ? _portraitDisplayName
                    : $"{_portraitDisplayName} + {_artDisplayName}";

        // Picker mode sends no reference images; only the locked-theme paths pass them.
        await GenerateAsync(prompt, displayName);
    }

    private async Task GenerateAsync(
        string prompt,
        string? displayName = null,
        IReadOnlyDictionary<string, string>? referenceImagePaths = null)
    {
        // The previous source is disposed before a new one is created, so OnClosed always cancels
        // the run in progress.
        _generationCts?.Dispose();
        _generationCts = new CancellationTokenSource();
        var cancellationToken = _generationCts.Token;

        // Disabling the picker during the run stops a second generation from starting on top of
        // this one.
        PickerPanel.IsEnabled = false;
        StatusText.Text = displayName != null
            ? $"Generating your {displayName} portrait... this can take up to two minutes."
            : "Transforming your photo... this can take up to two minutes.";
        StatusText.Visibility = Visibility.Visible;

        try
        {
            var result = await _aiGeneration.GenerateAsync(_sourceImagePath, prompt, referenceImagePaths, cancellationToken);

            // The window can close while the request is awaited; if it has, the result is not
            // shown.
            if (_isClosed)
                return;

            // Recording the path enables Accept and makes the file subject to deletion on Try
            // Again, Cancel or close.
            _pendingResultPath = result.ImagePath;
            ResultImage.Source = ThumbnailLoader.Load(result.ImagePath);
            PickerPanel.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            // Window closed mid-generation — nothing to show.
        }
        catch (AiPortraitGenerationException ex)
        {
            if (_isClosed)
                return;

            MessageBox.Show(ex.Message, "AI Portrait Transformation");
            // In guest mode, a failure with no preview closes the window through the cancel
            // callback. In picker mode the window stays open so the user can choose again.
            CloseIfLockedWithNothingToShow();
        }
        catch (Exception ex)
        {
            if (_isClosed)
                return;

            MessageBox.Show("Something went wrong showing the result: " + ex.Message, "AI Portrait Transformation");
            CloseIfLockedWithNothingToShow();
        }
        finally
        {
            // Restores the status text and picker after success or failure, unless the window has
            // already closed.
            if (!_isClosed)
            {
                StatusText.Visibility = Visibility.Collapsed;
                PickerPanel.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// In guest mode there's no picker to fall back to — if generation gave up without
    /// ever producing a preview, close rather than leave a window with nothing in it.
    /// </summary>
    private void CloseIfLockedWithNothingToShow()
    {
        // Both conditions must hold: picker mode always has the picker to fall back to, and an
        // existing preview still gives the guest something to accept.
        if (_lockedTheme != null && _pendingResultPath == null)
        {
            _onCancel();
            Close();
        }
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingResultPath == null)
            return;

        // The flag is set before Close because Close runs OnClosed, which would otherwise delete
        // the accepted file.
        _accepted = true;
        _onAccepted(_pendingResultPath);
        Close();
    }

    private async void TryAgainButton_Click(object sender, RoutedEventArgs e)
    {
        // Discarding the old result first leaves _pendingResultPath null during the new run. A
        // failed guest retry therefore counts as having nothing to show, and the window closes.
        TryDeletePendingResult();
        ResultPanel.Visibility = Visibility.Collapsed;

        if (_lockedTheme is { } theme)
        {
            // Reuses the cached references and the personalized prompt, so a guest retry varies
            // only in the generated output.
            var references = await ResolveReferenceImagesAsync(theme);
            await GenerateAsync(_personalizedPrompt ?? theme.Prompt, theme.DisplayName, references);
        }
        else
        {
            // Picker mode returns to the pickers with the earlier choices still set.
            PickerPanel.Visibility = Visibility.Visible;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // The file is deleted before the cancel callback runs, so no unaccepted result survives a
        // cancel.
        TryDeletePendingResult();
        _onCancel();
        Close();
    }

    /// <summary>
    /// Any delete error is swallowed, and the path is cleared either way, so the same file is never
    /// tried twice.
    /// </summary>
    private void TryDeletePendingResult()
    {
        if (_pendingResultPath == null)
            return;

        try
        {
            File.Delete(_pendingResultPath);
        }
        catch
        {
            // Best-effort cleanup.
        }

        _pendingResultPath = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling so that code still awaiting generation sees the window as closed
        // and leaves the UI alone.
        _isClosed = true;
        _generationCts?.Cancel();

        // An accepted result is kept for the accept callback's owner; anything else still pending
        // is removed.
        if (!_accepted)
            TryDeletePendingResult();

        base.OnClosed(e);
    }
}
