/*
 * Keeps live conversations in a dictionary keyed by a random id and guarded by _gate. Removal goes
 * through Discard, which closes the conversation before dropping it. TryCreate purges idle entries
 * and enforces the global and per-session limits, evicting the session's least recently active
 * idle conversation when the per-session limit is hit. Find hands a conversation only to the same
 * session token hash and user id, and expires it on the way if it is idle. A timer runs Sweep
 * every five seconds, which also drops conversations whose web client registration has been gone
 * longer than the grace period. Where both locks are held, _gate is taken before the
 * conversation's Gate.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.WebApi.Services.AiChat;

/// <summary>
/// The sole mutable owner of minimal conversations. All state changes happen
/// under the store lock, including origin checks and expiry sweeps.
/// </summary>
internal sealed class AiChatConversationStore : IDisposable
{
    /// <summary>
    /// Only registrations of this client type can keep a conversation's origin alive.
    /// </summary>
    private const string WebClientType = "WebClient";
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);

    private readonly IOptions<AiChatOptions> _options;
    private readonly ILlmClientRegistrationSource _registrations;
    private readonly TimeProvider _time;
    private readonly ILogger<AiChatConversationStore> _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, AiChatConversation> _conversations = new();
    private readonly ITimer _sweepTimer;

    public AiChatConversationStore(
        IOptions<AiChatOptions> options,
        ILlmClientRegistrationSource registrations,
        TimeProvider time,
        ILogger<AiChatConversationStore>? logger = null)
    {
        _options = options;
        _registrations = registrations;
        _time = time;
        _log = logger ?? NullLogger<AiChatConversationStore>.Instance;
        // The timer starts at construction, with a five-second due time and period; Dispose stops
        // it.
        _sweepTimer = time.CreateTimer(
            _ => SweepSafely(),
            null,
            SweepInterval,
            SweepInterval);
    }

    /// <summary>
    /// Timer callback. A failing sweep is logged by exception type only, to log4net and to the
    /// injected logger, so no exception leaves the callback.
    /// </summary>
    private void SweepSafely()
    {
        try
        {
            Sweep();
        }
        catch (Exception ex)
        {
            var message = "AiChat conversation sweep failed: " + ex.GetType().FullName;
            log4net.LogManager.GetLogger(typeof(AiChatConversationStore)).Error(message);
            _log.LogError("{Message}", message);
        }
    }

    public int Count
    {
        get
        {
            lock (_gate) { return _conversations.Count; }
        }
    }

    public AiChatConversation? TryCreate(LlmCallerContext caller, SeltavanOriginBinding origin, string scopeFingerprint)
    {
        var settings = _options.Value;
        // Conversations are tied to a hash of the caller's token, not to the token itself.
        var sessionHash = LlmAuthService.HashToken(caller.Token);
        var now = _time.GetUtcNow();

        lock (_gate)
        {
            // Expired conversations are purged first, so they do not count toward the limits
            // checked below.
            PurgeIdle(now, settings);

            // When the global cap is reached this returns null and evicts nothing from other
            // sessions.
            if (_conversations.Count >= settings.MaxConversations)
            {
                return null;
            }

            var sameSession = _conversations.Values
                .Where(item => item.SessionTokenHash == sessionHash)
                .ToList();
            // With MaxConversationsPerSession 2 and two existing conversations, the less recently
            // active idle one is discarded to make room. If both are running a request, creation
            // fails with null.
            if (sameSession.Count >= settings.MaxConversationsPerSession &&
                !TryEvictOldestIdle(sameSession))
            {
                return null;
            }

            // Sixteen random bytes encode to a 22-character URL-safe id with no padding.
            var id = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
            var conversation = new AiChatConversation(
                id,
                sessionHash,
                caller.UserId,
                origin,
                scopeFingerprint,
                now);
            _conversations[id] = conversation;
            return conversation;
        }
    }

    /// <summary>
    /// Tries candidates from least recently active. One with a running request is skipped, and
    /// false means every candidate was busy or the list was empty.
    /// </summary>
    private bool TryEvictOldestIdle(List<AiChatConversation> candidates)
    {
        foreach (var candidate in candidates.OrderBy(item => item.LastActivityUtc))
        {
            lock (candidate.Gate)
            {
                if (candidate.Active is not null)
                {
                    continue;
                }

                Discard(candidate);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null alike for an unknown id, another session or user, and an expired conversation,
    /// so the caller cannot tell which case applied.
    /// </summary>
    public AiChatConversation? Find(string id, LlmCallerContext caller)
    {
        var sessionHash = LlmAuthService.HashToken(caller.Token);
        var now = _time.GetUtcNow();

        lock (_gate)
        {
            if (!_conversations.TryGetValue(id, out var conversation))
            {
                return null;
            }

            if (conversation.SessionTokenHash != sessionHash ||
                conversation.UserId != caller.UserId)
            {
                return null;
            }

            if (IsIdleExpired(conversation, now, _options.Value))
            {
                Discard(conversation);
                return null;
            }

            return conversation;
        }
    }

    public void Remove(AiChatConversation conversation)
    {
        lock (_gate)
        {
            Discard(conversation);
        }
    }

    /// <summary>
    /// Checks against a fresh registration snapshot; this may start or clear the conversation's
    /// origin-missing timestamp as a side effect.
    /// </summary>
    public bool IsOriginAcceptable(AiChatConversation conversation)
    {
        return IsOriginAcceptable(
            conversation,
            _registrations.GetSnapshot(),
            _time.GetUtcNow(),
            _options.Value);
    }

    public void Sweep()
    {
        var settings = _options.Value;
        var now = _time.GetUtcNow();
        var snapshot = _registrations.GetSnapshot();

        lock (_gate)
        {
            // Iterates a copy because Discard removes entries from the dictionary.
            foreach (var conversation in _conversations.Values.ToArray())
            {
                if (IsIdleExpired(conversation, now, settings) ||
                    !IsOriginAcceptable(conversation, snapshot, now, settings))
                {
                    Discard(conversation);
                }
            }
        }
    }

    public void Dispose()
    {
        _sweepTimer.Dispose();
    }

    private void PurgeIdle(DateTimeOffset now, AiChatOptions settings)
    {
        foreach (var conversation in _conversations.Values.ToArray())
        {
            if (IsIdleExpired(conversation, now, settings))
            {
                Discard(conversation);
            }
        }
    }

    /// <summary>
    /// Close runs first, so any running request is cancelled and the history cleared even for
    /// callers still holding the object.
    /// </summary>
    private void Discard(AiChatConversation conversation)
    {
        conversation.Close();
        _conversations.Remove(conversation.Id);
    }

    /// <summary>
    /// A conversation with an active request never expires, however old LastActivityUtc is. With 30
    /// minutes, a conversation idle for 31 minutes expires, while one idle for exactly 30 does not.
    /// </summary>
    private static bool IsIdleExpired(
        AiChatConversation conversation,
        DateTimeOffset now,
        AiChatOptions settings)
    {
        lock (conversation.Gate)
        {
            return conversation.Active is null &&
                   now - conversation.LastActivityUtc >
                   TimeSpan.FromMinutes(settings.IdleExpiryMinutes);
        }
    }

    /// <summary>
    /// A conversation without an origin is always acceptable. Otherwise a matching web client
    /// clears the missing timestamp. When no client matches, the first miss records now, and the
    /// conversation stays acceptable until the gap exceeds OriginGraceSeconds. With 10 seconds, a
    /// miss first seen at t is still accepted at t+10s and rejected at t+11s.
    /// </summary>
    private static bool IsOriginAcceptable(
        AiChatConversation conversation,
        IReadOnlyList<PririDex.Server.WebApi.Hubs.SeltavanClientRegistration> snapshot,
        DateTimeOffset now,
        AiChatOptions settings)
    {
        var origin = conversation.Origin;
        if (origin is null)
        {
            return true;
        }

        // Registration tokens are hashed the same way as the stored origin hash before they are
        // compared.
        var exists = snapshot.Any(registration =>
            registration.ClientType == WebClientType &&
            registration.ClientId == origin.ClientId &&
            LlmAuthService.HashToken(registration.Token) == origin.TokenHash);

        lock (conversation.Gate)
        {
            if (exists)
            {
                conversation.OriginMissingSinceUtc = null;
                return true;
            }

            var since = conversation.OriginMissingSinceUtc ??= now;
            return now - since <= TimeSpan.FromSeconds(settings.OriginGraceSeconds);
        }
    }
}
