/*
 * Decides for each reset request whether it is allowed, in per-address cooldown, or blocked. One
 * lock guards a shared fixed window, a map of recently allowed addresses and an escalating block.
 * Once five requests have been accepted in a 60-second window, the next one starts a block, and
 * any request during a block lengthens it along the ladder. The ladder step falls back to the
 * first rung once the block has ended and a further quiet period of the current rung's length has
 * passed.
 */
using System;
using System.Collections.Generic;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// RetryAfterSeconds is non-zero only for Blocked.
/// </summary>
public readonly record struct PasswordResetRateDecision(PasswordResetRateOutcome Outcome, int RetryAfterSeconds);

/// <summary>
/// Process-global throttle for the unauthenticated password reset
/// endpoint. One window for all users on purpose: per-address state would
/// grow with every distinct input, while a global window also bounds the
/// database load a script could cause. Sustained abuse escalates the block
/// down a ladder.
/// </summary>
public sealed class PasswordResetRateLimiter
{
    public const int PermitsPerWindow = 5;
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan AddressCooldown = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Block lengths in minutes, indexed by _step; the last rung repeats once it is reached.
    /// </summary>
    private static readonly int[] LadderMinutes = [1, 5, 10, 15, 20, 25, 30];

    private readonly object _sync = new();
    private readonly Dictionary<string, DateTimeOffset> _lastAllowed = new(StringComparer.Ordinal);
    private readonly TimeProvider _timeProvider;
    private DateTimeOffset _windowStart = DateTimeOffset.MinValue;
    private int _windowCount;
    private DateTimeOffset _blockEnds = DateTimeOffset.MinValue;
    private int _step;

    public PasswordResetRateLimiter(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public PasswordResetRateDecision TryAcquire(string normalizedEmail)
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        lock (_sync)
        {
            EvictExpiredAddresses(now);
            // Example: at step 2, a block ending at 10:00 resets the step only from 10:10 on. The
            // initial MinValue block end always resets it.
            if (now >= _blockEnds + TimeSpan.FromMinutes(LadderMinutes[_step])) { _step = 0; }

            if (now < _blockEnds)
            {
                // Each request during a block moves one rung up and restarts the block from now,
                // so a steady stream keeps extending it: 1, then 5, then 10 minutes and so on.
                _step = Math.Min(_step + 1, LadderMinutes.Length - 1);
                _blockEnds = now + TimeSpan.FromMinutes(LadderMinutes[_step]);
                return Blocked(now);
            }

            // A repeat for the same address within 60 s is answered without using a window permit.
            if (_lastAllowed.TryGetValue(normalizedEmail, out DateTimeOffset previous) && now - previous < AddressCooldown)
            {
                return new PasswordResetRateDecision(PasswordResetRateOutcome.Cooldown, 0);
            }

            if (now - _windowStart >= Window)
            {
                _windowStart = now;
                _windowCount = 0;
            }

            // Example: five addresses are allowed at 0 s, 10 s, 20 s, 30 s and 40 s. A sixth
            // distinct address at 50 s starts a block of LadderMinutes[_step] minutes.
            if (_windowCount >= PermitsPerWindow)
            {
                _blockEnds = now + TimeSpan.FromMinutes(LadderMinutes[_step]);
                return Blocked(now);
            }

            _windowCount++;
            _lastAllowed[normalizedEmail] = now;
            return new PasswordResetRateDecision(PasswordResetRateOutcome.Allowed, 0);
        }
    }

    private PasswordResetRateDecision Blocked(DateTimeOffset now)
    {
        // The value is rounded up and is at least 1, so a block ending in 0.2 s still reports 1
        // second.
        int seconds = (int)Math.Ceiling((_blockEnds - now).TotalSeconds);
        return new PasswordResetRateDecision(PasswordResetRateOutcome.Blocked, Math.Max(1, seconds));
    }

    private void EvictExpiredAddresses(DateTimeOffset now)
    {
        foreach (KeyValuePair<string, DateTimeOffset> entry in _lastAllowed)
        {
            // Keeps the map limited to addresses allowed within the last cooldown period.
            if (now - entry.Value >= AddressCooldown) { _lastAllowed.Remove(entry.Key); }
        }
    }
}
