/*
 * Checks an aggregate request made of metrics, groupBy columns, a date histogram and named
 * buckets, and resolves every column it references against a source class. Problems are gathered
 * as coded errors rather than stopping at the first one. Validate runs fixed stages: version and
 * top-level limits, then the shared resolution context from the query validator, then resolution
 * of metrics, groups, histogram and bucket conditions into one column list, then checks over that
 * list. A validated aggregate is returned only when no error was collected.
 */
using System.Text.Json;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed record LlmAggregateResolvedColumn(int DeclaringClassId, string DeclaringClassName, string ColumnName, string FieldName);
public sealed record LlmAggregateResolvedHistogram(LlmAggregateResolvedColumn Column, string Interval);
public sealed record LlmAggregateResolvedBucket(string Name);

public sealed class LlmAggregateValidator
{
    /// <summary>
    /// Does the actual class, column and condition resolution; this class adds aggregate-specific
    /// rules on top of its results.
    /// </summary>
    private readonly LlmQueryValidator _queryValidator;
    private readonly LlmQueryLimits _limits;

    public LlmAggregateValidator(LlmQueryValidator queryValidator, LlmQueryLimits limits)
    {
        ArgumentNullException.ThrowIfNull(queryValidator);
        ArgumentNullException.ThrowIfNull(limits);
        _queryValidator = queryValidator;
        _limits = limits;
    }

    /// <summary>
    /// The token is only passed on to the context resolution; errors from all stages are pooled so
    /// the caller sees every problem in one exception.
    /// </summary>
    public LlmValidatedAggregate Validate(LlmAggregateRequest request, string token)
    {
        ArgumentNullException.ThrowIfNull(request);
        List<LlmQueryError> errors = [];
        // Any version other than exactly 1 is reported, but validation continues so further errors
        // are still collected.
        if (request.AggregateVersion != 1) Add(errors, "E130", "/aggregateVersion", "aggregateVersion ist erforderlich oder wird nicht unterstuetzt.", "1");
        ValidateTopLevel(request, errors);

        LlmQueryValidator.LlmAggregateResolutionContext context;
        // Every later stage needs the context, so a failure here throws at once, merging the
        // earlier errors with the context errors and keeping its warnings.
        try { context = _queryValidator.ValidateAggregateContext(request, token); }
        catch (LlmQueryValidationException ex) { errors.AddRange(ex.Errors); throw new LlmQueryValidationException(errors, ex.Warnings); }

        // The column list is shared by every resolve step; the condition list keeps one entry per
        // bucket, with null for failures, so its indexes line up with request.Buckets.
        List<LlmResolvedColumn> columns = [];
        List<LlmResolvedCondition?> resolved = [];
        ResolveMetrics(request.Metrics, context, columns, errors);
        ResolveArtifactColumns(request.GroupBy, "/groupBy", context, columns, errors, true);
        // Only groupBy columns are checked for duplicates, picked out by their path prefix.
        ValidateUniqueGroupColumns(columns.Where(item => item.Path.StartsWith("/groupBy/", StringComparison.Ordinal)), errors);
        ResolveHistogram(request.DateHistogram, context, columns, errors);
        ResolveBuckets(request.Buckets, context, columns, resolved, errors);
        // These checks run after all resolution so they see every collected column, whichever part
        // of the request it came from.
        ValidateSourceColumns(columns, errors);
        ValidateConditionRestrictions(request.Where, context.Where, "/where", errors);
        ValidateBucketNodeRestrictions(request.Buckets, resolved, errors);
        ValidateProjectionBudget(columns, errors);

        if (errors.Count > 0) throw new LlmQueryValidationException(errors, null);
        return new LlmValidatedAggregate(
            context.SourceClass,
            context.Where,
            context.Links,
            context.LinkedToObjects,
            context.RecordState,
            context.OnlyNewestVersion,
            context.OnlyValid,
            columns,
            resolved.Where(item => item is not null).Cast<LlmResolvedCondition>().ToArray(),
            request);
    }

