/*
 * Turns the SQL text from the query engine into one parameterized SQL batch that computes
 * aggregate statistics. Build first collapses the engine rows into one row per OBJECT_ID in the
 * temp table #llmAgg, with a 0/1 flag column per bucket condition. Each later statement reads
 * #llmAgg and returns its own result set: metrics, bucket counts and overlaps, group counts, a
 * date histogram and evidence ids. All value-bearing pieces go through one shared parameter list,
 * so parameter names depend on the order in which statements are built.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Builds one atomically executable, parameterized aggregate batch from the generic shared
/// SQL produced by the governed Query Engine.
/// </summary>
public sealed class LlmAggregateSqlBuilder
{
    /// <summary>
    /// Result sets come back in the order statements are added here: stage (no result set), metrics
    /// if any are requested, bucket summary, two sets per groupBy entry, optional histogram, then
    /// one evidence set per bucket when evidence is requested.
    /// </summary>
    public LlmAggregateSqlBatch Build(
        string engineSql,
        LlmValidatedAggregate aggregate,
        LlmAggregateTranslation translation,
        LlmQueryLimits limits)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(engineSql);
        ArgumentNullException.ThrowIfNull(aggregate);
        ArgumentNullException.ThrowIfNull(translation);
        ArgumentNullException.ThrowIfNull(limits);

        var parameters = new List<LlmAggregateSqlParameter>();
        var statements = new List<string> { "SET NOCOUNT ON;" };
        var projection = GetProjection(aggregate, translation.Query.Resolution);
        // Flags are rendered before the stage is built because the stage embeds them. Their
        // parameters therefore take the lowest names, starting at @p0.
        var flags = BuildFlags(aggregate.BucketConditions, translation.Query.Resolution, parameters);

        // Every later statement reads #llmAgg, so the stage must stay first after SET NOCOUNT ON.
        statements.Add(BuildStage(engineSql, projection, flags));

        if ((aggregate.Request.Metrics?.Count ?? 0) > 0)
            statements.Add(BuildScalarMetrics(aggregate, translation.Query.Resolution, parameters));

        statements.Add(BuildBucketSummary(flags));
        statements.AddRange(BuildGroups(aggregate, translation.Query.Resolution, limits, parameters));

        var histogram = BuildHistogram(aggregate, translation.Query.Resolution);
        if (histogram != null) statements.Add(histogram);
        statements.AddRange(BuildEvidence(aggregate, flags, limits, parameters));

        return new LlmAggregateSqlBatch(string.Join(Environment.NewLine, statements), parameters);
    }

    /// <summary>
    /// Keeps only the first referenced column for each (class id, column name) pair, treating a
    /// null name as empty. This stops the stage from emitting duplicate output columns when the
    /// same column is referenced by several request paths.
    /// </summary>
    private static IReadOnlyList<LlmResolvedColumn> GetProjection(LlmValidatedAggregate aggregate, LlmQueryResolution resolution)
    {
        var seen = new HashSet<(int ClassId, string Column)>();

        return aggregate.ReferencedColumns
            .Where(column => seen.Add((column.DeclaringClass.Id, column.Column.Name ?? string.Empty)))
            .ToArray();
    }

    /// <summary>
    /// Groups the engine rows by OBJECT_ID, so #llmAgg holds one row per object. MAX keeps one
    /// value per column. A bucket flag is 1 if any of that object's rows matched the predicate:
    /// with two rows where only one matches B0, the object gets B0 = 1.
    /// </summary>
    private static string BuildStage(string engineSql, IReadOnlyList<LlmResolvedColumn> projection, IReadOnlyList<string> flags)
    {
        var fields = new List<string> { "[engine].[OBJECT_ID]" };
        fields.AddRange(projection.Select(column =>
            "MAX([engine]." + ConnectionManager.QuoteIdentifier(FieldName(column)) + ") AS " + ConnectionManager.QuoteIdentifier(FieldName(column))));
        fields.AddRange(flags.Select((predicate, index) => $"MAX(CASE WHEN {predicate} THEN 1 ELSE 0 END) AS [B{index}]"));

        return $"SELECT {string.Join(", ", fields)} INTO #llmAgg FROM ({engineSql}) AS [engine] GROUP BY [engine].[OBJECT_ID];";
    }

    /// <summary>
    /// Renders each condition with the [engine] prefix, because the predicates are evaluated inside
    /// the stage against the raw engine rows, not against #llmAgg.
    /// </summary>
    private static IReadOnlyList<string> BuildFlags(IReadOnlyList<LlmResolvedCondition> buckets, LlmQueryResolution resolution, ICollection<LlmAggregateSqlParameter> parameters)
        => buckets.Select(condition => RenderCondition(condition, resolution, parameters, "[engine]")).ToArray();

    /// <summary>
    /// Produces one row with a column per requested metric, aliased metric0, metric1 and so on.
    /// "count" counts the rows of #llmAgg, one per object. "countDistinct" counts distinct non-null
    /// values. Any other kind counts objects whose value is missing, meaning NULL or equal to a
    /// placeholder value.
    /// </summary>
    private static string BuildScalarMetrics(LlmValidatedAggregate aggregate, LlmQueryResolution resolution, ICollection<LlmAggregateSqlParameter> parameters)
    {
        var expressions = new List<string>();
        for (var index = 0; index < aggregate.Request.Metrics.Count; index++)
        {
            var metric = aggregate.Request.Metrics[index];
            var alias = $"[metric{index}]";
            if (metric.Kind == "count")
            {
                expressions.Add($"COUNT_BIG(*) AS {alias}");
                continue;
            }

            // The column is looked up by request path; FindColumn throws if no referenced column
            // carries that path.
            var column = FindColumn(aggregate, $"/metrics/{index}");
            var field = ConnectionManager.QuoteIdentifier(FieldName(column));
            if (metric.Kind == "countDistinct") expressions.Add($"COUNT(DISTINCT {field}) AS {alias}");
            else expressions.Add($"COALESCE(SUM(CASE WHEN {BuildMissing(column, metric.PlaceholderValues, parameters)} THEN 1 ELSE 0 END), 0) AS {alias}");
        }

        return "SELECT " + string.Join(", ", expressions) + " FROM #llmAgg;";
    }

    /// <summary>
    /// Produces one row holding n bucket counts, n(n-1)/2 pairwise overlaps and one unclassified
    /// count. With three buckets that is 3 + 3 + 1 = 7 columns, the overlaps named overlap0_1,
    /// overlap0_2 and overlap1_2.
    /// </summary>
    private static string BuildBucketSummary(IReadOnlyList<string> flags)
    {
        var expressions = new List<string>();
        for (var index = 0; index < flags.Count; index++) expressions.Add($"COALESCE(SUM(CASE WHEN [B{index}] = 1 THEN 1 ELSE 0 END), 0) AS [bucket{index}]");
        for (var left = 0; left < flags.Count; left++)
            for (var right = left + 1; right < flags.Count; right++)
                expressions.Add($"COALESCE(SUM(CASE WHEN [B{left}] = 1 AND [B{right}] = 1 THEN 1 ELSE 0 END), 0) AS [overlap{left}_{right}]");
        // Objects matching none of the top-level buckets remain observable.
        var none = flags.Count == 0 ? "1 = 1" : string.Join(" AND ", Enumerable.Range(0, flags.Count).Select(index => $"[B{index}] = 0"));
        // When there are no buckets, the predicate is 1 = 1, so every object is counted as
        // unclassified.
        expressions.Add($"COALESCE(SUM(CASE WHEN {none} THEN 1 ELSE 0 END), 0) AS [unclassified]");
        return "SELECT " + string.Join(", ", expressions) + " FROM #llmAgg;";
    }

    /// <summary>
    /// Yields two statements per groupBy entry. The first lists the top groups by count. The second
    /// reports how many objects fell outside that top list, and whether any did. For example, with
    /// a limit of 10 and 13 groups, rows 11 to 13 are summed into otherCount and truncated is 1.
    /// NULL keys form a group like any other value.
    /// </summary>
    private static IEnumerable<string> BuildGroups(LlmValidatedAggregate aggregate, LlmQueryResolution resolution, LlmQueryLimits limits, ICollection<LlmAggregateSqlParameter> parameters)
    {
        var groupCount = aggregate.Request.GroupBy?.Count ?? 0;
        for (var index = 0; index < groupCount; index++)
        {
            var column = FindColumn(aggregate, $"/groupBy/{index}");
            // One parameter is shared by both statements of a group, so the top list and the
            // remainder use the same cutoff.
            var limit = AddParameter(parameters, limits.MaximumAggregateGroups);
            var field = ConnectionManager.QuoteIdentifier(FieldName(column));
            // Order an aggregate alias, never a caller expression, and tie-break on key.
            yield return $";WITH [group{index}] AS (SELECT {field} AS [key], COUNT_BIG(*) AS [count] FROM #llmAgg GROUP BY {field}) SELECT TOP ({limit}) [key], [count] FROM [group{index}] ORDER BY [count] DESC, [key] ASC;";
            yield return $";WITH [group{index}] AS (SELECT {field} AS [key], COUNT_BIG(*) AS [count] FROM #llmAgg GROUP BY {field}), [numbered{index}] AS (SELECT [count], ROW_NUMBER() OVER (ORDER BY [count] DESC, [key] ASC) AS [row] FROM [group{index}]) SELECT COALESCE(SUM(CASE WHEN [row] > {limit} THEN [count] ELSE 0 END), 0) AS [otherCount], CAST(MAX(CASE WHEN [row] > {limit} THEN 1 ELSE 0 END) AS bit) AS [truncated] FROM [numbered{index}];";
        }
    }

    /// <summary>
    /// Truncates each date to the start of its day, month, quarter or year by counting whole
    /// intervals from the date zero and adding them back. Rows with a NULL date are excluded, and
    /// periods come back in ascending order.
    /// </summary>
    private static string? BuildHistogram(LlmValidatedAggregate aggregate, LlmQueryResolution resolution)
    {
        if (aggregate.Request.DateHistogram == null) return null;
        var column = FindColumn(aggregate, "/dateHistogram");
        // Mapping to fixed literals means only these four keywords can ever reach the SQL text;
        // anything else throws.
        var interval = aggregate.Request.DateHistogram.Interval switch
        {
            "day" => "day",
            "month" => "month",
            "quarter" => "quarter",
            "year" => "year",
            _ => throw new InvalidOperationException("Validated histogram interval is invalid."),
        };
        var field = ConnectionManager.QuoteIdentifier(FieldName(column));
        return $"SELECT DATEADD({interval}, DATEDIFF({interval}, 0, {field}), 0) AS [period], COUNT_BIG(*) AS [count] FROM #llmAgg WHERE {field} IS NOT NULL GROUP BY DATEADD({interval}, DATEDIFF({interval}, 0, {field}), 0) ORDER BY [period] ASC;";
    }

    /// <summary>
    /// Yields one result set per bucket with the highest OBJECT_IDs among flagged objects. The
    /// count per bucket falls back to the configured maximum when PerBucket is null. If there are
    /// no buckets, nothing is yielded.
    /// </summary>
    private static IEnumerable<string> BuildEvidence(LlmValidatedAggregate aggregate, IReadOnlyList<string> flags, LlmQueryLimits limits, ICollection<LlmAggregateSqlParameter> parameters)
    {
        if (aggregate.Request.Evidence == null) yield break;
        var count = aggregate.Request.Evidence.PerBucket ?? limits.MaximumAggregateEvidenceIds;
        for (var index = 0; index < flags.Count; index++)
        {
            var parameter = AddParameter(parameters, count);
            yield return $"SELECT TOP ({parameter}) [OBJECT_ID] FROM #llmAgg WHERE [B{index}] = 1 ORDER BY [OBJECT_ID] DESC;";
        }
    }

    /// <summary>
    /// Builds a predicate that is true when the value is NULL or equals any placeholder.
    /// Placeholders are converted to the column's type before being added as parameters.
    /// </summary>
    private static string BuildMissing(LlmResolvedColumn column, IReadOnlyList<JsonElement>? values, ICollection<LlmAggregateSqlParameter> parameters)
    {
        var field = ConnectionManager.QuoteIdentifier(FieldName(column));
        if (values == null || values.Count == 0) return field + " IS NULL";

        var clauses = new List<string> { field + " IS NULL" };
        foreach (var value in values) clauses.Add(field + " = " + AddParameter(parameters, ToTypedValue(value, column.Column)));
        return "(" + string.Join(" OR ", clauses) + ")";
    }

    /// <summary>
    /// Recursively renders a condition tree; groups become parenthesized OR or AND lists. Operators
    /// 0 to 5 map to =, &lt;&gt;, &lt;=, &gt;=, &lt; and &gt;. Operators 6 and 7 become LIKE and
    /// NOT LIKE.
    /// </summary>
    private static string RenderCondition(LlmResolvedCondition condition, LlmQueryResolution resolution, ICollection<LlmAggregateSqlParameter> parameters, string table)
    {
        if (condition.IsGroup)
        {
            var separator = condition.IsAny ? " OR " : " AND ";
            return "(" + string.Join(separator, condition.Children.Select(child => RenderCondition(child, resolution, parameters, table))) + ")";
        }

        var column = condition.Column ?? throw new InvalidOperationException("Validated aggregate condition has no column.");
        var field = table + "." + ConnectionManager.QuoteIdentifier(FieldName(column));
        var type = column.Column.GetColumnType();
        // A missing value with = or <> becomes a NULL test, since comparing with a NULL parameter
        // would never match.
        if (condition.TypedValue == null && condition.Operator is 0 or 1)
            return condition.Operator == 0 ? field + " IS NULL" : field + " IS NOT NULL";

        if (type == AttributeType.AT_BOOL)
        {
            var boolean = (bool)(condition.TypedValue ?? throw new InvalidOperationException("Validated Boolean condition has no value."));
            // "equals false" and "not equals true" both also match NULL, treating a missing
            // Boolean as false. The other two combinations fall through to a plain comparison.
            if (condition.Operator == 0 && !boolean || condition.Operator == 1 && boolean)
                return $"({field} <> 1 OR {field} IS NULL)";
        }

        if (condition.Operator is 6 or 7)
        {
            // The pattern text is taken from EncodedValue after XML name decoding, not from
            // TypedValue. Both sides are lowercased, which makes the match case-insensitive.
            var pattern = NormalizeLike(XmlConvert.DecodeName(condition.EncodedValue));
            var parameter = AddParameter(parameters, pattern.Pattern.ToLowerInvariant());
            return $"LOWER({field}) {(condition.Operator == 6 ? "LIKE" : "NOT LIKE")} LOWER({parameter}) ESCAPE N'{pattern.Escape}'";
        }

        var value = AddParameter(parameters, condition.TypedValue ?? throw new InvalidOperationException("Validated condition has no parameter value."));
        var op = condition.Operator switch { 0 => "=", 1 => "<>", 2 => "<=", 3 => ">=", 4 => "<", 5 => ">", _ => throw new InvalidOperationException("Validated condition operator is unsupported.") };
        // String, char and lookup columns compare lowercased on both sides, so equality and
        // ordering ignore case. Other types compare directly.
        return type is AttributeType.AT_STRING or AttributeType.AT_CHAR or AttributeType.AT_LOOKUP ? $"LOWER({field}) {op} LOWER({value})" : $"{field} {op} {value}";
    }

    /// <summary>
    /// Picks the first candidate escape character that does not occur in the value, falling back to
    /// ^ when all of them occur. The escape character itself is doubled first, so that escapes
    /// inserted afterwards are not doubled. Example: "a[1]*" becomes "a^[1^]%" with escape ^.
    /// </summary>
    internal static LlmAggregateLikePattern NormalizeLike(string value)
    {
        // Literal brackets are escaped with one selected escape character; * and ? map to
        // the LIKE wildcards % and _.
        var escape = "^!~#|§".FirstOrDefault(character => !value.Contains(character));
        if (escape == default) escape = '^';
        var escaped = value
            .Replace(escape.ToString(), escape + escape.ToString(), StringComparison.Ordinal)
            .Replace("[", escape + "[", StringComparison.Ordinal)
            .Replace("]", escape + "]", StringComparison.Ordinal)
            .Replace("*", "%", StringComparison.Ordinal)
            .Replace("?", "_", StringComparison.Ordinal);
        return new LlmAggregateLikePattern(escaped, escape.ToString());
    }

    private static LlmResolvedColumn FindColumn(LlmValidatedAggregate aggregate, string path)
        => aggregate.ReferencedColumns.First(item => item.Path == path);

    /// <summary>
    /// Derives the output column name through GridViewColumn from class id, column name and
    /// internal type. The stage and all later statements therefore refer to the same column name.
    /// </summary>
    private static string FieldName(LlmResolvedColumn column)
        => new GridViewColumn
        {
            ClassId = column.DeclaringClass.Id,
            ColName = column.Column.Name,
            ColumnType = column.Column.GetInternalColumnType(),
            DateTimeFormat = string.Empty,
        }.FieldName;

    /// <summary>
    /// Converts a JSON placeholder to the CLR type matching the column type. The JsonElement
    /// getters throw if the JSON kind does not fit. Dates parse with invariant culture and keep
    /// their kind. Any type not listed is read as decimal.
    /// </summary>
    private static object ToTypedValue(JsonElement value, ClassColumn column)
    {
        var type = column.GetColumnType();
        return type switch
        {
            AttributeType.AT_STRING or AttributeType.AT_CHAR or AttributeType.AT_LOOKUP => value.GetString() ?? string.Empty,
            AttributeType.AT_BOOL => value.GetBoolean(),
            AttributeType.AT_INTEGER or AttributeType.AT_PIXEL => value.GetInt64(),
            AttributeType.AT_DATE or AttributeType.AT_DATETIME or AttributeType.AT_DATETIME_MS or AttributeType.AT_DATETIME_US
                => DateTime.Parse(value.GetString() ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            _ => value.GetDecimal(),
        };
    }

    private static string AddParameter(ICollection<LlmAggregateSqlParameter> parameters, object value)
    {
        var name = "@p" + parameters.Count.ToString(CultureInfo.InvariantCulture);
        parameters.Add(new LlmAggregateSqlParameter(name, value));
        return name;
    }
}

/// <summary>
/// The SQL text and its parameters are meant to be executed together as one batch.
/// </summary>
public sealed record LlmAggregateSqlBatch(string Sql, IReadOnlyList<LlmAggregateSqlParameter> Parameters);
public sealed record LlmAggregateSqlParameter(string Name, object Value);
public sealed record LlmAggregateLikePattern(string Pattern, string Escape);
