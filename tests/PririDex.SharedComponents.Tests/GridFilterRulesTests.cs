/*
 * Checks SmStringColumnFilterDescriptorHelper on Telerik filter descriptors, and
 * DroppedColumnResolver on a column list. The empty entry is tested both ways: written into a
 * composite as a null/empty pair, and read back from stored descriptors as a single "(Leer)" item.
 */
using PririDex.Common.Objects;
using PririDex.SharedComponents.Grid;
using Telerik.DataSource;

namespace PririDex.SharedComponents.Tests;

// The grid's column filter: the "(Leer)" entry, the checked values it shows again from a stored
// filter, which operator the filter UI keeps, and where a dropped column lands.
public class GridFilterRulesTests
{
    /// <summary>
    /// The plain entry needs an Or composite and adds IsNull then IsEmpty. The negated entry needs
    /// And and adds IsNotNull then IsNotEmpty.
    /// </summary>
    [Theory]
    [InlineData(false, FilterCompositionLogicalOperator.Or, FilterOperator.IsNull, FilterOperator.IsEmpty)]
    [InlineData(true, FilterCompositionLogicalOperator.And, FilterOperator.IsNotNull, FilterOperator.IsNotEmpty)]
    public void Empty_entry_expands_to_null_and_empty_pair(bool negated, FilterCompositionLogicalOperator logic, FilterOperator first, FilterOperator second)
    {
        var target = new CompositeFilterDescriptor { LogicalOperator = logic };
        SmStringColumnFilterDescriptorHelper.AddEmptyFilters(target, "Name", typeof(string), negated);
        Assert.Equal(new[] { first, second }, target.FilterDescriptors.Cast<FilterDescriptor>().Select(f => f.Operator));
    }

    [Fact]
    public void Empty_entry_refuses_wrong_composition_and_adds_nothing()
    {
        // A non-negated entry with an And composite throws ArgumentException before anything is
        // added.
        var target = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.And };
        Assert.Throws<ArgumentException>(() => SmStringColumnFilterDescriptorHelper.AddEmptyFilters(target, "Name", typeof(string), false));
        Assert.Empty(target.FilterDescriptors);
    }

    [Fact]
    public void Stored_filter_gives_back_checked_values_with_one_empty_entry()
    {
        // Trace: the IsNull/IsEmpty pair becomes one "(Leer)", equality with "A" keeps "A", and
        // equality with null becomes "". IsNotNull and the nested composite are dropped. Every
        // result is rewritten as IsEqualTo on "Display".
        var stored = new IFilterDescriptor[]
        {
            new FilterDescriptor { Member = "Name", Operator = FilterOperator.IsNull },
            new FilterDescriptor { Member = "Name", Operator = FilterOperator.IsEmpty },
            new FilterDescriptor { Member = "Name", Operator = FilterOperator.IsEqualTo, Value = "A" },
            new FilterDescriptor { Member = "Name", Operator = FilterOperator.IsNotNull },
            new CompositeFilterDescriptor(),
            new FilterDescriptor { Member = "Name", Operator = FilterOperator.IsEqualTo, Value = null },
        };
        var selection = SmStringColumnFilterDescriptorHelper.ReconstructSelection(stored);
        Assert.Equal(new object[] { "(Leer)", "A", "" }, selection.Select(f => f.Value));
        Assert.All(selection, f => Assert.Equal(("Display", FilterOperator.IsEqualTo), (f.Member, f.Operator)));
    }

    /// <summary>
    /// StartsWith alone and Contains twice keep their operator. A lone Contains, the IsNull/IsEmpty
    /// pair and an empty composite all fall back to the passed IsGreaterThan.
    /// </summary>
    [Theory]
    [InlineData(new[] { FilterOperator.StartsWith }, FilterOperator.StartsWith)]
    [InlineData(new[] { FilterOperator.Contains }, FilterOperator.IsGreaterThan)]
    [InlineData(new[] { FilterOperator.Contains, FilterOperator.Contains }, FilterOperator.Contains)]
    [InlineData(new[] { FilterOperator.IsNull, FilterOperator.IsEmpty }, FilterOperator.IsGreaterThan)]
    [InlineData(new FilterOperator[0], FilterOperator.IsGreaterThan)]
    public void Filter_ui_keeps_own_operator_only_for_its_own_chains(FilterOperator[] chain, FilterOperator expected)
    {
        var own = new CompositeFilterDescriptor();
        for (int i = 0; i < chain.Length; i++)
            own.FilterDescriptors.Add(new FilterDescriptor { Member = "Name", Operator = chain[i], Value = i == 0 ? "x" : null });
        Assert.Equal(expected, SmStringColumnFilterDescriptorHelper.ResolveActiveOperator(own, FilterOperator.IsGreaterThan));
    }

    /// <summary>
    /// With the list below, "Nr" in class 7 finds index 2 rather than the earlier index 0. Classes
    /// 0 and 9 own no "Nr", so the first name match, 0, is returned. "Text" matches nothing and
    /// gives -1.
    /// </summary>
    [Theory]
    [InlineData("Nr", 7, 2)]
    [InlineData("Nr", 0, 0)]
    [InlineData("Nr", 9, 0)]
    [InlineData("Text", 7, -1)]
    public void Dropped_column_prefers_its_class_then_first_name_match(string name, int classId, int expected)
    {
        var columns = new List<GridViewColumn>
        {
            new() { ColName = "Nr", ClassId = 5 },
            new() { ColName = "Name", ClassId = 7 },
            new() { ColName = "Nr", ClassId = 7 },
        };
        Assert.Equal(expected, DroppedColumnResolver.FindDroppedColumn(columns, name, classId));
    }
}
