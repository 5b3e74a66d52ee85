/*
 * Checks at startup that the Seltavan server answers an empty WhoAmI post within a timeout. A
 * timeout, an unreachable server, a non-success status, or a payload without a string
 * response.userName each becomes a SeltavanMcpStartupException with guidance. Success returns
 * nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PririDex.McpServer;

static class SeltavanMcpStartupProbe
{
    internal static async Task VerifyAsync(
        SeltavanLlmApiClient client,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);

        // The linked source cancels the request on either the caller's token or the timeout.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        SeltavanLlmApiResponse response;
        try
        {
            response = await client.PostAsync("WhoAmI", new System.Text.Json.Nodes.JsonObject(), timeoutSource.Token);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter treats cancellation as a timeout only when the caller's own token is not
            // cancelled. A caller cancellation propagates unchanged.
            throw new SeltavanMcpStartupException(
                $"The Seltavan server did not answer WhoAmI within {timeout.TotalSeconds:0} seconds. Check SELTAVAN_SERVER_URL and server health.",
                ex);
        }
        catch (HttpRequestException ex)
        {
            throw new SeltavanMcpStartupException(
                "The Seltavan server is unreachable. Check SELTAVAN_SERVER_URL, TLS trust, network access, and whether the server is running.",
                ex);
        }

        if (!response.IsSuccessStatusCode)
            throw new SeltavanMcpStartupException(SeltavanMcpErrorMapper.DescribeStartupFailure(response));

        // The payload must have the shape {"response": {"userName": "<string>"}}. The name itself
        // is not used further.
        if (response.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !payload.TryGetProperty("response", out var whoAmIResponse)
            || whoAmIResponse.ValueKind != JsonValueKind.Object
            || !whoAmIResponse.TryGetProperty("userName", out var userName)
            || userName.ValueKind != JsonValueKind.String)
        {
            throw new SeltavanMcpStartupException("WhoAmI returned an unexpected response. Verify SELTAVAN_SERVER_URL points to a compatible Seltavan server.");
        }
    }
}
