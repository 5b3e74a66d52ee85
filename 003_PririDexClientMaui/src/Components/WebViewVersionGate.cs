/*
 * Decides whether the installed Android System WebView is new enough by reading a major version
 * number, first from the provider package's version name and otherwise from the "Chrome/" token of
 * a user agent, and comparing it with a minimum. Evaluate returns a WebViewGateResult that records
 * the status, the parsed major version, which source supplied it, and the minimum used.
 * ResolveMinimumMajorVersion lets a positive override replace the built-in minimum. The German
 * texts are the message and button captions for the blocked case.
 */
using System.Globalization;

namespace PririDex.ClientMaui.Components
{
    /// <summary>
    /// Source is "package", "userAgent" or "none"; MajorVersion is null only when Status is
    /// Unknown.
    /// </summary>
    public readonly record struct WebViewGateResult(
        WebViewGateStatus Status,
        int? MajorVersion,
        string Source,
        int MinimumMajorVersion);

    internal static class WebViewVersionGate
    {
        public const int MinimumMajorVersion = 122;
        public const string DefaultProviderPackage = "com.google.android.webview";

        public static readonly string BlockedMessage =
            $"Diese App benötigt eine neuere Version von Android System WebView (mindestens Version {MinimumMajorVersion}). " +
            "Bitte aktualisieren Sie Android System WebView im Play Store und starten Sie die App danach neu.";

        public const string OpenStoreButtonText = "Im Play Store öffnen";
        public const string QuitButtonText = "Beenden";

        /// <summary>
        /// Leading whitespace is ignored and only the first digit run counts, e.g. "122.0.6261.64"
        /// gives 122, " 121.1" gives 121, and "beta" gives null.
        /// </summary>
        public static int? ParseMajorFromVersionName(string? versionName)
        {
            if (string.IsNullOrWhiteSpace(versionName))
            {
                return null;
            }

            return ReadLeadingNumber(versionName.AsSpan().TrimStart());
        }

        /// <summary>
        /// Reads the digits right after the first "Chrome/", e.g. "... Chrome/120.0.6099.43 Mobile
        /// ..." gives 120; without the marker the result is null.
        /// </summary>
        public static int? ParseMajorFromUserAgent(string? userAgent)
        {
            if (string.IsNullOrEmpty(userAgent))
            {
                return null;
            }

            const string marker = "Chrome/";
            int markerIndex = userAgent.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }

            return ReadLeadingNumber(userAgent.AsSpan(markerIndex + marker.Length));
        }

        public static WebViewGateResult Evaluate(
            string? providerVersionName,
            string? userAgent,
            int minimumMajorVersion)
        {
            int? major = ParseMajorFromVersionName(providerVersionName);
            // The package version takes precedence; the user agent is consulted only when the
            // version name yields no number.
            string source = "package";

            if (major is null)
            {
                major = ParseMajorFromUserAgent(userAgent);
                source = "userAgent";
            }

            // When neither source can be parsed the status is Unknown, not TooOld, so the caller
            // decides how to treat it.
            if (major is null)
            {
                return new WebViewGateResult(
                    WebViewGateStatus.Unknown,
                    null,
                    "none",
                    minimumMajorVersion);
            }

            // A version equal to the minimum counts as supported: with minimum 122, a major of 122
            // is Supported and 121 is TooOld.
            var status = major.Value < minimumMajorVersion
                ? WebViewGateStatus.TooOld
                : WebViewGateStatus.Supported;

            return new WebViewGateResult(status, major, source, minimumMajorVersion);
        }

        public static int ResolveMinimumMajorVersion(int? testOverride)
        {
            // Null, zero or negative overrides fall back to 122, e.g. an override of 130 gives 130
            // and 0 gives 122.
            return testOverride is > 0
                ? testOverride.Value
                : MinimumMajorVersion;
        }

        private static int? ReadLeadingNumber(ReadOnlySpan<char> text)
        {
            int end = 0;
            // Only ASCII digits 0 to 9 count; the run stops at the first dot, space or other
            // character.
            while (end < text.Length && char.IsAsciiDigit(text[end]))
            {
                end++;
            }

            if (end <= 0)
            {
                return null;
            }

            // NumberStyles.None admits no sign or whitespace, and a digit run too large for int,
            // e.g. "99999999999", fails TryParse and yields null.
            return int.TryParse(
                text[..end],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int value)
                ? value
                : null;
        }
    }
}
