/*
 * Holds one chat conversation's history, owner and binding, plus the single request allowed to run
 * in it, with Gate serialising state changes. TryBegin admits a request only when the conversation
 * is open, idle, not full and the id is new, then makes it Active. Close and CancelActive signal
 * that request's cancellation source. Recent request ids are remembered in a bounded set, so a
 * retry with the same id is refused as a duplicate. The origin and scope fingerprint are written
 * under the lock, by the constructor or by Bind.
 */
using System.Text.Json;

namespace PririDex.Server.WebApi.Services.AiChat;

internal sealed class AiChatConversation
{
    /// <summary>
    /// Only the 64 most recent request ids are kept for duplicate detection, so an id older than
    /// that can be started again.
    /// </summary>
    private const int MaxRememberedRequestIds = 64;

    /// <summary>
    /// Exposed lock object; the store locks it when reading Active and LastActivityUtc and when
    /// updating OriginMissingSinceUtc.
    /// </summary>
    public object Gate { get; } = new object();
    private Llm.SeltavanOriginBinding? _origin;
    private string? _scopeFingerprint;
    /// <summary>
    /// The set answers lookups, and the queue keeps insertion order so the oldest id can be dropped
    /// from both.
    /// </summary>
    private readonly HashSet<string> _requestIds = new();
    private readonly Queue<string> _requestIdOrder = new();

    public List<JsonElement> History { get; } = new();

    public AiChatConversation(
        string id,
        string sessionTokenHash,
        int userId,
        Llm.SeltavanOriginBinding origin,
        string scopeFingerprint,
        DateTimeOffset now)
    {
        Id = id;
        SessionTokenHash = sessionTokenHash;
        UserId = userId;
        _origin = origin;
        _scopeFingerprint = scopeFingerprint;
        LastActivityUtc = now;
    }

    public string Id { get; }
    public string SessionTokenHash { get; }
    public int UserId { get; }
    public Llm.SeltavanOriginBinding? Origin
    {
        get
        {
            lock (Gate) { return _origin; }
        }
    }

    public string? ScopeFingerprint
    {
        get
        {
            lock (Gate) { return _scopeFingerprint; }
        }
    }

    /// <summary>
    /// Reads ScopeFingerprint under the lock; a conversation counts as bound once a fingerprint is
    /// set.
    /// </summary>
    public bool IsBound => ScopeFingerprint is not null;

    /// <summary>
    /// Writes origin and fingerprint only while no fingerprint is stored. Later calls return
    /// without change, even with different values, so the first binding stays.
    /// </summary>
    public void Bind(Llm.SeltavanOriginBinding origin, string scopeFingerprint)
    {
        lock (Gate)
        {
            if (_scopeFingerprint is not null)
            {
                return;
            }

            _origin = origin;
            _scopeFingerprint = scopeFingerprint;
        }
    }
    public DateTimeOffset LastActivityUtc { get; set; }
    public DateTimeOffset? OriginMissingSinceUtc { get; set; }
    public long ContextBytes { get; set; }
    public int CompletedTurns { get; set; }
    public bool IsFull { get; set; }
    public bool IsClosed { get; set; }
    public AiChatActiveRequest? Active { get; set; }

    /// <summary>
    /// Checks run in a fixed order, so a closed conversation reports Closed even while busy, and a
    /// duplicate id is reported before Full. On Started the id is remembered and ids beyond the
    /// newest 64 are forgotten. The new request then becomes Active and LastActivityUtc moves to
    /// now. For any other result active stays null.
    /// </summary>
    public AiChatBeginResult TryBegin(
        string requestId,
        CancellationTokenSource cancellation,
        DateTimeOffset now,
        out AiChatActiveRequest? active)
    {
        active = null;
        lock (Gate)
        {
            if (IsClosed)
            {
                return AiChatBeginResult.Closed;
            }

            if (Active is not null)
            {
                return AiChatBeginResult.Busy;
            }

            if (_requestIds.Contains(requestId))
            {
                return AiChatBeginResult.Duplicate;
            }

            if (IsFull)
            {
                return AiChatBeginResult.Full;
            }

            _requestIds.Add(requestId);
            _requestIdOrder.Enqueue(requestId);
            while (_requestIdOrder.Count > MaxRememberedRequestIds)
            {
                _requestIds.Remove(_requestIdOrder.Dequeue());
            }

            active = Active = new AiChatActiveRequest(requestId, cancellation);
            LastActivityUtc = now;

            return AiChatBeginResult.Started;
        }
    }

    /// <summary>
    /// Marks the conversation closed, drops the history and byte count, then signals cancellation
    /// of any running request. Active itself stays set, and IsClosed makes later TryBegin calls
    /// return Closed.
    /// </summary>
    public void Close()
    {
        lock (Gate)
        {
            IsClosed = true;
            History.Clear();
            ContextBytes = 0;

            var active = Active;
            if (active is null)
            {
                return;
            }

            active.Cancellation.CancelAsync();
        }
    }

    /// <summary>
    /// A null or empty requestId cancels whatever request is active. Otherwise the id must match
    /// the active one, so a cancel aimed at an earlier request does nothing. UserCancelled is set
    /// before signalling, which tells a user cancel apart from Close.
    /// </summary>
    public void CancelActive(string? requestId)
    {
        lock (Gate)
        {
            if (Active is null ||
                !string.IsNullOrEmpty(requestId) && Active.RequestId != requestId)
            {
                return;
            }

            Active.UserCancelled = true;
            Active.Cancellation.CancelAsync();
        }
    }
}
