/*
 * Immutable record for one history entry; value equality compares all eight fields, including the
 * decimal amount.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoBoothClient.Services;

public record AiPortraitTestGenerationHistoryItem(
    string GenerationId,
    string DisplayName,
    string Prompt,
    string PortraitPreviewFileName,
    string ArtPreviewFileName,
    decimal AmountPhp,
    DateTime CreatedUtc,
    string EventLabel);
