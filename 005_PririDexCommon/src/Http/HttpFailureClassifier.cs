/*
 * Treats an exception as a transport failure when it, or any exception in its InnerException
 * chain, is an HttpRequestException, SocketException, QuicException or TaskCanceledException.
 * Every other exception is classified as Other.
 */
using System;
using System.Net.Http;
using System.Net.Quic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PririDex.Common.Http;

public static class HttpFailureClassifier
{
    public static HttpFailureKind Classify(Exception exception)
        => ContainsTransportFailure(exception) ? HttpFailureKind.Transport : HttpFailureKind.Other;

    private static bool ContainsTransportFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or SocketException or QuicException or TaskCanceledException)
                return true;
        }
        return false;
    }
}
