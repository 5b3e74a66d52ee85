/*
 * Describes a theme's surface colours, primary hover and active OKLCH adjustments, and the
 * selectors those apply to, as immutable records.
 */
namespace PririDex.Common.DisplaySettings;

/// <summary>
/// Being a record struct, shifts with equal parameters compare equal.
/// </summary>
public readonly record struct OklchShift(
    double Offset, double Swing, double Pivot, double Floor, double DeltaC, double DeltaH);

public sealed record ThemeSurfaces(
    string Name,
    bool IsDark,
    string SwatchSha256,
    string AppSurface,
    string Surface,
    string SurfaceAlt,
    string Base,
    string OnAppSurface,
    OklchShift PrimaryHover,
    OklchShift PrimaryActive,
    IReadOnlyList<string> HoverSelectors,
    IReadOnlyList<string> ActiveSelectors,
    IReadOnlyList<string> BorderSelectors)
{
    /// <summary>
    /// Builds a new four-item list on each access, ordered app surface, surface, alternate, base.
    /// </summary>
    public IReadOnlyList<string> Surfaces => [AppSurface, Surface, SurfaceAlt, Base];
}
