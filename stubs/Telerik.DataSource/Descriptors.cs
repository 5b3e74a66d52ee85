// Stand-in for Telerik.DataSource: the sort, group and filter descriptors a data request carries.
using System.Text.Json.Serialization;

namespace Telerik.DataSource;

public enum ListSortDirection
{
    Ascending,
    Descending
}

public enum FilterOperator
{
    IsLessThan,
    IsLessThanOrEqualTo,
    IsEqualTo,
    IsNotEqualTo,
    IsGreaterThanOrEqualTo,
    IsGreaterThan,
    StartsWith,
    EndsWith,
    Contains,
    IsContainedIn,
    DoesNotContain,
    IsNull,
    IsNotNull,
    IsEmpty,
    IsNotEmpty,
    IsNullOrEmpty,
    IsNotNullOrEmpty
}

public enum FilterCompositionLogicalOperator
{
    And,
    Or
}

public class SortDescriptor
{
    public SortDescriptor()
    {
    }

    public SortDescriptor(string member, ListSortDirection sortDirection)
    {
        Member = member;
        SortDirection = sortDirection;
    }

    public string Member { get; set; } = string.Empty;
    public ListSortDirection SortDirection { get; set; }
}

/// <summary>Groups by Member; the groups are ordered by their key in SortDirection.</summary>
public class GroupDescriptor : SortDescriptor
{
    [JsonConverter(typeof(TypeNameJsonConverter))]
    public Type? MemberType { get; set; }
}

/// <summary>A plain filter or a composite of filters; JSON keeps which one it is.</summary>
[JsonConverter(typeof(FilterDescriptorJsonConverter))]
public interface IFilterDescriptor
{
}

public class FilterDescriptor : IFilterDescriptor
{
    public FilterDescriptor()
    {
    }

    public FilterDescriptor(string member, FilterOperator filterOperator, object? filterValue)
    {
        Member = member;
        Operator = filterOperator;
        Value = filterValue;
    }

    public string Member { get; set; } = string.Empty;

    [JsonConverter(typeof(TypeNameJsonConverter))]
    public Type? MemberType { get; set; }

    public FilterOperator Operator { get; set; }

    [JsonConverter(typeof(PlainValueJsonConverter))]
    public object? Value { get; set; }
}

public class CompositeFilterDescriptor : IFilterDescriptor
{
    public FilterCompositionLogicalOperator LogicalOperator { get; set; }
    public IList<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
}
