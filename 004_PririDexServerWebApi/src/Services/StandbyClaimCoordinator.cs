using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PririDex.Common.Infrastructure;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Delivers reviewed scans to a waiting Core PC without exposing any Core to the Server LAN.
/// A Core's identity is its bearer capability — an opaque, connection-unbound secret the
/// client mints, reports to the Server at registration and hands to the launched desktop
/// Application — not its hub connection (hub connection ids are not secrets: any WebApi-key
/// caller of the standby list sees them). A scan reaches a Core only by dispatch to its
/// hub connection with the capability attached, the Core only accepts a dispatch carrying
/// its own capability, and a dispatch flows only through a launched process that echoed the
/// capability as its command-line argument (server-proven). The capability is redacted from
/// registry read responses, hub errors and logs. The Web API services the sharer questions on
/// the awaited hub invocation, which also bounds the exchange.
/// The compile-time coupling to the hub's groups and payload stays behind the allow-listed
/// StandbyClaimProtocol seam. A Core is named only by a server-minted claim id answered exactly
/// once, so a late reply is never mistaken for a later claim's.
/// </summary>
internal sealed class StandbyClaimCoordinator
{
    /// <summary>
    /// Caps both the abandoned-claim set and the answered-reply set. Once 256 newer entries exist,
    /// the oldest is forgotten: IsAbandoned then returns false for it, and a repeated reply to it
    /// is no longer rejected by AcceptReply.
    /// </summary>
    private const int AbandonedCapacity = 256;

    private const int RetryAttempts = 24;

    /// <summary>
    /// Once an issued capability has not connected by now the launched process (or the
    /// connection it controls) is gone; the core is dropped so a connection-less core
    /// cannot drain more than one queued scan.
    /// </summary>
    internal static readonly TimeSpan LaunchGrace = TimeSpan.FromSeconds(90);

    /// <summary>
    /// From the refused/silent result until the scan's file is collected. A ready Core
    /// accepts a dispatch in well under a second, so the bound covers the exchange with a
    /// margin; only a Core that is gone and no longer being answered waits it out, and a
    /// prompt exit returns sooner.
    /// </summary>
    internal static readonly TimeSpan AcceptanceBound = TimeSpan.FromSeconds(2);

    /// <summary>Bound for the process-gone confirmation.</summary>
    internal static readonly TimeSpan ExitConfirmation = AcceptanceBound;

    private static readonly TimeSpan ReplyLifetime = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    private static readonly log4net.ILog Log =
        log4net.LogManager.GetLogger(typeof(StandbyClaimCoordinator));

    /// <summary>The process-wide coordinator, using the real process terminator and clock.</summary>
    internal static StandbyClaimCoordinator Shared { get; } = new(
        new StandbyProcessTerminator(),
        () => DateTime.UtcNow);

    /// <summary>Creates a coordinator with the given process terminator, clock, seat reconciler and delay.</summary>
    internal StandbyClaimCoordinator(
        IStandbyProcessTerminator terminator,
        Func<DateTime> utcNow,
        IStandbySeatReconciler? seatReconciler = null,
        Func<TimeSpan, Task>? delay = null)
    {
        _terminator = terminator;
        _utcNow = utcNow;
        SeatReconciler = seatReconciler;
        _delay = delay ?? (interval =>
            Task.Delay(interval));
        // A new credential is drawn for each coordinator instance, so it changes whenever the
        // server process restarts. The local server must present the value held by this same
        // instance.
        ServerCredential = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    }

    internal IStandbySeatReconciler? SeatReconciler { get; set; }
    private readonly IStandbyProcessTerminator _terminator;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<TimeSpan, Task> _delay;
    private readonly object _lock = new();
    private readonly Dictionary<string, Core> _cores = new();
    private readonly HashSet<string> _abandoned = new();
    private readonly Queue<string> _abandonedOrder = new();
    private readonly Dictionary<string, Dispatch> _dispatches = new();
    private readonly Dictionary<string, Dispatch> _expectedReplies = new();
    private readonly HashSet<string> _answeredReplies = new();
    private readonly Queue<string> _answeredOrder = new();
    private readonly HashSet<string> _serverConnections = new();
    private readonly List<Task> _retries = new();
    private readonly HashSet<string> _unsettled = new();

