/*
 * Records telemetry for LLM API calls. Start opens an LlmOperationScope, which starts a Sentry
 * child span under the current span and collects user, class ids, timings, query shape and outcome
 * through its setters. On Dispose it emits one audit record, as JSON to the optional observer and
 * as a Sentry log entry, then finishes the span with a status chosen by the error code. Capture
 * sends an exception to Sentry at most once and skips cancellations. Sentry calls sit in empty
 * catch blocks, so their exceptions are swallowed rather than passed to callers.
 */
using System.Diagnostics;
using System.Text.Json;
using Sentry;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmServerTelemetry {
    /// <summary>
    /// Key set in Exception.Data once an exception has been sent; Capture and WasCaptured test for
    /// it.
    /// </summary>
    private const string CapturedMarker = "PririDex.Llm.SentryCaptured";
    /// <summary>
    /// Cap on ids in the class-id text, applied before sorting, so the first 20 distinct positive
    /// ids in input order are kept and then sorted.
    /// </summary>
    private const int MaximumTelemetryClassIds = 20;

    /// <summary>
    /// Same message for the info and warning audit entries; the level and the attributes tell them
    /// apart.
    /// </summary>
    internal const string AuditMessage = "llm.api_call";
    internal const string TagOperation = "llm.op";
    internal const string TagClassIds = "llm.class_ids";

    /// <summary>
    /// Operation names; a scope started with OpQuery gets a span named "llm.query" and the tag
    /// llm.op=query.
    /// </summary>
    internal const string OpWhoAmI = "whoami";
    internal const string OpSetupStatus = "setup_status";
    internal const string OpDescribeSchema = "describe_schema";
    internal const string OpDescribeProfileCard = "describe_profilecard";
    internal const string OpLookupValues = "lookup_values";
    internal const string OpQuery = "query";
    internal const string OpAggregate = "aggregate";
    internal const string OpOpenView = "open_view";
    internal const string OpCreateKey = "create_key";
    internal const string OpListKeys = "list_keys";
    internal const string OpRevokeKey = "revoke_key";
    internal const string OpKeySchema = "key_schema";

    /// <summary>
    /// NoErrorCode is set by Complete and means success; UnhandledErrorCode is a scope's starting
    /// code; CancelledErrorCode is set by RecordException.
    /// </summary>
    internal const string NoErrorCode = "none";
    internal const string UnhandledErrorCode = "UNHANDLED";
    internal const string CancelledErrorCode = "CANCELLED";
    /// <summary>
    /// Categories returned by GetErrorCategory and written as error_category.
    /// </summary>
    internal const string ErrorCategoryNone = "none";
    internal const string ErrorCategoryAuth = "auth";
    internal const string ErrorCategoryValidation = "validation";
    internal const string ErrorCategoryRights = "rights";
    internal const string ErrorCategoryRateLimit = "rate_limit";
    internal const string ErrorCategoryTimeout = "timeout";
    internal const string ErrorCategoryClient = "client";
    internal const string ErrorCategoryDisabled = "disabled";
    internal const string ErrorCategoryCancelled = "cancelled";
    internal const string ErrorCategoryInternal = "internal";

    // Test seam: lets tests observe the structured audit record without
    // touching Sentry transports.
    internal static Action<string>? AuditObserver { get; set; }

    /// <summary>
    /// Shape of the JSON given to AuditObserver; JsonSerializer keeps the snake_case property names
    /// as written, and the fields match the Sentry log attributes.
    /// </summary>
    private sealed record LlmAuditRecord(
        string user,
        string endpoint,
        string operation,
        string class_ids,
        int result_size,
        bool truncated,
        long duration_ms,
        string error_code,
        long queue_wait_ms,
        long bridge_ms,
        string failure_stage,
        long sql_ms,
        int shape_conditions,
        int shape_columns,
        int shape_links,
        int shape_sorts,
        int rows_requested,
        string size_band,
        string record_state,
        string error_category,
        string client_family,
        string client_version,
        string adapter_version);

    /// <summary>
    /// One instance per call: create through Start, call setters and Complete or Fail, then dispose
    /// to emit the record.
    /// </summary>
    internal sealed class LlmOperationScope : IDisposable {
        private readonly string _operation;
        private readonly string _endpoint;
        /// <summary>
        /// Starts at construction, so duration_ms runs from Start to the first Dispose.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Null when no Sentry span is active or span creation threw; every span call uses ?. for
        /// that reason.
        /// </summary>
        private readonly ISpan? _span;
        private string _user = "unknown";
        private string _classIds;
        private int _resultSize;
        private bool _truncated;
        /// <summary>
        /// Starts as UNHANDLED so a scope disposed without Complete or Fail is logged as a warning
        /// in the internal category.
        /// </summary>
        private string _errorCode = UnhandledErrorCode;
        private long _queueWaitMs;
        private long _bridgeMs;
        private string _failureStage = "none";
        private long _sqlMs;
        private int _shapeConditions;
        private int _shapeColumns;
        private int _shapeLinks;
        private int _shapeSorts;
        private int _rowsRequested;
        /// <summary>
        /// Only its size band is reported, never the byte count.
        /// </summary>
        private long _approximatePayloadBytes;
        private string _recordState = "default";
        private readonly string _clientFamily;
        private readonly string _clientVersion;
        private readonly string _adapterVersion;
        /// <summary>
        /// 0 or 1; Interlocked.Exchange in Dispose makes the record go out once even under repeated
        /// or concurrent calls.
        /// </summary>
        private int _disposed;

        internal LlmOperationScope(string operation, string endpoint, IEnumerable<int>? classIds, LlmClientInfo clientInfo) {
            _operation = operation;
            _endpoint = endpoint;
            _classIds = NormalizeClassIds(classIds);
            _clientFamily = clientInfo.ClientFamily;
            _clientVersion = clientInfo.ClientVersion;
            _adapterVersion = clientInfo.AdapterVersion;
            try {
                // Exceptions from span setup are swallowed, leaving _span null or partly tagged.
                _span = SentrySdk.GetSpan()?.StartChild("llm." + operation, endpoint);
                _span?.SetTag(TagOperation, operation);
                _span?.SetTag("llm.client_family", _clientFamily);
                _span?.SetTag("llm.client_version", _clientVersion);
                _span?.SetTag("llm.adapter_version", _adapterVersion);
                // The class-id tag is set only when some ids survive normalization.
                if (_classIds.Length > 0) {
                    _span?.SetTag(TagClassIds, _classIds);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Blank input is ignored, so the previous user or "unknown" stays.
        /// </summary>
        internal void SetUser(string user) {
            if (!string.IsNullOrWhiteSpace(user)) {
                _user = user;
            }
        }

        /// <summary>
        /// Replaces the ids; if the new list normalizes to empty, the audit field clears but the
        /// span keeps any earlier tag.
        /// </summary>
        internal void SetClassIds(IEnumerable<int>? classIds) {
            _classIds = NormalizeClassIds(classIds);
            try {
                if (_classIds.Length > 0) {
                    _span?.SetTag(TagClassIds, _classIds);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Null details change nothing; negative numbers clamp to 0 and a blank record state
        /// becomes "default". Overwrites any queue wait or bridge time set earlier.
        /// </summary>
        internal void SetQueryDetails(LlmQueryTelemetryData? details) {
            if (details == null) {
                return;
            }
            _queueWaitMs = Math.Max(0, details.QueueWaitMs);
            _bridgeMs = Math.Max(0, details.BridgeMs);
            _sqlMs = Math.Max(0, details.SqlMs);
            _shapeConditions = Math.Max(0, details.ShapeConditions);
            _shapeColumns = Math.Max(0, details.ShapeColumns);
            _shapeLinks = Math.Max(0, details.ShapeLinks);
            _shapeSorts = Math.Max(0, details.ShapeSorts);
            _rowsRequested = Math.Max(0, details.RowsRequested);
            _approximatePayloadBytes = Math.Max(0, details.ApproximatePayloadBytes);
            _recordState = string.IsNullOrWhiteSpace(details.RecordState) ? "default" : details.RecordState;
        }

        /// <summary>
        /// Negative waits clamp to 0.
        /// </summary>
        internal void SetQueueWait(long queueWaitMs) {
            _queueWaitMs = Math.Max(0, queueWaitMs);
        }

        /// <summary>
        /// Only four stage names pass; any other, such as "connect", is stored as "unknown". The
        /// error code is left unchanged.
        /// </summary>
        internal void SetBridgeFailure(long bridgeMs, string failureStage) {
            _bridgeMs = Math.Max(0, bridgeMs);
            _failureStage = failureStage switch {
                "resolve" => "resolve",
                "send" => "send",
                "callback" => "callback",
                "prepare" => "prepare",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Marks success with a size clamped at 0; a later Fail overrides it, as the last call
        /// wins.
        /// </summary>
        internal void Complete(int resultSize, bool truncated = false) {
            _resultSize = Math.Max(0, resultSize);
            _truncated = truncated;
            _errorCode = NoErrorCode;
        }

        /// <summary>
        /// A blank code becomes UNHANDLED, so the scope still reports failure.
        /// </summary>
        internal void Fail(string errorCode) {
            _errorCode = string.IsNullOrWhiteSpace(errorCode) ? UnhandledErrorCode : errorCode;
        }

        internal void RecordException(Exception exception, IEnumerable<int>? classIds = null) {
            // Cancellation is recorded only while no outcome has been set; after Complete or Fail
            // the code stays.
            if (_errorCode == UnhandledErrorCode && exception is OperationCanceledException) {
                _errorCode = CancelledErrorCode;
            }
            // Uses the ids passed here, not the scope's; Capture ignores cancellations, so they
            // are never sent.
            Capture(exception, _operation, classIds);
        }

        /// <summary>
        /// Errors here are swallowed except while building the record.
        /// </summary>
        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) {
                return;
            }
            // Stopped before reading, so the duration in the record and in the log is the same.
            _stopwatch.Stop();

            var durationMs = _stopwatch.ElapsedMilliseconds;

            // Test-only seam kept as pure JSON.
            var record = new LlmAuditRecord(
                user: _user,
                endpoint: _endpoint,
                operation: _operation,
                class_ids: _classIds,
                result_size: _resultSize,
                truncated: _truncated,
                duration_ms: durationMs,
                error_code: _errorCode,
                queue_wait_ms: _queueWaitMs,
                bridge_ms: _bridgeMs,
                failure_stage: _failureStage,
                sql_ms: _sqlMs,
                shape_conditions: _shapeConditions,
                shape_columns: _shapeColumns,
                shape_links: _shapeLinks,
                shape_sorts: _shapeSorts,
                rows_requested: _rowsRequested,
                size_band: GetSizeBand(_approximatePayloadBytes),
                record_state: _recordState,
                error_category: GetErrorCategory(_errorCode),
                client_family: _clientFamily,
                client_version: _clientVersion,
                adapter_version: _adapterVersion);

            // Exceptions thrown by the observer or by serialization are swallowed.
            try {
                AuditObserver?.Invoke(JsonSerializer.Serialize(record));
            }
            catch {
            }

            try {
                // Attaches the same fields as the JSON record, in the same order.
                void AttachAttributes(SentryLog log) {
                    log.SetAttribute("user", _user);
                    log.SetAttribute("endpoint", _endpoint);
                    log.SetAttribute("operation", _operation);
                    log.SetAttribute("class_ids", _classIds);
                    log.SetAttribute("result_size", _resultSize);
                    log.SetAttribute("truncated", _truncated);
                    log.SetAttribute("duration_ms", durationMs);
                    log.SetAttribute("error_code", _errorCode);
                    log.SetAttribute("queue_wait_ms", _queueWaitMs);
                    log.SetAttribute("bridge_ms", _bridgeMs);
                    log.SetAttribute("failure_stage", _failureStage);
                    log.SetAttribute("sql_ms", _sqlMs);
                    log.SetAttribute("shape_conditions", _shapeConditions);
                    log.SetAttribute("shape_columns", _shapeColumns);
                    log.SetAttribute("shape_links", _shapeLinks);
                    log.SetAttribute("shape_sorts", _shapeSorts);
                    log.SetAttribute("rows_requested", _rowsRequested);
                    log.SetAttribute("size_band", GetSizeBand(_approximatePayloadBytes));
                    log.SetAttribute("record_state", _recordState);
                    log.SetAttribute("error_category", GetErrorCategory(_errorCode));
                    log.SetAttribute("client_family", _clientFamily);
                    log.SetAttribute("client_version", _clientVersion);
                    log.SetAttribute("adapter_version", _adapterVersion);
                }

                // Success and cancellation log at info with span status Ok or Cancelled; any other
                // code logs a warning and finishes the span as InternalError.
                if (_errorCode == NoErrorCode) {
                    SentrySdk.Logger.LogInfo(AttachAttributes, AuditMessage);
                    _span?.Finish(SpanStatus.Ok);
                }
                else if (_errorCode == CancelledErrorCode) {
                    SentrySdk.Logger.LogInfo(AttachAttributes, AuditMessage);
                    _span?.Finish(SpanStatus.Cancelled);
                }
                else {
                    SentrySdk.Logger.LogWarning(AttachAttributes, AuditMessage);
                    _span?.Finish(SpanStatus.InternalError);
                }
            }
            catch {
            }
        }
    }

    /// <summary>
    /// A null clientInfo falls back to LlmClientInfo.Unknown.
    /// </summary>
    internal static LlmOperationScope Start(string operation, string endpoint, IEnumerable<int>? classIds = null, LlmClientInfo? clientInfo = null) =>
        new(operation, endpoint, classIds, clientInfo ?? LlmClientInfo.Unknown);

    internal static bool Capture(Exception exception, string operation, IEnumerable<int>? classIds = null) {
        // Cancellations are never sent, and Capture returns false for them.
        if (exception is OperationCanceledException) {
            return false;
        }

        try {
            // Returns false if the exception was already sent. The marker is set before sending,
            // so even if CaptureException throws, later calls skip it. Returns true only after a
            // send.
            if (exception.Data.Contains(CapturedMarker)) {
                return false;
            }

            exception.Data[CapturedMarker] = true;
            var classIdText = NormalizeClassIds(classIds);
            SentrySdk.CaptureException(exception, scope => {
                scope.SetTag(TagOperation, operation);
                if (classIdText.Length > 0) {
                    scope.SetTag(TagClassIds, classIdText);
                }
            });
            return true;
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// True once Capture has marked the exception, even if the send then failed.
    /// </summary>
    internal static bool WasCaptured(Exception exception) => exception.Data.Contains(CapturedMarker);

    /// <summary>
    /// Drops ids of 0 or less and duplicates, caps at 20, then sorts ascending. Example: [5, -1, 3,
    /// 5, 0] gives "3,5"; null or all-invalid input gives an empty string.
    /// </summary>
    internal static string NormalizeClassIds(IEnumerable<int>? classIds) {
        if (classIds == null) {
            return string.Empty;
        }

        return string.Join(",", classIds
            .Where(id => id > 0)
            .Distinct()
            .Take(MaximumTelemetryClassIds)
            .Order());
    }

    /// <summary>
    /// Any code not listed, including UNHANDLED, falls in the internal category.
    /// </summary>
    internal static string GetErrorCategory(string errorCode) => errorCode switch {
        NoErrorCode => ErrorCategoryNone,
        CancelledErrorCode => ErrorCategoryCancelled,
        "INVALID_API_KEY" or "INVALID_SESSION_TOKEN" or "KEY_NOT_FOUND_OR_FORBIDDEN" => ErrorCategoryAuth,
        "VALIDATION_ERROR" or "LOOKUP_NOT_FOUND" or "INVALID_QUERY" or "COLUMN_NOT_LOOKUP" or "PROFILE_CARD_NOT_FOUND" => ErrorCategoryValidation,
        "ACCESS_DENIED" or "RIGHTS_UNAVAILABLE" or "CLASS_NOT_FOUND_OR_FORBIDDEN" or "LOOKUP_NOT_FOUND_OR_FORBIDDEN" => ErrorCategoryRights,
        "RATE_LIMITED" => ErrorCategoryRateLimit,
        "QUERY_TIMEOUT" or "BRIDGE_TIMEOUT" or "BRIDGE_CALLBACK_TIMEOUT" => ErrorCategoryTimeout,
        "NO_LEGACY_CLIENT" or "CLIENT_DELIVERY_FAILED" or "NO_CLIENT_CONNECTED" => ErrorCategoryClient,
        "SCHEMA_UNAVAILABLE" or "DISABLED" or "UNAVAILABLE" => ErrorCategoryDisabled,
        _ => ErrorCategoryInternal
    };

    /// <summary>
    /// Bounds: 9999 gives lt_10k, 10000 gives 10k_100k, 1000000 still gives 100k_1m, and 1000001
    /// gives gt_1m.
    /// </summary>
    internal static string GetSizeBand(long approximatePayloadBytes) => approximatePayloadBytes switch {
        < 10000 => "lt_10k",
        < 100000 => "10k_100k",
        <= 1000000 => "100k_1m",
        _ => "gt_1m"
    };
}
