/*
 * Immutable record of a combo's hash, display name, two preview file names and creation time.
 */
namespace PhotoBoothClient.Services;

public record AiPortraitFreeToUseCombo(
    string ComboHash,
    string ComboDisplayName,
    string PortraitPreviewFileName,
    string ArtPreviewFileName,
    DateTime CreatedUtc);
