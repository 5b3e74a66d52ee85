/*
 * Asks the caller's live legacy client for the SQL of a query definition and turns each way this
 * can fail into a typed exception. GetSqlAsync resolves the client, registers a correlation, sends
 * the query XML with that correlation's callback in the header, then waits for the correlation to
 * complete with the SQL. A stage variable records which step was running, so timeouts and
 * unexpected errors are reported with their stage and the elapsed time.
 */
using Microsoft.AspNetCore.SignalR;
using PririDex.Common.Infrastructure;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Has the caller's live legacy desktop client turn a query definition into engine SQL: the query
/// XML goes over the hub with a correlation callback, and the client's reply is the SQL. The whole
/// exchange (resolve, send, callback) shares one bridge timeout.
/// </summary>
internal sealed class LlmSignalRQueryBridge : ILlmQueryBridge
{
    internal const string GetSqlMethod = "GetSql";
    /// <summary>
    /// The public constructor builds this delegate around the hub; the internal one takes any send
    /// function, so sending can be replaced without a hub.
    /// </summary>
    private readonly Func<string, SeltavanClientHeader, string, CancellationToken, Task> _sendAsync;
    private readonly ILlmClientResolver _clientResolver;
    private readonly ILlmBridgeCorrelationRegistry _correlationRegistry;
    private readonly IConfiguration _configuration;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// WaitAsync lets the token end the wait on the hub send even when the send itself does not
    /// observe it.
    /// </summary>
    public LlmSignalRQueryBridge(
        IHubContext<SeltavanClientHub, ISeltavanClientClient> hubContext,
        ILlmClientResolver clientResolver,
        ILlmBridgeCorrelationRegistry correlationRegistry,
        IConfiguration configuration,
        TimeProvider timeProvider)
        : this(async (connectionId, header, data, cancellationToken) =>
                await hubContext.Clients.Client(connectionId).ReceiveMessageFromServer(header, data).WaitAsync(cancellationToken),
            clientResolver, correlationRegistry, configuration, timeProvider)
    {
    }

    internal LlmSignalRQueryBridge(
        Func<string, SeltavanClientHeader, string, CancellationToken, Task> sendAsync,
        ILlmClientResolver clientResolver,
        ILlmBridgeCorrelationRegistry correlationRegistry,
        IConfiguration configuration,
        TimeProvider timeProvider)
    {
        _sendAsync = sendAsync;
        _clientResolver = clientResolver;
        _correlationRegistry = correlationRegistry;
        _configuration = configuration;
        _timeProvider = timeProvider;
    }

    public async Task<string> GetSqlAsync(LlmQueryDefinition definition, LlmCallerContext caller, CancellationToken cancellationToken)
    {
        long started = _timeProvider.GetTimestamp();
        // The linked source ends on either the caller's cancellation or the bridge timeout, and
        // its token is passed to every step.
        using var bridgeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bridgeTimeout.CancelAfter(TimeSpan.FromSeconds(LlmTimeoutConfiguration.GetBridgeTimeoutSeconds(_configuration)));
        string stage = LlmBridgeFailureStages.Resolve;
        LlmBridgeCorrelation? correlation = null;
        try
        {
            LlmClientCandidate candidate;
            try
            {
                candidate = await _clientResolver.ResolveLiveIxvonixAsync(caller.UserId, bridgeTimeout.Token);
            }
            catch (LlmNoLegacyClientException exception)
            {
                // Rethrown so the exception carries the elapsed time, with the resolver's
                // exception as inner.
                throw new LlmNoLegacyClientException(ElapsedMs(started), exception);
            }

            stage = LlmBridgeFailureStages.Send;
            // The correlation is registered with the bridge token before sending, and its sender
            // route and callback method go into the header the client answers to.
            correlation = _correlationRegistry.Register(candidate.ConnectionId, bridgeTimeout.Token);
            var header = new SeltavanClientHeader
            {
                Sender = correlation.SenderRoute,
                Recipient = candidate.ClientId,
                Token = candidate.SessionToken,
                Method = GetSqlMethod,
                CallBack = correlation.CallbackMethod
            };
            await _sendAsync(candidate.ConnectionId, header, definition.QueryXml, bridgeTimeout.Token);

            stage = LlmBridgeFailureStages.Callback;
            string sql = await correlation.Completion.Task.WaitAsync(bridgeTimeout.Token);
            // An empty answer means the client could not prepare the query.
            if (string.IsNullOrWhiteSpace(sql))
                throw new LlmQueryBridgeException("Die Legacy-Abfrage konnte nicht vorbereitet werden.", null, stage, ElapsedMs(started));
            return sql;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The bridge's own timeout ran out (a cancelled correlation also ends here when the
            // client disconnected).
            if (stage == LlmBridgeFailureStages.Resolve)
                throw new LlmNoLegacyClientException(ElapsedMs(started), exception);
            // Caller cancellation is excluded by the filter and propagates as is; a timeout while
            // resolving counts as no client, a later one as a timeout at the current stage.
            throw new LlmBridgeTimeoutException(stage, ElapsedMs(started));
        }
        catch (Exception exception) when (exception is not (OperationCanceledException or LlmNoLegacyClientException or LlmQueryBridgeException))
        {
            // Exceptions this method already typed pass through unchanged; anything else is
            // wrapped with the stage it happened in.
            throw new LlmQueryBridgeException("Die Legacy-Abfrage konnte nicht vorbereitet werden.", exception, stage, ElapsedMs(started));
        }
        finally
        {
            // The correlation is cancelled on every exit, success included.
            if (correlation != null)
                _correlationRegistry.Cancel(correlation);
        }
    }

    private long ElapsedMs(long started) => (long)_timeProvider.GetElapsedTime(started).TotalMilliseconds;
}
