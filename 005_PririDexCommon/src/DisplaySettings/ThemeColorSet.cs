/*
 * Sealed record naming a theme and holding eight primary-related color strings plus a UsedFallback
 * flag; equality compares all ten values.
 */
namespace PririDex.Common.DisplaySettings;

public sealed record ThemeColorSet(
    string Theme,
    string Primary,
    string OnPrimary,
    string PrimaryHover,
    string OnPrimaryHover,
    string PrimaryActive,
    string OnPrimaryActive,
    string PrimaryOnSurface,
    string PrimaryIndicator,
    bool UsedFallback);
