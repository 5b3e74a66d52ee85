/*
 * Throttles calls to the AI provider in two ways: a semaphore caps how many leases are outstanding
 * at once, and a one-minute sliding window of reservations caps both the request count and the
 * token total. AcquireAsync takes a slot, then loops under a lock. Each pass prunes expired
 * reservations and works out how long until the new estimate fits, then either records a
 * reservation or sleeps on the injected TimeProvider. The returned lease keeps the slot until it
 * is disposed, and it can replace the reservation's estimate with real usage, which later window
 * calculations then count.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

using Microsoft.Extensions.Options;

/// <summary>
/// Thrown when a request cannot fit the per-minute token budget at all, or could only start after
/// the caller's deadline.
/// </summary>
internal sealed class AiProviderCapacityException(string message) : Exception(message)
{
}

internal sealed class AiProviderLimiter
{
    internal const long MinimumRequestTokens = 5700;

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// <summary>
    /// At never changes, so entries appended as they are admitted stay sorted oldest first; Tokens
    /// is rewritten under the lock by Correct.
    /// </summary>
    internal sealed class Reservation(DateTimeOffset At, long Tokens)
    {
        public DateTimeOffset At { get; } = At;

        public long Tokens { get; set; } = Tokens;
    }

    public AiProviderLimiter(IOptions<AiChatOptions> options, TimeProvider time)
    {
        _options = options;
        _time = time;
        // A configured concurrency of 0 still allows one caller, and 50 is cut to 16.
        _slots = new(Math.Clamp(_options.Value.ProviderConcurrency, 1, 16));
    }

    private IOptions<AiChatOptions> _options;
    private TimeProvider _time;
    private readonly SemaphoreSlim _slots;
    private readonly object _gate = new();
    private readonly List<Reservation> _window = [];

    public async Task<AiProviderLease> AcquireAsync(long estimatedTokens, DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        var settings = _options.Value;
        // Such a request could never fit even in an empty window, so it fails at once instead of
        // waiting.
        if (estimatedTokens > settings.ProviderTokensPerMinute)
        {
            throw new AiProviderCapacityException("The request is larger than the provider token budget per minute.");
        }

        // On success the slot stays held and passes to the lease; any exception below, including
        // cancellation or a capacity failure, returns it in the catch.
        await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                TimeSpan wait;
                lock (_gate)
                {
                    var now = _time.GetUtcNow();
                    _window.RemoveAll(entry => entry.At + Window <= now);
                    wait = GetWait(now, estimatedTokens, settings);
                    if (wait <= TimeSpan.Zero)
                    {
                        var reservation = new Reservation(now, estimatedTokens);
                        _window.Add(reservation);

                        return new(this, reservation);
                    }

                    // Rather than sleeping past the deadline, the call fails as soon as the window
                    // would free up too late.
                    if (now + wait > deadline)
                    {
                        throw new AiProviderCapacityException("The provider budget is exhausted until after the turn deadline.");
                    }
                }

                await Task.Delay(wait, _time, cancellationToken).ConfigureAwait(false);
            }

        }
        catch
        {
            _slots.Release();
            throw;
        }
    }

    private TimeSpan GetWait(DateTimeOffset now, long estimatedTokens, AiChatOptions settings)
    {
        var wait = TimeSpan.Zero;

        if (_window.Count >= settings.ProviderRequestsPerMinute)
        {
            // Entries are oldest first, so with a limit of 3 and 5 entries, the one at index 2
            // must expire before one more can be added.
            wait = _window[_window.Count - settings.ProviderRequestsPerMinute].At + Window - now;
        }

        // With a budget of 10000, window entries of 4000 and 3000 and an estimate of 5000, the
        // overflow is 2000; the first entry alone frees that much, so the wait runs until it
        // expires, and the larger of the two waits is returned.
        var overflow = _window.Sum(entry => entry.Tokens) + estimatedTokens - settings.ProviderTokensPerMinute;
        if (overflow > 0)
        {
            long released = 0;
            foreach (var entry in _window)
            {
                released += entry.Tokens;
                if (released >= overflow)
                {
                    var tokenWait = entry.At + Window - now;
                    wait = tokenWait > wait ? tokenWait : wait;

                    break;
                }
            }
        }

        return wait;
    }

    internal void Correct(Reservation reservation, long actualTokens)
    {
        lock (_gate)
        {
            reservation.Tokens = actualTokens;
        }
    }

    internal void Release()
    {
        _slots.Release();
    }
}

internal sealed class AiProviderLease(AiProviderLimiter owner, AiProviderLimiter.Reservation reservation) : IDisposable
{
    private readonly AiProviderLimiter _owner = owner;
    private readonly AiProviderLimiter.Reservation _reservation = reservation;
    private int _released;

    public void Complete(long actualTokens)
    {
        // A zero or negative count leaves the estimate in the window.
        if (actualTokens > 0)
        {
            _owner.Correct(_reservation, actualTokens);
        }
    }

    public void Dispose()
    {
        // The exchange makes repeated Dispose calls release the slot only once.
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _owner.Release();
        }
    }
}
