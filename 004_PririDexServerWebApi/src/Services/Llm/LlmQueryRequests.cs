using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>One dslVersion 1 read query as LlmQuerySchema.JsonSchema describes it.</summary>
public sealed class LlmQueryRequest
{
    public int DslVersion { get; set; }
    public JsonElement Class { get; set; }
    public List<LlmQueryColumn>? Columns { get; set; }
    public List<LlmQueryLink>? Links { get; set; } = [];
    public LlmQueryConditionNode? Where { get; set; }
    public List<LlmQueryObjectLink>? LinkedToObject { get; set; } = [];
    public List<LlmQuerySort>? Sort { get; set; } = [];
    public int? Limit { get; set; }
    public bool Distinct { get; set; } = true;
    public string? RecordState { get; set; }
    public bool? OnlyNewestVersion { get; set; }
    public bool? OnlyValid { get; set; }
}

/// <summary>A projected column; Class is the scope (source, link alias or class), Display an optional caption.</summary>
public sealed class LlmQueryColumn
{
    public JsonElement? Class { get; set; }
    public JsonElement Column { get; set; }
    public string? Display { get; set; }
}

/// <summary>A join to another class under an alias, optionally through a named link class.</summary>
public sealed class LlmQueryLink
{
    public JsonElement Class { get; set; }
    public string? Alias { get; set; }
    public JsonElement? LinkClass { get; set; }
    public bool Optional { get; set; }
    public bool IncludeColumns { get; set; }
}

/// <summary>Restricts rows to those linked to one object of a class.</summary>
public sealed class LlmQueryObjectLink
{
    public JsonElement Class { get; set; }
    public int ObjectId { get; set; }
}

public sealed class LlmQuerySort
{
    public JsonElement? Class { get; set; }
    public JsonElement Column { get; set; }
    public string Direction { get; set; } = "asc";
}

/// <summary>A condition: a leaf (column, op, value/values) or an "all"/"any" group of nodes.</summary>
public sealed class LlmQueryConditionNode
{
    public JsonElement? Class { get; set; }
    public JsonElement? Column { get; set; }
    public string? Op { get; set; }
    public JsonElement? Value { get; set; }
    public List<JsonElement>? Values { get; set; }
    public bool? CaseSensitive { get; set; }
    public List<LlmQueryConditionNode>? All { get; set; }
    public List<LlmQueryConditionNode>? Any { get; set; }
}

/// <summary>One aggregateVersion 1 request as LlmAggregateSchema.JsonSchema describes it.</summary>
public sealed class LlmAggregateRequest
{
    public int AggregateVersion { get; set; }
    public JsonElement Class { get; set; }
    public List<LlmQueryLink>? Links { get; set; } = [];
    public LlmQueryConditionNode? Where { get; set; }
    public List<LlmQueryObjectLink>? LinkedToObject { get; set; } = [];
    public string? RecordState { get; set; }
    public List<LlmAggregateMetric>? Metrics { get; set; } = [];
    public List<LlmAggregateArtifactColumn>? GroupBy { get; set; } = [];
    public LlmAggregateDateHistogram? DateHistogram { get; set; }
    public List<LlmAggregateBucket>? Buckets { get; set; } = [];
    public LlmAggregateEvidence? Evidence { get; set; }
}

public sealed class LlmAggregateMetric
{
    /// <summary>count, countDistinct or missing.</summary>
    public string Kind { get; set; } = string.Empty;
    public JsonElement? Class { get; set; }
    public JsonElement? Column { get; set; }
    public List<JsonElement>? PlaceholderValues { get; set; }
}

public sealed class LlmAggregateArtifactColumn
{
    public JsonElement? Class { get; set; }
    public JsonElement Column { get; set; }
}

public sealed class LlmAggregateDateHistogram
{
    public JsonElement? Class { get; set; }
    public JsonElement Column { get; set; }
    /// <summary>day, month, quarter or year.</summary>
    public string Interval { get; set; } = string.Empty;
}

public sealed class LlmAggregateBucket
{
    public string Name { get; set; } = string.Empty;
    public LlmQueryConditionNode? Where { get; set; }
}

