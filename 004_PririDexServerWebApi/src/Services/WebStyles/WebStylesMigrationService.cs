/*
 * Runs the WebStyles migration as a background job that calls the bridge up to a fixed number of
 * times, pausing between attempts. Each attempt runs the blocking bridge call on the thread pool.
 * It turns the XML reply or exception into one of the states already, migrated or failed, and
 * records a failure text in _lastFailure for the final warning. Only a migrated result clears the
 * database parameter cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PririDex.Server.WebApi.Services.WebStyles {
    /// <summary>
    /// Runs the <c>WebStyles</c> migration in the background after start-up, retrying a
    /// limited number of times, and clears the cached database parameters once the
    /// values have been migrated.
    /// </summary>
    public sealed class WebStylesMigrationService : BackgroundService {
        internal const int DefaultMaxAttempts = 20;
        internal static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(30);

        private readonly IWebStylesMigrationBridge _bridge;
        /// <summary>
        /// The public constructor makes this clear resources.DatabaseParameter. The internal
        /// constructor lets the action, delay and attempt count be supplied.
        /// </summary>
        private readonly Action _invalidateParameterCache;
        private readonly TimeSpan _retryDelay;
        private readonly int _maxAttempts;
        private readonly ILogger<WebStylesMigrationService> _logger;
        /// <summary>
        /// Serializes bridge calls. It is taken before each attempt and released inside the pooled
        /// work item once Migrate returns or throws.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private string _lastFailure = string.Empty;

        public WebStylesMigrationService(
                IWebStylesMigrationBridge bridge,
                StaticSeltavanResourcesService resources,
                ILogger<WebStylesMigrationService> logger)
            : this(bridge, () => resources.DatabaseParameter.Clear(),
                  DefaultRetryDelay, DefaultMaxAttempts, logger) {
        }

        internal WebStylesMigrationService(
                IWebStylesMigrationBridge bridge,
                Action invalidateParameterCache,
                TimeSpan retryDelay,
                int maxAttempts,
                ILogger<WebStylesMigrationService> logger) {
            _bridge = bridge;
            _invalidateParameterCache = invalidateParameterCache;
            _retryDelay = retryDelay;
            _maxAttempts = maxAttempts;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
            // Yielding first returns control to the host, so start-up does not wait for the first
            // migration attempt.
            await Task.Yield();
            try {
                for (int attempt = 1; attempt <= _maxAttempts; attempt++) {
                    string state = await TryMigrateAsync(stoppingToken);
                    if (state == "already") {
                        return;
                    }
                    if (state == "migrated") {
                        InvalidateParameterCache();
                        return;
                    }
                    // No delay follows the last attempt. With the defaults, 20 attempts mean at
                    // most 19 waits of 30 s, about 9.5 minutes plus call time. A maximum of zero
                    // or less skips the loop and logs the warning at once.
                    if (attempt < _maxAttempts) {
                        await Task.Delay(_retryDelay, stoppingToken);
                    }
                }
                _logger.LogWarning(
                    "The WebStyles migration did not complete after {Attempts} attempts; the existing WebStyles rows stay as they are (missing ones use the code defaults) until the next server start. Last failure: {Failure}",
                    _maxAttempts, _lastFailure);
            } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
                // Server shutdown interrupted the migration; the next start repeats it.
            } catch (Exception ex) {
                _logger.LogError(ex,
                    "The WebStyles migration stopped unexpectedly; the existing WebStyles rows stay as they are until the next server start.");
            }
        }

        private async Task<string> TryMigrateAsync(CancellationToken stoppingToken) {
            await _gate.WaitAsync(stoppingToken);
            _lastFailure = string.Empty;
            // CancellationToken.None makes the delegate run in every case, so its finally releases
            // the gate. WaitAsync lets shutdown stop waiting while Migrate may still be running.
            string raw = await Task.Run(() => {
                try {
                    return _bridge.Migrate();
                } catch (Exception ex) {
                    // An exception is reduced to its type name and message and reported as an
                    // empty result, which ReadState treats as failure.
                    _lastFailure = ex.GetType().Name + ": " + ex.Message;
                    return string.Empty;
                } finally {
                    _gate.Release();
                }
            }, CancellationToken.None).WaitAsync(stoppingToken);
            return ReadState(raw);
        }

        private string ReadState(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) {
                // Keeps an exception text recorded during this attempt; otherwise it notes that
                // the reply was empty.
                _lastFailure = _lastFailure.Length > 0
                    ? _lastFailure
                    : "The helper delivered no result.";
                return "failed";
            }
            try {
                XElement root = XDocument.Parse(raw).Root;
                // A root other than MIGRATEWEBSTYLES, or a missing state attribute, gives a null
                // state and ends as an unexpected result.
                string state = root?.Name.LocalName == "MIGRATEWEBSTYLES"
                    ? (string)root.Attribute("state")
                    : null;
                if (state == "already") {
                    return state;
                }
                if (state == "migrated") {
                    _logger.LogInformation(
                        "The WebStyles migration finished: old tab color {OldTab}, selected tab {Selected}, inactive tab {Inactive}, strip {Back}, read-only keys '{ReadOnly}'.",
                        (string)root.Attribute("oldTab"), (string)root.Attribute("selected"),
                        (string)root.Attribute("inactive"), (string)root.Attribute("back"),
                        (string)root.Attribute("readonly"));
                    return state;
                }
                // A missing attribute casts to null, so parts of the text can be empty. For
                // example, state="failed" step="3" reason="locked" yields "step 3: locked".
                _lastFailure = state == "failed"
                    ? "step " + (string)root.Attribute("step") + ": " +
                            (string)root.Attribute("reason")
                    : "Unexpected helper result.";
            } catch (XmlException ex) {
                _lastFailure = "Unparseable helper result: " + ex.Message;
            }
            return "failed";
        }

        /// <summary>
        /// A failure to clear the cache is only logged, so the migration still counts as done and
        /// is not retried.
        /// </summary>
        private void InvalidateParameterCache() {
            try {
                _invalidateParameterCache();
            } catch (Exception ex) {
                _logger.LogWarning(ex,
                    "The DatabaseParameter cache could not be cleared after the WebStyles migration; clients may keep the previous colors until the cached responses expire.");
            }
        }
    }
}
