/*
 * Validates theme names against a fixed swatch list with "auto" as fallback, lets an account
 * choice override the browser's, and checks whether the browser matches.
 */
namespace PririDex.Common.DisplaySettings;

public static class ThemeNames {
    public const string Auto = "auto";

    public static readonly string[] Swatches = {
        "default-main", "default-main-dark",
        "bootstrap-main", "bootstrap-main-dark",
        "material-main", "material-main-dark",
        "fluent-main", "fluent-main-dark",
        "meridian-main", "meridian-main-dark"
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Default-Main" or null normalizes to "auto".
    /// </summary>
    public static string Normalize(string stored) =>
        stored == Auto || Array.IndexOf(Swatches, stored) >= 0 ? stored : Auto;

    /// <summary>
    /// Example: account "  " with browser "material-main" gives "material-main"; both blank gives
    /// "auto".
    /// </summary>
    public static string Resolve(string accountTheme, string browserTheme) =>
        Normalize(string.IsNullOrWhiteSpace(accountTheme) ? browserTheme : accountTheme);

    /// <summary>
    /// With no browser value, only "auto" counts as in sync.
    /// </summary>
    public static bool IsBrowserInSync(string resolvedTheme, string browserTheme) =>
        !string.IsNullOrEmpty(browserTheme)
            ? browserTheme == resolvedTheme
            : resolvedTheme == Auto;
}
