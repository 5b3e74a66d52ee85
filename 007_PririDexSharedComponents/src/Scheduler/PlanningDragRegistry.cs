/*
 * Keeps short-lived string tokens that each stand for one item being dragged by one owner, with an
 * expiry time. Begin and TryBegin add entries, TryResolve reads one without removing it, and
 * TryConsume and Cancel remove it. A timer and each TryBegin call sweep out expired entries, and
 * CleanupOwner removes every entry of one owner. Each removal matches both the token and the exact
 * entry it was checked against. After Dispose, adding throws, while lookups and removals return
 * false or 0.
 */
namespace PririDex.SharedComponents.Scheduler;

using System.Collections.Concurrent;
using PririDex.Common.Objects;

public sealed class PlanningDragRegistry : IPlanningDragRegistry, IDisposable
{
    /// <summary>
    /// Tokens expire this long after TryBegin unless the constructor is given another lifetime.
    /// </summary>
    public static readonly TimeSpan DefaultTokenLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DefaultCleanupInterval = TimeSpan.FromSeconds(15);
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _tokenLifetime;
    private readonly ITimer _cleanupTimer;
    /// <summary>
    /// 0 while live and 1 after Dispose; Interlocked.Exchange makes sure the teardown in Dispose
    /// runs only once.
    /// </summary>
    private int _disposed;

    public PlanningDragRegistry(
        TimeProvider? timeProvider = null,
        TimeSpan? tokenLifetime = null,
        TimeSpan? cleanupInterval = null)
    {
        this._timeProvider = timeProvider ?? TimeProvider.System;
        this._tokenLifetime = tokenLifetime ?? DefaultTokenLifetime;
        if (this._tokenLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(tokenLifetime));
        }

        TimeSpan cleanupPeriod = cleanupInterval ?? DefaultCleanupInterval;
        if (cleanupPeriod <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(cleanupInterval));
        }

        // The static callback gets the registry through the state argument, so it captures
        // nothing. It first fires after one period and then every period after that. A tick that
        // races Dispose does nothing, because CleanupExpired returns 0 once the registry is
        // disposed.
        this._cleanupTimer = this._timeProvider.CreateTimer(
            static state => ((PlanningDragRegistry)state!).CleanupExpired(),
            this,
            cleanupPeriod,
            cleanupPeriod);
    }

    public string Begin(Guid ownerId, SeltavanItem item)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref this._disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(item);

        string token;
        do
        {
            // The "N" format gives 32 hex digits with no hyphens, which passes IsValidToken. The
            // loop only repeats if TryAdd finds the token already taken.
            token = Guid.NewGuid().ToString("N");
        }
        while (!this.TryBegin(ownerId, item, token));

        return token;
    }

    public bool TryBegin(Guid ownerId, SeltavanItem item, string token)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref this._disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(item);

        // A caller-supplied token must be exactly 32 hex digits; any other token gives false and
        // nothing is stored.
        if (!IsValidToken(token))
        {
            return false;
        }

        // Sweeping first frees the key of an expired entry with the same token, so TryAdd below
        // can succeed instead of colliding with it.
        this.CleanupExpired();
        // For example, with the current time at 10:00:00 and a two-minute lifetime, the entry
        // expires at 10:02:00 and counts as expired from that instant on.
        DateTimeOffset expiresAt = this._timeProvider.GetUtcNow().Add(this._tokenLifetime);
        return this._entries.TryAdd(token, new Entry(ownerId, item, expiresAt));
    }

    public bool TryResolve(Guid ownerId, string token, out SeltavanItem? item)
    {
        item = null;
        if (Volatile.Read(ref this._disposed) != 0 || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (!this._entries.TryGetValue(token, out Entry? entry))
        {
            return false;
        }

        if (this.IsExpired(entry))
        {
            // An expired entry found here is removed at once instead of waiting for the next timer
            // sweep.
            this.Remove(token, entry);
            return false;
        }

        // A token held by another owner gives the same false result as an unknown token, and the
        // entry stays in place.
        if (entry.OwnerId != ownerId)
        {
            return false;
        }

        item = entry.Item;
        return true;
    }

    public bool TryConsume(Guid ownerId, string token, out SeltavanItem? item)
    {
        item = null;
        // TryResolve already covers the disposal, blank-token, expiry and owner checks.
        if (!this.TryResolve(ownerId, token, out SeltavanItem? resolvedItem) || resolvedItem is null)
        {
            return false;
        }

        // The entry is read again and removed as the exact pair. If several callers consume the
        // same token at the same time, only one Remove succeeds, so only one of them receives the
        // item.
        if (!this._entries.TryGetValue(token, out Entry? entry) ||
            entry.OwnerId != ownerId ||
            this.IsExpired(entry) ||
            !this.Remove(token, entry))
        {
            return false;
        }

        item = resolvedItem;
        return true;
    }

    public bool Cancel(Guid ownerId, string token)
    {
        // Expiry is not checked here, so cancelling an expired entry that is still stored removes
        // it and returns true.
        if (Volatile.Read(ref this._disposed) != 0 ||
            string.IsNullOrWhiteSpace(token) ||
            !this._entries.TryGetValue(token, out Entry? entry) ||
            entry.OwnerId != ownerId)
        {
            return false;
        }

        return this.Remove(token, entry);
    }

    public int CleanupExpired()
    {
        if (Volatile.Read(ref this._disposed) != 0)
        {
            return 0;
        }

        int removed = 0;
        // The dictionary can be enumerated while entries are removed. Entries added during the
        // sweep may or may not be visited.
        foreach ((string token, Entry entry) in this._entries)
        {
            if (this.IsExpired(entry) && this.Remove(token, entry))
            {
                removed++;
            }
        }

        return removed;
    }

    public int CleanupOwner(Guid ownerId)
    {
        if (Volatile.Read(ref this._disposed) != 0)
        {
            return 0;
        }

        int removed = 0;
        foreach ((string token, Entry entry) in this._entries)
        {
            if (entry.OwnerId == ownerId && this.Remove(token, entry))
            {
                removed++;
            }
        }

        return removed;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref this._disposed, 1) != 0)
        {
            return;
        }

        // The timer is stopped before the entries are cleared, and its callback returns 0 once the
        // disposed flag is set.
        this._cleanupTimer.Dispose();
        this._entries.Clear();
    }

    private bool IsExpired(Entry entry)
    {
        // The comparison uses <=, so an entry whose expiry equals the current time already counts
        // as expired.
        return entry.ExpiresAt <= this._timeProvider.GetUtcNow();
    }

    private bool Remove(string token, Entry entry)
    {
        // This Remove only succeeds if the token still maps to an Entry record equal to the given
        // one, so an entry added in its place is kept.
        return ((ICollection<KeyValuePair<string, Entry>>)this._entries).Remove(new KeyValuePair<string, Entry>(token, entry));
    }

    private static bool IsValidToken(string token)
    {
        // Uri.IsHexDigit accepts both upper-case and lower-case hex letters.
        return token.Length == 32 && token.All(Uri.IsHexDigit);
    }

    private sealed record Entry(Guid OwnerId, SeltavanItem Item, DateTimeOffset ExpiresAt);
}
