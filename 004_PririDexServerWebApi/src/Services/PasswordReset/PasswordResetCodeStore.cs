using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// Issued outside the store's lock so a draw that loses is a dead random value — gaps in the
/// sequence are acceptable, reusing one is not. <c>Generation</c> identifies
/// each issue, so the workers' attempt budgets apply to a code and none is ever carried over to
/// the next.
/// </summary>
public sealed record PasswordResetIssuedCode(string Code, long Generation, DateTimeOffset ExpiresUtc);

/// <summary>
/// The pending password-reset codes, owned by this host.
/// Process-lifetime: a restart rejects every earlier mail ("code not valid") with no special
/// handling.
/// </summary>
public sealed class PasswordResetCodeStore
{
    public const int MaxAttempts = 5;

    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    /// <param name="Reserved">
    /// A redeem is in flight for this code: Verify, Consume and Release
    /// treat it accordingly. Two requests cannot validate the same code at the same time.
    /// </param>
    private sealed record Entry(
        string Code,
        DateTimeOffset ExpiresUtc,
        int Attempts,
        long Generation,
        bool Reserved = false);

    private readonly TimeProvider _timeProvider;
    private readonly Func<int> _nextNumber;
    private readonly ConcurrentDictionary<int, Entry> _entries = new();
    private long _lastGeneration;

    public PasswordResetCodeStore(TimeProvider timeProvider)
        : this(timeProvider, () => RandomNumberGenerator.GetInt32(0, 1_000_000))
    {
    }

    internal PasswordResetCodeStore(TimeProvider timeProvider, Func<int> nextNumber)
    {
        _timeProvider = timeProvider;
        _nextNumber = nextNumber;
    }

    /// <summary>Issues the user's code, replacing whatever code they had pending.</summary>
    public PasswordResetIssuedCode Issue(int userId)
    {
        // Expired entries are only swept when a code is issued; until then Verify and IsCurrent
        // reject them by time.
        PruneExpired();

        // "D6" zero-pads the number, so 4217 becomes "004217"; codes are always six digits from
        // 000000 to 999999.
        var code = _nextNumber().ToString("D6", CultureInfo.InvariantCulture);
        var generation = Interlocked.Increment(ref _lastGeneration);
        var expiresUtc = _timeProvider.GetUtcNow() + CodeLifetime;

        // This overwrites unconditionally, even a reserved entry, so a redeem in flight for the
        // old generation later fails its Consume or Release on the generation check.
        _entries[userId] = new Entry(code, expiresUtc, Attempts: 0, generation);

        return new PasswordResetIssuedCode(code, generation, expiresUtc);
    }

    /// <summary>Checks a submitted code; each wrong submission counts against the budget.</summary>
    /// <returns>
    /// On success the code is RESERVED and <paramref name="generation"/> is the worker's to
    /// release or consume.
    /// </returns>
    public PasswordResetRedeemResult Verify(int userId, string code, out long generation)
    {
        generation = 0;

        while (true)
        {
            if (!_entries.TryGetValue(userId, out var entry))
            {
                return PasswordResetRedeemResult.None;
            }

            if (_timeProvider.GetUtcNow() >= entry.ExpiresUtc)
            {
                // The remove takes the pair, so it only succeeds if the entry is still the one
                // that was read; a freshly issued code for the same user is never deleted by an
                // old read.
                _entries.TryRemove(new KeyValuePair<int, Entry>(userId, entry));
                return PasswordResetRedeemResult.Expired;
            }

            if (CodeMatches(entry.Code, code))
            {
                if (entry.Reserved)
                {
                    // Someone's submit is already under way: this one may change nothing.
                    return PasswordResetRedeemResult.Busy;
                }

                // Every update compares against the snapshot that was read; losing the race to
                // another request rereads the entry and decides again.
                if (!_entries.TryUpdate(userId, entry with { Reserved = true }, entry))
                {
                    continue;
                }

                generation = entry.Generation;
                return PasswordResetRedeemResult.Success;
            }

            // A wrong guess also counts while the code is reserved. The fifth wrong guess
            // (MaxAttempts 5) removes the code and returns Dead, not Wrong.
            var attempts = entry.Attempts + 1;
            var became = attempts >= MaxAttempts
                ? _entries.TryRemove(new KeyValuePair<int, Entry>(userId, entry))
                : _entries.TryUpdate(userId, entry with { Attempts = attempts }, entry);

            if (!became)
            {
                continue;
            }

            return attempts < MaxAttempts ? PasswordResetRedeemResult.Wrong : PasswordResetRedeemResult.Dead;
        }
    }

    /// <summary>Deletes the code, and only this generation's.</summary>
    public bool Consume(int userId, long generation)
    {
        while (true)
        {
            if (!_entries.TryGetValue(userId, out var entry))
            {
                return false;
            }

            // A newer issue replaced this generation, so the newer code must not be consumed on
            // the old one's behalf.
            if (entry.Generation != generation)
            {
                return false;
            }

            if (_entries.TryRemove(new KeyValuePair<int, Entry>(userId, entry)))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// A redeem could not conclude for an infrastructure reason: the request is answered
    /// generically and retried, but the code must NOT be lost the way consuming it would lose
    /// it. <see langword="true"/> only when the reserved entry still belongs to this generation
    /// and is back to its unreserved state.
    /// </summary>
    public bool Release(int userId, long generation)
    {
        while (true)
        {
            if (!_entries.TryGetValue(userId, out var entry))
            {
                return false;
            }

            // Releasing an entry that is not reserved reports false, so a double release cannot be
            // mistaken for success.
            if (entry.Generation != generation || !entry.Reserved)
            {
                return false;
            }

            var released = entry with { Reserved = false };

            if (_entries.TryUpdate(userId, released, entry))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Whether the generation this enqueued job carries is still the user's current code.
    /// <see langword="false"/> means the job is no longer worth delivering: the user replaced the
    /// code since or its expiry passed while the job waited.
    /// </summary>
    public bool IsCurrent(int userId, long generation) =>
        _entries.TryGetValue(userId, out var entry)
        && entry.Generation == generation
        && _timeProvider.GetUtcNow() < entry.ExpiresUtc;

    private void PruneExpired()
    {
        var utcNow = _timeProvider.GetUtcNow();
        foreach (var kvp in _entries)
        {
            if (utcNow >= kvp.Value.ExpiresUtc)
            {
                _entries.TryRemove(kvp);
            }
        }
    }

    /// <remarks>Fixed-time is overkill for six random digits, but nothing here is in the comparison's way.</remarks>
    private static bool CodeMatches(string expected, string submitted) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(submitted));
}