    private void ValidateTopLevel(LlmAggregateRequest request, ICollection<LlmQueryError> errors)
    {
        // A missing list counts as zero entries.
        int metrics = request.Metrics?.Count ?? 0, groups = request.GroupBy?.Count ?? 0, buckets = request.Buckets?.Count ?? 0;
        if (metrics == 0 && groups == 0 && request.DateHistogram is null && buckets == 0)
            Add(errors, "E137", "/", "Aggregate enthaelt keine Auswertung.", "Mindestens eine Auswertung angeben.");
        if (metrics > _limits.MaximumAggregateMetrics) Add(errors, "E135", "/metrics", "Aggregate ueberschreitet ein konfiguriertes Limit.", _limits.MaximumAggregateMetrics.ToString());
        if (buckets > _limits.MaximumAggregateBuckets) Add(errors, "E135", "/buckets", "Aggregate ueberschreitet ein konfiguriertes Limit.", _limits.MaximumAggregateBuckets.ToString());
        // The groupBy cap is fixed at 100 and does not come from the configured limits.
        if (groups > 100) Add(errors, "E135", "/groupBy", "Aggregate ueberschreitet ein konfiguriertes Limit.", "100");
        // PerBucket is checked only when given and must lie in 1..maximum inclusive; with a
        // maximum of 5, both 0 and 6 raise E135.
        if (request.Evidence?.PerBucket is { } evidence && (evidence < 1 || evidence > _limits.MaximumAggregateEvidenceIds))
            Add(errors, "E135", "/evidence/perBucket", "Aggregate ueberschreitet ein konfiguriertes Limit.", _limits.MaximumAggregateEvidenceIds.ToString());
        // Names are trimmed and compared case-insensitively, so " Open" after "open" is a
        // duplicate; the later index gets E134, as does an empty or null name.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < buckets; index++)
        {
            string name = request.Buckets![index].Name?.Trim() ?? string.Empty;
            if (name.Length == 0 || !names.Add(name)) Add(errors, "E134", $"/buckets/{index}/name", "Bucket-Name ist leer oder mehrfach vorhanden.", "Einen eindeutigen nicht-leeren Namen angeben.");
        }
    }

    private void ResolveMetrics(IReadOnlyList<LlmAggregateMetric> metrics, LlmQueryValidator.LlmAggregateResolutionContext context, ICollection<LlmResolvedColumn> columns, ICollection<LlmQueryError> errors)
    {
        if (metrics is null) return;
        for (int index = 0; index < metrics!.Count; index++)
        {
            LlmAggregateMetric metric = metrics[index];
            string path = $"/metrics/{index}";
            // Kinds are matched case-sensitively. count takes no column and no placeholderValues,
            // countDistinct needs a column and no placeholderValues, and missing needs a column;
            // anything else gets E131 and is skipped.
            bool needsColumn = metric.Kind is "countDistinct" or "missing";
            if (metric.Kind is not ("count" or "countDistinct" or "missing") || (metric.Kind == "count" && (metric.Column.HasValue || metric.PlaceholderValues is not null)) || (metric.Kind == "countDistinct" && (!metric.Column.HasValue || metric.PlaceholderValues is not null)) || (metric.Kind == "missing" && !metric.Column.HasValue))
            { Add(errors, "E131", path, "Metrik ist unbekannt oder ungueltig.", "count, countDistinct oder missing."); continue; }
            // Only countDistinct and missing resolve a column; the Value access is covered by the
            // check above. A plain count adds no column.
            if (needsColumn && _queryValidator.ResolveAggregateColumn(context, metric.Class, metric.Column!.Value, path, errors) is { } column) columns.Add(column);
        }
    }

    private void ResolveArtifactColumns(IReadOnlyList<LlmAggregateArtifactColumn>? items, string root, LlmQueryValidator.LlmAggregateResolutionContext context, ICollection<LlmResolvedColumn> columns, ICollection<LlmQueryError> errors, bool groupOnly)
    {
        if (items is null) return;
        for (int index = 0; index < items.Count; index++)
        {
            LlmAggregateArtifactColumn item = items[index];
            string path = $"{root}/{index}";
            // A null result means the column could not be resolved, and the item is skipped.
            if (_queryValidator.ResolveAggregateColumn(context, item.Class, item.Column, path, errors) is not { } column) continue;
            columns.Add(column);
            // Date and time columns are rejected for grouping, yet stay in the list so the later
            // checks still see them.
            if (groupOnly && (column.Column.GetColumnType() is AttributeType.Date or AttributeType.DateTime or AttributeType.Time or AttributeType.Timestamp))
                Add(errors, "E132", path + "/column", $"Spalte '{column.Column.Name}' kann nicht gruppiert oder aggregiert werden.", "Datumswerte nur ueber dateHistogram verwenden.");
        }
    }

