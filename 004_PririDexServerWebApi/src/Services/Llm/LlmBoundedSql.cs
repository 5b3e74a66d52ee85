/*
 * Turns engine SQL into a bounded, parameterized read: it validates the arguments, runs the
 * read-only guard, then nests the SQL as derived table [q] under either TOP or ORDER BY with
 * OFFSET/FETCH. The text uses @llmFetchRows and, on the paging path only, @llmOffset, which the
 * caller must bind.
 */
using System;
using System.Linq;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Llm;

internal sealed record LlmBoundedSql(string CommandText, int Offset, int FetchRows);

internal static class LlmQuerySqlBuilder
{
    internal static LlmBoundedSql Build(string engineSql, LlmFetchPlan fetchPlan, int offset, int maxRows)
    {
        if (String.IsNullOrWhiteSpace(engineSql))
        {
            throw new ArgumentException("Engine SQL is required.", nameof(engineSql));
        }

        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (maxRows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRows));
        }

        LlmReadOnlySqlGuard.EnsureReadOnly(engineSql, true);

        // The SQL ends up inside parentheses, so trailing semicolons and whitespace must go or the
        // wrapped statement would not parse.
        var inner = engineSql.Trim().TrimEnd(';').TrimEnd();
        // One extra row lets the reader detect truncation, e.g. maxRows 50 fetches 51; checked
        // makes int.MaxValue throw OverflowException.
        var fetchRows = checked(maxRows + 1);
        if (fetchPlan.Sort.Count == 0 && offset == 0)
        {
            return new LlmBoundedSql($"SELECT TOP (@llmFetchRows) * FROM ({inner}) AS [q];", 0, fetchRows);
        }

        var orderBy = fetchPlan.Sort.Select(item =>
            ConnectionManager.QuoteIdentifier(item.FieldName) + " " + (item.Descending ? "DESC" : "ASC")).ToList();
        // OFFSET/FETCH needs an ORDER BY, so even a sort-free offset gets [OBJECT_ID] DESC as last
        // key, which the inner query must expose.
        if (!fetchPlan.Sort.Any(item =>
                item.FieldName.Equals("OBJECT_ID", StringComparison.OrdinalIgnoreCase) ||
                item.FieldName.EndsWith("_OBJECT_ID", StringComparison.OrdinalIgnoreCase)))
        {
            orderBy.Add("[OBJECT_ID] DESC");
        }

        return new LlmBoundedSql(
            $"SELECT * FROM ({inner}) AS [q] " +
            $"ORDER BY {String.Join(", ", orderBy)} " +
            "OFFSET @llmOffset ROWS FETCH NEXT @llmFetchRows ROWS ONLY;",
            offset,
            fetchRows);
    }
}
