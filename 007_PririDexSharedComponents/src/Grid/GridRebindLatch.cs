using System.Threading;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Latch for a grid data rebind. While a rebind is running, further requests
/// are queued for a single re-run instead of rebinding nested.
/// </summary>
public sealed class GridRebindLatch
{
    // 0 = free, 1 = held, 2 = held with a queued rebind.
    private int _held;

    /// <summary>
    /// Holds the latch; false while it is held.
    /// </summary>
    public bool TryBegin() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

    /// <summary>
    /// Holds the latch, or queues a single rebind while a rebind is running.
    /// Returns true when the caller now holds the latch.
    /// </summary>
    public bool TryBeginOrQueue()
    {
        while (true)
        {
            // Lock-free loop: a failed exchange means the state moved, so it reads again.
            var state = Volatile.Read(ref _held);
            if (state == 0)
            {
                if (Interlocked.CompareExchange(ref _held, 1, 0) != 0)
                {
                    continue;
                }

                return true;
            }

            // A state already at 2 stays at 2, so any number of requests during one rebind
            // collapse into one re-run.
            if (state == 2 || Interlocked.CompareExchange(ref _held, 2, 1) == 1)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Drops a queued rebind without reporting it.
    /// </summary>
    public void Release() => Interlocked.Exchange(ref _held, 0);

    /// <summary>
    /// Releases the latch and returns whether a queued rebind has to be run.
    /// </summary>
    public bool ReleaseAndTakeQueued() =>
        Interlocked.Exchange(ref _held, 0) == 2;

    public bool IsHeld => Volatile.Read(ref _held) != 0;
}