    private static void ValidateUniqueGroupColumns(IEnumerable<LlmResolvedColumn> columns, ICollection<LlmQueryError> errors)
    {
        // The key is class id plus column name, compared ordinally; a null name counts as empty,
        // and each repeat after the first is flagged at its own path.
        HashSet<(int ClassId, string ColumnName)> seen = [];
        foreach (LlmResolvedColumn column in columns)
            if (!seen.Add((column.DeclaringClass.Id, column.Column.Name ?? string.Empty))) Add(errors, "E142", column.Path + "/column", "Dieselbe Gruppenspalte wurde mehrfach angefordert.", "Jede groupBy-Spalte nur einmal angeben.");
    }

    private void ResolveHistogram(LlmAggregateDateHistogram? histogram, LlmQueryValidator.LlmAggregateResolutionContext context, ICollection<LlmResolvedColumn> columns, ICollection<LlmQueryError> errors)
    {
        if (histogram is null) return;
        // The column is kept even when the interval is wrong, so the later checks still cover it.
        LlmResolvedColumn? column = _queryValidator.ResolveAggregateColumn(context, histogram.Class, histogram.Column, "/dateHistogram", errors);
        if (column is not null) columns.Add(column);
        if (histogram.Interval is not ("day" or "month" or "quarter" or "year")) Add(errors, "E133", "/dateHistogram/interval", "Histogrammspalte oder Intervall ist ungueltig.", "day, month, quarter oder year.");
        // When the column did not resolve, the null type fails the pattern too, so an unresolved
        // column also yields this E133.
        if (column?.Column.GetColumnType() is not (AttributeType.Date or AttributeType.DateTime or AttributeType.Time or AttributeType.Timestamp)) Add(errors, "E133", "/dateHistogram/column", "Histogrammspalte oder Intervall ist ungueltig.", "Eine Datums-/Zeitspalte angeben.");
    }

    private void ResolveBuckets(IReadOnlyList<LlmAggregateBucket>? buckets, LlmQueryValidator.LlmAggregateResolutionContext context, ICollection<LlmResolvedColumn> columns, ICollection<LlmResolvedCondition?> resolved, ICollection<LlmQueryError> errors)
    {
        if (buckets is null) return;
        for (int index = 0; index < buckets.Count; index++)
        {
            LlmAggregateBucket bucket = buckets[index]; string path = $"/buckets/{index}/where";
            // A missing where still adds a null entry so bucket indexes stay aligned with the
            // condition list.
            if (bucket.Where is null) { Add(errors, "E094", path, "Feld 'where' fehlt oder hat den falschen Typ.", null); resolved.Add(null); continue; }
            var node = _queryValidator.ResolveAggregateCondition(context, bucket.Where, path, errors); resolved.Add(node);
            // Every leaf column of the resolved tree joins the column list, so bucket filters
            // count toward the scope and column-budget checks.
            if (node is not null) foreach (var row in EnumerateRows(node)) columns.Add(row.Column!);
        }
    }

    private static void ValidateSourceColumns(IReadOnlyList<LlmResolvedColumn> columns, ICollection<LlmQueryError> errors)
    {
        foreach (LlmResolvedColumn column in columns)
        {
            // The alias must be "Source", ignoring case; columns reached through links are
            // rejected here and belong in the top-level where.
            if (!string.Equals(column.ScopeAlias, "Source", StringComparison.OrdinalIgnoreCase)) Add(errors, "E138", column.Path + "/class", "Aggregate-Artefakte duerfen nur Quellspalten verwenden.", "Link-Praedikat nach where verschieben.");
            if (column.Column.GetColumnType() is AttributeType.Link or AttributeType.LinkMulti or AttributeType.LinkRow or AttributeType.File or AttributeType.Password or AttributeType.OID or AttributeType.Path or AttributeType.Icon or AttributeType.Relation) Add(errors, "E132", column.Path + "/column", $"Spalte '{column.Column.Name}' kann nicht gruppiert oder aggregiert werden.", "Eine erlaubte Quellspalte angeben.");
        }
    }

