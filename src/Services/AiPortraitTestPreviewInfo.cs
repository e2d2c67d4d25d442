/*
 * Immutable preview record for an event; either preview file name may be null.
 */
using System.Text.Json;

namespace PhotoBoothClient.Services;

public record AiPortraitTestPreviewInfo(
    string EventId,
    string DisplayName,
    string? PortraitPreviewFileName,
    string? ArtPreviewFileName);
