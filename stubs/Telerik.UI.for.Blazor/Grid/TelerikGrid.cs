// Stand-in for Telerik UI for Blazor: the grid, a plain <table> of its rows and columns. Rows come
// from Data (filtered, sorted, grouped and paged here) or from the owner's OnRead.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace Telerik.Blazor.Components;

/// <summary>
/// Renders the grid as nested HTML table markup and cascades itself to the column components as
/// IGridHost, which add and remove themselves as columns. Any sort, filter, group or page change
/// first reloads the rows through ReloadAsync, and then raises OnStateChanged with a fresh GetState
/// copy. Stored column states override each column's order, width, visibility and lock, keyed by Id
/// or field. Group rows are counted in render order, and the collapsed-group list holds those
/// counts.
/// </summary>
public class TelerikGrid<TItem> : TelerikComponentBase, IGridHost, IDisposable
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public EventCallback<GridReadEventArgs> OnRead { get; set; }
    [Parameter] public RenderFragment GridColumns { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public RenderFragment GridSettings { get; set; }
    [Parameter] public RenderFragment GridAggregates { get; set; }
    [Parameter] public RenderFragment GridToolBarTemplate { get; set; }
    [Parameter] public RenderFragment NoDataTemplate { get; set; }
    [Parameter] public bool Pageable { get; set; }
    [Parameter] public int PageSize { get; set; } = 10;
    [Parameter] public int Page { get; set; } = 1;
    [Parameter] public bool Sortable { get; set; }
    /// <summary>Shows the group panel: a column header dragged onto it groups by that column.</summary>
    [Parameter] public bool Groupable { get; set; }
    [Parameter] public GridFilterMode FilterMode { get; set; }
    /// <summary>
    /// Resizable is only stored in this stub and no resize handles are rendered, unlike Telerik,
    /// whose resizable grid lets the user drag column borders to change widths.
    /// </summary>
    [Parameter] public bool Resizable { get; set; }
    [Parameter] public GridSelectionMode SelectionMode { get; set; }
    [Parameter] public IEnumerable<TItem> SelectedItems { get; set; }
    [Parameter] public EventCallback<IEnumerable<TItem>> SelectedItemsChanged { get; set; }
    [Parameter] public GridEditMode EditMode { get; set; }
    [Parameter] public bool EnableLoaderContainer { get; set; } = true;
    [Parameter] public string RowHeight { get; set; }
    [Parameter] public EventCallback<GridCommandEventArgs> OnUpdate { get; set; }
    [Parameter] public EventCallback<GridCommandEventArgs> OnDelete { get; set; }
    [Parameter] public EventCallback<GridCommandEventArgs> OnEdit { get; set; }
    [Parameter] public EventCallback<GridRowClickEventArgs> OnRowDoubleClick { get; set; }
    [Parameter] public Action<GridRowRenderEventArgs> OnRowRender { get; set; }
    [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateInit { get; set; }
    [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateChanged { get; set; }

    readonly List<GridColumnBase> _columns = new();
    readonly Dictionary<string, GridColumnState> _columnStates = new();
    List<IFilterDescriptor> _filters = new();
    List<SortDescriptor> _sorts = new();
    List<GroupDescriptor> _groups = new();
    IFilterDescriptor _search;
    List<int> _collapsedGroups = new();
    List<TItem> _expanded = new();
    int _page = 1;
    string _tableWidth;
    IEnumerable _view = Array.Empty<object>();
    int _total;
    bool _initialized, _loading;
    IEnumerable<TItem> _lastData;
    (object Item, GridColumn Column)? _editCell;
    string _draggedField;
    int _dataRowIndex;

    // ---- state -------------------------------------------------------------------------------

    /// <summary>A copy of what the grid shows; changing it changes nothing until SetStateAsync.</summary>
    public GridState<TItem> GetState() => new()
    {
        FilterDescriptors = new List<IFilterDescriptor>(_filters),
        SortDescriptors = new List<SortDescriptor>(_sorts),
        GroupDescriptors = new List<GroupDescriptor>(_groups),
        SearchFilter = _search,
        ColumnStates = OrderedColumns().Select((c, i) => ColumnStateOf(c, i)).ToList(),
        CollapsedGroups = new List<int>(_collapsedGroups),
        ExpandedItems = new List<TItem>(_expanded),
        SelectedItems = (SelectedItems ?? Enumerable.Empty<TItem>()).ToList(),
        Page = _page,
        Skip = Pageable ? (_page - 1) * PageSize : 0,
        TableWidth = _tableWidth,
    };

    /// <summary>Shows the given state (null: the initial one) and reads the rows again.</summary>
    public async Task SetStateAsync(GridState<TItem> state)
    {
        ApplyState(state ?? new GridState<TItem>());
        await ReloadAsync();
        await OnStateChanged.InvokeAsync(new GridStateEventArgs<TItem> { GridState = GetState(), PropertyName = "State" });
    }

    void ApplyState(GridState<TItem> state)
    {
        _filters = (state.FilterDescriptors ?? Enumerable.Empty<IFilterDescriptor>()).ToList();
        _sorts = (state.SortDescriptors ?? Enumerable.Empty<SortDescriptor>()).ToList();
        _groups = (state.GroupDescriptors ?? Enumerable.Empty<GroupDescriptor>()).ToList();
        _search = state.SearchFilter;
        _collapsedGroups = (state.CollapsedGroups ?? Enumerable.Empty<int>()).ToList();
        _expanded = (state.ExpandedItems ?? Enumerable.Empty<TItem>()).ToList();
        _page = state.Page ?? (state.Skip.HasValue && PageSize > 0 ? state.Skip.Value / PageSize + 1 : 1);
        _tableWidth = state.TableWidth;
        _columnStates.Clear();
        foreach (GridColumnState c in state.ColumnStates ?? Enumerable.Empty<GridColumnState>())
            if ((c.Id ?? c.Field) is string key) _columnStates[key] = c;
        if (state.SelectedItems?.Count > 0) SelectedItems = state.SelectedItems.ToList();
    }

    GridColumnState ColumnStateOf(GridColumnBase c, int index)
    {
        _columnStates.TryGetValue(c.Key, out GridColumnState s);
        return new GridColumnState
        {
            Id = c.Id, Field = c.FieldName, Index = index,
            Width = s != null ? s.Width : c.Width,
            Visible = s?.Visible ?? c.Visible,
            Locked = s?.Locked ?? c.Locked,
        };
    }

    IEnumerable<GridColumnBase> OrderedColumns() =>
        _columns.Select((c, i) => (c, i: _columnStates.TryGetValue(c.Key, out var s) ? s.Index : i)).OrderBy(x => x.i).Select(x => x.c);

    List<(GridColumnBase Column, string Width)> VisibleColumns() =>
        OrderedColumns().Select((c, i) => (c, ColumnStateOf(c, i))).Where(x => x.Item2.Visible != false).Select(x => (x.c, x.Item2.Width)).ToList();

    /// <summary>Lets the browser size the given columns (by Id) to their content.</summary>
    public Task AutoFitColumnsAsync(IEnumerable<string> columnIds)
    {
        foreach (GridColumnBase c in _columns.Where(c => columnIds?.Contains(c.Id) == true))
        {
            int index = OrderedColumns().ToList().IndexOf(c);
            GridColumnState s = ColumnStateOf(c, index);
            s.Width = null;
            _columnStates[c.Key] = s;
        }
        StateHasChanged();
        return Task.CompletedTask;
    }

    public Task AutoFitColumnAsync(string columnId) => AutoFitColumnsAsync(new[] { columnId });

    // ---- data --------------------------------------------------------------------------------

    DataSourceRequest BuildRequest()
    {
        var request = new DataSourceRequest
        {
            Page = _page,
            PageSize = Pageable ? PageSize : 0,
            Sorts = new List<SortDescriptor>(_sorts),
            Groups = new List<GroupDescriptor>(_groups),
            Filters = new List<IFilterDescriptor>(_filters),
        };
        if (_search != null) request.Filters.Add(_search);
        return request;
    }

    async Task ReloadAsync()
    {
        DataSourceRequest request = BuildRequest();
        if (OnRead.HasDelegate)
        {
            var args = new GridReadEventArgs(request);
            _loading = true;
            await OnRead.InvokeAsync(args);
            _loading = false;
            _view = args.Data ?? Array.Empty<object>();
            _total = args.Total;
        }
        else
        {
            DataSourceResult result = (Data ?? Enumerable.Empty<TItem>()).ToDataSourceResult(request);
            _view = result.Data;
            _total = result.Total;
            // When rows went away and the page lies behind the last one, the last page is shown.
            int lastPage = Pageable && PageSize > 0 ? Math.Max(1, (_total + PageSize - 1) / PageSize) : 1;
            if (_page > lastPage)
            {
                _page = lastPage;
                await ReloadAsync();
                return;
            }
        }
        StateHasChanged();
    }

    /// <summary>Reads the rows again (OnRead, or Data with the current state).</summary>
    public void Rebind() => _ = InvokeAsync(ReloadAsync);

    protected override async Task OnInitializedAsync()
    {
        _page = Page;
        var args = new GridStateEventArgs<TItem> { GridState = GetState() };
        await OnStateInit.InvokeAsync(args);
        if (args.GridState != null) ApplyState(args.GridState);
        _initialized = true;
        _lastData = Data;
        await ReloadAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // In this stub, Data that is an IList reloads on every parameter set, even when the
        // reference is unchanged. Telerik rebinds on a new Data reference or on
        // ObservableCollection changes, and otherwise needs Rebind.
        if (!_initialized || OnRead.HasDelegate || ReferenceEquals(_lastData, Data) && Data is not IList) return;
        _lastData = Data;
        await ReloadAsync();
    }

    // ---- columns and commands ------------------------------------------------------------------

    void IGridHost.AddColumn(GridColumnBase column) { _columns.Add(column); StateHasChanged(); }
    void IGridHost.RemoveColumn(GridColumnBase column) { if (_columns.Remove(column)) _ = InvokeAsync(StateHasChanged); }
    void IGridHost.ColumnChanged() => StateHasChanged();

    async Task IGridHost.CommandAsync(GridCommandButton button, object item)
    {
        var args = new GridCommandEventArgs { Items = new[] { item } };
        await button.OnClick.InvokeAsync(args);
        if (args.IsCancelled) return;
        if (button.Command == "Delete") await OnDelete.InvokeAsync(args);
        else if (button.Command == "Edit") await OnEdit.InvokeAsync(args);
        await ReloadAsync();
    }

    // ---- selection, sorting, filtering, paging, editing -------------------------------------------

    bool IsSelected(object item) => item is TItem t && SelectedItems?.Contains(t) == true;

    async Task SetSelectionAsync(List<TItem> selected)
    {
        SelectedItems = selected;
        await SelectedItemsChanged.InvokeAsync(selected);
    }

    async Task RowClickAsync(TItem item, MouseEventArgs e)
    {
        if (SelectionMode == GridSelectionMode.None) return;
        List<TItem> selected = (SelectedItems ?? Enumerable.Empty<TItem>()).ToList();
        // Ctrl or Meta click toggles one row. This stub has no Shift range selection, which
        // Telerik's multiple selection mode offers.
        if (SelectionMode == GridSelectionMode.Multiple && (e.CtrlKey || e.MetaKey))
        {
            if (!selected.Remove(item)) selected.Add(item);
        }
        else selected = new List<TItem> { item };
        await SetSelectionAsync(selected);
    }

    async Task ToggleCheckAsync(TItem item, bool check)
    {
        List<TItem> selected = (SelectedItems ?? Enumerable.Empty<TItem>()).ToList();
        if (SelectionMode == GridSelectionMode.Single) selected.Clear();
        selected.Remove(item);
        if (check) selected.Add(item);
        await SetSelectionAsync(selected);
    }

    IEnumerable<TItem> ShownItems(IEnumerable items) => items.Cast<object>().SelectMany(o => o is AggregateFunctionsGroup g ? ShownItems(g.Items ?? Array.Empty<object>()) : o is TItem t ? new[] { t } : Enumerable.Empty<TItem>());

    async Task ToggleSortAsync(string field)
    {
        SortDescriptor current = _sorts.FirstOrDefault(s => s.Member == field);
        _sorts.Clear();
        if (current == null) _sorts.Add(new SortDescriptor(field, ListSortDirection.Ascending));
        else if (current.SortDirection == ListSortDirection.Ascending) _sorts.Add(new SortDescriptor(field, ListSortDirection.Descending));
        await StateChangedAsync("SortDescriptors");
    }

    async Task StateChangedAsync(string property)
    {
        await ReloadAsync();
        await OnStateChanged.InvokeAsync(new GridStateEventArgs<TItem> { GridState = GetState(), PropertyName = property });
    }

    static IEnumerable<string> MembersOf(IFilterDescriptor f) => f switch
    {
        FilterDescriptor d => new[] { d.Member },
        CompositeFilterDescriptor c => c.FilterDescriptors.SelectMany(MembersOf),
        _ => Enumerable.Empty<string>(),
    };

    /// <summary>The filter row's filter of a field: the composite filter that names only this field.</summary>
    FilterCellTemplateContext FilterContextOf(string field)
    {
        var existing = _filters.OfType<CompositeFilterDescriptor>().FirstOrDefault(c => MembersOf(c).Any() && MembersOf(c).All(m => m == field));
        return new FilterCellTemplateContext(existing ?? new CompositeFilterDescriptor(), async descriptor =>
        {
            _filters.Remove(descriptor);
            if (descriptor.FilterDescriptors.Count > 0) _filters.Add(descriptor);
            _page = 1;
            await StateChangedAsync("FilterDescriptors");
        });
    }

    /// <summary>
    /// The stub's filter row uses one plain text box per column with no operator choice, and text
    /// that does not convert to the field type is ignored. Telerik renders typed editors with an
    /// operator menu.
    /// </summary>
    Task TextFilterAsync(GridColumn column, string text)
    {
        FilterCellTemplateContext context = FilterContextOf(column.Field);
        context.FilterDescriptor.FilterDescriptors.Clear();
        if (!string.IsNullOrEmpty(text))
        {
            Type type = Nullable.GetUnderlyingType(column.FieldType ?? typeof(string)) ?? column.FieldType ?? typeof(string);
            object value = text;
            if (type != typeof(string))
            {
                try { value = Convert.ChangeType(text, type, System.Globalization.CultureInfo.CurrentCulture); }
                catch (FormatException) { return Task.CompletedTask; }
            }
            context.FilterDescriptor.FilterDescriptors.Add(new FilterDescriptor(column.Field, type == typeof(string) ? FilterOperator.Contains : FilterOperator.IsEqualTo, value) { MemberType = type });
        }
        return context.FilterAsync();
    }

    async Task GoToPageAsync(int page)
    {
        _page = page;
        await StateChangedAsync("Page");
    }

    async Task EndEditAsync()
    {
        if (_editCell is not { } cell) return;
        _editCell = null;
        await OnUpdate.InvokeAsync(new GridCommandEventArgs { Items = new[] { cell.Item }, Field = cell.Column.Field, Value = cell.Column.ValueOf(cell.Item) });
        StateHasChanged();
    }

    async Task BeginEditAsync(object item, GridColumn column)
    {
        if (_editCell is { } cell && cell.Item == item && cell.Column == column) return;
        await EndEditAsync();
        _editCell = (item, column);
        await OnEdit.InvokeAsync(new GridCommandEventArgs { Items = new[] { item }, Field = column.Field });
    }

    void SetField(object item, GridColumn column, string text)
    {
        var property = item?.GetType().GetProperty(column.Field ?? "");
        if (property == null || !property.CanWrite) return;
        Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        try { property.SetValue(item, string.IsNullOrEmpty(text) && type != typeof(string) ? null : Convert.ChangeType(text, type, System.Globalization.CultureInfo.CurrentCulture)); }
        catch (FormatException) { }
    }

    // ---- rendering -----------------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        List<(GridColumnBase Column, string Width)> columns = VisibleColumns();
        b.OpenElement(0, "div");
        AddCommon(b, "k-grid", "display:flex;flex-direction:column;");
        ContextMenus.AddTrigger(this, b, 28, Class);
        b.OpenComponent<CascadingValue<IGridHost>>(1);
        b.AddComponentParameter(2, "Value", this);
        b.AddComponentParameter(3, "IsFixed", true);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, GridSettings);
            c.AddContent(1, GridAggregates);
            c.AddContent(2, GridColumns);
            c.AddContent(3, ChildContent);
        }));
        b.CloseComponent();
        if (GridToolBarTemplate != null)
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "k-toolbar k-grid-toolbar");
            b.AddContent(7, GridToolBarTemplate);
            b.CloseElement();
        }
        if (Groupable)
        {
            b.OpenRegion(29);
            RenderGroupPanel(b, columns);
            b.CloseRegion();
        }
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "k-grid-content");
        b.AddAttribute(10, "style", "flex:1 1 auto;overflow:auto;");
        b.OpenElement(11, "table");
        b.AddAttribute(12, "role", "grid");
        if (_tableWidth != null) b.AddAttribute(13, "style", "width:" + _tableWidth);
        b.OpenElement(14, "colgroup");
        foreach (var (_, width) in columns)
        {
            b.OpenElement(15, "col");
            if (width != null) b.AddAttribute(16, "style", "width:" + width);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenRegion(17);
        RenderHead(b, columns);
        b.CloseRegion();
        b.OpenElement(18, "tbody");
        List<object> rows = _view.Cast<object>().ToList();
        if (rows.Count == 0)
        {
            b.OpenElement(19, "tr");
            b.AddAttribute(20, "class", "k-grid-norecords");
            b.OpenElement(21, "td");
            b.AddAttribute(22, "colspan", Math.Max(columns.Count, 1));
            if (NoDataTemplate != null) b.AddContent(23, NoDataTemplate);
            else if (!_loading) b.AddContent(24, "Keine Datensätze verfügbar.");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            int groupIndex = 0;
            _dataRowIndex = 0;
            b.OpenRegion(25);
            RenderRows(b, rows, columns, 0, ref groupIndex);
            b.CloseRegion();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        if (Pageable)
        {
            b.OpenRegion(26);
            RenderPager(b);
            b.CloseRegion();
        }
        if (_loading && EnableLoaderContainer)
        {
            b.OpenComponent<TelerikLoaderContainer>(27);
            b.CloseComponent();
        }
        b.CloseElement();
    }

    void RenderHead(RenderTreeBuilder b, List<(GridColumnBase Column, string Width)> columns)
    {
        b.OpenElement(0, "thead");
        b.OpenElement(1, "tr");
        foreach (var (column, _) in columns)
        {
            string field = column.FieldName;
            SortDescriptor sort = field == null ? null : _sorts.FirstOrDefault(s => s.Member == field);
            bool sortable = Sortable && column.Sortable && field != null;
            b.OpenElement(2, "th");
            b.SetKey(column);
            b.AddAttribute(3, "class", ("k-header " + column.HeaderClass).Trim());
            if (sortable) b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSortAsync(field)));
            if (Groupable && field != null)
            {
                b.AddAttribute(20, "draggable", "true");
                b.AddAttribute(21, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _draggedField = field));
            }
            if (column is GridCheckboxColumn { SelectAll: true } && SelectionMode == GridSelectionMode.Multiple)
            {
                List<TItem> shown = ShownItems(_view).ToList();
                b.OpenElement(5, "input");
                b.AddAttribute(6, "type", "checkbox");
                b.AddAttribute(7, "checked", shown.Count > 0 && shown.All(i => IsSelected(i)));
                b.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetSelectionAsync(e.Value is true ? shown : new List<TItem>())));
                b.CloseElement();
            }
            else if (column.HeaderTemplate != null) b.AddContent(9, column.HeaderTemplate);
            else b.AddContent(10, column.Title ?? field);
            if (sort != null) b.AddContent(11, sort.SortDirection == ListSortDirection.Ascending ? " ▲" : " ▼");
            b.CloseElement();
        }
        b.CloseElement();
        if (FilterMode == GridFilterMode.FilterRow)
        {
            b.OpenElement(12, "tr");
            b.AddAttribute(13, "class", "k-filter-row");
            foreach (var (column, _) in columns)
            {
                b.OpenElement(14, "td");
                b.SetKey(column);
                if (column is GridColumn { Filterable: true, Field: not null } gc)
                {
                    FilterCellTemplateContext context = FilterContextOf(gc.Field);
                    if (gc.FilterCellTemplate != null) b.AddContent(15, gc.FilterCellTemplate(context));
                    else
                    {
                        string current = context.FilterDescriptor.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault()?.Value?.ToString();
                        b.OpenElement(16, "input");
                        b.AddAttribute(17, "class", "k-input-inner");
                        b.AddAttribute(18, "value", current);
                        b.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => TextFilterAsync(gc, e.Value?.ToString())));
                        b.CloseElement();
                    }
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    void RenderGroupPanel(RenderTreeBuilder b, List<(GridColumnBase Column, string Width)> columns)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-grouping-header");
        b.AddEventPreventDefaultAttribute(2, "ondragover", true);
        b.AddAttribute(3, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => GroupByAsync(_draggedField)));
        if (_groups.Count == 0) b.AddContent(4, "Spaltenkopf hierher ziehen, um nach dieser Spalte zu gruppieren");
        foreach (GroupDescriptor group in _groups.ToList())
        {
            string title = columns.Select(c => c.Column).FirstOrDefault(c => c.FieldName == group.Member)?.Title ?? group.Member;
            b.OpenElement(5, "span");
            b.AddAttribute(6, "class", "k-chip");
            b.AddContent(7, title + " ");
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "k-chip-remove-action");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UngroupAsync(group)));
            b.AddContent(11, "✕");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    async Task GroupByAsync(string field)
    {
        _draggedField = null;
        if (field == null || _groups.Any(g => g.Member == field)) return;
        _groups.Add(new GroupDescriptor { Member = field, SortDirection = ListSortDirection.Ascending });
        _collapsedGroups.Clear();
        _page = 1;
        await StateChangedAsync("GroupDescriptors");
    }

    async Task UngroupAsync(GroupDescriptor group)
    {
        _groups.Remove(group);
        _collapsedGroups.Clear();
        _page = 1;
        await StateChangedAsync("GroupDescriptors");
    }

    void RenderRows(RenderTreeBuilder b, List<object> rows, List<(GridColumnBase Column, string Width)> columns, int level, ref int groupIndex)
    {
        foreach (object row in rows)
        {
            if (row is AggregateFunctionsGroup group)
            {
                int index = groupIndex++;
                bool collapsed = _collapsedGroups.Contains(index);
                var header = new GridGroupHeaderTemplateContext { Value = group.Key, Count = group.ItemCount, Field = group.Member, AggregateResults = group.AggregateResults };
                GridColumn groupColumn = columns.Select(c => c.Column).OfType<GridColumn>().FirstOrDefault(c => c.Field == group.Member);
                b.OpenElement(0, "tr");
                b.AddAttribute(1, "class", "k-grouping-row");
                b.OpenElement(2, "td");
                b.AddAttribute(3, "colspan", columns.Count);
                b.AddAttribute(4, "style", "padding-left:" + level + "em");
                b.OpenElement(5, "span");
                b.AddAttribute(6, "class", "k-icon k-grouping-toggle");
                b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (!_collapsedGroups.Remove(index)) _collapsedGroups.Add(index); }));
                b.AddContent(8, collapsed ? "▸ " : "▾ ");
                b.CloseElement();
                if (groupColumn?.GroupHeaderTemplate != null) b.AddContent(9, groupColumn.GroupHeaderTemplate(header));
                else b.AddContent(10, (groupColumn?.Title ?? group.Member) + ": " + group.Key);
                b.CloseElement();
                b.CloseElement();
                if (!collapsed)
                {
                    b.OpenRegion(11);
                    RenderRows(b, (group.Items ?? Array.Empty<object>()).Cast<object>().ToList(), columns, level + 1, ref groupIndex);
                    b.CloseRegion();
                }
                if (columns.Any(c => c.Column is GridColumn { GroupFooterTemplate: not null }))
                {
                    var footer = new GridGroupTemplateContext { Value = group.Key, Field = group.Member, Items = ShownItems(group.Items ?? Array.Empty<object>()).Cast<object>().ToList(), AggregateResults = group.AggregateResults };
                    b.OpenElement(12, "tr");
                    b.AddAttribute(13, "class", "k-group-footer");
                    foreach (var (column, _) in columns)
                    {
                        b.OpenElement(14, "td");
                        if (column is GridColumn { GroupFooterTemplate: not null } fc) b.AddContent(15, fc.GroupFooterTemplate(footer));
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                continue;
            }
            if (row is not TItem item) continue;
            var rowArgs = new GridRowRenderEventArgs { Item = item };
            OnRowRender?.Invoke(rowArgs);
            b.OpenElement(16, "tr");
            b.AddAttribute(17, "class", ("k-master-row " + (IsSelected(item) ? "k-selected " : "") + rowArgs.Class).Trim());
            if (RowHeight != null) b.AddAttribute(18, "style", "height:" + RowHeight + "px");
            b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RowClickAsync(item, e)));
            b.AddAttribute(20, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnRowDoubleClick.InvokeAsync(new GridRowClickEventArgs { Item = item, EventArgs = e })));
            // Data rows are numbered from 2 (the header row is 1), the numbering a drop onto a row reports.
            b.AddAttribute(21, "aria-rowindex", _dataRowIndex++ + 2);
            foreach (var (column, _) in columns)
            {
                b.OpenRegion(22);
                RenderCell(b, item, column);
                b.CloseRegion();
            }
            b.CloseElement();
        }
    }

    void RenderCell(RenderTreeBuilder b, TItem item, GridColumnBase column)
    {
        b.OpenElement(0, "td");
        b.SetKey(column);
        switch (column)
        {
            case GridColumn gc:
                var cellArgs = new GridCellRenderEventArgs { Item = item, Field = gc.Field, Value = gc.ValueOf(item) };
                gc.OnCellRender?.Invoke(cellArgs);
                b.AddAttribute(1, "class", cellArgs.Class);
                bool editing = _editCell is { } cell && Equals(cell.Item, item) && cell.Column == gc;
                // Only in-cell editing is handled here, and it starts on double click. Telerik
                // starts in-cell editing with a single click and also supports inline and popup
                // edit modes, which this stub does not render.
                if (EditMode == GridEditMode.Incell && gc.Editable && gc.Field != null && !editing)
                    b.AddAttribute(2, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEditAsync(item, gc)));
                if (editing)
                {
                    b.AddAttribute(3, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, EndEditAsync));
                    if (gc.EditorTemplate != null) b.AddContent(4, gc.EditorTemplate(item));
                    else
                    {
                        b.OpenElement(5, "input");
                        b.AddAttribute(6, "class", "k-input-inner");
                        b.AddAttribute(7, "value", gc.ValueOf(item)?.ToString());
                        // The typed text is written straight into the row item. Telerik edits a
                        // copy and hands that copy to OnUpdate, leaving the original item
                        // unchanged.
                        b.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetField(item, gc, e.Value?.ToString())));
                        b.CloseElement();
                    }
                }
                else if (gc.Template != null) b.AddContent(9, gc.Template(item));
                else b.AddContent(10, gc.TextOf(item));
                break;
            case GridCheckboxColumn:
                b.OpenElement(11, "input");
                b.AddAttribute(12, "type", "checkbox");
                b.AddAttribute(13, "checked", IsSelected(item));
                b.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleCheckAsync(item, e.Value is true)));
                b.AddEventStopPropagationAttribute(15, "onclick", true);
                b.CloseElement();
                break;
            case GridCommandColumn cc:
                b.OpenComponent<CascadingValue<GridRowContext>>(16);
                b.AddComponentParameter(17, "Value", new GridRowContext(item, this));
                b.AddComponentParameter(18, "ChildContent", cc.ChildContent);
                b.CloseComponent();
                break;
        }
        b.CloseElement();
    }

    /// <summary>
    /// This pager has only first, previous, next and last buttons and a page count text. Telerik's
    /// pager also shows numbered page buttons.
    /// </summary>
    void RenderPager(RenderTreeBuilder b)
    {
        int pages = PageSize > 0 ? Math.Max(1, (_total + PageSize - 1) / PageSize) : 1;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-pager");
        void Button(int seq, string text, int page, bool enabled)
        {
            b.OpenElement(seq, "button");
            b.AddAttribute(seq + 1, "type", "button");
            b.AddAttribute(seq + 2, "class", "k-button k-pager-nav");
            b.AddAttribute(seq + 3, "disabled", !enabled);
            b.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page)));
            b.AddContent(seq + 5, text);
            b.CloseElement();
        }
        Button(2, "«", 1, _page > 1);
        Button(10, "‹", _page - 1, _page > 1);
        b.OpenElement(20, "span");
        b.AddAttribute(21, "class", "k-pager-info");
        b.AddContent(22, $" {_page} / {pages} ({_total}) ");
        b.CloseElement();
        Button(30, "›", _page + 1, _page < pages);
        Button(40, "»", pages, _page < pages);
        b.CloseElement();
    }

    public void Dispose() => _columns.Clear();
}
