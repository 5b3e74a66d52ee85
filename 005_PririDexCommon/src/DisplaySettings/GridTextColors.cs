/*
 * Sealed record holding normal, hover and selected text color strings plus a UsedFallback flag.
 */
namespace PririDex.Common.DisplaySettings;

public sealed record GridTextColors(
    string Normal,
    string Hover,
    string Selected,
    bool UsedFallback);
