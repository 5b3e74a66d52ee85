/*
 * Checks whether an HTTPS endpoint answers over HTTP/3 by sending one GET that may not fall back
 * to an older version. Non-HTTPS addresses return false without sending anything, and relative
 * addresses throw.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.Common.Http;

/// <summary>Forces one HTTP/3 request to check whether HTTP/3 is available.</summary>
public static class Http3Probe
{
    /// <summary>Sends a real HTTP/3 request and reports whether QUIC and protocol were negotiated.</summary>
    public static async Task<bool> ProbeAsync(
        HttpClient httpClient,
        Uri baseAddress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(httpClient, nameof(httpClient));
        ArgumentNullException.ThrowIfNull(baseAddress, nameof(baseAddress));

        if (!baseAddress.IsAbsoluteUri)
            throw new ArgumentException("The HTTP/3 probe address must be absolute.", nameof(baseAddress));
        if (!string.Equals(baseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        // RequestVersionExact makes the send fail instead of downgrading, so any response proves
        // HTTP/3 was negotiated.
        using var request = new HttpRequestMessage(HttpMethod.Get, baseAddress)
        {
            Version = HttpVersion.Version30,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
        };

        try
        {
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // Headers alone are enough, and any status code counts as success.
            return true;
        }
        catch (Exception)
        {
            // Every exception, including cancellation, is reported as unavailable instead of being
            // propagated.
            return false;
        }
    }
}
