/*
 * Builds the forwarded-headers options used at startup. They honour X-Forwarded-For, -Host and
 * -Proto with a forward limit of 2. Only the IPv4 and IPv6 loopback addresses and each parseable
 * address listed under the configured key are trusted as proxies. A bad entry logs a warning and
 * is skipped instead of stopping startup.
 */
#nullable enable

using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Resolves the trusted-proxy list at startup.
/// </summary>
internal static class KnownProxyConfiguration
{
    private const string KnownProxiesKey = "Routing:KnownProxies";

    /// <summary>
    /// Trusts loopback plus every <c>Routing:KnownProxies</c> entry that parses
    /// as an IP address; entries that do not parse are logged and skipped.
    /// </summary>
    internal static ForwardedHeadersOptions Create(
        IConfiguration configuration,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);

        ForwardedHeadersOptions options = new()
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor
                | ForwardedHeaders.XForwardedHost
                | ForwardedHeaders.XForwardedProto,
            ForwardLimit = 2
        };

        // The set collapses duplicates, so a loopback address or a repeated entry in configuration
        // ends up in KnownProxies only once.
        HashSet<IPAddress> trustedProxies =
        [
            IPAddress.Loopback,
            IPAddress.IPv6Loopback
        ];
        // Clearing first means the final list holds exactly the addresses gathered in the set,
        // whatever the options start with.
        options.KnownProxies.Clear();
        foreach (IConfigurationSection section in configuration.GetSection(
            KnownProxiesKey).GetChildren())
        {
            string? value = section.Value;
            // A child section with no value gives null, which fails to parse and is logged as an
            // empty string below.
            if (IPAddress.TryParse(value, out IPAddress? proxy))
            {
                trustedProxies.Add(proxy);
            }
            else
            {
                logger.LogWarning(
                    "Ignoring invalid reverse-proxy address {KnownProxy} from " +
                    "{ConfigurationKey}; expected an IPv4 or IPv6 address.",
                    value ?? string.Empty,
                    KnownProxiesKey);
            }
        }

        foreach (IPAddress proxy in trustedProxies)
        {
            options.KnownProxies.Add(proxy);
        }

        return options;
    }
}
