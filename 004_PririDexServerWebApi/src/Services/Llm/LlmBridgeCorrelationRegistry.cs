using System.Collections.Concurrent;
using PririDex.Common.Infrastructure;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// One pending server request to a client over the hub: the client answers by sending to
/// <see cref="SenderRoute"/> with <see cref="CallbackMethod"/> as method, and the answer's data
/// completes <see cref="Completion"/>.
/// </summary>
public sealed class LlmBridgeCorrelation
{
    internal LlmBridgeCorrelation(string id, string connectionId)
    {
        Id = id;
        ConnectionId = connectionId;
    }

    public string Id { get; }

    /// <summary>The hub connection the answer must come from.</summary>
    public string ConnectionId { get; }

    public string SenderRoute => "LlmBridge-" + Id;

    public string CallbackMethod => "LlmBridgeReply-" + Id;

    public TaskCompletionSource<string> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal CancellationTokenRegistration Cancellation { get; set; }
}

/// <summary>
/// Pending bridge correlations by sender route; an answer completes a correlation only when it
/// arrives on the connection the request was sent to.
/// </summary>
public sealed class LlmBridgeCorrelationRegistry : ILlmBridgeCorrelationRegistry
{
    private readonly ConcurrentDictionary<string, LlmBridgeCorrelation> _pending = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _connections = new(StringComparer.Ordinal);

    public void TrackConnection(string connectionId)
    {
        if (!string.IsNullOrEmpty(connectionId))
            _connections[connectionId] = 0;
    }

    public LlmBridgeCorrelation Register(string connectionId, CancellationToken cancellationToken)
    {
        var correlation = new LlmBridgeCorrelation(Guid.NewGuid().ToString("N"), connectionId);
        _pending[correlation.SenderRoute] = correlation;
        correlation.Cancellation = cancellationToken.Register(() => Cancel(correlation));
        return correlation;
    }

    public bool TryComplete(string connectionId, SeltavanClientHeader header, string data)
    {
        if (header?.Recipient == null
            || !_pending.TryGetValue(header.Recipient, out LlmBridgeCorrelation? correlation)
            || !string.Equals(header.Method, correlation.CallbackMethod, StringComparison.Ordinal)
            || !string.Equals(correlation.ConnectionId, connectionId, StringComparison.Ordinal)
            || !_connections.ContainsKey(connectionId))
            return false;

        if (!_pending.TryRemove(new KeyValuePair<string, LlmBridgeCorrelation>(correlation.SenderRoute, correlation)))
            return false;
        correlation.Cancellation.Dispose();
        correlation.Completion.TrySetResult(data ?? string.Empty);
        return true;
    }

    public void Cancel(LlmBridgeCorrelation correlation)
    {
        if (_pending.TryRemove(new KeyValuePair<string, LlmBridgeCorrelation>(correlation.SenderRoute, correlation)))
            correlation.Completion.TrySetCanceled();
    }

    public void CancelForConnection(string connectionId)
    {
        _connections.TryRemove(connectionId, out _);
        foreach (LlmBridgeCorrelation correlation in _pending.Values)
        {
            if (string.Equals(correlation.ConnectionId, connectionId, StringComparison.Ordinal))
                Cancel(correlation);
        }
    }
}
