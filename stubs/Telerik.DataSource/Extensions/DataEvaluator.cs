// Stand-in for Telerik.DataSource.Extensions: reading a member from a row, comparing values,
// testing filters, grouping and aggregating.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Telerik.DataSource.Extensions;

internal static class DataEvaluator
{
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = new();

    /// <summary>A row's member: a dictionary entry (ExpandoObject, dictionary rows) first, else a property; dotted paths walk nested members.</summary>
    internal static object? GetValue(object? row, string member)
    {
        object? value = row;
        foreach (var part in member.Split('.'))
        {
            value = GetDirect(value, part);
            if (value is null)
                break;
        }
        return Normalize(value);
    }

    private static object? GetDirect(object? row, string member)
    {
        switch (row)
        {
            case null:
                return null;
            case IDictionary<string, object?> dictionary when dictionary.TryGetValue(member, out var entry):
                return entry;
            case IDictionary dictionary when dictionary.Contains(member):
                return dictionary[member];
            case JsonElement { ValueKind: JsonValueKind.Object } element:
                return element.TryGetProperty(member, out var property) ? property : null;
        }
        var info = Properties.GetOrAdd((row.GetType(), member),
            key => key.Item1.GetProperty(key.Item2, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase));
        return info?.GetIndexParameters().Length == 0 ? info.GetValue(row) : null;
    }

    private static object? Normalize(object? value) => value switch
    {
        DBNull => null,
        JsonElement element => JsonValues.ToPlain(element),
        _ => value
    };

    internal static bool Matches(object row, IFilterDescriptor filter)
    {
        switch (filter)
        {
            case CompositeFilterDescriptor composite:
                return composite.LogicalOperator == FilterCompositionLogicalOperator.Or
                    ? composite.FilterDescriptors.Count == 0 || composite.FilterDescriptors.Any(child => Matches(row, child))
                    : composite.FilterDescriptors.All(child => Matches(row, child));
            case FilterDescriptor descriptor:
                return Matches(GetValue(row, descriptor.Member), descriptor.Operator, Normalize(descriptor.Value));
            default:
                return true;
        }
    }

    private static bool Matches(object? value, FilterOperator filterOperator, object? filterValue)
    {
        const StringComparison text = StringComparison.CurrentCultureIgnoreCase;
        string? valueText = value is null ? null : Convert.ToString(value, CultureInfo.CurrentCulture);
        string filterText = filterValue is null ? string.Empty : Convert.ToString(filterValue, CultureInfo.CurrentCulture) ?? string.Empty;

        switch (filterOperator)
        {
            case FilterOperator.IsNull:
                return value is null;
            case FilterOperator.IsNotNull:
                return value is not null;
            case FilterOperator.IsEmpty:
                return valueText is { Length: 0 };
            case FilterOperator.IsNotEmpty:
                return valueText is not { Length: 0 };
            case FilterOperator.IsNullOrEmpty:
                return string.IsNullOrEmpty(valueText);
            case FilterOperator.IsNotNullOrEmpty:
                return !string.IsNullOrEmpty(valueText);
            case FilterOperator.Contains:
                return valueText is not null && valueText.Contains(filterText, text);
            case FilterOperator.DoesNotContain:
                return valueText is null || !valueText.Contains(filterText, text);
            case FilterOperator.StartsWith:
                return valueText is not null && valueText.StartsWith(filterText, text);
            case FilterOperator.EndsWith:
                return valueText is not null && valueText.EndsWith(filterText, text);
            case FilterOperator.IsContainedIn:
                if (filterValue is string)
                    return valueText is not null && filterText.Contains(valueText, text);
                return filterValue is IEnumerable candidates
                    && candidates.Cast<object?>().Any(candidate => ValueComparer.Instance.Compare(value, Normalize(candidate)) == 0);
            case FilterOperator.IsEqualTo:
                return ValueComparer.Instance.Compare(value, filterValue) == 0;
            case FilterOperator.IsNotEqualTo:
                return ValueComparer.Instance.Compare(value, filterValue) != 0;
        }

        if (value is null || filterValue is null)
            return false;
        int comparison = ValueComparer.Instance.Compare(value, filterValue);
        return filterOperator switch
        {
            FilterOperator.IsLessThan => comparison < 0,
            FilterOperator.IsLessThanOrEqualTo => comparison <= 0,
            FilterOperator.IsGreaterThan => comparison > 0,
            FilterOperator.IsGreaterThanOrEqualTo => comparison >= 0,
            _ => false
        };
    }