    /// <summary>
    /// The random credential the local server presents to register its private channel.
    /// It is not interchangeable with a Web-API key and proves only privileged dispatch
    /// authority, never a Core identity or a sharer claim.
    /// </summary>
    internal string ServerCredential { get; }

    internal bool IsServerConnection(string connectionId)
    {
        lock (_lock)
        {
            return _serverConnections.Contains(connectionId);
        }
    }

    internal bool TryRegisterServerConnection(string? presented, string connectionId)
    {
        if (string.IsNullOrEmpty(presented))
        {
            return false;
        }

        // Both values are hashed to 32 bytes first, so FixedTimeEquals always compares
        // equal-length arrays and the comparison time does not depend on the presented length.
        byte[] expected = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ServerCredential));
        byte[] actual = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(presented));
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            return false;
        }

        lock (_lock)
        {
            _serverConnections.Add(connectionId);
        }

        return true;
    }

    /// <summary>
    /// Issues a fresh bearer capability for a Core about to launch, recording its issue time
    /// so a Core that never connects can be dropped after the launch grace.
    /// </summary>
    internal string IssueCapability()
    {
        string capability = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            // Cores are keyed by the SHA-256 hex of the capability. Lookups elsewhere must go
            // through KeyOf, never the raw capability.
            _cores[KeyOf(capability)] = new Core
            {
                IssuedUtc = _utcNow(),
                Capability = capability
            };
        }
        return capability;
    }

    /// <summary>Records the launched process so the claim can end it if the Core never accepts.</summary>
    internal void RecordProcess(string capability, int processId, DateTime startTimeUtc)
    {
        lock (_lock)
        {
            if (_cores.TryGetValue(KeyOf(capability), out Core? core))
            {
                core.ProcessId = processId;
                core.ProcessStartUtc = startTimeUtc;
            }
        }
    }

    /// <summary>Removes a core whose Application never started, at once rather than after the grace.</summary>
    internal void CancelLaunch(string capability)
    {
        lock (_lock)
        {
            _cores.Remove(KeyOf(capability));
        }
    }

    /// <summary>
    /// Binds the capability to the hub connection and client id presenting it. False when the
    /// capability is unknown, already bound to another client id, or the client id is already
    /// bound to another core.
    /// </summary>
    internal bool TryBind(string? capability, string connectionId, string? clientId)
    {
        if (string.IsNullOrEmpty(capability))
        {
            return false;
        }

        lock (_lock)
        {
            if (!_cores.TryGetValue(KeyOf(capability), out Core? core))
            {
                return false;
            }

            // Rebinding with the same client id is allowed, so a Core that reconnects moves its
            // binding to the new connection id.
            if (core.ClientId != null && core.ClientId != clientId)
            {
                return false;
            }

            bool clientIdLive = _cores.Values.Any(other => !ReferenceEquals(other, core)
                && other.ClientId == clientId);
            if (clientIdLive)
            {
                return false;
            }

            core.ConnectionId = connectionId;
            core.ClientId = clientId;
            return true;
        }
    }

    /// <summary>Removes any capability or key the server already knows from an outward message.</summary>
    internal string? RedactCapabilities(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Matching ignores case because ToHexString produces upper case but the value may be
        // echoed in lower case.
        if (text.Contains(ServerCredential, StringComparison.OrdinalIgnoreCase))
        {
            text = text.Replace(ServerCredential, "[redacted]",
                StringComparison.OrdinalIgnoreCase);
        }

        lock (_lock)
        {
            foreach (Core core in _cores.Values)
            {
                if (core.Capability.Length > 0
                    && text.Contains(core.Capability, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Replace(core.Capability, "[redacted]",
                        StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        try
        {
            // Also catches 32 or more hex digits that follow the word "Capability" within 24
            // separator or escaped characters, including values no longer in the registry. Groups
            // 1 and 2 keep the label.
            return CapabilityValuePattern.Replace(text, "$1[redacted]");
        }
        catch (RegexMatchTimeoutException)
        {
            // On a regex timeout the whole text is withheld rather than risk returning it
            // unredacted.
            return "[redacted]";
        }
    }

    /// <summary>True when outward text has not passed through the redaction gate.</summary>
    internal bool ContainsCapability(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        try
        {
            if (text.Contains(ServerCredential, StringComparison.OrdinalIgnoreCase)
                || CapabilityValuePattern.IsMatch(text))
            {
                return true;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // A regex timeout counts as containing a capability, so the caller treats the text as
            // not yet redacted.
            return true;
        }

        lock (_lock)
        {
            return _cores.Values.Any(core => core.Capability.Length > 0
                && text.Contains(core.Capability, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal bool IsBoundClientId(string? clientId)
    {
        lock (_lock)
        {
            return _cores.Values.Any(core => core.ClientId == clientId);
        }
    }

    /// <summary>Removes a core whose connection closed before any scan arrived.</summary>
    internal void Unbind(string connectionId)
    {
        lock (_lock)
        {
            _serverConnections.Remove(connectionId);
            // Only an unreserved core is dropped. A reserved core stays so its claim can still be
            // accepted, removed or abandoned.
            string? key = _cores.FirstOrDefault(entry =>
                entry.Value.ConnectionId == connectionId && !entry.Value.Reserved).Key;
            if (key != null)
            {
                _cores.Remove(key);
            }
        }
    }

    internal int PoolCount()
    {
        DateTime now = _utcNow();
        lock (_lock)
        {
            // Unconnected cores past LaunchGrace are pruned only here. Until PoolCount runs they
            // stay, and the count includes unconnected cores still inside the grace.
            foreach (string stale in _cores.Where(entry =>
                    entry.Value.ConnectionId == null && !entry.Value.Reserved
                    && now - entry.Value.IssuedUtc >= LaunchGrace)
                .Select(entry => entry.Key).ToList())
            {
                _cores.Remove(stale);
            }

            return _cores.Values.Count(core => !core.Reserved);
        }
    }

    /// <summary>
    /// Reserves the first idle core that is connected, bound to a client id and has a recorded
    /// process, for a claim in flight; null when there is none.
    /// </summary>
    internal StandbyReservation? TryReserve()
    {
        lock (_lock)
        {
            foreach ((string key, Core core) in _cores)
            {
                // ProcessId of zero or less means RecordProcess never ran for this core, so there
                // is no process the claim could end.
                if (core.Reserved || core.ConnectionId == null || core.ClientId == null
                    || core.ProcessId <= 0)
                {
                    continue;
                }

                core.Reserved = true;
                core.ReservedConnectionId = core.ConnectionId;
                // The "N" format gives 32 lowercase hex characters, the same shape
                // StandbyClaimSweeper.ArtifactName matches.
                core.ReservedClaimId = Guid.NewGuid().ToString("N");
                return new StandbyReservation(
                    core.ReservedClaimId, core.ClientId, key,
                    core.ProcessId, core.ProcessStartUtc, core.Capability,
                    core.ConnectionId);
            }

            return null;
        }
    }

    /// <summary>
    /// Reserves a core and sends it the scan: the returned outcome says whether a ready Core
    /// accepted the scan, was not available, or could not be shown not to hold the file. The
    /// core is removed on acceptance and refusal, released back to the pool when the scan was
    /// not sent, and abandoned (its process ended) when no valid reply came.
    /// <paramref name="cleanup"/> runs on refusal, on a scan not sent, and once an abandoned
    /// claim has settled.
    /// </summary>
    internal StandbyClaimResult TryClaim(
        Func<StandbyReservation, StandbyReply> send,
        Action<StandbyReservation>? cleanup = null)
    {
        StandbyReservation? reservation = TryReserve();
        if (reservation == null)
        {
            return new StandbyClaimResult(StandbyClaimOutcome.NotAvailable, null);
        }

        StandbyReply reply;
        try
        {
            // Any exception from send is treated as no reply and leads to abandonment, because the
            // scan may already have reached the Core.
            reply = send(reservation);
        }
        catch (Exception)
        {
            reply = new StandbyReply(StandbyReplyKind.NoReply, string.Empty);
        }

        switch (reply.Kind)
        {
            case StandbyReplyKind.Accepted:
                Remove(reservation);
                return new StandbyClaimResult(StandbyClaimOutcome.Accepted,
                    reservation);
            case StandbyReplyKind.Refused:
                Remove(reservation);
                RunCleanup(cleanup, reservation);
                return new StandbyClaimResult(StandbyClaimOutcome.NotAvailable,
                    reservation);
            case StandbyReplyKind.NotSent:
                // The scan never left, so the core goes back to the pool unreserved and any
                // dispatch recorded for the claim is dropped.
                lock (_lock)
                {
                    if (_cores.TryGetValue(reservation.CapabilityKey, out Core? core))
                    {
                        core.Reserved = false;
                        core.ReservedConnectionId = null;
                        core.ReservedClaimId = null;
                    }

                    _dispatches.Remove(reservation.ClaimId);
                }

                RunCleanup(cleanup, reservation);
                return new StandbyClaimResult(StandbyClaimOutcome.NotAvailable,
                    reservation);
            default:
                // Covers NoReply and any other kind. The result is unresolved unless the process
                // end and seat release both settle at once.
                StandbyAbandonResult resolution =
                    Abandon(reservation, cleanup);
                return new StandbyClaimResult(resolution.Settled
                        ? StandbyClaimOutcome.NotAvailable
                        : StandbyClaimOutcome.AcceptanceUnresolved,
                    reservation);
        }
    }

    /// <summary>
    /// Marks the claim abandoned, removes its core and ends its process. When the process end
    /// and seat release settle at once the cleanup runs; otherwise a background loop retries a
    /// bounded number of times, and the claim's files are left to the sweep if it never settles.
    /// </summary>
    internal StandbyAbandonResult Abandon(
        StandbyReservation reservation,
        Action<StandbyReservation>? cleanup = null)
    {
        Remove(reservation);
        lock (_lock)
        {
            // The claim is marked abandoned before its process is ended, so IsAbandoned already
            // holds while the termination is in progress.
            if (_abandoned.Add(reservation.ClaimId))
            {
                _abandonedOrder.Enqueue(reservation.ClaimId);
                while (_abandonedOrder.Count > AbandonedCapacity)
                {
                    _abandoned.Remove(_abandonedOrder.Dequeue());
                }
            }
        }

        // This first pass runs on the caller's thread and can block for up to ExitConfirmation (2
        // s).
        StandbyAbandonResult result = EndAndReconcile(reservation, false);
        if (result.Settled)
        {
            RunCleanup(cleanup, reservation);
            return result;
        }

        lock (_lock)
        {
            // Added to _unsettled before the retry task starts, so IsActiveClaim stays true and
            // the sweeper keeps the claim's files until the retries stop.
            _unsettled.Add(reservation.ClaimId);
        }
        Task retry = Task.Run(() => RetryUntilSettledAsync(
            reservation,
            cleanup,
            result));
        lock (_lock)
        {
            // Completed tasks are pruned on each new abandonment, so the list does not grow with
            // every claim.
            _retries.RemoveAll(task => task.IsCompleted);
            _retries.Add(retry);
        }

        return result;
    }

    /// <summary>Completes when every scheduled retry has finished.</summary>
    internal Task WhenRetriesFinishedAsync()
    {
        Task[] active;
        lock (_lock)
        {
            active = _retries.ToArray();
        }

        return Task.WhenAll(active);
    }

    /// <summary>
    /// Ends the claimed process and confirms it gone when this pass has not already done
    /// so, then releases its seat.
    /// </summary>
    private StandbyAbandonResult EndAndReconcile(
        StandbyReservation reservation,
        bool ended)
    {
        if (!ended)
        {
            ended = _terminator.EndAndConfirm(
                reservation.ProcessId,
                reservation.ProcessStartUtc,
                ExitConfirmation);
        }

        if (!ended)
        {
            return new StandbyAbandonResult(false, false);
        }

        bool reconciled;
        try
        {
            // With no reconciler set, the seat counts as released.
            reconciled = SeatReconciler?.TryReleaseSeat(
                reservation.ClaimId,
                reservation.ProcessId) ?? true;
        }
        catch (Exception)
        {
            reconciled = false;
        }

        return new StandbyAbandonResult(true, reconciled);
    }

    private async Task RetryUntilSettledAsync(
        StandbyReservation reservation,
        Action<StandbyReservation>? cleanup,
        StandbyAbandonResult last)
    {
        // The retries span at least 24 × 5 s = 120 s, plus up to 2 s per termination attempt while
        // the process is not yet confirmed ended.
        for (int attempt = 0; attempt < RetryAttempts; attempt++)
        {
            await _delay(RetryInterval).ConfigureAwait(false);
            // Passing last.Ended skips ending the process again once its exit was confirmed, so
            // later passes only retry the seat release.
            last = EndAndReconcile(reservation, last.Ended);
            if (last.Settled)
            {
                RunCleanup(cleanup, reservation);
                ReleaseOwnership(reservation.ClaimId);
                return;
            }
        }

        Log.Warn("Standby claim " + reservation.ClaimId + " could not be cleaned up after "
            + RetryAttempts.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " attempts (process ended: " + last.Ended
            + ", seat reconciled: " + last.Reconciled + "); its files are left to the sweep.");
        // Ownership is released even on failure, so the sweeper can collect the files once they
        // pass MinAge.
        ReleaseOwnership(reservation.ClaimId);
    }

    private void ReleaseOwnership(string claimId)
    {
        lock (_lock)
        {
            _unsettled.Remove(claimId);
        }
    }

    /// <summary>
    /// True while a claim is still being retried, has an in-flight dispatch or holds a
    /// reserved core.
    /// </summary>
    internal bool IsActiveClaim(string claimId)
    {
        lock (_lock)
        {
            return _unsettled.Contains(claimId)
                || _dispatches.ContainsKey(claimId)
                || _cores.Values.Any(core => core.ReservedClaimId == claimId);
        }
    }

    private static void RunCleanup(
        Action<StandbyReservation>? cleanup,
        StandbyReservation reservation)
    {
        try
        {
            cleanup?.Invoke(reservation);
        }
        catch (Exception)
        {
            // Cleanup is the sweep's job; an exception here must not rethrow from claim paths.
        }
    }

    /// <summary>
    /// Pairs the active outbound hub-invocation id with its exact sharer and target
    /// connections. Only the matching core reply completes the pending claim; a late, repeated
    /// or crossed reply resolves nobody. False on any input that is not a live reserved pair.
    /// </summary>
    internal bool TryRouteClaim(
        string? recipientClientId,
        string? recipientConnectionId,
        string? callbackId,
        string senderConnectionId)
    {
        if (string.IsNullOrEmpty(recipientClientId) || string.IsNullOrEmpty(recipientConnectionId)
            || string.IsNullOrEmpty(callbackId) || string.IsNullOrEmpty(senderConnectionId))
        {
            return false;
        }

        DateTime now = _utcNow();
        lock (_lock)
        {
            if (!_serverConnections.Contains(senderConnectionId))
            {
                return false;
            }

            Core? recipient = _cores.Values.FirstOrDefault(candidate =>
                candidate.ClientId == recipientClientId);
            if (recipient == null || !recipient.Reserved
                || recipient.ReservedClaimId == null
                || recipient.ConnectionId != recipientConnectionId
                || recipient.ReservedConnectionId != recipientConnectionId)
            {
                return false;
            }

            // Refused when the claim already has a dispatch or the callback id is already
            // expected: one dispatch per claim, one claim per callback id.
            if (_dispatches.ContainsKey(recipient.ReservedClaimId)
                || _expectedReplies.ContainsKey(callbackId))
            {
                return false;
            }

            // Expectations older than ReplyLifetime (60 s) are pruned only here, when a new
            // dispatch is routed.
            foreach (string stale in _expectedReplies.Where(entry =>
                    now - entry.Value.DeliveredUtc > ReplyLifetime)
                .Select(entry => entry.Key).ToList())
            {
                _expectedReplies.Remove(stale);
            }

            var dispatch = new Dispatch(senderConnectionId, recipientConnectionId, now);
            _dispatches[recipient.ReservedClaimId] = dispatch;
            _expectedReplies[callbackId] = dispatch;
            return true;
        }
    }

    /// <summary>
    /// Accepts a client callback only from the exact core connection targeted by the matching
    /// outbound Web API dispatch. A non-hub invocation (no method) or one not awaited is outside
    /// this exchange and accepted as-is. A dispatch reply is consumed once, so a repeated reply
    /// for the same dispatch is rejected.
    /// </summary>
    internal bool AcceptReply(
        string? method, string senderConnectionId, string? recipientConnectionId)
    {
        if (string.IsNullOrEmpty(method))
        {
            return true;
        }

        lock (_lock)
        {
            // The answered check comes before the expected lookup. The expectation was removed
            // when first answered, so without this check a repeat would fall through as an unknown
            // method and be accepted.
            if (_answeredReplies.Contains(method))
            {
                return false;
            }

            if (!_expectedReplies.TryGetValue(method, out Dispatch dispatch))
            {
                // A method that was never routed is outside this exchange and passes unchecked.
                return true;
            }

            // The reply must come from the targeted core connection and be addressed to the server
            // connection that issued the dispatch.
            if (dispatch.CoreConnectionId != senderConnectionId
                || dispatch.IssuingConnectionId != recipientConnectionId)
            {
                return false;
            }

            _expectedReplies.Remove(method);
            _answeredReplies.Add(method);
            _answeredOrder.Enqueue(method);
            while (_answeredOrder.Count > AbandonedCapacity)
            {
                _answeredReplies.Remove(_answeredOrder.Dequeue());
            }

            return true;
        }
    }

    /// <summary>True when the claim's scan must not complete — it was abandoned.</summary>
    internal bool IsAbandoned(string claimId)
    {
        lock (_lock)
        {
            return _abandoned.Contains(claimId);
        }
    }

    /// <summary>
    /// Waits at most <paramref name="remaining"/> for the core's reply and maps it to accepted,
    /// refused or no reply.
    /// </summary>
    internal static StandbyReply AwaitReply(Task<string> reply, TimeSpan remaining, string claimId)
    {
        try
        {
            // A non-positive budget returns no reply without waiting at all.
            if (remaining <= TimeSpan.Zero || !reply.Wait(remaining))
            {
                return new StandbyReply(StandbyReplyKind.NoReply, string.Empty);
            }

            // A well-formed reply naming a different claim id counts as no reply, so the claim is
            // abandoned rather than accepted.
            return StandbyClaimProtocol.TryParseReply(reply.Result, out string replyClaimId,
                out bool accepted, out string diagnostic)
                && replyClaimId == claimId
                    ? new StandbyReply(accepted
                        ? StandbyReplyKind.Accepted
                        : StandbyReplyKind.Refused, diagnostic)
                    : new StandbyReply(StandbyReplyKind.NoReply, string.Empty);
        }
        catch (AggregateException)
        {
            return new StandbyReply(StandbyReplyKind.NoReply, string.Empty);
        }
    }

    private void Remove(StandbyReservation reservation)
    {
        lock (_lock)
        {
            _cores.Remove(reservation.CapabilityKey);
            _dispatches.Remove(reservation.ClaimId);
        }
    }

    private sealed class Core
    {
        internal DateTime IssuedUtc;
        internal int ProcessId;
        internal DateTime ProcessStartUtc;
        internal string? ConnectionId;
        internal string? ClientId;

        /// <summary>
        /// The capability secret itself; cores are keyed by its SHA-256 hash.
        /// </summary>
        internal string Capability = string.Empty;
        internal bool Reserved;
        internal string? ReservedConnectionId;
        internal string? ReservedClaimId;
    }

    private readonly record struct Dispatch(
        string IssuingConnectionId, string CoreConnectionId, DateTime DeliveredUtc);

    private static string KeyOf(string capability) => Convert.ToHexString(
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(capability)));

    private static readonly System.Text.RegularExpressions.Regex CapabilityValuePattern = new(
        @"(Capability(?:\\u[0-9a-fA-F]{4}|%[0-9a-fA-F]{2}|&#[xX]?[0-9a-fA-F]+;|[^0-9a-fA-F]){0,24})[0-9a-fA-F]{32,}",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));
}
