/*
 * Counts outstanding leases with interlocked operations: each Acquire adds one, and the returned
 * lease subtracts one when disposed.
 */
namespace PririDex.Common.Models.Identity;

/// <summary>
/// 引用计数：存在任意一个 popup/外链 WebView2 时为 true。
/// </summary>
public static class SecondaryWebViewScope
{
    private static int _activeLeaseCount;

    public static bool IsActive => Volatile.Read(ref _activeLeaseCount) > 0;

    public static int ActiveLeaseCount => Volatile.Read(ref _activeLeaseCount);

    public static IDisposable Acquire()
    {
        Interlocked.Increment(ref _activeLeaseCount);
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose of a lease decrements, so repeated disposal cannot push the
            // count below the leases still held.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Decrement(ref _activeLeaseCount);
            }
        }
    }
}