    private static void ValidateBucketNodeRestrictions(IReadOnlyList<LlmAggregateBucket>? buckets, IReadOnlyList<LlmResolvedCondition?> resolved, ICollection<LlmQueryError> errors)
    {
        if (buckets is null) return;
        // The index guard falls back to null when the condition list holds fewer entries than the
        // buckets.
        for (int index = 0; index < buckets.Count; index++) ValidateConditionRestrictions(buckets[index].Where, index < resolved.Count ? resolved[index] : null, $"/buckets/{index}/where", errors);
    }

    private static void ValidateConditionRestrictions(LlmQueryConditionNode? condition, LlmResolvedCondition? resolved, string root, ICollection<LlmQueryError> errors)
    {
        // The raw leaves are checked first, so these rules apply even when resolution failed;
        // operator rules on dates need the resolved tree below.
        foreach (LlmQueryConditionNode leaf in EnumerateLeaves(condition))
        {
            if (leaf.CaseSensitive == true) Add(errors, "E136", root + "/caseSensitive", "Gross-/Kleinschreibung wird bei Aggregaten nicht unterstuetzt.", "caseSensitive entfernen oder false verwenden.");
            // A column given as anything but a JSON string is treated as empty, so it never
            // matches the blocked names.
            string column = leaf.Column is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? string.Empty : string.Empty;
            if (column is "CN_WF_CURRENT_USER" or "XXCN_ABTEILUNG") Add(errors, "E140", root + "/column", "Diese Legacy-Spezialspalte ist bei Aggregaten nicht zulaessig.", "Einen expliziten unterstuetzten Filter verwenden.");
        }
        if (resolved is null) return;
        // Date conditions must form half-open ranges, e.g. date ge the first of a month and lt the
        // first of the next; rows without a column skip the check because the null type does not
        // match.
        foreach (LlmResolvedCondition row in EnumerateRows(resolved))
            if (row.Column?.Column.GetColumnType() is AttributeType.Date or AttributeType.DateTime or AttributeType.Time or AttributeType.Timestamp && row.Operator is not (LlmComparisonOperator.GreaterThanOrEqual or LlmComparisonOperator.LessThan))
                Add(errors, "E139", row.Column.Path + "/op", "Datumsbedingungen duerfen nur ge oder lt verwenden.", "Halboffenen Bereich verwenden.");
    }

    private void ValidateProjectionBudget(IReadOnlyList<LlmResolvedColumn> columns, ICollection<LlmQueryError> errors)
    {
        // Distinct by class id and name, so a column used by a metric, a group and a bucket counts
        // once: countDistinct on A, groupBy A and a bucket on B make 2.
        int count = columns.Select(item => (item.DeclaringClass.Id, item.Column.Name)).Distinct().Count();
        if (count > _limits.MaximumProjectedColumns) Add(errors, "E141", "/", "Aggregate ueberschreitet das Spaltenlimit.", _limits.MaximumProjectedColumns.ToString());
    }

    /// <summary>
    /// Groups are flattened recursively; a non-group node is itself a single row.
    /// </summary>
    private static IEnumerable<LlmResolvedCondition> EnumerateRows(LlmResolvedCondition node) => node.IsGroup ? node.Children.SelectMany(EnumerateRows) : [node];
    private static IEnumerable<LlmQueryConditionNode> EnumerateLeaves(LlmQueryConditionNode? node)
    {
        if (node is null) return [];
        // All is followed when set, otherwise Any; a node with neither is a leaf.
        return node.All is not null ? node.All.SelectMany(EnumerateLeaves) : node.Any is not null ? node.Any.SelectMany(EnumerateLeaves) : [node];
    }
    private static void Add(ICollection<LlmQueryError> errors, string code, string path, string message, string? suggestion) => errors.Add(new LlmQueryError(code, path, message, suggestion));
}
