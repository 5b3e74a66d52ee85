/*
 * Keeps an in-memory cache of grid view entries keyed by view name, each holding the view's DTS
 * info, settings response, data result and cache time. Writes go through a per-view semaphore kept
 * in a second dictionary, while reads and the key listing use the cache directly without locking.
 * Remove and Clear also discard semaphores, so a writer checks after waiting that the semaphore it
 * holds is still the registered one.
 */
using System.Collections.Concurrent;

namespace PririDex.Common.Grid
{
    public sealed class ViewCacheEntry
    {
        public string ViewName { get; init; }

        public DtsInfo DtsInfo { get; init; }

        public LoadGridViewSettingsResponse ViewSettingsResponse { get; init; }

        public object DataResult { get; init; }
        public DateTimeOffset CachedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    }

    public sealed class ViewCacheService
    {
        /// <summary>
        /// Ordinal ignore-case keys mean "Orders" and "orders" share one entry and one lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, ViewCacheEntry> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        // per-view lock to avoid half-updated entries
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
            new(StringComparer.OrdinalIgnoreCase);

        private SemaphoreSlim GetLock(string viewName) =>
            _locks.GetOrAdd(viewName, _ => new SemaphoreSlim(1, 1));

        public async Task SetViewToCache(
            string viewName,
            DtsInfo dtsInfo,
            LoadGridViewSettingsResponse viewSettingsResponse,
            object dataResult)
        {
            if (string.IsNullOrWhiteSpace(viewName))
                throw new ArgumentException("viewName must not be null/empty.", nameof(viewName));

            var sem = GetLock(viewName);
            await sem.WaitAsync().ConfigureAwait(false);
            // If Remove or Clear dropped this semaphore, or GetLock replaced it, while we waited,
            // release it and take the current one. Otherwise two writers could each hold a
            // different semaphore for the same view.
            while (!_locks.TryGetValue(viewName, out var current) || !ReferenceEquals(current, sem))
            {
                sem.Release();
                sem = GetLock(viewName);
                await sem.WaitAsync().ConfigureAwait(false);
            }
            try
            {
                var entry = new ViewCacheEntry
                {
                    ViewName = viewName,
                    DtsInfo = dtsInfo,
                    ViewSettingsResponse = viewSettingsResponse,
                    DataResult = dataResult,
                    CachedAtUtc = DateTimeOffset.UtcNow
                };

                // The indexer replaces any earlier entry, so the latest write wins.
                _cache[viewName] = entry;
            }
            finally
            {
                sem.Release();
            }
        }

        public ICollection<string> GetViewNames() => _cache.Keys;

        public bool TryGetViewFromCache(string viewName, out ViewCacheEntry entry)
        {
            // Null or blank names return false instead of reaching the dictionary, which throws on
            // a null key.
            if (string.IsNullOrWhiteSpace(viewName))
            {
                entry = null;
                return false;
            }

            return _cache.TryGetValue(viewName, out entry);
        }

        public bool Remove(string viewName)
        {
            if (string.IsNullOrWhiteSpace(viewName)) return false;

            var removed = _cache.TryRemove(viewName, out _);

            // Only drop the lock while no other thread holds it
            if (_locks.TryGetValue(viewName, out var sem) && sem.Wait(0))
            {
                // The pair overload removes the lock only if the name still maps to this same
                // semaphore, so a newer one from GetLock stays.
                _locks.TryRemove(new KeyValuePair<string, SemaphoreSlim>(viewName, sem));
                sem.Release();
            }

            return removed;
        }

        public void Clear()
        {
            // Each lock is removed, so a later GetLock creates a fresh one.
            foreach (var kv in _locks)
            {
                _locks.TryRemove(kv.Key, out _);
            }

            _cache.Clear();
        }
    }
}
