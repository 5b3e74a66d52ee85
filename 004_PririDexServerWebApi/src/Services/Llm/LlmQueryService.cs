/*
 * Runs a caller's JSON query from start to finish. If no caller is given, it first validates the
 * token. It then checks the paging values, deserializes and translates the query, and checks live
 * select rights for each referenced class. Finally, holding an admission lease, it asks a bridge
 * for SQL and executes it to read one page of rows. Both ExecuteAsync overloads pass through
 * PrepareAsync, so validation and rights checks finish before any admission slot or SQL work is
 * used. The result carries the response, the resolution details echoed to the caller, and
 * telemetry built from stage timings and query shape counts.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// CreateTelemetryData floors every numeric field at zero.
/// </summary>
public sealed record LlmQueryTelemetryData(
    long QueueWaitMs,
    long BridgeMs,
    long SqlMs,
    int ShapeConditions,
    int ShapeColumns,
    int ShapeLinks,
    int ShapeSorts,
    int RowsRequested,
    long ApproximatePayloadBytes,
    string RecordState);

/// <summary>
/// PrepareAsync returns this to pair the validated caller with its translated definition.
/// </summary>
public sealed record LlmPreparedQuery(
    LlmCallerContext Caller,
    LlmQueryDefinition Definition);

/// <summary>
/// ApproximatePayloadBytes is 0 when the executor omits it, and that value flows unchanged into
/// telemetry.
/// </summary>
public sealed record LlmQueryDataPage(
    IReadOnlyList<LlmQueryResultColumn> Columns,
    IReadOnlyList<object?[]> Rows,
    bool Truncated,
    long ApproximatePayloadBytes = 0);

public sealed class LlmQueryService(
    ILlmAuthService authService,
    ILlmQueryTranslator translator,
    ILlmClassRightsProvider rightsProvider,
    ILlmQueryBridge bridge,
    ILlmQuerySqlExecutor sqlExecutor,
    ILlmQueryAdmissionGate admissionGate,
    IConfiguration configuration,
    TimeProvider timeProvider) : ILlmQueryService
{
    private readonly ILlmAuthService _authService = authService;
    private readonly ILlmQueryTranslator _translator = translator;
    private readonly ILlmClassRightsProvider _rightsProvider = rightsProvider;
    private readonly ILlmQueryBridge _bridge = bridge;
    private readonly ILlmQuerySqlExecutor _sqlExecutor = sqlExecutor;
    private readonly ILlmQueryAdmissionGate _admissionGate = admissionGate;
    /// <summary>
    /// The limits are built from configuration once per service instance and supply DefaultRows and
    /// MaximumRows.
    /// </summary>
    private readonly LlmQueryLimits _limits = new(configuration);
    private readonly TimeProvider _timeProvider = timeProvider;

    public async Task<LlmQueryExecutionResult> ExecuteAsync(
        LlmExecuteQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null token is passed on as an empty string, so the auth service handles it like any
        // other invalid token.
        LlmCallerContext caller = await _authService.ValidateAsync(request.Token ?? string.Empty, cancellationToken);
        return await ExecuteAsync(caller, request, cancellationToken);
    }

    public async Task<LlmQueryExecutionResult> ExecuteAsync(
        LlmCallerContext caller,
        LlmExecuteQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        // Taken before preparation, so totalMs covers parsing, translation, the rights check, the
        // admission wait, the bridge and SQL, but not token validation in the other overload.
        long started = _timeProvider.GetTimestamp();
        LlmPreparedQuery prepared = await PrepareAsync(caller, request, cancellationToken);
        LlmQueryDefinition definition = prepared.Definition;
        // The page size is the smallest of the requested rows (or DefaultRows), MaximumRows and
        // the plan's limit. For example, a request for 500 rows with a maximum of 200 and a plan
        // limit of 50 gives 50.
        int effectiveRows = Math.Min(
            Math.Min(request.MaxRows ?? _limits.DefaultRows, _limits.MaximumRows),
            definition.FetchPlan.Limit);
        int offset = request.Offset ?? 0;

        // Entered only after preparation succeeds, so rejected queries never take a slot.
        ILlmAdmissionLease admission = await _admissionGate.EnterAsync(caller.Token, cancellationToken);
        try
        {
            long bridgeStarted = _timeProvider.GetTimestamp();
            string sql = await _bridge.GetSqlAsync(definition, caller, cancellationToken);
            long bridgeMs = GetElapsedMilliseconds(bridgeStarted);

            long sqlStarted = _timeProvider.GetTimestamp();
            LlmQueryDataPage data = await _sqlExecutor.ExecuteAsync(
                sql,
                definition,
                offset,
                effectiveRows,
                cancellationToken);
            long sqlMs = GetElapsedMilliseconds(sqlStarted);
            // Rounded up to whole milliseconds and floored at zero, matching
            // GetElapsedMilliseconds.
            long totalMs = Math.Max(
                0L,
                (long)Math.Ceiling(_timeProvider.GetElapsedTime(started).TotalMilliseconds));
            // The resolution reports effectiveRows, so the caller sees the row cap that was
            // applied rather than the one requested.
            LlmQueryResolvedResponse resolution = MapResolution(definition, effectiveRows, offset);
            var response = new LlmQueryResponse(
                data.Columns,
                data.Rows,
                data.Rows.Count,
                data.Truncated,
                totalMs,
                resolution);
            return new LlmQueryExecutionResult(
                response,
                caller.UserName,
                definition.Resolution.ReferencedClassIds,
                CreateTelemetryData(
                    admission.QueueWaitMs,
                    bridgeMs,
                    sqlMs,
                    definition,
                    effectiveRows,
                    data.ApproximatePayloadBytes));
        }
        finally
        {
            // The lease is disposed in finally, so the slot is released even when the bridge or
            // the SQL executor throws.
            if (admission != null)
            {
                await admission.DisposeAsync();
            }
        }
    }

    public async Task<LlmPreparedQuery> PrepareAsync(
        LlmExecuteQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        LlmCallerContext caller = await _authService.ValidateAsync(
            request.Token ?? string.Empty,
            cancellationToken);
        return await PrepareAsync(caller, request, cancellationToken);
    }

    /// <summary>
    /// The work is synchronous and wrapped in a completed task. Paging is validated before parsing,
    /// and rights are checked after translation, because the referenced class ids only exist in the
    /// translated resolution.
    /// </summary>
    public Task<LlmPreparedQuery> PrepareAsync(
        LlmCallerContext caller,
        LlmExecuteQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidatePageRequest(request);
        LlmQueryRequest dsl = LlmQueryJson.Deserialize(request.Query.GetRawText());
        LlmQueryDefinition definition = _translator.Translate(dsl, caller.Token);
        EnsureCurrentRights(definition, caller.Token);
        return Task.FromResult(new LlmPreparedQuery(caller, definition));
    }

    /// <summary>
    /// Gathers every problem before throwing once, so a request with both MaxRows 0 and Offset -1
    /// reports two errors. A null MaxRows or Offset passes and falls back to defaults later.
    /// </summary>
    private void ValidatePageRequest(LlmExecuteQueryRequest request)
    {
        var errors = new List<LlmQueryError>();
        if (request.Query.ValueKind is System.Text.Json.JsonValueKind.Undefined
            or System.Text.Json.JsonValueKind.Null)
        {
            errors.Add(new LlmQueryError(
                "E090",
                "/query",
                "Query ist kein gültiges JSON-Objekt.",
                "Ein DSL-Objekt angeben."));
        }
        if (request.MaxRows is <= 0)
        {
            // The suggestion text is DefaultRows formatted with the invariant culture.
            errors.Add(new LlmQueryError(
                "E080",
                "/maxRows",
                "MaxRows muss größer als 0 sein.",
                _limits.DefaultRows.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (request.Offset is < 0)
        {
            errors.Add(new LlmQueryError(
                "E080",
                "/offset",
                "Offset darf nicht negativ sein.",
                "0"));
        }
        if (errors.Count > 0)
        {
            throw new LlmQueryValidationException(errors);
        }
    }

    private void EnsureCurrentRights(LlmQueryDefinition definition, string token)
    {
        // Rights are read live on each call instead of taken from the caller context. A null
        // result becomes a 403 with code RIGHTS_UNAVAILABLE.
        ClassRightsResponse? rights = _rightsProvider.GetLiveRights(token);
        if (rights == null)
        {
            throw new LlmDiscoveryException(
                403,
                "RIGHTS_UNAVAILABLE",
                "Die Klassenrechte konnten nicht gelesen werden.");
        }
        // A single referenced class without select rights denies the whole query. An empty class
        // list passes.
        if (definition.Resolution.ReferencedClassIds
            .Any(classId => !ClassRightsAuthorization.HasSelectRight(rights, classId)))
        {
            throw new LlmQueryAccessDeniedException();
        }
    }

    private static LlmQueryResolvedResponse MapResolution(
        LlmQueryDefinition definition,
        int maxRows,
        int offset)
    {
        // Without a record state, the response reports mode "default" with both flags false.
        LlmResolvedRecordState recordState = definition.Resolution.RecordState
            ?? new LlmResolvedRecordState("default", false, false);
        // Each resolution list is copied in order into the response item types.
        return new LlmQueryResolvedResponse(
            [
                .. definition.Resolution.Classes.Select(item => new LlmQueryResolvedClass(
                    item.Alias,
                    item.ClassId,
                    item.Name)),
            ],
            [
                .. definition.Resolution.Columns.Select(item => new LlmQueryResolvedColumn(
                    item.ScopeAlias,
                    item.DeclaringClassId,
                    item.DeclaringClassName,
                    item.ColumnName,
                    item.FieldName)),
            ],
            [
                .. definition.Resolution.LookupValues.Select(item => new LlmQueryResolvedLookup(
                    item.Path,
                    item.Id,
                    item.Text)),
            ],
            [
                .. definition.Resolution.Warnings.Select(item => new LlmQueryResolvedWarning(
                    item.Code,
                    item.Path,
                    item.Message,
                    item.Suggestion)),
            ],
            maxRows,
            offset,
            new LlmQueryResolvedRecordState(
                recordState.Mode,
                recordState.OnlyNewestVersion,
                recordState.OnlyValid));
    }

    internal static LlmQueryTelemetryData CreateTelemetryData(
        long queueWaitMs,
        long bridgeMs,
        long sqlMs,
        LlmQueryDefinition definition,
        int rowsRequested,
        long approximatePayloadBytes)
    {
        // Used when the translator gives no shape: zero conditions, the resolved column count, one
        // link per class after the first (3 classes give 2 links, 0 classes give 0), and the
        // plan's sort count.
        LlmQueryTelemetryShape shape = definition.Resolution.TelemetryShape
            ?? new LlmQueryTelemetryShape(
                0,
                definition.Resolution.Columns.Count,
                Math.Max(0, definition.Resolution.Classes.Count - 1),
                definition.FetchPlan.Sort.Count);
        // Only the mode name is kept, with "default" when no record state was resolved.
        string recordState = definition.Resolution.RecordState?.Mode ?? "default";
        // Each count and duration is clamped so negative inputs report as zero.
        return new LlmQueryTelemetryData(
            Math.Max(0L, queueWaitMs),
            Math.Max(0L, bridgeMs),
            Math.Max(0L, sqlMs),
            Math.Max(0, shape.ExpandedConditionCount),
            Math.Max(0, shape.ReferencedColumnCount),
            Math.Max(0, shape.LinkCount),
            Math.Max(0, shape.SortCount),
            Math.Max(0, rowsRequested),
            Math.Max(0L, approximatePayloadBytes),
            recordState);
    }

    /// <summary>
    /// Rounds up, so a stage taking 0.2 ms reports 1 ms rather than 0.
    /// </summary>
    private long GetElapsedMilliseconds(long started)
    {
        return Math.Max(
            0L,
            (long)Math.Ceiling(_timeProvider.GetElapsedTime(started).TotalMilliseconds));
    }
}
