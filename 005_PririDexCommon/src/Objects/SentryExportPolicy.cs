/*
 * Decides whether the Sentry SDK should be registered. ShouldRegisterSdk needs four things to
 * hold: Sentry is enabled by the setting or the default, this is not a development run, the
 * opt-out value is not exactly 1, and the application endpoint is not local.
 */
namespace PririDex.Common.Objects
{
    public static class SentryExportPolicy
    {
        public const string EnvironmentVariableName = "SELTAVAN_DISABLE_SENTRY";
        public const string DisabledEnvironmentValue = "1";

        public static bool ShouldRegisterSdk(
            string useSentryValue,
            bool usesSentryByDefault,
            bool isDevelopmentRun,
            string processOptOutValue,
            string applicationEndpoint,
            bool requireValidApplicationEndpoint)
        {
            return IsSentryEnabled(useSentryValue, usesSentryByDefault)
                && !isDevelopmentRun
                && !string.Equals(processOptOutValue, DisabledEnvironmentValue, StringComparison.Ordinal)
                && IsNonLocalApplicationEndpoint(
                    applicationEndpoint,
                    requireValidApplicationEndpoint);
        }

        /// <summary>
        /// A blank setting falls back to the default, whose ToString gives True or False. Any value
        /// starting with T or t enables Sentry, so both true and T count.
        /// </summary>
        private static bool IsSentryEnabled(string useSentryValue, bool usesSentryByDefault)
        {
            string effectiveValue = string.IsNullOrWhiteSpace(useSentryValue)
                ? usesSentryByDefault.ToString()
                : useSentryValue;
            return effectiveValue.StartsWith("T", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNonLocalApplicationEndpoint(
            string applicationEndpoint,
            bool requireValidApplicationEndpoint)
        {
            if (!Uri.TryCreate(applicationEndpoint, UriKind.Absolute, out Uri endpoint)
                || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrWhiteSpace(endpoint.Host))
            {
                return !requireValidApplicationEndpoint;
            }

            return !endpoint.IsLoopback
                && !string.Equals(endpoint.Host.TrimEnd('.'), "localhost", StringComparison.OrdinalIgnoreCase);
        }
    }
}
