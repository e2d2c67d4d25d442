/*
 * Describes one saved event setup: countdown and timeout lengths, chosen templates and stickers,
 * editing switches, welcome screen, camera rotation, background replacement, live-preview
 * placement and AI portrait options. A new instance gets a fresh GUID string as Id, the name "New
 * Event" and the current UTC time. The one computed member merges the two ways a template can be
 * chosen and is left out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PhotoBoothClient.Models;

/// <summary>
/// A saved event configuration bundle.
/// </summary>
public class BoothEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "New Event";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public int CountdownSeconds { get; set; } = 3;
    public int ResultScreenTimeoutSeconds { get; set; } = 30;
    public string? TemplateId { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Returns the favorites list when it is non-empty. Otherwise it returns a one-item list
    /// holding TemplateId, or an empty list when that is also null. For example, no favorites and
    /// TemplateId "a" give ["a"]. In the first case the result is the stored list itself, so
    /// changing it changes FavoriteTemplateIds.
    /// </summary>
    [JsonIgnore]
    public List<string> ResolvedFavoriteTemplateIds =>
        FavoriteTemplateIds.Count > 0
            ? FavoriteTemplateIds
            : TemplateId is not null ? new List<string> { TemplateId } : new List<string>();
    public List<string> FavoriteTemplateIds { get; set; } = new();
    public bool PhotoEditingEnabled { get; set; } = true;
    public List<string> FavoriteStickerIds { get; set; } = new();
    public bool StickerEditingEnabled { get; set; } = true;
    public bool StandbyScreenEnabled { get; set; }
    public string? WelcomeScreenId { get; set; }
    public bool ShowLiveTemplateGuideLines { get; set; } = true;
    public int CameraRotationDegrees { get; set; }
    public bool VirtualBackgroundEnabled { get; set; }
    public string? VirtualBackgroundId { get; set; }
    public bool ChromaKeyEnabled { get; set; }
    public ChromaKeyColor ChromaKeyColor { get; set; }
    public bool UseLivePreviewTemplate { get; set; }
    public string? LivePreviewIconPath { get; set; }
    /// <summary>
    /// Scale factors default to 1.0, so a new event draws the icon and button at unchanged size.
    /// Offsets start at zero.
    /// </summary>
    public double LivePreviewIconScale { get; set; } = 1.0;
    public double LivePreviewIconOffsetX { get; set; }
    public double LivePreviewIconOffsetY { get; set; }
    public double LivePreviewButtonScale { get; set; } = 1.0;
    public double LivePreviewButtonOffsetX { get; set; }
    public double LivePreviewButtonOffsetY { get; set; }

    public bool AiPortraitThemeLockEnabled { get; set; }
    public string? AiPortraitThemeLockDisplayName { get; set; }
    public string? AiPortraitThemeLockPrompt { get; set; }
    public string? AiPortraitThemeLockPortraitPreviewFileName { get; set; }
    public string? AiPortraitThemeLockArtPreviewFileName { get; set; }

    public string? AiPortraitGuestQuestion1 { get; set; }
    public string? AiPortraitGuestQuestion2 { get; set; }
    public string? AiPortraitGuestQuestion3 { get; set; }

    public bool AiPortraitReferenceSubjectSet { get; set; }
    public bool AiPortraitReferenceSceneSet { get; set; }
    public bool AiPortraitReferenceStyleSet { get; set; }
    public bool AiPortraitReferenceLogoSet { get; set; }

    public AiPortraitStyleRule? AiPortraitStyleRule { get; set; }
    public AiPortraitDeliveryRule? AiPortraitDeliveryRule { get; set; }
    public bool AiPortraitAutoGenerateEnabled { get; set; }
}
