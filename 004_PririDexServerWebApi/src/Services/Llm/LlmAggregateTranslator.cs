/*
 * Turns an aggregate request into an internal query plus metadata that maps each requested metric,
 * group, histogram and bucket to a resolved column. The public Translate validates the request
 * first. It then builds a distinct query over the deduplicated referenced columns and passes it to
 * the query translator. The resolution is built afterwards, because it maps request paths onto the
 * columns that translator reports.
 */
namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Converts a validated aggregate request into an internal query and its
/// human-readable resolution metadata.
/// </summary>
public sealed class LlmAggregateTranslator
{
	private readonly LlmAggregateValidator _validator;
	private readonly LlmQueryTranslator _queryTranslator;
	private readonly LlmQueryLimits _limits;

	public LlmAggregateTranslator(
		LlmAggregateValidator validator,
		LlmQueryTranslator queryTranslator,
		LlmQueryLimits limits)
	{
		ArgumentNullException.ThrowIfNull(validator);
		ArgumentNullException.ThrowIfNull(queryTranslator);
		ArgumentNullException.ThrowIfNull(limits);
		_validator = validator;
		_queryTranslator = queryTranslator;
		_limits = limits;
	}

	public LlmAggregateTranslation Translate(LlmAggregateRequest request, string token)
	{
		ArgumentNullException.ThrowIfNull(request);
		return Translate(_validator.Validate(request, token));
	}

	internal LlmAggregateTranslation Translate(LlmValidatedAggregate aggregate)
	{
		ArgumentNullException.ThrowIfNull(aggregate);
		var query = _queryTranslator.Translate(CreateInternalQuery(aggregate));
		return new LlmAggregateTranslation(query, CreateResolution(aggregate, query.Resolution));
	}

	/// <summary>
	/// Links are copied with IncludeColumns off, so only the referenced columns enter the query,
	/// and Distinct is always true.
	/// </summary>
	private LlmValidatedQuery CreateInternalQuery(LlmValidatedAggregate aggregate) => new(
		aggregate.SourceClass,
		DeduplicateColumns(aggregate.ReferencedColumns),
		[.. aggregate.Links.Select(link => link with { IncludeColumns = false })],
		aggregate.Where,
		aggregate.LinkedToObjects,
		[],
		_limits.DefaultRows,
		Distinct: true,
		aggregate.OnlyNewestVersion,
		aggregate.OnlyValid,
		[],
		[],
		aggregate.RecordState);

	/// <summary>
	/// Keeps the first column for each scope alias, declaring class id and column name, in input
	/// order; a null name counts as empty. For example, one column referenced by both /metrics/0
	/// and /groupBy/0 appears once.
	/// </summary>
	private static IReadOnlyList<LlmResolvedColumn> DeduplicateColumns(
		IReadOnlyList<LlmResolvedColumn> columns)
	{
		var seen = new HashSet<(string Scope, int ClassId, string ColumnName)>();
		var result = new List<LlmResolvedColumn>();
		foreach (var column in columns)
		{
			var columnName = column.Column.Name ?? string.Empty;
			if (seen.Add((column.ScopeAlias, column.DeclaringClass.Id, columnName)))
				result.Add(column);
		}

		return result;
	}

	private static LlmAggregateResolution CreateResolution(
		LlmValidatedAggregate aggregate,
		LlmQueryResolution query)
	{
		// Uses the request's own record-state settings when the translated query reports none.
		var recordState = query.RecordState ??
			new LlmResolvedRecordState(
				aggregate.RecordState,
				aggregate.OnlyNewestVersion,
				aggregate.OnlyValid);
		// Metrics keep one entry per request metric, with a null column when none resolves, while
		// unresolved group-by entries are dropped; a missing histogram column throws.
		return new LlmAggregateResolution(
			aggregate.SourceClass.Id,
			recordState,
			[
				.. (aggregate.Request.Metrics ?? [])
				.Select((metric, index) => new LlmAggregateResolvedMetric(
					metric.Kind ?? string.Empty,
					FindColumn(aggregate, query, $"/metrics/{index}")))
			],
			[
				.. (aggregate.Request.GroupBy ?? [])
				.Select((item, index) => FindColumn(aggregate, query, $"/groupBy/{index}"))
				.Where(item => item is not null)
				.Cast<LlmAggregateResolvedColumn>()
			],
			aggregate.Request.DateHistogram is { } histogram
				? new LlmAggregateResolvedHistogram(
					FindColumn(aggregate, query, "/dateHistogram") ??
						throw new InvalidOperationException("Validated histogram column is absent from the internal query."),
					histogram.Interval ?? string.Empty)
				: null,
			[
				.. (aggregate.Request.Buckets ?? [])
				.Select(bucket => new LlmAggregateResolvedBucket(bucket.Name ?? string.Empty))
			]);
	}

	/// <summary>
	/// Finds the reference recorded under the given path, then the query column with the same
	/// scope, class id and name, and returns null if either is missing. Because the match uses
	/// column identity rather than path, several paths can resolve to one deduplicated column.
	/// </summary>
	private static LlmAggregateResolvedColumn? FindColumn(
		LlmValidatedAggregate aggregate,
		LlmQueryResolution query,
		string path)
	{
		var reference = aggregate.ReferencedColumns.FirstOrDefault(item => item.Path == path);
		if (reference is null)
			return null;
		var column = query.Columns.FirstOrDefault(item =>
			item.ScopeAlias == reference.ScopeAlias &&
			item.DeclaringClassId == reference.DeclaringClass.Id &&
			item.ColumnName == reference.Column.Name);
		return column is null
			? null
			: new LlmAggregateResolvedColumn(
				column.DeclaringClassId,
				column.DeclaringClassName,
				column.ColumnName,
				column.FieldName);
	}
}
