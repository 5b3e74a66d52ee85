namespace PririDex.ClientMaui
{
    /// <summary>
    /// Picks the DSN the client reports to: an override from SELTAVAN_SENTRY_DSN_OVERRIDE when it is
    /// an absolute http(s) address, otherwise the built-in DSN. Dev mode has no DSN of its own; it
    /// only changes whether the built-in DSN is registered (SentryExportPolicy).
    /// </summary>
    internal static class SentryDsnResolver
    {
        internal static string Resolve(string builtInDsn, bool devMode, string? overrideDsn)
        {
            if (!string.IsNullOrWhiteSpace(overrideDsn)
                && Uri.TryCreate(overrideDsn.Trim(), UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return overrideDsn.Trim();
            }

            return builtInDsn;
        }
    }
}
