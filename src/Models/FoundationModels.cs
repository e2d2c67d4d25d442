using System.Collections.Generic;
using System.Linq;

namespace PhotoBoothClient.Models;

public class PhotoTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "General";
    public string? FrameTypeId { get; set; }
    public string ThumbnailPath { get; set; } = "";
    public string OverlayPngPath { get; set; } = "";
    public string BackgroundPngPath { get; set; } = "";
    public int CanvasWidth { get; set; } = 1200;
    public int CanvasHeight { get; set; } = 1800;
    public string? ImportedOverlayFileName { get; set; }
    public List<PhotoSlot> Slots { get; set; } = new();
    public List<DesignElement> DesignElements { get; set; } = new();
    public string BackgroundColorHex { get; set; } = "#2D2D44";
    public string? BackgroundColorHex2 { get; set; }
    /// <summary>
    /// Composite Z-order of slots and design elements, referenced by each
    /// <see cref="LayerOrderEntry"/>'s <c>Kind</c>+<c>Id</c>.
    /// </summary>
    public List<LayerOrderEntry> LayerOrder { get; set; } = new();
    public List<RenderStep> RenderPlan { get; set; } = new();
    public string? BackgroundImageFileName { get; set; }
    public string? BackgroundVideoFileName { get; set; }

    /// <summary>
    /// Reconciles <see cref="LayerOrder"/> with <see cref="DesignElements"/>
    /// and <see cref="Slots"/>:
    /// (1) drops entries that reference missing children or an unknown kind,
    /// (2) builds a default order when none is left, or otherwise appends any
    ///     children missing from the order.
    /// </summary>
    public void EnsureLayerOrderSynced()
    {
        // Ids are compared as plain strings, so duplicate child ids collapse into one set entry
        // and only one of them is ever appended to the order.
        var elementIds = DesignElements.Select(e => e.Id).ToHashSet();
        var slotIds = Slots.Select(s => s.Id).ToHashSet();

        // Runs before the empty check, so an order whose entries are all stale falls through to
        // the default rebuild below.
        LayerOrder.RemoveAll(entry => entry.Kind switch
        {
            "element" => !elementIds.Contains(entry.Id),
            "slot" => !slotIds.Contains(entry.Id),
            _ => true,
        });

        // With no children at all the order stays empty and the method returns without adding
        // anything.
        if (LayerOrder.Count == 0)
        {
            // No persisted ordering: IsBackground children first,
            // then the remaining children, each in sub-list order.
            if (DesignElements.Count > 0 || Slots.Count > 0)
            {
                foreach (var element in DesignElements.Where(e => e.IsBackground))
                    LayerOrder.Add(new LayerOrderEntry { Kind = "element", Id = element.Id });
                foreach (var slot in Slots.Where(s => s.IsBackground))
                    LayerOrder.Add(new LayerOrderEntry { Kind = "slot", Id = slot.Id });
                foreach (var element in DesignElements.Where(e => !e.IsBackground))
                    LayerOrder.Add(new LayerOrderEntry { Kind = "element", Id = element.Id });
                foreach (var slot in Slots.Where(s => !s.IsBackground))
                    LayerOrder.Add(new LayerOrderEntry { Kind = "slot", Id = slot.Id });
            }
            return;
        }

        // Children not yet in the persisted order get appended at the end.
        var seen = LayerOrder.Select(e => (e.Kind, e.Id)).ToHashSet();
        // Appended elements end up above existing entries, and slots after elements, keeping each
        // sub-list's own order.
        foreach (var element in DesignElements)
            if (!seen.Contains(("element", element.Id)))
                LayerOrder.Add(new LayerOrderEntry { Kind = "element", Id = element.Id });
        foreach (var slot in Slots)
            if (!seen.Contains(("slot", slot.Id)))
                LayerOrder.Add(new LayerOrderEntry { Kind = "slot", Id = slot.Id });
    }
}

public class LayerOrderEntry
{
    /// <summary>"element" or "slot" — discriminator for the lookup table.</summary>
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
}

public class RenderStep
{
    public string Kind { get; set; } = "";
    public string? ImageFile { get; set; }
    public string? SlotId { get; set; }
}

