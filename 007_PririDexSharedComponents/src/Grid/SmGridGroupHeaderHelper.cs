/*
 * Carries grouped grid data between the data layer and the grid. Null-like group keys are swapped
 * for a sentinel string before the grid sees them, and filters or path values carrying that
 * sentinel are turned back into null. It also builds group header text, showing "(Leer)" for empty
 * keys, an optional item count and per-column sums. Those sums are collected from a data envelope
 * into a store keyed by group key.
 */
using System.Text;
using System.Text.Json;
using Telerik.DataSource;
using PririDex.Common.Database;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Api.Utils;

namespace PririDex.SharedComponents.Grid;

internal static class SmGridGroupHeaderHelper
{
    internal const string EmptyDisplayValue = "(Leer)";
    internal const string NullGroupSentinel = "__SELTAVAN_SQL_NULL_GROUP_613C49EA__";

    internal static void PrepareGroupsForGrid(IEnumerable<AggregateFunctionsGroup>? groups)
    {
        if (groups == null) return;

        foreach (var group in groups)
        {
            // Null, DBNull and JSON undefined, null or empty-object keys become the sentinel;
            // nested groups are walked recursively, so every level is treated.
            if (IsNullTransportValue(group.Key))
                group.Key = new string(NullGroupSentinel.AsSpan());

            if (group.Items is { } items)
                PrepareGroupsForGrid(items.OfType<AggregateFunctionsGroup>());
        }
    }

    internal static void NormalizeNullGroupFilters(IList<IFilterDescriptor>? filters)
    {
        if (filters == null) return;

        foreach (var filterDescriptor in filters)
        {
            switch (filterDescriptor)
            {
                case CompositeFilterDescriptor composite:
                    NormalizeNullGroupFilters(composite.FilterDescriptors);
                    break;
                // Sentinel values are reset to null, also inside nested composite filters, so the
                // filter carries null again rather than the sentinel text.
                case FilterDescriptor { Value: object value } filter when IsNullGroupSentinel(value):
                    filter.Value = null;
                    break;
            }
        }
    }

    internal static object? GetPathIdentityValue(object value)
        => IsNullGroupSentinel(value) ? null : value;

    internal static string Format(object value, int? count)
    {
        var header = IsEmptyValue(value) ? EmptyDisplayValue : value.ToString() ?? EmptyDisplayValue;
        // E.g. value "Berlin" with count 12 gives "Berlin (12)"; a null count leaves the header as
        // is.
        return count is { } c ? $"{header} ({c})" : header;
    }

    internal static string AppendSums(string header, IEnumerable<(string CaptionTitle, string Value)> sums)
    {
        var text = new StringBuilder(header);
        // Each sum appends " - Caption: value", e.g. "Berlin (12) - Menge: 7".
        foreach (var (captionTitle, value) in sums)
            text.Append(" - ").Append(captionTitle).Append(": ").Append(value);

        return text.ToString();
    }

    /// <summary>
    /// E.g. ClassId 5 and ColumnName "Betrag" give "K5_Betrag", the key GetSumTexts looks up.
    /// </summary>
    internal static string GetSumWireName(ColumnSetting column)
        => $"K{column.ClassId}_{column.ColumnName}";

    internal static IEnumerable<ColumnSetting> OrderByDisplay(
        IEnumerable<ColumnSetting> columns,
        IReadOnlyList<PririDex.Common.Objects.GridViewColumn>? displayOrder)
    {
        if (displayOrder == null) return columns;

        // Field names compare case-insensitively and the first occurrence wins; columns absent
        // from displayOrder sort last, and since OrderBy is stable they keep their relative order.
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < displayOrder.Count; i++)
            positions.TryAdd(displayOrder[i].FieldName, i);

        return columns.OrderBy(column => positions.TryGetValue(column.FieldName, out var position) ? position : int.MaxValue);
    }

    internal static IEnumerable<(string CaptionTitle, string Value)> GetSumTexts(
        IEnumerable<ColumnSetting> columns,
        IReadOnlyDictionary<string, double> sums)
    {
        // Only visible, non-DateTime columns that have a sum under their wire name yield text.
        foreach (var column in columns)
            if (column.Visible && column.ColumnType != typeof(DateTime) && sums.TryGetValue(GetSumWireName(column), out var value))
                yield return (column.DisplayColumnName, NumberFormatHelper.FormatSum(value, column.NumberFormat));
    }

    internal static void AddGroupSums(
        Dictionary<object, Dictionary<string, double>> store,
        DataEnvelope? envelope)
    {
        var groups = envelope?.GroupedData;
        var sums = envelope?.GroupSums;

        // Groups and sums are paired by index, so a count mismatch discards the whole envelope.
        if (groups is null || sums is null || groups.Count != sums.Count)
            return;

        for (int i = 0; i < groups.Count; i++)
        {
            var key = groups[i].Key;
            if (key is null)
                continue;

            var groupSums = sums[i];
            if (groupSums is null)
                continue;

            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var sum in groupSums)
            {
                // Unparsable sums and unnamed columns are dropped; a group with none left is not
                // stored, and a repeated key overwrites the earlier entry.
                if (sum.ColumnName is not null && FetchDataSumColumn.TryParse(sum.Sum, out var value))
                    values[sum.ColumnName] = value;
            }

            if (values.Count > 0)
                store[key] = values;
        }
    }

    /// <summary>
    /// Besides null-like values and the sentinel, empty strings and empty JSON strings count as
    /// empty.
    /// </summary>
    internal static bool IsEmptyValue(object value)
        => IsNullTransportValue(value) || IsNullGroupSentinel(value) || value is string { Length: 0 } || value is JsonElement { ValueKind: JsonValueKind.String } json && string.IsNullOrEmpty(json.GetString());

    private static bool IsNullTransportValue(object? value)
    {
        if (value is null || value == DBNull.Value)
            return true;

        if (value is not JsonElement json)
            return false;

        // A JSON object with no properties is treated like null.
        return json.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            || json.ValueKind == JsonValueKind.Object && !json.EnumerateObject().Any();
    }

    private static bool IsNullGroupSentinel(object? value)
    {
        return value switch
        {
            string text => text == NullGroupSentinel,
            JsonElement { ValueKind: JsonValueKind.String } json => json.GetString() == NullGroupSentinel,
            _ => false
        };
    }

}
