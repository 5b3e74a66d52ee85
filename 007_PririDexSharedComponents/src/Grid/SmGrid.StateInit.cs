/*
 * Restores a saved view into the Telerik grid when the grid asks for its initial state, and holds
 * the injected services and fields that the other parts of SmGrid share. OnGridStateInit passes
 * the incoming state to LoadGridState, which appends filter, sort and group descriptors taken from
 * the component's GridState settings. It then applies ApplyRuntimeGridStatePolicy, writes the
 * state back to the event args, and on the renderer marks the initial state as set. Saved filters
 * become Telerik descriptors through the recursive AddFilterDescriptors and LoadFilterSettings.
 * Sorts are matched by field name first and then by column name, and groups are matched against
 * _gridViewColumns; a sort or group that finds no column is dropped.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;
using FilterOperator = Telerik.DataSource.FilterOperator;
using ViewFilterOperator = PririDex.Common.FilterAndGroups.FilterOperator;
namespace PririDex.SharedComponents.Grid;

public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Called by the grid when it builds its initial state; whatever is left in args.GridState on
    /// return is what the grid starts with.
    /// </summary>
    private async Task OnGridStateInit(GridStateEventArgs<SeltavanItem> args)
    {
        // A property cannot be passed by ref, so the state is copied to a local, filled, and then
        // assigned back to args.GridState.
        var gState = args.GridState;
        LoadGridState(ref gState, true);
        ApplyRuntimeGridStatePolicy(gState);
        args.GridState = gState;

        // InvokeAsync runs the block through the component's dispatcher, so the flag and the grid
        // call happen in the renderer's context.
        await InvokeAsync(() =>
        {
            if (Grid != null)
            {
                // Both branches set _initialStateSet; only the branch where the Grid reference
                // exists also records multi-value filters and pushes the state to the grid.
                _initialStateSet = true;
                RememberMultiValueFilters(gState);
                Grid.SetStateAsync(gState);
            }
            else
            {
                _initialStateSet = true;
            }
        });
    }

    /// <summary>
    /// Appends to the passed state rather than replacing it. Filters come first, then sorts, then
    /// the optional recycled default sort, then the SortSet and FilterSet flags, and groups come
    /// last.
    /// </summary>
    private void LoadGridState(ref GridState<SeltavanItem> gState, bool setState = false)
    {
        string sortMemberForDefault;

        // Saved filters take effect only when the saved settings hold at least one filter.
        if (GridState is { Filters.Count: > 0 })
        {
            // For views whose name starts with the fixed search prefix, and for grids used in a
            // selection view, saved filters are discarded instead of restored.
            if (ViewName.StartsWith("Erweiterte Suche - ") ||
                IsUsedInSelectionView)
            {
                // Clearing GridState.Filters changes the saved settings object itself, so later
                // reads of it also see no filters.
                GridState.Filters.Clear();
                gState.FilterDescriptors.Clear();
            }
            else
            {
                AddFilterDescriptors(gState.FilterDescriptors, GridState.Filters);
            }
        }

        if (GridState is { Sorting.Count: > 0 })
        {
            foreach (var sorting in GridState.Sorting)
            {
                // A sort entry with no column name or no order is skipped.
                if (!string.IsNullOrWhiteSpace(sorting.ColumnName) && sorting.SortOrder != null)
                {
                    var member = string.Empty;
                    // If the view has no column settings, member stays empty and the sort entry is
                    // skipped.
                    if (View is { ColumnSettings.Count: > 0 })
                    {
                        // The loop does not break, so if several columns share the field name, the
                        // last match wins.
                        for (var i = 0; i < View.ColumnSettings.Count; i++)
                        {
                            if (View.ColumnSettings[i].FieldName == sorting.ColumnName)
                            {
                                member = View.ColumnSettings[i].FieldName;
                            }
                        }

                        // Fallback lookup by display column name, mapped to that column's field
                        // name. For example, a saved sort on ColumnName "Name" whose column has
                        // FieldName "PropertyString" becomes a sort on "PropertyString".
                        if (string.IsNullOrEmpty(member))
                        {
                            for (var i = 0; i < View.ColumnSettings.Count; i++)
                            {
                                if (View.ColumnSettings[i].ColumnName == sorting.ColumnName)
                                {
                                    member = View.ColumnSettings[i].FieldName;
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(member))
                    {
                        // Any saved order other than Ascending is mapped to Descending.
                        var sd = new SortDescriptor
                        {
                            Member = member,
                            SortDirection = (sorting.SortOrder == System.ComponentModel.ListSortDirection.Ascending
                                ? Telerik.DataSource.ListSortDirection.Ascending
                                : Telerik.DataSource.ListSortDirection.Descending)
                        };

                        // processed Telerik ListSortDirection to Enum GridSortDirection
                        if (sd.Member.IndexOf("GO_ROWORDER", StringComparison.Ordinal) > -1 ||
                            sd.Member.IndexOf("CN_ROWORDER", StringComparison.Ordinal) > -1)
                        {
                            // A sort on a row-order member is also recorded in _rowOrderSort, so
                            // other parts of the grid can see its direction.
                            if (sd.SortDirection == Telerik.DataSource.ListSortDirection.Ascending)
                            {
                                _rowOrderSort = GridSortDirection.Ascending;
                            }
                            else if (sd.SortDirection == Telerik.DataSource.ListSortDirection.Descending)
                            {
                                _rowOrderSort = GridSortDirection.Descending;
                            }
                        }

                        gState.SortDescriptors.Add(sd);
                    }
                }
            }
        }

        var show = _initialViewSettings?.ShowRecycled ?? false;
        // This counts a saved sort even when none of its entries resolved to a column. A saved
        // sort on an unknown column therefore still counts as authored, although gState gained no
        // descriptor.
        var hasAuthoredSorting = GridState?.Sorting is { Count: > 0 } || gState.SortDescriptors.Count > 0;
        // The helper decides from the recycled flag, the authored-sort flag and the view columns;
        // an empty result means no default sort is added.
        sortMemberForDefault = SmGridHelper.ResolveRecycledDefaultSortMember(show, hasAuthoredSorting, _gridViewColumns);

        if (!string.IsNullOrEmpty(sortMemberForDefault))
        {
            // The default sort is appended after any resolved sorts, always in descending order.
            gState.SortDescriptors.Add(new SortDescriptor
            {
                Member = sortMemberForDefault,
                SortDirection = Telerik.DataSource.ListSortDirection.Descending
            });
        }

        SortSet = gState.SortDescriptors.Count > 0;
        // FilterSet is recomputed here from the final state, so it also becomes true when only a
        // search filter or a search text is present.
        FilterSet = gState.FilterDescriptors.Count > 0 || gState.SearchFilter != null || !string.IsNullOrEmpty(SearchValue);


        // Groups are added last, after the sort descriptors.
        if (GridState is { Grouping.Count: > 0 })
        {
            AddGroupDescriptors(gState.GroupDescriptors, GridState.Grouping);
        }
    }

    /// <summary>
    /// Converts one flat saved filter into a Telerik descriptor. It also sets FilterSet as a side
    /// effect, which LoadGridState recomputes afterwards.
    /// </summary>
    private FilterDescriptor LoadFilterSettings(FilterSetting filter)
    {
        FilterSet = true;

        var filterDescriptor = new FilterDescriptor { Member = filter.PropertyName, Value = filter.Value };
        // Contains is the default, so an operator not matched below ends up as Contains.
        filterDescriptor.Operator = FilterOperator.Contains;

        if (filter.Operator == ViewFilterOperator.IsContainedIn)
        {
            filterDescriptor.Operator = FilterOperator.IsContainedIn;
        }
        else if (filter.Operator == ViewFilterOperator.DoesNotContain)
        {
            filterDescriptor.Operator = FilterOperator.DoesNotContain;
        }
        else if (filter.Operator == ViewFilterOperator.IsLessThan)
        {
            filterDescriptor.Operator = FilterOperator.IsLessThan;
        }
        else if (filter.Operator == ViewFilterOperator.IsLessThanOrEqualTo)
        {
            filterDescriptor.Operator = FilterOperator.IsLessThanOrEqualTo;
        }
        else if (filter.Operator == ViewFilterOperator.IsEqualTo)
        {
            filterDescriptor.Operator = FilterOperator.IsEqualTo;
        }
        else if (filter.Operator == ViewFilterOperator.IsNotEqualTo)
        {
            filterDescriptor.Operator = FilterOperator.IsNotEqualTo;
        }
        else if (filter.Operator == ViewFilterOperator.IsGreaterThanOrEqualTo)
        {
            filterDescriptor.Operator = FilterOperator.IsGreaterThanOrEqualTo;
        }
        else if (filter.Operator == ViewFilterOperator.IsGreaterThan)
        {
            filterDescriptor.Operator = FilterOperator.IsGreaterThan;
        }
        else if (filter.Operator == ViewFilterOperator.StartsWith)
        {
            filterDescriptor.Operator = FilterOperator.StartsWith;
        }
        else if (filter.Operator == ViewFilterOperator.EndsWith)
        {
            filterDescriptor.Operator = FilterOperator.EndsWith;
        }
        else if (filter.Operator == ViewFilterOperator.Contains)
        {
            filterDescriptor.Operator = FilterOperator.Contains;
        }
        else if (filter.Operator == ViewFilterOperator.IsNull)
        {
            filterDescriptor.Operator = FilterOperator.IsNull;
        }
        else if (filter.Operator == ViewFilterOperator.IsNotNull)
        {
            filterDescriptor.Operator = FilterOperator.IsNotNull;
        }
        else if (filter.Operator == ViewFilterOperator.IsEmpty)
        {
            filterDescriptor.Operator = FilterOperator.IsEmpty;
        }
        else if (filter.Operator == ViewFilterOperator.IsNotEmpty)
        {
            filterDescriptor.Operator = FilterOperator.IsNotEmpty;
        }
        else if (filter.Operator == ViewFilterOperator.IsIn)
        {
            // IsIn and IsNotIn have no direct counterpart here and are mapped to IsContainedIn and
            // DoesNotContain.
            filterDescriptor.Operator = FilterOperator.IsContainedIn;
        }
        else if (filter.Operator == ViewFilterOperator.IsNotIn)
        {
            filterDescriptor.Operator = FilterOperator.DoesNotContain;
        }

        // Date values are stored as text with a "DATE:" prefix. Substring(6) skips the prefix and
        // one more character, and Replace then strips the remaining '#' marks. For example,
        // "DATE:#value#" becomes "value", which is then parsed with the invariant culture.
        if (!string.IsNullOrWhiteSpace(filter.Value) && filter.Value.StartsWith("DATE:"))
        {
            string raw = filter.Value.ToString().Substring(6).Replace("#", "");
            DateTime dt = DateTime.MinValue;
            // If parsing fails, the descriptor keeps the original prefixed string as its value.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                filterDescriptor.Value = dt;
            }
        }

        // An empty saved value becomes null, so value-less operators such as IsNull or IsEmpty
        // carry no value.
        if (string.IsNullOrEmpty(filter.Value))
        {
            filterDescriptor.Value = null;
        }

        return filterDescriptor;
    }

    private void AddFilterDescriptors(ICollection<IFilterDescriptor> filterDescriptors, List<FilterSetting> lst)
    {
        AddFilterDescriptors(filterDescriptors, lst, null);
    }

    /// <summary>
    /// Walks the saved filter tree depth-first. A leaf goes to the parent composite when there is
    /// one, otherwise to the top-level collection. A node with children becomes a
    /// CompositeFilterDescriptor, and its children are added into it by the recursive call.
    /// </summary>
    private void AddFilterDescriptors(ICollection<IFilterDescriptor> filterDescriptors, List<FilterSetting> lst,
        CompositeFilterDescriptor? parent)
    {
        for (int i = 0; i < lst.Count; i++)
        {
            var filter = lst[i];

            // A setting with no child settings is treated as a leaf filter.
            if (filter.FilterSettings == null || filter.FilterSettings.Count == 0)
            {
                var fd = LoadFilterSettings(filter);
                if (parent != null)
                {
                    parent.FilterDescriptors.Add(fd);
                }
                else
                {
                    filterDescriptors.Add(fd);
                }
            }
            else
            {
                // nested filters
                var fd = new CompositeFilterDescriptor
                {
                    LogicalOperator = filter.LogicalOperator == FilterLogicalOperator.And
                        ? FilterCompositionLogicalOperator.And
                        : FilterCompositionLogicalOperator.Or
                };

                // The composite is attached before its children are loaded, so the saved order of
                // filters is kept.
                if (parent != null)
                {
                    parent.FilterDescriptors.Add(fd);
                }
                else
                {
                    filterDescriptors.Add(fd);
                }

                // The top-level collection is passed along, but children never reach it because
                // parent is not null in this call.
                AddFilterDescriptors(filterDescriptors, filter.FilterSettings, fd);
            }
        }
    }

    /// <summary>
    /// Flattens the saved group tree into a single ordered list. Container entries with Items are
    /// recursed into, and their own column and order are ignored.
    /// </summary>
    private void AddGroupDescriptors(ICollection<GroupDescriptor> groups, List<GroupElement> lst)
    {
        for (int i = 0; i < lst.Count; i++)
        {
            if (lst[i].Items != null)
            {
                AddGroupDescriptors(groups, lst[i].Items);
            }
            else if (!string.IsNullOrWhiteSpace(lst[i].ColumnName) && lst[i].SortOrder != null)
            {
                var gd = new GroupDescriptor();
                // The icon column is grouped by ClassIdGroupMember instead of by its column name.
                if (lst[i].ColumnName == "ICON")
                {
                    gd.Member = ClassIdGroupMember;
                }
                else
                {
                    gd.Member = lst[i].ColumnName;
                }

                // The column name is recorded in _groupedColumns before the member is checked, so
                // it is kept even when the group descriptor is later dropped.
                if (!string.IsNullOrEmpty(lst[i].ColumnName) && !_groupedColumns.Contains(lst[i].ColumnName))
                {
                    _groupedColumns.Add(lst[i].ColumnName.ToString());
                }

                // As with sorting, any order other than Ascending becomes Descending.
                gd.SortDirection = lst[i].SortOrder == System.ComponentModel.ListSortDirection.Ascending
                    ? Telerik.DataSource.ListSortDirection.Ascending
                    : Telerik.DataSource.ListSortDirection.Descending;

                if (!string.IsNullOrEmpty(gd.Member))
                {
                    var hasGridValue = false;
                    // First the member is matched against field names. If that fails, it is
                    // matched against display column names and replaced by that column's field
                    // name.
                    for (var j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                    {
                        var colInfo = _gridViewColumns[j];
                        if (colInfo.FieldName == gd.Member)
                        {
                            hasGridValue = true;
                            break;
                        }
                    }

                    if (!hasGridValue)
                    {
                        for (var j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                        {
                            var colInfo = _gridViewColumns[j];
                            if (colInfo.ColName == gd.Member)
                            {
                                hasGridValue = true;
                                gd.Member = colInfo.FieldName;
                                break;
                            }
                        }
                    }

                    // A group whose member matches no grid column is dropped. If _gridViewColumns
                    // is null, no group is added at all.
                    if (hasGridValue)
                    {
                        groups.Add(gd);
                    }
                }
            }
        }
    }

    private async Task OnGridRowDropped(DragDropArgs args, SeltavanItem item)
    {
        // Drop handling is passed to the account-management service together with the target row's
        // item.
        await StateProvider.OnDragDropTarget(args, item);
    }

    [Inject] private IAccountManagement StateProvider { get; set; } = default!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private IHelperService HelperService { get; set; } = default!;
    [Inject] private ICameraService CameraService { get; set; } = default!;
    [Inject] private SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private MemoryLogger Logger { get; set; } = default!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private BasicObjectManager Bom { get; set; } = default!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting this source from running inline on the
    /// thread that completes it.
    /// </summary>
    private TaskCompletionSource<long> _selectionPageCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private TaskCompletionSource<long> _selectionReadStarted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool _DisableAutoFitting = true;
    private Dictionary<string, GridColumn> GridColumns { get; set; } = new();
    private Dictionary<string, ComponentBase> GridFilterCells { get; set; } = new();
    private List<SeltavanItem> CurrentGridData { get; set; } = new();
    private List<SeltavanItem> CurrentSelectedData { get; set; } = new();
    private bool FirstAutoFit { get; set; } = true;
    private string _viewName = string.Empty;
    private IEnumerable<SeltavanItem> _selectedItems = Array.Empty<SeltavanItem>();
    private List<string> _groupedColumns = new();
    private CancellationTokenSource _debounceRead = new();
    private Dictionary<GridViewColumn, double> _sumDictionary = new();

    /// <summary>
    /// Group keys are compared by reference, not by Equals, so two equal-valued group objects keep
    /// separate sums.
    /// </summary>
    private Dictionary<object, Dictionary<string, double>> _groupSums =
        new(ReferenceEqualityComparer.Instance);

    private GridSortDirection _rowOrderSort = GridSortDirection.None;
    private Guid _GridKey = Guid.NewGuid();
    private Dictionary<string, string> _frozenColumnWidths = new();
    private Guid _frozenWidthsForKey = Guid.Empty;
    private bool _searchAllColumns = true;
    private bool _groupingAllowed = true;
    private bool _filterAllowed = true;
    private bool _gridFilterAllowed = true;
    private string PagerInfoText { get; set; } = string.Empty;
    public List<ContextMenuItem> MenuItems { get; set; } = new();
    private int _pageSize = 250;
    private int _selectItemAfterRender = -1;
    private readonly ChildViewReferenceLease _childViewReferenceLease = new();
    /// <summary>
    /// The debouncer is built with a one-second window.
    /// </summary>
    private readonly GridUpdateDebouncer _updateDebouncer = new(TimeSpan.FromSeconds(1));
    private readonly HashSet<string> _columnFilterFields = new();
    private Task _settingsRowWrites = Task.CompletedTask;
    private string _keyLock = string.Empty;

    [Parameter] public bool AllowDropZone { get; set; } = true;

    [Parameter] public string ViewName { get; set; } = string.Empty;

    private string _oldViewName = string.Empty;
    private Dictionary<string, List<PcControlRight>> _controlRights = new();
    private readonly Dictionary<string, string> _gridColorCodes = new();
    private string ViewQuery { get; set; } = string.Empty;
    private Dictionary<string, Dictionary<object, int>> _groupedDataCount = new();
    private readonly GridRebindLatch _rebindLatch = new();
    private bool _firstTimeLoadingData = true;
    private readonly HashSet<string> _membersMissingFromView = new(StringComparer.Ordinal);

    /// <summary>
    /// Maps item property names to their CLR types, for example "PropertyDate" to DateTime.
    /// </summary>
    private Dictionary<string, Type> GridPropertyTypes { get; set; } = new()
    {
        { "Id", typeof(int) },
        { "PropertyInt", typeof(int) },
        { "PropertyString", typeof(string) },
        { "PropertyGroup", typeof(string) },
        { "PropertyDate", typeof(DateTime) },
        { "PropertyBool", typeof(bool) }
    };

    /// <summary>
    /// _filterRowOperators maps a string key to a Telerik filter operator;
    /// _multiValueFilterFirstValues maps a string key to a stored value.
    /// </summary>
    private readonly Dictionary<string, FilterOperator> _filterRowOperators = new();
    private readonly Dictionary<string, object> _multiValueFilterFirstValues = new();

    /// <summary>
    /// Selection request JSON is written with camelCase names and read without regard to
    /// property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions SelectionRequestOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A shared empty list, so empty results do not allocate a new array each time.
    /// </summary>
    private static readonly IReadOnlyList<SeltavanItem> EmptyItems = Array.Empty<SeltavanItem>();

    /// <summary>
    /// Pairs a download-progress response with the page size it was requested with.
    /// </summary>
    internal readonly record struct ExportPageDownload(ResponseDownloadProgress Response, int PageSize);

    /// <summary>
    /// Carries one export work item together with Done and Count progress values.
    /// </summary>
    internal readonly record struct ExportRowStep(ExportRowWork Work, int Done, int Count);
}