    /// <summary>Groups sorted rows by the level's member, in the order the keys first appear.</summary>
    internal static List<AggregateFunctionsGroup> Group(List<object> rows, List<GroupDescriptor> groups, int level,
        Type elementType, IList<AggregateDescriptor>? aggregates)
    {
        var member = groups[level].Member;
        var buckets = new List<(object? Key, List<object> Rows)>();
        foreach (var row in rows)
        {
            var key = GetValue(row, member);
            int index = buckets.FindIndex(bucket => Equals(bucket.Key, key));
            if (index < 0)
                buckets.Add((key, [row]));
            else
                buckets[index].Rows.Add(row);
        }

        bool hasSubgroups = level < groups.Count - 1;
        return buckets.Select(bucket => new AggregateFunctionsGroup
        {
            Key = bucket.Key,
            Member = member,
            HasSubgroups = hasSubgroups,
            ItemCount = bucket.Rows.Count,
            Items = hasSubgroups
                ? Group(bucket.Rows, groups, level + 1, elementType, aggregates)
                : TypedList(bucket.Rows, elementType),
            AggregateResults = Aggregate(bucket.Rows, aggregates)
        }).ToList();
    }

    internal static IList TypedList(List<object> rows, Type elementType)
    {
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
        foreach (var row in rows)
            list.Add(row);
        return list;
    }

    internal static List<AggregateResult> Aggregate(List<object> rows, IList<AggregateDescriptor>? aggregates)
    {
        var results = new List<AggregateResult>();
        foreach (var descriptor in aggregates ?? [])
        {
            var values = rows.Select(row => GetValue(row, descriptor.Member)).Where(value => value is not null).ToList();
            foreach (var function in descriptor.Aggregates)
            {
                results.Add(new AggregateResult
                {
                    Member = descriptor.Member,
                    AggregateMethodName = function.ToString(),
                    Value = function switch
                    {
                        AggregateFunction.Count => rows.Count,
                        AggregateFunction.Sum => Numbers(values).Sum(),
                        AggregateFunction.Average => Numbers(values) is { Count: > 0 } numbers ? numbers.Average() : null,
                        AggregateFunction.Min => values.Count > 0 ? values.Min(ValueComparer.Instance) : null,
                        AggregateFunction.Max => values.Count > 0 ? values.Max(ValueComparer.Instance) : null,
                        _ => null
                    }
                });
            }
        }
        return results;
    }

    private static List<decimal> Numbers(IEnumerable<object?> values)
        => values.Select(ValueComparer.AsNumber).Where(number => number.HasValue).Select(number => number!.Value).ToList();
}

/// <summary>
/// Orders values: null first, numbers by value whatever their type, dates as dates (a string compared
/// with a date is read as a date), strings by the current culture ignoring case.
/// </summary>
internal sealed class ValueComparer : IComparer<object?>
{
    internal static readonly ValueComparer Instance = new();

    public int Compare(object? x, object? y)
    {
        if (x is null || y is null)
            return x is null ? (y is null ? 0 : -1) : 1;

        if ((AsNumber(x) ?? ParseNumber(x, y)) is { } left && (AsNumber(y) ?? ParseNumber(y, x)) is { } right)
            return left.CompareTo(right);
        if (AsDate(x, y) is { } leftDate && AsDate(y, x) is { } rightDate)
            return leftDate.CompareTo(rightDate);
        if (x is bool || y is bool)
        {
            if (bool.TryParse(Convert.ToString(x, CultureInfo.InvariantCulture), out var lb)
                && bool.TryParse(Convert.ToString(y, CultureInfo.InvariantCulture), out var rb))
                return lb.CompareTo(rb);
        }
        if (x is string || y is string || x.GetType() != y.GetType() || x is not IComparable)
            return string.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture),
                CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        return ((IComparable)x).CompareTo(y);
    }

    /// <summary>A number, or a string holding one when the other side is a number.</summary>
    internal static decimal? AsNumber(object? value)
    {
        switch (value)
        {
            case byte or sbyte or short or ushort or int or uint or long or ulong or decimal:
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            case double d when !double.IsNaN(d) && !double.IsInfinity(d) && Math.Abs(d) < 7.9e28:
                return (decimal)d;
            case float f when !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) < 7.9e28f:
                return (decimal)f;
            default:
                return null;
        }
    }

    private static decimal? ParseNumber(object value, object other)
        => value is string text && AsNumber(other) is not null
            && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static DateTime? AsDate(object value, object other)
    {
        switch (value)
        {
            case DateTime date:
                return date;
            case DateTimeOffset offset:
                return offset.UtcDateTime;
            case DateOnly day:
                return day.ToDateTime(TimeOnly.MinValue);
            case string text when other is DateTime or DateTimeOffset or DateOnly:
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                    || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)
                    ? parsed : null;
            default:
                return null;
        }
    }
}
