/*
 * Immutable value pairing a color string with a UsedFallback flag; equality compares both.
 */
namespace PririDex.Common.DisplaySettings;

public readonly record struct AdjustedColor(string Color, bool UsedFallback);
