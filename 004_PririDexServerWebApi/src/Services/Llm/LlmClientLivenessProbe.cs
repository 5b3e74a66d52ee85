/*
 * Checks whether a connected client still answers before work is routed to it. IXVONIXClient
 * connections get a one-way Ping through the send delegate, and their reply comes back through a
 * correlation registered in ILlmBridgeCorrelationRegistry. Every other client is invoked directly
 * through the hub, and its return value is the answer. The public constructor binds the send
 * delegate to the SignalR hub, while the internal one accepts any delegate and leaves the hub
 * unset. The caller's cancellation token bounds the send and every wait.
 */
using Microsoft.AspNetCore.SignalR;
using PririDex.Common.Infrastructure;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services.Llm;

internal sealed class LlmClientLivenessProbe : ILlmClientLivenessProbe
{
    private readonly IHubContext<SeltavanClientHub, ISeltavanClientClient>? _hubContext;
    private readonly Func<string, SeltavanClientHeader, string, CancellationToken, Task> _sendAsync;
    private readonly ILlmBridgeCorrelationRegistry _correlationRegistry;

    public LlmClientLivenessProbe(
        IHubContext<SeltavanClientHub, ISeltavanClientClient> hubContext,
        ILlmBridgeCorrelationRegistry correlationRegistry)
        : this(async (connectionId, header, data, cancellationToken) =>
            await hubContext.Clients.Client(connectionId)
                .ReceiveMessageFromServer(header, data)
                .WaitAsync(cancellationToken),
            correlationRegistry)
    {
        _hubContext = hubContext;
    }

    internal LlmClientLivenessProbe(
        Func<string, SeltavanClientHeader, string, CancellationToken, Task> sendAsync,
        ILlmBridgeCorrelationRegistry correlationRegistry)
    {
        _sendAsync = sendAsync;
        _correlationRegistry = correlationRegistry;
    }

    /// <summary>
    /// Desktop clients of type "IXVONIXClient" are pinged through a registered callback correlation;
    /// all other clients receive a direct invoke and count as alive only for WebClient answering
    /// "READY".
    /// </summary>
    public async Task<bool> IsAliveAsync(LlmClientCandidate candidate, CancellationToken cancellationToken)
    {
        if (string.Equals(candidate.ClientType, "IXVONIXClient", StringComparison.Ordinal))
        {
            // The correlation is registered before sending because its sender route and callback
            // method go into the header the client replies to.
            var correlation = _correlationRegistry.Register(candidate.ConnectionId, cancellationToken);
            try
            {
                var header = new SeltavanClientHeader
                {
                    Sender = correlation.SenderRoute,
                    Recipient = candidate.ClientId,
                    Token = candidate.SessionToken,
                    Method = "Ping",
                    CallBack = correlation.CallbackMethod
                };
                await _sendAsync(candidate.ConnectionId, header, "<HEARTBEAT />", cancellationToken);
                // Only the exact reply "</OK>" counts as alive, and cancellation surfaces as an
                // exception rather than as false.
                var pingResponse = await correlation.Completion.Task.WaitAsync(cancellationToken);
                return string.Equals(pingResponse, "</OK>", StringComparison.Ordinal);
            }
            finally
            {
                // The correlation is released whether the ping succeeded, got another answer or
                // threw.
                _correlationRegistry.Cancel(correlation);
            }
        }

        // No CallBack is set here, because the answer comes back as the result of the invoke.
        var probeHeader = new SeltavanClientHeader
        {
            Sender = "Server",
            Recipient = candidate.ClientId,
            Token = candidate.SessionToken,
            Method = "LlmOpenViewReady"
        };
        // _hubContext is set only by the public constructor; an instance built with the internal
        // send delegate can probe only IXVONIXClient candidates.
        var response = await _hubContext!.Clients.Client(candidate.ConnectionId)
            .InvokedMessageFromServer(probeHeader, "<HEARTBEAT />")
            .WaitAsync(cancellationToken);
        return IsExpectedResponse(candidate, response);
    }

    /// <summary>
    /// Both conditions must hold: a non-WebClient type reaching the direct path is never alive,
    /// whatever it answers.
    /// </summary>
    internal static bool IsExpectedResponse(LlmClientCandidate candidate, string? response)
    {
        return string.Equals(candidate.ClientType, "WebClient", StringComparison.Ordinal)
               && string.Equals(response, "READY", StringComparison.Ordinal);
    }
}
