using System;
using System.Net.Http;
using System.Threading;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Creates the dedicated HttpClient for the AI chat API.
/// This request is slow BY DESIGN (minutes): a client-wide Timeout would abort it
/// mid-flight. Timeout is therefore disabled here and the caller's cancellation
/// governs instead.
/// </summary>
public static class AiChatHttpClient
{
    /// <summary>Create the client for the AI chat API. BaseAddress must be the API root.</summary>
    public static HttpClient Create(IHttpClientFactory factory, Uri? baseAddress)
    {
        // Uses the "NonAuth" named client from the factory, so its registration decides handlers
        // and headers.
        HttpClient client = factory.CreateClient("NonAuth");
        client.BaseAddress = baseAddress;
        // With no client timeout, a request only ends on completion or when the caller's token
        // fires.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }
}