public sealed class LlmAggregateEvidence
{
    public int? PerBucket { get; set; }
}

/// <summary>One validation finding: code (E0xx), JSON pointer, message and an optional suggestion.</summary>
public sealed record LlmQueryError(string Code, string Path, string Message, string? Suggestion = null);

/// <summary>Thrown with every validation error (and the warnings) found in a query.</summary>
public sealed class LlmQueryValidationException : Exception
{
    public LlmQueryValidationException(IReadOnlyList<LlmQueryError> errors, IReadOnlyList<LlmQueryError>? warnings = null)
        : base(errors.Count > 0 ? errors[0].Code + " " + errors[0].Path + ": " + errors[0].Message : "The query is invalid.")
    {
        Errors = errors;
        Warnings = warnings ?? [];
    }

    public IReadOnlyList<LlmQueryError> Errors { get; }
    public IReadOnlyList<LlmQueryError> Warnings { get; }
}

/// <summary>
/// Limits of the LLM query and aggregate API, read from SeltavanConfiguration:LlmApi; the defaults
/// are the bounds the JSON schemas state.
/// </summary>
public sealed class LlmQueryLimits
{
    private const string Section = "SeltavanConfiguration:LlmApi:";

    public LlmQueryLimits(IConfiguration configuration)
    {
        MaximumRows = Read(configuration, nameof(MaximumRows), 100000);
        DefaultRows = Math.Min(Read(configuration, nameof(DefaultRows), 10000), MaximumRows);
        MaximumProjectedColumns = Read(configuration, nameof(MaximumProjectedColumns), 50);
        MaximumSortFields = Read(configuration, nameof(MaximumSortFields), 10);
        MaximumAggregateMetrics = Read(configuration, nameof(MaximumAggregateMetrics), 10);
        MaximumAggregateBuckets = Read(configuration, nameof(MaximumAggregateBuckets), 8);
        MaximumAggregateGroups = Read(configuration, nameof(MaximumAggregateGroups), 100);
        MaximumAggregateEvidenceIds = Read(configuration, nameof(MaximumAggregateEvidenceIds), 20);
        AggregateTimeoutSeconds = Read(configuration, nameof(AggregateTimeoutSeconds), Read(configuration, "QueryTimeoutSeconds", 30));
    }

    public int DefaultRows { get; }
    public int MaximumRows { get; }
    public int MaximumProjectedColumns { get; }
    public int MaximumSortFields { get; }
    public int MaximumAggregateMetrics { get; }
    public int MaximumAggregateBuckets { get; }
    public int MaximumAggregateGroups { get; }
    public int MaximumAggregateEvidenceIds { get; }
    public int AggregateTimeoutSeconds { get; }

    /// <summary>A positive integer setting; anything else keeps the default.</summary>
    private static int Read(IConfiguration configuration, string key, int defaultValue)
        => int.TryParse(configuration[Section + key], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0
            ? value
            : defaultValue;
}

/// <summary>Reads query and aggregate JSON strictly: unknown properties and wrong shapes are E090 errors.</summary>
internal static class LlmQueryJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    internal static LlmQueryRequest Deserialize(string json) => Read<LlmQueryRequest>(json, "/query", "Query");

    internal static T Read<T>(string json, string root, string what) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options)
                ?? throw new JsonException(what + " is null.");
        }
        catch (JsonException exception)
        {
            // The JSON path ($.where.all[0]) becomes the pointer below the request root.
            string path = root + (exception.Path is { Length: > 1 } jsonPath ? "/" + jsonPath.TrimStart('$', '.').Replace('.', '/').Replace("[", "/").Replace("]", string.Empty) : string.Empty);
            throw new LlmQueryValidationException([new LlmQueryError("E090", path, what + " ist kein gültiges JSON-Objekt.", exception.Message)]);
        }
    }
}

internal static class LlmAggregateJson
{
    internal static LlmAggregateRequest Deserialize(string json) => LlmQueryJson.Read<LlmAggregateRequest>(json, "/aggregate", "Aggregate");
}
