/*
 * Passes one cleanup result to a single consumer: Publish replaces any pending result, and TryTake
 * atomically removes it, returning null when none waits.
 */
namespace PririDex.Common.Objects;

public static class ClearCacheCleanupResultHolder {
   private static ClearCacheCleanupResult _pending;
   public static void Publish(ClearCacheCleanupResult result) {
      ArgumentNullException.ThrowIfNull(result);
      Interlocked.Exchange(ref _pending, result);
   }
   public static ClearCacheCleanupResult TryTake() => Interlocked.Exchange(ref _pending, null);
}
