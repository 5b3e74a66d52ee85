/*
 * Stamps each outgoing request with HTTP/3 or HTTP/2 according to the shared Http3State, allowing
 * a lower version. When an HTTP/3 send fails with a QUIC exception in its chain, it reports the
 * failure, which moves the shared mode from Enabled to Disabled. It then resends an HTTP/2 copy,
 * but only for bodiless GET or HEAD requests without NoReplayOption.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PririDex.Common.Http;

/// <summary>Sets the explicit HTTP version and handles QUIC-specific 0-RTT replay.</summary>
public sealed class HttpVersionHandler : DelegatingHandler
{
    private const string QuicExceptionTypeName = "System.Net.Quic.QuicException";

    /// <summary>
    /// Set this option to true on a request to forbid the HTTP/2 resend, even for GET or HEAD.
    /// </summary>
    public static readonly HttpRequestOptionsKey<bool> NoReplayOption =
        new("Seltavan.Http.NoReplay");

    public HttpVersionHandler()
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // Every request re-evaluates the process-wide mode.
        bool http3 = Http3State.IsEnabled;
        request.Version = http3 ? HttpVersion.Version30 : HttpVersion.Version20;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

        if (!http3)
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (IsQuicTransportFailure(ex))
        {
            Http3State.ReportTransportFailure();

            // A QUIC failure may have occurred after 0-RTT data was accepted.
            // Only stateless idempotent requests can safely be replayed.
            if (!IsReplaySafe(request) || cancellationToken.IsCancellationRequested)
                throw;

            // A sent message cannot be sent again, so a fresh copy goes out. Unsafe or cancelled
            // requests rethrow the original error instead.
            HttpRequestMessage fallback = CreateHttp2Copy(request);
            return await base.SendAsync(fallback, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Matching by full type name needs no reference to the QUIC type; a subclass with another name
    /// does not match.
    /// </summary>
    internal static bool IsQuicTransportFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Version-independent type marker; no package reference required.
            if (string.Equals(current.GetType().FullName, QuicExceptionTypeName, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    internal static bool IsReplaySafe(HttpRequestMessage request)
    {
        if (request.Options.TryGetValue(NoReplayOption, out bool noReplay) && noReplay)
            return false;
        return (request.Method == HttpMethod.Get || request.Method == HttpMethod.Head)
            && request.Content is null;
    }

    private static HttpRequestMessage CreateHttp2Copy(HttpRequestMessage request)
    {
        // The copy carries the method, URI, headers and options but no content, which IsReplaySafe
        // already requires to be absent.
        var copy = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };

        foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);

        foreach (KeyValuePair<string, object?> option in request.Options)
            ((IDictionary<string, object?>)copy.Options)[option.Key] = option.Value;
        return copy;
    }
}
