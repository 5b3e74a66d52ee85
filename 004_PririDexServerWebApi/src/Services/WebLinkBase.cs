/*
 * Derives the public origin for report deep links from configuration. It prefers
 * SeltavanConfiguration:PublicBaseUrl and falls back to the SignalR hub URL. The result can be
 * formatted as a command-line argument or checked for non-public use.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PririDex.Server.WebApi.Services {
    public static class WebLinkBase {
        private const string PublicBaseUrlKey = "SeltavanConfiguration:PublicBaseUrl";
        private const string SignalRHubKey = "SeltavanConfiguration:SignalRHub";

        public static string Resolve(IConfiguration configuration) {
            ArgumentNullException.ThrowIfNull(configuration);
            string configuredBaseUrl = configuration[PublicBaseUrlKey];
            bool isConfigured = !String.IsNullOrWhiteSpace(configuredBaseUrl);
            string key = isConfigured ? PublicBaseUrlKey : SignalRHubKey;
            string source = isConfigured ? configuredBaseUrl : configuration[SignalRHubKey];
            // An unusable explicit base URL is a configuration error and throws. An unusable or
            // missing hub URL only yields an empty string.
            if (!Uri.TryCreate(source, UriKind.Absolute, out Uri uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
                    String.IsNullOrWhiteSpace(uri.Host)) {
                if (isConfigured) {
                    throw new InvalidOperationException(
                        $"Configuration '{key}' must contain an absolute HTTP or HTTPS URL.");
                }
                return String.Empty;
            }
            // The explicit base URL must be a bare origin, whereas the hub URL may carry a path.
            // GetLeftPart then drops path, query and fragment, so a hub address on port 5001 with
            // path /hubs/client reduces to its scheme, host and port 5001.
            if (key == PublicBaseUrlKey && (uri.AbsolutePath != "/" ||
                    !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment))) {
                throw new InvalidOperationException(
                    $"Configuration '{PublicBaseUrlKey}' must contain an origin without a path, query, or fragment.");
            }
            return uri.GetLeftPart(UriPartial.Authority);
        }

        public static string CreateClientCoreArgument(IConfiguration configuration) {
            string baseUrl = Resolve(configuration);
            // An empty base yields no argument at all. Otherwise the text starts with a space and
            // puts the URL in quotes.
            return String.IsNullOrEmpty(baseUrl)
                ? String.Empty
                : $" /WEBLINKBASE \"{baseUrl}\"";
        }

        public static void WarnIfNotPublic(ILogger logger, string baseUrl) {
            ArgumentNullException.ThrowIfNull(logger);
            // The Uri constructor throws on an empty or relative string, so the empty result of
            // Resolve must not be passed in here.
            Uri uri = new Uri(baseUrl, UriKind.Absolute);
            if (uri.IsLoopback || uri.Scheme == Uri.UriSchemeHttp) {
                logger.LogWarning(
                    "Report deep links use non-public base {WebLinkBase}. Configure {ConfigurationKey} with the external HTTPS origin for production.",
                    baseUrl, PublicBaseUrlKey);
            }
        }
    }
}
