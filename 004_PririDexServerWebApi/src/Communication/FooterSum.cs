using PririDex.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Totals the validated display cells of the rows a grid still holds, grand and per group.
/// </summary>
internal static class FooterSum
{
    /// <summary>
    /// Reads a validated cell as a number. A value that is already numeric is converted directly; any other value is
    /// parsed as numeric text per the given dot-decimal flag. A missing value adds nothing.
    /// </summary>
    internal static double ParseCell(object? value, bool dotDecimal)
    {
        // A null or database NULL cell counts as zero, so an empty column sums to 0 rather than
        // failing.
        if (value is null or DBNull)
        {
            return 0;
        }

        // Boxed numbers skip text parsing, which would otherwise depend on the separator flag.
        if (value is double or float or decimal or long or int or short or sbyte or ulong or uint or ushort or byte)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        return PririDex.Common.Database.NumericTextSortValue.Parse(value, dotDecimal);
    }

    /// <summary>
    /// The grand sum of one column over the held rows, parsed with the column's dot-decimal flag when it has one.
    /// </summary>
    internal static double SumColumn(
        IEnumerable<Dictionary<string, object>> rows,
        string columnName,
        IReadOnlyDictionary<string, bool>? numericTextColumns)
    {
        // A column absent from the flags table, or a null table, is read in comma-decimal form.
        var dotDecimal = numericTextColumns is not null
            && numericTextColumns.TryGetValue(columnName, out var flag) && flag;

        double sum = 0;
        foreach (var row in rows)
        {
            // Rows without the column add nothing instead of throwing.
            if (row.TryGetValue(columnName, out var value))
            {
                sum += ParseCell(value, dotDecimal);
            }
        }

        return sum;
    }

    /// <summary>
    /// The per-column sums a group row carries: one <c>GRP_SUM_&lt;column&gt;</c> cell per summed column.
    /// </summary>
    internal static Dictionary<string, double>? ReadGroupSums(IReadOnlyDictionary<string, object?> row)
    {
        // Stays null until a GRP_SUM_ cell is seen, so a row without sums yields null rather than
        // an empty map.
        Dictionary<string, double>? sums = null;

        foreach (var cell in row)
        {
            // The prefix match ignores case, but the stripped column names are then keyed by
            // ordinal comparison.
            if (!cell.Key.StartsWith("GRP_SUM_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            sums ??= new Dictionary<string, double>(StringComparer.Ordinal);
            // Group sums are always parsed in comma-decimal form; a repeated column name keeps the
            // last cell's value.
            sums[cell.Key["GRP_SUM_".Length..]] = ParseCell(cell.Value, false);
        }

        return sums;
    }

    /// <summary>Builds the client's wire form from the per-column sums.</summary>
    internal static List<FetchDataSumColumn> ToWire(IReadOnlyDictionary<string, double> sums)
        => sums.Select(sum => new FetchDataSumColumn
        {
            ColumnName = sum.Key,
            Sum = FetchDataSumColumn.Format(sum.Value),
        }).ToList();
}
