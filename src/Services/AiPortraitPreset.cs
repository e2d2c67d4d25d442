/*
 * Holds one AI portrait preset's category, label and text, and locates its preview image.
 */
namespace PhotoBoothClient.Services;

public record AiPortraitPreset(
    string Category,
    string DisplayName,
    string Text,
    string PreviewFileName)
{
    /// <summary>
    /// An absolute PreviewFileName makes Path.Combine ignore the previews root.
    /// </summary>
    public string PreviewPath => System.IO.Path.Combine(AppPaths.AiPortraitPreviewsRoot, PreviewFileName);
}
