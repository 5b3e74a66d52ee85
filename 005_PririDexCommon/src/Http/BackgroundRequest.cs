/*
 * Starts a POST without awaiting it and logs any failure at info level, so the task's fault is
 * still observed when no caller waits. The request content is disposed whether the send succeeds
 * or fails.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.Common.Http;

/// <summary>
/// Sends fire-and-forget requests without leaving their completion or faults
/// unobserved after the caller's page has navigated away.
/// </summary>
public static class BackgroundRequest
{
    public static void Post(HttpClient client, string url, HttpContent content, string operation)
        => _ = ObserveAsync(client, url, content, operation);

    private static async Task ObserveAsync(
        HttpClient client,
        string url,
        HttpContent content,
        string operation)
    {
        try
        {
            // Disposing the content and the response inside the try releases both on success and
            // on failure; the response body is never read.
            using (content)
            {
                using HttpResponseMessage response = await client.PostAsync(url, content).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log4NetLogger.Info(typeof(BackgroundRequest),
                $"Background request {operation} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
