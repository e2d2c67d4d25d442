/*
 * Computes pixel rectangles for a ring icon and a button inside a container. Offsets are fractions
 * of the container size measured from its center, and scales multiply the base sizes.
 */
namespace PhotoBoothClient.Services;

public static class LivePreviewOverlayLayout
{
    // Pixels by which the button overlaps the bottom edge of the ring by default.
    private const double DefaultButtonOverlap = 2.0;

    public readonly record struct ElementRect(double Left, double Top, double Width, double Height);

    public static (ElementRect ring, ElementRect button) Compute(
        double containerWidth, double containerHeight,
        double baseIconSize, double baseButtonWidth, double baseButtonHeight,
        double iconOffsetX, double iconOffsetY, double iconScale,
        double buttonOffsetX, double buttonOffsetY, double buttonScale)
    {
        var centerX = containerWidth / 2.0;
        var centerY = containerHeight / 2.0;

        // Clamped to at least 1 pixel, so a zero or negative scale still yields a drawable
        // rectangle.
        var iconSize = Math.Max(1.0, baseIconSize * iconScale);
        var iconCenterX = centerX + iconOffsetX * containerWidth;
        var iconCenterY = centerY + iconOffsetY * containerHeight;
        var ring = new ElementRect(
            iconCenterX - iconSize / 2.0,
            iconCenterY - iconSize / 2.0,
            iconSize,
            iconSize);

        var buttonWidth = Math.Max(1.0, baseButtonWidth * buttonScale);
        var buttonHeight = Math.Max(1.0, baseButtonHeight * buttonScale);

        // By default the button sits just below the unscaled ring, overlapping its bottom edge slightly.
        var defaultButtonCenterY = centerY + baseIconSize / 2.0 + buttonHeight / 2.0 - DefaultButtonOverlap;
        var buttonCenterX = centerX + buttonOffsetX * containerWidth;
        // The default Y uses the unscaled icon size, so scaling or moving the ring leaves the
        // button in place. For example, with an 800-high container, a 200 icon, a 60-high button
        // and zero offsets: center 400+100+30−2 = 528, top 498.
        var buttonCenterY = defaultButtonCenterY + buttonOffsetY * containerHeight;
        var button = new ElementRect(
            buttonCenterX - buttonWidth / 2.0,
            buttonCenterY - buttonHeight / 2.0,
            buttonWidth,
            buttonHeight);

        return (ring, button);
    }
}