public class PhotoSlot : IResizableRect
{
    /// <summary>
    /// A fresh id per instance, so two slots never share an id unless one is assigned explicitly.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double RotationDegrees { get; set; }
    public int PhotoNumber { get; set; } = 1;
    public string ColorHex { get; set; } = "#4C6EF5";
    public bool UseCutout { get; set; }
    public bool IsVisible { get; set; } = true;
    public string? CustomName { get; set; }
    /// <summary>
    /// Defaults to true, so a new slot sorts into the background group when a default layer order
    /// is built.
    /// </summary>
    public bool IsBackground { get; set; } = true;
    public bool IsLocked { get; set; } = false;
}

public static class PhotoSlotNumbering
{
    /// <summary>
    /// Fixed theme order: slot at index i gets palette entry i mod Length.
    /// </summary>
    public static readonly string[] ColorPalette =
        { "#FF6B6B", "#82C91E", "#4C6EF5", "#FFA94D", "#BE4BDB", "#20C997" };

    /// <summary>
    /// Reassigns sequential numbers and theme colors in <paramref name="template"/>.Slots order
    /// only when every slot shares an identical <see cref="PhotoSlot.PhotoNumber"/>.
    /// </summary>
    public static void EnsureNumbered(PhotoTemplate template)
    {
        // Zero or one slot needs no renumbering, and a single slot keeps its number and color.
        if (template.Slots.Count <= 1)
        {
            return;
        }

        var uniqueNumbers = template.Slots.Select(s => s.PhotoNumber).Distinct().Count();
        // Any distinct numbering counts as deliberate and is left untouched; only all-equal
        // numbers trigger the reset.
        if (uniqueNumbers > 1)
        {
            return;
        }

        for (int i = 0; i < template.Slots.Count; i++)
        {
            // Numbers are 1-based: with three slots that all say 1, they become 1, 2 and 3.
            template.Slots[i].PhotoNumber = i + 1;
            // Wraps past six slots, so slot index 6 reuses the first palette color.
            template.Slots[i].ColorHex = ColorPalette[i % ColorPalette.Length];
        }
    }
}

public class Tenant
{
    public string TenantId { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string? LogoUrl { get; set; }
    public string PrimaryColorHex { get; set; } = "#2D2D44";
    public string AccentColorHex { get; set; } = "#E94560";
    public string SubscriptionStatus { get; set; } = "trial";
    /// <summary>
    /// Defaults to DateTime.MinValue, so a tenant whose expiry is never set fails
    /// IsSubscriptionValid even while active or trial.
    /// </summary>
    public System.DateTime SubscriptionExpiresUtc { get; set; }
    public string? PlanCadence { get; set; }
    public int MaxTemplates { get; set; } = 5;
    public bool AllowCustomTemplates { get; set; } = true;
    public bool AllowCloudGallery { get; set; } = true;
    public bool AllowWelcomeScreen { get; set; } = true;
    public bool AllowOnlineSharingStation { get; set; } = true;
    public bool AllowVirtualBackground { get; set; } = true;
    public bool AllowEventReports { get; set; } = true;
    public bool AllowAiBackgroundGeneration { get; set; }
    public int AiBackgroundMonthlyLimit { get; set; }
    public int AiBackgroundGenerationsUsed { get; set; }

    public bool AllowAiPortraitGeneration { get; set; }
    public int AiPortraitMonthlyLimit { get; set; }
    public int AiPortraitGenerationsUsed { get; set; }

    public decimal AiCreditBalancePhp { get; set; }

    // IsSubscriptionValid: true when status is "active" or "trial" AND SubscriptionExpiresUtc > now.
    // CanLogin: true when status is "active", "trial", or "expired".
    public bool IsSubscriptionValid
        => SubscriptionStatus is "active" or "trial"
           && System.DateTime.UtcNow < SubscriptionExpiresUtc;

    /// <summary>
    /// An expired tenant can still log in but fails IsSubscriptionValid; any other status blocks
    /// both.
    /// </summary>
    public bool CanLogin
        => SubscriptionStatus is "active" or "trial" or "expired";

    public string? RestrictionMessage { get; set; }
}
