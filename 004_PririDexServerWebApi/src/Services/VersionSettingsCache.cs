/*
 * Caches one string for 60 seconds behind a lock, calling the supplied reader only when no valid
 * value is held.
 */
using System;

namespace PririDex.Server.WebApi.Services {
    public sealed class VersionSettingsCache {
        internal static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new object();
        private string _value;
        private DateTime _expiresUtc;

        public VersionSettingsCache(Func<DateTime> utcNow) {
            _utcNow = utcNow;
        }

        public string Get(Func<(string Value, bool CacheSuccessfulRead)> read) {
            lock (_gate) {
                DateTime now = _utcNow();
                // A null value is never served from the cache. The reader runs inside the lock, so
                // concurrent callers wait for a single read.
                if (_value != null && now < _expiresUtc) {
                    return _value;
                }
                (string value, bool cacheSuccessfulRead) = read();
                // Only a read flagged as cacheable starts a new window: one made at t = 0 s is
                // reused until t = 60 s. An unflagged result is returned but not stored.
                if (cacheSuccessfulRead) {
                    _value = value;
                    _expiresUtc = now + Window;
                }
                return value;
            }
        }
    }
}
