// Stand-in for Telerik UI for Blazor: the grid's state, event arguments and template contexts.
using System.Collections;
using Telerik.DataSource;

namespace Telerik.Blazor.Components;

public class GridColumnState
{
    public string Id { get; set; }
    public string Field { get; set; }
    public int Index { get; set; }
    public string Width { get; set; }
    public bool? Visible { get; set; }
    public bool Locked { get; set; }
}

/// <summary>What the grid shows: filters, sorting, grouping, page and the columns' layout.</summary>
public class GridState<TItem>
{
    public ICollection<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
    public ICollection<SortDescriptor> SortDescriptors { get; set; } = new List<SortDescriptor>();
    public ICollection<GroupDescriptor> GroupDescriptors { get; set; } = new List<GroupDescriptor>();
    public IFilterDescriptor SearchFilter { get; set; }
    public ICollection<GridColumnState> ColumnStates { get; set; } = new List<GridColumnState>();
    public ICollection<int> CollapsedGroups { get; set; } = new List<int>();
    public ICollection<TItem> ExpandedItems { get; set; } = new List<TItem>();
    public ICollection<TItem> SelectedItems { get; set; } = new List<TItem>();
    public int? Page { get; set; }
    public int? Skip { get; set; }
    public string TableWidth { get; set; }
}

public class GridStateEventArgs<TItem>
{
    public GridState<TItem> GridState { get; set; }
    public string PropertyName { get; set; }
}

/// <summary>Asks the owner for the rows of a page: it sets Data and Total for the Request.</summary>
public class GridReadEventArgs
{
    public GridReadEventArgs() { }
    public GridReadEventArgs(DataSourceRequest request) { Request = request; }

    public DataSourceRequest Request { get; set; } = new();
    public IEnumerable Data { get; set; }
    public int Total { get; set; }
    public IEnumerable<AggregateResult> AggregateResults { get; set; }
}

public class GridRowClickEventArgs
{
    public object Item { get; set; }
    public EventArgs EventArgs { get; set; }
    public string Field { get; set; }
}

public class GridRowRenderEventArgs
{
    public object Item { get; set; }
    public string Class { get; set; }
}

public class GridCellRenderEventArgs
{
    public object Item { get; set; }
    public string Field { get; set; }
    public object Value { get; set; }
    public string Class { get; set; }
}

public class GridCommandEventArgs
{
    /// <summary>
    /// This stub has Items, which is empty unless set. Telerik's command arguments give the row as
    /// a single Item.
    /// </summary>
    public IEnumerable<object> Items { get; set; } = Array.Empty<object>();
    public string Field { get; set; }
    public object Value { get; set; }
    public bool IsCancelled { get; set; }
}

public class GridGroupHeaderTemplateContext
{
    public object Value { get; set; }
    public int? Count { get; set; }
    public string Field { get; set; }
    public IEnumerable<AggregateResult> AggregateResults { get; set; }
}

public class GridGroupTemplateContext
{
    public object Value { get; set; }
    public string Field { get; set; }
    public IEnumerable<object> Items { get; set; }
    public IEnumerable<AggregateResult> AggregateResults { get; set; }
}

/// <summary>The filter of one column in the filter row: edit FilterDescriptor, then FilterAsync applies it.</summary>
public class FilterCellTemplateContext
{
    readonly Func<CompositeFilterDescriptor, Task> _apply;

    internal FilterCellTemplateContext(CompositeFilterDescriptor descriptor, Func<CompositeFilterDescriptor, Task> apply)
    {
        FilterDescriptor = descriptor;
        _apply = apply;
    }

    public CompositeFilterDescriptor FilterDescriptor { get; }

    public Task FilterAsync() => _apply(FilterDescriptor);

    public Task ClearFilterAsync()
    {
        FilterDescriptor.FilterDescriptors.Clear();
        return _apply(FilterDescriptor);
    }
}
