/*
 * Runs a read-only aggregate batch through a batch runner and maps its result sets, in a fixed
 * order, into one LlmAggregateSqlExecution. The request decides how many result sets to expect. If
 * metrics were requested, a metrics row comes first. A bucket summary row always follows. Each
 * group-by adds a row set plus a metadata row. A date histogram, if requested, adds one set.
 * Evidence, if requested, adds one set per bucket. Result sets with no columns are skipped, and a
 * missing expected set raises InvalidOperationException. The reader is disposed when mapping ends,
 * even if mapping throws.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Executes a read-only aggregate batch and maps one strict result-set sequence.</summary>
public sealed class LlmAggregateSqlExecutor : ILlmAggregateSqlExecutor
{
    private readonly ILlmAggregateSqlBatchRunner _batchRunner;
    private readonly LlmQueryLimits _limits;

    /// <summary>
    /// The public constructor wraps the connection factory in the default SQL batch runner. The
    /// internal one accepts any runner, so MapAsync logic can run against a non-SQL reader.
    /// </summary>
    public LlmAggregateSqlExecutor(ILlmDatabaseConnectionFactory connectionFactory, LlmQueryLimits limits)
        : this(new LlmAggregateSqlBatchRunner(connectionFactory), limits)
    {
    }

    internal LlmAggregateSqlExecutor(ILlmAggregateSqlBatchRunner batchRunner, LlmQueryLimits limits)
    {
        ArgumentNullException.ThrowIfNull(batchRunner);
        ArgumentNullException.ThrowIfNull(limits);
        _batchRunner = batchRunner;
        _limits = limits;
    }

    public async Task<LlmAggregateSqlExecution> ExecuteAsync(
        LlmAggregateSqlBatch batch,
        LlmValidatedAggregate aggregate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(aggregate);

        // With await using, the reader, and with it the database connection, is disposed after
        // mapping finishes or throws.
        await using var reader = await _batchRunner.ExecuteAsync(
            batch,
            _limits.AggregateTimeoutSeconds,
            cancellationToken).ConfigureAwait(false);
        return await MapAsync(reader, aggregate.Request, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<LlmAggregateSqlExecution> MapAsync(
        ILlmAggregateResultReader reader,
        LlmAggregateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(request);

        var metrics = new List<long>();
        var buckets = new List<long>();
        var overlaps = new List<long>();
        var groups = new List<LlmAggregateSqlGroupResult>();
        var histogram = new List<LlmAggregateSqlHistogramEntry>();
        var evidence = new List<IReadOnlyList<long>>();

        // The first call does not advance, because the reader already sits on the first result
        // set. It only skips result sets that have no columns.
        if (!await MoveToDataResultAsync(reader, false, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Aggregate SQL batch returned no data result sets.");
        }

        var metricCount = request.Metrics?.Count ?? 0;
        if (metricCount > 0)
        {
            metrics.AddRange(await ReadSingleInt64sAsync(reader, metricCount, cancellationToken).ConfigureAwait(false));
        }

        // With no metrics requested, no metrics row is read and the reader does not advance, so
        // the bucket summary is the first data result set.
        if (metricCount > 0 && !await MoveToDataResultAsync(reader, true, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Aggregate SQL batch omitted the bucket summary result set.");
        }

        var bucketCount = request.Buckets?.Count ?? 0;
        // Each unordered pair of buckets has one overlap column. For example, 3 buckets give 3
        // overlaps, so 3 + 3 + 1 = 7 columns are read: buckets at 0–2, overlaps at 3–5 and
        // unclassified at 6. With no buckets, the product 0 * -1 is 0, so only the unclassified
        // column is read.
        var overlapCount = bucketCount * (bucketCount - 1) / 2;
        var bucketSummary = await ReadSingleInt64sAsync(
            reader,
            bucketCount + overlapCount + 1,
            cancellationToken).ConfigureAwait(false);
        for (var i = 0; i < bucketCount; i++)
        {
            buckets.Add(bucketSummary[i]);
        }

        for (var i = 0; i < overlapCount; i++)
        {
            overlaps.Add(bucketSummary[bucketCount + i]);
        }

        var unclassified = bucketSummary[bucketCount + overlapCount];

        // Each group-by key uses two result sets: its rows, then a one-row set holding the other
        // count and the truncated flag.
        foreach (var _ in Enumerable.Range(0, request.GroupBy?.Count ?? 0))
        {
            if (!await MoveToDataResultAsync(reader, true, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Aggregate SQL batch omitted a group result set.");
            }

            groups.Add(await ReadGroupAsync(reader, cancellationToken).ConfigureAwait(false));
            if (!await MoveToDataResultAsync(reader, true, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Aggregate SQL batch omitted group metadata.");
            }

            var (otherCount, truncated) = await ReadGroupMetadataAsync(reader, cancellationToken).ConfigureAwait(false);
            // ReadGroupAsync fills OtherCount and Truncated with placeholders of 0 and false.
            // These are replaced here from the metadata row using a record copy.
            groups[^1] = groups[^1] with
            {
                OtherCount = otherCount,
                Truncated = truncated,
            };
        }

        if (request.DateHistogram is not null)
        {
            if (!await MoveToDataResultAsync(reader, true, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Aggregate SQL batch omitted the histogram result set.");
            }

            histogram.AddRange(await ReadHistogramAsync(reader, cancellationToken).ConfigureAwait(false));
        }

        if (request.Evidence is not null)
        {
            // The number of evidence result sets equals the bucket count. With no buckets, no
            // evidence sets are read even when evidence was requested.
            foreach (var _ in Enumerable.Range(0, bucketCount))
            {
                if (!await MoveToDataResultAsync(reader, true, cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Aggregate SQL batch omitted an evidence result set.");
                }

                evidence.Add(await ReadEvidenceAsync(reader, cancellationToken).ConfigureAwait(false));
            }
        }

        return new LlmAggregateSqlExecution(
            metrics,
            buckets,
            overlaps,
            unclassified,
            groups,
            histogram,
            evidence);
    }

    /// <summary>
    /// When advance is true, the reader first moves past the current result set. It then keeps
    /// moving while the current set has no columns. It returns false if the sets run out, and the
    /// caller turns that into its own error.
    /// </summary>
    private static async Task<bool> MoveToDataResultAsync(
        ILlmAggregateResultReader reader,
        bool advance,
        CancellationToken cancellationToken)
    {
        if (advance && !await reader.NextResultAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        while (reader.FieldCount == 0)
        {
            if (!await reader.NextResultAsync(cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the first row is read, and only the first count columns of it. Extra rows or columns
    /// are ignored, a null becomes 0, and a value that cannot convert to Int64 throws.
    /// </summary>
    private static async Task<IReadOnlyList<long>> ReadSingleInt64sAsync(
        ILlmAggregateResultReader reader,
        int count,
        CancellationToken cancellationToken)
    {
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Aggregate SQL result set has no scalar row.");
        }

        var values = new long[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = reader.IsDBNull(i)
                ? 0L
                : Convert.ToInt64(reader.GetValue(i), CultureInfo.InvariantCulture);
        }

        return values;
    }

    private static async Task<(long OtherCount, bool Truncated)> ReadGroupMetadataAsync(
        ILlmAggregateResultReader reader,
        CancellationToken cancellationToken)
    {
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Aggregate SQL result set has no scalar row.");
        }

        // Column 0 is the other count and column 1 is the truncated flag. A null other count
        // becomes 0 and a null flag becomes false.
        var otherCount = reader.IsDBNull(0)
            ? 0L
            : Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
        var truncated = !reader.IsDBNull(1)
            && Convert.ToBoolean(reader.GetValue(1), CultureInfo.InvariantCulture);
        return (otherCount, truncated);
    }

    private static async Task<LlmAggregateSqlGroupResult> ReadGroupAsync(
        ILlmAggregateResultReader reader,
        CancellationToken cancellationToken)
    {
        var rows = new List<LlmAggregateSqlGroupRow>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A null group key stays null, and a null count becomes 0.
            rows.Add(new LlmAggregateSqlGroupRow(
                reader.IsDBNull(0) ? null : reader.GetValue(0),
                reader.IsDBNull(1) ? 0L : Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture)));
        }

        return new LlmAggregateSqlGroupResult(rows, 0L, false);
    }

    private static async Task<IReadOnlyList<LlmAggregateSqlHistogramEntry>> ReadHistogramAsync(
        ILlmAggregateResultReader reader,
        CancellationToken cancellationToken)
    {
        var rows = new List<LlmAggregateSqlHistogramEntry>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The date column has no null check, while a null count becomes 0.
            rows.Add(new LlmAggregateSqlHistogramEntry(
                Convert.ToDateTime(reader.GetValue(0), CultureInfo.InvariantCulture),
                reader.IsDBNull(1) ? 0L : Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    private static async Task<IReadOnlyList<long>> ReadEvidenceAsync(
        ILlmAggregateResultReader reader,
        CancellationToken cancellationToken)
    {
        var ids = new List<long>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Null ids are skipped, so the list can have fewer entries than the result set has
            // rows.
            if (!reader.IsDBNull(0))
            {
                ids.Add(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture));
            }
        }

        return ids;
    }
}
