using System.Globalization;
using System.Text.Json;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using FilterOperator = Telerik.DataSource.FilterOperator;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using ViewFilterOperator = PririDex.Common.FilterAndGroups.FilterOperator;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// The saved grid settings (filters, sorting, grouping, columns) as the grid keeps and writes them,
/// the settings write chain, and loading a view into the grid.
/// </summary>
public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>Least time between a settings row write being queued and it being sent.</summary>
    private static readonly TimeSpan SettingsRefreshSettle = TimeSpan.FromMilliseconds(250);

    /// <summary>Views for which a settings refresh is building a new grid instance.</summary>
    private readonly HashSet<string> SettingsRefreshBuildingViews = new(StringComparer.Ordinal);

    /// <summary>Number of settings refreshes (rebuilds after changed view settings) running.</summary>
    private int _settingsRefreshCount;

    private bool _showRecycled => _initialViewSettings?.ShowRecycled == true;

    /// <summary>Response time of the settings row this grid wrote last (its own save, not an external change).</summary>
    private DateTime? _lastSettingsResponseTime;

    /// <summary>Records the response time of the settings row after this grid's own write.</summary>
    private Task SetLastResponseTime(DateTime? responseTime)
    {
        _lastSettingsResponseTime = responseTime;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits until the settings window's pending save and every queued settings row write are done.
    /// </summary>
    public Task WaitForSettingsSaveAsync() => WaitForSettingsSavesSettledAsync();

    /// <summary>Waits until every settings row write queued so far has finished (its result is not needed).</summary>
    private async Task WaitForSettingsRowWritesAsync(CancellationToken cancellationToken = default)
    {
        Task writes = _settingsRowWrites;
        try
        {
            await writes.WaitAsync(cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A failed write has been reported by its own caller; the chain is settled all the same.
        }
    }

    /// <summary>Saves the grid's current state (filters, sorting, grouping, columns) to the view settings.</summary>
    internal Task SaveGridStateAsync() => SaveState();

    /// <summary>Keeps the grid's filters in the saved grid state.</summary>
    private void SaveFilterState(List<IFilterDescriptor> filters)
    {
        GridState ??= new GridState();
        GridState.Filters = filters.Select(ToFilterSetting).Where(setting => setting != null).Cast<FilterSetting>().ToList();
    }

    /// <summary>Keeps the grid's sorting in the saved grid state.</summary>
    private void SaveSortState(List<SortDescriptor> sorts)
    {
        GridState ??= new GridState();
        GridState.Sorting = sorts
            .Where(sort => !string.IsNullOrEmpty(sort.Member))
            .Select(sort => new GroupElement { ColumnName = sort.Member, SortOrder = ToSavedDirection(sort.SortDirection) })
            .ToList();
    }

    /// <summary>Keeps the grid's grouping in the saved grid state; the class-id group is saved as the icon column.</summary>
    private void SaveGroupState(List<GroupDescriptor> groups)
    {
        GridState ??= new GridState();
        GridState.Grouping = groups
            .Where(group => !string.IsNullOrEmpty(group.Member))
            .Select(group => new GroupElement
            {
                ColumnName = group.Member == ClassIdGroupMember ? "ICON" : group.Member,
                SortOrder = ToSavedDirection(group.SortDirection)
            })
            .ToList();
    }

    private static System.ComponentModel.ListSortDirection ToSavedDirection(ListSortDirection direction) =>
        direction == ListSortDirection.Descending
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;

    /// <summary>
    /// The saved form of one grid filter, as LoadFilterSettings reads it back: composites keep their
    /// logical operator and children, dates are written as "DATE:#…#".
    /// </summary>
    private static FilterSetting? ToFilterSetting(IFilterDescriptor descriptor)
    {
        if (descriptor is CompositeFilterDescriptor composite)
        {
            return new FilterSetting
            {
                LogicalOperator = composite.LogicalOperator == FilterCompositionLogicalOperator.And
                    ? FilterLogicalOperator.And
                    : FilterLogicalOperator.Or,
                FilterSettings = composite.FilterDescriptors.Select(ToFilterSetting)
                    .Where(setting => setting != null).Cast<FilterSetting>().ToList()
            };
        }

        if (descriptor is not FilterDescriptor filter)
        {
            return null;
        }

        ViewFilterOperator op = filter.Operator switch
        {
            FilterOperator.IsContainedIn => ViewFilterOperator.IsContainedIn,
            FilterOperator.DoesNotContain => ViewFilterOperator.DoesNotContain,
            FilterOperator.IsNullOrEmpty => ViewFilterOperator.IsEmpty,
            FilterOperator.IsNotNullOrEmpty => ViewFilterOperator.IsNotEmpty,
            _ => Enum.TryParse(filter.Operator.ToString(), out ViewFilterOperator named) ? named : ViewFilterOperator.Contains
        };

        string? value = filter.Value switch
        {
            null => null,
            DateTime date => "DATE:#" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "#",
            DateTimeOffset date => "DATE:#" + date.DateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "#",
            _ => Convert.ToString(filter.Value, CultureInfo.InvariantCulture)
        };

        return new FilterSetting { PropertyName = filter.Member, Operator = op, Value = value! };
    }

    /// <summary>The saved grid state and columns as text, to tell whether anything changed since the last write.</summary>
    private string CreateGridSettingsSnapshot()
    {
        return JsonSerializer.Serialize(GridState, SelectionRequestOptions) + "|" +
               JsonSerializer.Serialize(_gridViewColumns, SelectionRequestOptions);
    }

    /// <summary>Takes the loaded settings as the baseline of the next write.</summary>
    private void RememberSavedGridSettings()
    {
        _savedGridSettingsSnapshot = CreateGridSettingsSnapshot();
    }

    /// <summary>
    /// Writes the grid state of a view and, with saveColumns, its columns. True only when every write
    /// succeeded.
    /// </summary>
    private async Task<bool> UpdateViewGridStateAsync(List<GridViewColumn> columns, GridState? state, string? viewName,
        bool linkSettings, bool saveColumns)
    {
        if (string.IsNullOrEmpty(viewName))
        {
            return false;
        }

        bool stateSaved = await SmGridHelper.SaveViewSettingsAsync(StateProvider, viewName, linkSettings, state);
        if (!saveColumns || columns == null)
        {
            return stateSaved;
        }

        return await SmGridHelper.SaveViewSettingsAsync(StateProvider, viewName, linkSettings,
            GetQueuedColumnList(viewName, columns)) & stateSaved;
    }

    /// <summary>
    /// Notes, per field, the first value of each multi-value filter (a composite of several values
    /// of one field) of the state about to reach the grid; fields without one are forgotten.
    /// </summary>
    private void RememberMultiValueFilters(GridState<SeltavanItem> state)
    {
        _multiValueFilterFirstValues.Clear();
        foreach (CompositeFilterDescriptor composite in state.FilterDescriptors.OfType<CompositeFilterDescriptor>())
        {
            List<FilterDescriptor> values = composite.FilterDescriptors.OfType<FilterDescriptor>().ToList();
            if (values.Count < 2 || values.Count != composite.FilterDescriptors.Count ||
                values.Any(value => value.Member != values[0].Member) || values[0].Value == null)
            {
                continue;
            }

            _multiValueFilterFirstValues[values[0].Member] = values[0].Value!;
        }
    }

    /// <summary>
    /// Brings the filter marks in line with the state the grid now has; with saveState the changed
    /// filters are also written to the view settings.
    /// </summary>
    internal async Task UpdateFilterDisplay(GridState<SeltavanItem> state, bool saveState)
    {
        var filters = new List<IFilterDescriptor>(state.FilterDescriptors);
        if (state.SearchFilter != null)
        {
            filters.Add(state.SearchFilter);
        }

        bool isFiltered = false;
        FindFilter(filters, ref isFiltered);
        await SetFilterSet(isFiltered);
        RememberMultiValueFilters(state);

        if (saveState)
        {
            await SaveState();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Sets the operator the filter row uses for a field (read by GetFilterRowOperator).</summary>
    internal Task SetFilterRowOperatorAsync(string fieldName, FilterOperator filterOperator)
    {
        if (!string.IsNullOrEmpty(fieldName))
        {
            _filterRowOperators[fieldName] = filterOperator;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Queues the save of a column removed from the grid menu. A failed save shows the column again
    /// (in its old place, if the column list is still the grid's) and tells the user.
    /// </summary>
    private async void QueueColumnRemovalSave(ColumnSetting column,
        List<GridViewColumn>? gridViewColumns,
        GridViewColumn? gridViewColumn,
        string? viewName,
        string? viewQuery,
        Class? parentClass,
        Class? childClass,
        bool showRecycled)
    {
        try
        {
            bool ok = await EnqueueSettingsRowWriteAsync(
                () => SaveColumnRemovalAsync(column, viewName ?? string.Empty, viewQuery ?? string.Empty, parentClass,
                    childClass, showRecycled));
            if (!ok)
            {
                column.Visible = true;
                if (gridViewColumns != null && gridViewColumn != null
                    && ReferenceEquals(_gridViewColumns, gridViewColumns)
                    && !gridViewColumns.Contains(gridViewColumn))
                {
                    int nextIndex = gridViewColumns.FindIndex(c => c.Index > gridViewColumn.Index);
                    gridViewColumns.Insert(nextIndex < 0 ? gridViewColumns.Count : nextIndex, gridViewColumn);
                }

                await InvokeAsync(StateHasChanged);
                if (StateProvider.GetMessageBoxHandler() is SmMessageBox handler)
                {
                    await handler.ShowMessageBoxAsync("Die Spalte konnte nicht entfernt werden.", MessageType.Critical);
                }
            }
        }
        catch (Exception ex)
        {
            PririDex.Common.Logging.Log4NetLogger.Debug(typeof(SmGrid), "Saving the removed column failed", ex);
        }
        finally
        {
            if (--_pendingColumnRemovalSaves == 0)
            {
                _columnSettingsWriteInProgress = false;
            }
        }
    }

    /// <summary>
    /// Shows a view (or a link list) in the grid: settings, columns and rows are loaded and the grid
    /// state is reset to the view's defaults.
    /// </summary>
    public Task ShowViewAsync(string viewName,
        string viewQuery = "",
        Class? childClass = null,
        Class? parent = null,
        int? objectId = null,
        CancellationToken cancelToken = default,
        List<GridViewColumn>? viewSettings = null,
        ViewSettingsObject? initialViewSettings = null,
        bool clearCache = false,
        LinkViewDirection linkDirection = default)
    {
        return SetViewAsync(viewName, viewQuery, childClass!, parent!, objectId, linkDirection, initialViewSettings!,
            clearCache, cancelToken, viewSettings!);
    }

    /// <summary>Loads the view's settings, columns and (on the plain-query path) rows into the grid.</summary>
    private async Task<List<SeltavanItem>> RebuildSmGridCoreAsync(string viewName,
        string viewQuery,
        List<string> viewSubQueries,
        Class childClass,
        Class parentClass,
        int? objectId,
        bool buildPc,
        bool clearCache,
        CancellationToken cancelToken,
        List<GridViewColumn>? requestedColumns,
        bool strict)
    {
        List<SeltavanItem>? items = await GetViewDataAdvancedAsync(parentClass, childClass, viewName, viewQuery, objectId,
            cancelToken, requestedColumns, buildPc, viewSubQueries, clearCache, strict);
        await InvokeAsync(StateHasChanged);
        return items!;
    }

    /// <summary>Releases the script module of the grouped selection restore.</summary>
    private async Task DisposeGroupRestoreAsync()
    {
        IJSObjectReference? module = _groupRestoreModule;
        _groupRestoreModule = null;
        if (module == null)
        {
            return;
        }

        try
        {
            await module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Fits the widths of the visible columns without a configured width to their content, unless
    /// auto-fitting is off or a fit is running; with setColumns the fitted layout becomes the
    /// stored initial column state.
    /// </summary>
    private async Task DoAutoFit(bool setColumns, string viewName)
    {
        if (_DisableAutoFitting || ViewSettings?.AutoSizeGrid == true || _isFittingColumns || Grid == null || View == null
            || !string.Equals(View.ViewName, viewName, StringComparison.Ordinal))
        {
            return;
        }

        List<string> autoFitColumns = View.ColumnSettings
            .Where(setting => setting.Visible && setting.Width <= 0 && GridColumns.ContainsKey(setting.ColumnId))
            .Select(setting => setting.ColumnId)
            .ToList();
        if (autoFitColumns.Count == 0)
        {
            return;
        }

        string lockKey = LockFitting();
        try
        {
            await Grid.AutoFitColumnsAsync(autoFitColumns);
        }
        finally
        {
            UnLockFitting(lockKey);
        }

        if (setColumns)
        {
            // Not awaited, as on the first read: it waits for the grid to render the fitted columns.
            _ = SaveInitialColumnStateAsync();
        }
    }

    /// <summary>
    /// Loads every row of the export with the export window showing the progress. Null when the load
    /// was cancelled or failed (the failure is shown to the user).
    /// </summary>
    private async Task<GridExportRows?> LoadAllRowsWithProgressAsync(int total, ExportSnapshot snapshot, CancellationToken cancellationToken)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Kept in a field so CancelExportLoad (and a changed export context) can stop this load.
        _exportLoad = cts;
        ExportWindow? window = _exportWindow;

        try
        {
            if (window is not null)
            {
                await window.BeginLoadAsync(total, CancelExportLoad, snapshot.LocalData is null);
            }

            var totalProgress = new Progress<int>(value => _ = window?.ReportLoadedAsync(value));
            var transferProgress = new Progress<ExportPageDownload>(value => _ = window?.ReportDownloadAsync(value));
            var rowProgress = new Progress<ExportRowStep>(value => _ = window?.ReportRowStepAsync(value));
            return await FromAllRowsAsync(cts.Token, totalProgress, snapshot, total, transferProgress, rowProgress);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            await ShowExportErrorAsync(ex);
            return null;
        }
        finally
        {
            // Cleared before the window closes, so a late cancel no longer reaches this finished load.
            _exportLoad = null;
            if (window is not null)
            {
                try
                {
                    await window.EndLoadAsync();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
