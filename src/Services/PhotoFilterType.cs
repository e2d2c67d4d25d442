/*
 * Names the selectable photo filters; Original is first, so it is the enum's default value.
 */
namespace PhotoBoothClient.Services;

public enum PhotoFilterType
{
    Original,
    Glam,
    BlackAndWhite,
    Noir,
    Sepia,
    Fade,
    Warm,
    Vivid,
    Cool,
    Soft,
    Vintage,
    SoftWarmGlow,
    VintageNoir,
    MutedWarmTone
}
