/*
 * Runs a caller's aggregate query from start to finish. It authenticates the token, deserializes
 * and validates the aggregate JSON, translates it into a query definition, and rechecks live class
 * rights. It then holds an admission slot while it gets base SQL from the bridge, builds the
 * aggregate SQL batch and executes it. The raw execution output is mapped into the public
 * response, and stage timings and a rough payload size are recorded as telemetry. An extension
 * method registers the aggregate components as singletons.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PririDex.Common.Requests;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Requests = PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Holds the mapped response together with the caller's user name, the referenced class ids,
/// telemetry, and the name of the first resolved class (null when none resolved).
/// </summary>
public sealed record LlmAggregateExecutionResult(Requests.LlmAggregateResponse Response, string UserName,
    IReadOnlyList<int> ClassIds, LlmQueryTelemetryData Telemetry, string? SourceClassName = null);

public sealed class LlmAggregateService : ILlmAggregateService
{
    private readonly ILlmAuthService _authService;
    private readonly LlmAggregateValidator _validator;
    private readonly LlmAggregateTranslator _translator;
    private readonly ILlmClassRightsProvider _rightsProvider;
    private readonly ILlmQueryBridge _bridge;
    private readonly LlmAggregateSqlBuilder _sqlBuilder;
    private readonly ILlmAggregateSqlExecutor _sqlExecutor;
    private readonly ILlmQueryAdmissionGate _admissionGate;
    private readonly LlmQueryLimits _limits;
    private readonly TimeProvider _timeProvider;

    public LlmAggregateService(ILlmAuthService authService, LlmAggregateValidator validator,
        LlmAggregateTranslator translator, ILlmClassRightsProvider rightsProvider, ILlmQueryBridge bridge,
        LlmAggregateSqlBuilder sqlBuilder, ILlmAggregateSqlExecutor sqlExecutor,
        ILlmQueryAdmissionGate admissionGate, IConfiguration configuration, TimeProvider timeProvider)
    {
        _authService = authService;
        _validator = validator;
        _translator = translator;
        _rightsProvider = rightsProvider;
        _bridge = bridge;
        _sqlBuilder = sqlBuilder;
        _sqlExecutor = sqlExecutor;
        _admissionGate = admissionGate;
        // Limits are read from configuration at construction time and passed to the SQL builder
        // for every request.
        _limits = new LlmQueryLimits(configuration);
        _timeProvider = timeProvider;
    }

    public async Task<LlmAggregateExecutionResult> ExecuteAsync(LlmExecuteAggregateRequest request, CancellationToken cancellationToken = default)
    {
        // A missing token is passed as an empty string rather than null. The validated caller
        // context then goes to the overload below.
        var caller = await _authService.ValidateAsync(request.Token ?? string.Empty, cancellationToken);
        return await ExecuteAsync(caller, request, cancellationToken);
    }

    /// <summary>
    /// Validation, translation and the rights check all run before EnterAsync, so a request that
    /// fails any of them throws without entering the admission gate.
    /// </summary>
    public async Task<LlmAggregateExecutionResult> ExecuteAsync(LlmCallerContext caller, LlmExecuteAggregateRequest request, CancellationToken cancellationToken = default)
    {
        var started = _timeProvider.GetTimestamp();
        var rawAggregate = Deserialize(request.Aggregate);
        var aggregate = _validator.Validate(rawAggregate, caller.Token);
        var translation = _translator.Translate(aggregate);
        EnsureCurrentRights(translation.Query, caller.Token);
        // Because of await using, the admission is held until the method returns, so it covers
        // both the bridge call and SQL execution. Its QueueWaitMs goes into telemetry.
        await using var admission = await _admissionGate.EnterAsync(caller.Token, cancellationToken);
        var bridgeStarted = _timeProvider.GetTimestamp();
        var sql = await _bridge.GetSqlAsync(translation.Query, caller, cancellationToken);
        var bridgeMs = GetElapsedMilliseconds(bridgeStarted);
        var batch = _sqlBuilder.Build(sql, aggregate, translation, _limits);
        var sqlStarted = _timeProvider.GetTimestamp();
        var execution = await _sqlExecutor.ExecuteAsync(batch, aggregate, cancellationToken);
        var sqlMs = GetElapsedMilliseconds(sqlStarted);
        // The total time counts from the first timestamp, so it includes deserialization,
        // validation and queue wait, not only the bridge and SQL stages.
        var elapsedMs = GetElapsedMilliseconds(started);
        var response = MapResponse(aggregate, translation.Resolution, execution, elapsedMs);
        // The first resolved class is reported as the source. FirstOrDefault gives null when there
        // are no classes, and the result then carries a null name.
        var source = translation.Query.Resolution.Classes.FirstOrDefault();
        return new LlmAggregateExecutionResult(response, caller.UserName,
            translation.Query.Resolution.ReferencedClassIds,
            CreateTelemetry(admission.QueueWaitMs, bridgeMs, sqlMs, translation.Query, aggregate, execution), source?.Name);
    }

    private static LlmAggregateRequest Deserialize(JsonElement aggregate)
    {
        // Only Undefined and Null are rejected here with E090. Every other JSON kind goes on to
        // LlmAggregateJson.
        if (aggregate.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw new LlmQueryValidationException([new LlmQueryError("E090", "/aggregate", "Aggregate ist kein gültiges JSON-Objekt.")]);
        }

        return LlmAggregateJson.Deserialize(aggregate.GetRawText());
    }

    private void EnsureCurrentRights(LlmQueryDefinition definition, string token)
    {
        // A null rights result becomes a 403 RIGHTS_UNAVAILABLE error. A single referenced class
        // without a select right is enough to deny the whole query.
        var rights = _rightsProvider.GetLiveRights(token) ?? throw new LlmDiscoveryException(403, "RIGHTS_UNAVAILABLE",
            "Die Klassenrechte konnten nicht gelesen werden.");
        if (definition.Resolution.ReferencedClassIds.Any(classId => !ClassRightsAuthorization.HasSelectRight(rights, classId)))
            throw new LlmQueryAccessDeniedException();
    }

    /// <summary>
    /// Matches execution results to resolved items by position. Metrics[i], Buckets[i], Evidence[i]
    /// and Groups[i] must line up with the resolution's metrics, buckets and group-by columns, in
    /// the same order.
    /// </summary>
    internal static Requests.LlmAggregateResponse MapResponse(LlmValidatedAggregate aggregate, LlmAggregateResolution resolution, LlmAggregateSqlExecution execution, long elapsedMs)
    {
        var metrics = resolution.Metrics.Select(item => new Requests.LlmAggregateResolvedMetric(item.Kind, MapColumn(item.Column))).ToArray();
        var metricResults = metrics.Select((item, index) => new Requests.LlmAggregateMetricResult(item.Kind, item.Column, execution.Metrics[index])).ToArray();
        var buckets = resolution.Buckets.Select(item => new Requests.LlmAggregateResolvedBucket(item.Name)).ToArray();
        var bucketCounts = buckets.Select((item, index) => new Requests.LlmAggregateBucketCount(item.Name, execution.Buckets[index])).ToArray();
        var overlaps = new List<Requests.LlmAggregateBucketOverlap>();
        var pairIndex = 0;
        // Overlaps are read in pair order (0,1), (0,2), (1,2) and so on, giving n(n-1)/2 entries.
        // With 3 buckets that is 3 overlaps, consumed through pairIndex in this exact order.
        for (var left = 0; left < buckets.Length; left++)
            for (var right = left + 1; right < buckets.Length; right++)
                overlaps.Add(new Requests.LlmAggregateBucketOverlap(buckets[left].Name, buckets[right].Name, execution.Overlaps[pairIndex++]));
        var groupColumns = resolution.GroupBy.Select(MapColumn).ToArray();
        var groups = execution.Groups.Select((group, index) => new Requests.LlmAggregateGroupResult(groupColumns[index],
            group.Rows.Select(row => new Requests.LlmAggregateGroupRow(ToJsonScalar(row.Key), row.Count)).ToArray(), group.OtherCount, group.Truncated)).ToArray();
        // Histogram and evidence are null when the request did not ask for them. When it did, they
        // are arrays, possibly empty.
        var histogram = aggregate.Request.DateHistogram is null ? null : execution.Histogram
            .Select(row => new Requests.LlmAggregateHistogramEntry(row.Period, row.Count)).ToArray();
        var evidence = aggregate.Request.Evidence is null ? null : buckets.Select((bucket, index) =>
            new Requests.LlmAggregateEvidenceResult(bucket.Name, execution.Evidence[index])).ToArray();
        return new Requests.LlmAggregateResponse(new Requests.LlmAggregateResolvedResponse(resolution.ClassId,
            new Requests.LlmAggregateResolvedRecordState(resolution.RecordState.Mode, resolution.RecordState.OnlyNewestVersion,
                resolution.RecordState.OnlyValid), metrics, groupColumns, resolution.DateHistogram is null ? null :
                new Requests.LlmAggregateResolvedHistogram(MapColumn(resolution.DateHistogram.Column), resolution.DateHistogram.Interval), buckets),
            metricResults, bucketCounts, overlaps, execution.Unclassified, groups, histogram, evidence, elapsedMs);
    }

    private static Requests.LlmAggregateResolvedColumn? MapColumn(LlmAggregateResolvedColumn? column)
        => column is null ? null : new(column.DeclaringClassId, column.DeclaringClassName, column.ColumnName);

    /// <summary>
    /// Primitive and date values pass through unchanged. A Guid becomes hyphenated "D" text, and
    /// any other type is converted to an invariant-culture string.
    /// </summary>
    private static object? ToJsonScalar(object? value) => value switch
    {
        null => null,
        string or bool or byte or short or int or long or float or double or decimal or DateTime or DateTimeOffset => value,
        Guid guid => guid.ToString("D", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    private static LlmQueryTelemetryData CreateTelemetry(long queueWaitMs, long bridgeMs, long sqlMs,
        LlmQueryDefinition definition, LlmValidatedAggregate aggregate, LlmAggregateSqlExecution execution)
    {
        // When the resolution has no telemetry shape, a fallback is built. It uses 0 expanded
        // conditions, the number of distinct (class id, column name) pairs, and class count minus
        // one as links. With zero classes that gives -1, which the Math.Max below clamps to 0.
        var shape = definition.Resolution.TelemetryShape ?? new LlmQueryTelemetryShape(0,
            aggregate.ReferencedColumns.Select(item => (item.DeclaringClass.Id, item.Column.Name)).Distinct().Count(),
            definition.Resolution.Classes.Count - 1, 0);
        // Rough payload estimate. Group keys "abc" (3 bytes) and an int (11), plus 2 histogram
        // rows (70), plus one evidence list of 5 ids (100), gives 184.
        var payload = execution.Groups.Sum(group => group.Rows.Sum(row => EstimateBytes(row.Key))) +
            execution.Histogram.Count * 35L + execution.Evidence.Sum(ids => ids.Count * 20L);
        return new LlmQueryTelemetryData(Math.Max(0, queueWaitMs), Math.Max(0, bridgeMs), Math.Max(0, sqlMs),
            Math.Max(0, shape.ExpandedConditionCount), Math.Max(0, shape.ReferencedColumnCount), Math.Max(0, shape.LinkCount),
            0, 0, payload, aggregate.RecordState);
    }

    /// <summary>
    /// Uses fixed per-type byte estimates. Strings count their actual UTF-8 length, and types not
    /// listed, such as Guid, count as 0.
    /// </summary>
    private static long EstimateBytes(object? value) => value switch
    {
        null => 4,
        string text => System.Text.Encoding.UTF8.GetByteCount(text),
        bool => 5, byte or short or int => 11, long => 20, float or double => 24, decimal => 31, DateTime or DateTimeOffset => 35, _ => 0
    };

    /// <summary>
    /// Rounds up to whole milliseconds, so 0.2 ms is reported as 1, and never returns a negative
    /// value.
    /// </summary>
    private long GetElapsedMilliseconds(long started) =>
        Math.Max(0, (long)Math.Ceiling(_timeProvider.GetElapsedTime(started).TotalMilliseconds));
}

public static class LlmAggregateServiceCollectionExtensions
{
    /// <summary>
    /// Each aggregate component is registered as a singleton, so one instance is shared by all
    /// requests. A null collection throws.
    /// </summary>
    public static IServiceCollection AddLlmAggregateServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<LlmQueryLimits>();
        return services
            .AddSingleton<LlmAggregateValidator>()
            .AddSingleton<LlmAggregateTranslator>()
            .AddSingleton<LlmAggregateSqlBuilder>()
            .AddSingleton<ILlmAggregateSqlExecutor, LlmAggregateSqlExecutor>()
            .AddSingleton<ILlmAggregateService, LlmAggregateService>();
    }
}
