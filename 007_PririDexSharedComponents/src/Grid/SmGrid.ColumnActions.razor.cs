namespace PririDex.SharedComponents.Grid;

using Api.Utils;

using Common;
using Common.Enum;
using Common.Logging;
using Common.Objects;
using Common.Objects.Seltavan;
using Common.Requests;

using Core;

using DisplaySettings;



using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;


using System.Threading;
using System.Xml.Linq;

using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.SvgIcons;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;
using Exception = System.Exception;


#pragma warning disable BL0007

public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    #region Grid action buttons

    /// <summary>
    /// Builds the action button for a grid column header. A filtered column gets a button
    /// clearing its filter, except in the small device modes. Otherwise a remove button is
    /// shown when columns can be removed from the view.
    /// </summary>
    private RenderFragment RenderColumnHeaderActionButton(ColumnSetting column)
    {
        if (_columnFilterFields.Contains(column.FieldName) && StateProvider.DeviceMode !=
            DeviceClass.Smartphone &&
            StateProvider.DeviceMode != DeviceClass.Tablet)
        {
            return __builder2 =>
            {
                __builder2.OpenElement(723, "span");
                __builder2.AddAttribute(724, "class", "sm-header-action-button");
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 725,
                    "onclick", true);
                __builder2.AddAttribute(726, "b-orcsz6bqnj");
                __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(727);
                __builder2.AddComponentParameter(728, "Title",
                    "Filter der Spalte entfernen");
                __builder2.AddComponentParameter(729, "Rounded",
                    global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.
                        TypeCheck<string>(
                            "sm"));
                __builder2.AddComponentParameter(730, "Size", global::Microsoft.AspNetCore.Components
                    .CompilerServices.RuntimeHelpers.TypeCheck<string>("sm"));
                __builder2.AddComponentParameter(731, "FillMode",
                    global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.
                        TypeCheck<string>(
                            "flat"));
                __builder2.AddComponentParameter(732, "OnClick",
                    global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.
                        TypeCheck<
                            Microsoft.AspNetCore.Components.EventCallback<
                                Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft
                            .AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore
                                .Components.Web.MouseEventArgs>(
                                this, () => ClearColumnFilterAsync(column.FieldName))));
                __builder2.AddAttribute(733, "ChildContent",
                    (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<global::Telerik.Blazor.Components.TelerikSvgIcon>(
                 734);
                        __builder3.AddComponentParameter(735, "ThemeColor",
                            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers
                                .TypeCheck<string>(
                                "error"));
                        __builder3.AddComponentParameter(736, "Icon",
                            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers
                                .TypeCheck<global::Telerik.SvgIcons.ISvgIcon>(global::Telerik.SvgIcons
                                .SvgIcon.FilterClear));
                        __builder3.CloseComponent();
                    }
                    ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            };
        }

        if (!CanRemoveColumns())
        {
            return _ => { };
        }

        return __builder2 =>
        {
            __builder2.OpenElement(737, "span");
            __builder2.AddAttribute(738, "class", "sm-header-action-button");
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 739,
                "onclick", true);
            __builder2.AddAttribute(740, "b-orcsz6bqnj");
            __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(741);
            __builder2.AddComponentParameter(742, "Title", "Spalte entfernen");
            __builder2.AddComponentParameter(743, "Rounded",
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.
                    TypeCheck<string>(
                        "sm"));
            __builder2.AddComponentParameter(744, "Size",
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<
                    string>("sm"));
            __builder2.AddComponentParameter(745, "FillMode",
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<
                    string>(
                    "flat"));
            __builder2.AddComponentParameter(746, "OnClick",
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<
                    Microsoft.AspNetCore.Components.EventCallback<
                        Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore
                    .Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web
                        .MouseEventArgs>(this,
                        () => RemoveColumnAsync(column))));
            __builder2.AddAttribute(747, "ChildContent",
                (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<global::Telerik.Blazor.Components.TelerikSvgIcon>(748);
                    __builder3.AddComponentParameter(749, "Icon",
                        global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.
                            TypeCheck<global::Telerik.SvgIcons.ISvgIcon>(global::Telerik.SvgIcons
                            .SvgIcon.X));
                    __builder3.CloseComponent();
                }
                ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        };
    }

    /// <summary>
    /// Removes the filters of the given column from the grid state and applies the changed state.
    /// </summary>
    private async Task ClearColumnFilterAsync(string fieldName)
    {
        if (Grid == null)
        {
            return;
        }

        GridState<SeltavanItem> state = Grid.GetState();

        // Nothing is applied when the field had no filter. This avoids a state change and a grid
        // reload for a no-op click.
        if (!RemoveFieldFilters(state.FilterDescriptors, fieldName))
        {
            return;
        }
        
        await SetStateAsync(state);
        // The second argument differs from ClearColumnStateAsync, which passes false.
        await UpdateFilterDisplay(state, true);
    }

    /// <summary>
    /// Collects the fields of all incoming filters to detect user chosen filters.
    /// </summary>
    private void CollectColumnFilterFields(IEnumerable<IFilterDescriptor> filters)
    {
        foreach (var filter in filters)
        {
            // Only simple descriptors name a field. Composite descriptors are recursed into, so a
            // field inside nested AND/OR groups still counts as filtered.
            if (filter is FilterDescriptor filterDescriptor)
            {
                _columnFilterFields.Add(filterDescriptor.Member);
            }
            else if (filter is CompositeFilterDescriptor composite)
            {
                CollectColumnFilterFields(composite.FilterDescriptors);
            }
        }
    }

    /// <summary>
    /// Determines if columns can be removed from the view by the user. Trash views, views without a name
    /// as well as the small device modes have no remove button. At least one data column must remain.
    /// </summary>
    private bool CanRemoveColumns()
    {
        if (View == null || IsTrashView || string.IsNullOrEmpty(ViewName) ||
            StateProvider.DeviceMode == DeviceClass.Smartphone ||
            StateProvider.DeviceMode == DeviceClass.Tablet)
        {
            return false;
        }

        // More than one visible data column must exist. Removing the last data column would leave
        // only the class ID or object ID columns. With exactly one data column the button is
        // hidden.
        return View.ColumnSettings.Count(c => c.Visible && !IsNonDataColumn(c.ColumnName, c.ClassId)) >
               1;
    }

    /// <summary>
    /// Determines if the given column is a grid column without data, i.e. the class ID group column
    /// or an object ID column without a class.
    /// </summary>
    internal static bool IsNonDataColumn(string columnName, int classId)
    {
        // && binds tighter than ||. The class ID group column always counts as non-data, and
        // OBJECT_ID counts only when classId is 0 or negative.
        return columnName == ClassIdGroupMember || classId <= 0 && columnName == "OBJECT_ID";
    }

    #endregion

    #region Column removal persistence

    /// <summary>
    /// Returns the current column list while the grid still shows the given view; otherwise the captured column list.
    /// </summary>
    private List<GridViewColumn> GetQueuedColumnList(string viewName, List<GridViewColumn> capturedColumns)
    {
        // The live list is returned only while the grid still shows the view by ordinal name.
        // After a view switch the captured list is used, so another view's columns are never
        // written.
        return string.Equals(_viewName, viewName, StringComparison.Ordinal)
            ? _gridViewColumns
            : capturedColumns;
    }

    /// <summary>
    /// Waits until all previously enqueued settings row writes are done. The returned action releases the waiting write.
    /// </summary>
    private async Task<Action> AcquireSettingsRowTurnAsync()
    {
        // Two completion sources split the turn in two. "turn" signals that every earlier write in
        // the chain has finished, and "done" keeps the chain blocked until the caller releases it.
        // Continuations run asynchronously, so the caller never resumes inline inside SetResult.
        var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The enqueued write never completes by itself. The chain stays held until the returned
        // action sets "done", so later writes queue behind this caller's whole critical section.
        EnqueueSettingsRowWriteAsync(() =>
        {
            turn.SetResult();
            return done.Task;
        });

        await turn.Task;

        // TrySetResult lets the release action run more than once without throwing. A second call
        // has no effect.
        return () => done.TrySetResult(true);
    }

    /// <summary>
    /// Appends a settings row write to the write chain. The write returns whether the freshly fetched settings object has been written back.
    /// </summary>
    /// <returns>The task resolving to the write's result.</returns>
    private Task<bool> EnqueueSettingsRowWriteAsync(Func<Task<bool>> write)
    {
        // The previous tail is read before the new task is stored. Each write therefore waits for
        // exactly the one queued before it, and writes run in enqueue order.
        var previous = _settingsRowWrites;

        // The new task is created before _settingsRowWrites is replaced. Run awaits "previous" and
        // not the field, so it never waits on itself.
        var task = Run();

        _settingsRowWrites = task;

        return task;

        async Task<bool> Run()
        {
            // A write starts only after the previous write has finished and at least
            // SettingsRefreshSettle has passed since it was enqueued. Both conditions must hold,
            // because the two waits run in parallel and are not summed.
            await Task.WhenAll(previous, Task.Delay(SettingsRefreshSettle));

            return await write();
        }
    }

    /// <summary>
    /// Persists the removal of the given column into the stored grid view settings without rebuilding the grid. Previous omissions are clarified by a returning <see cref="ModelUpdatedEventArgs"/> message.
    /// The stored column set is re-read first to avoid writing stale or intermediate column settings over settings changed by other grids or column actions.
    /// </summary>
    private async Task RemoveColumnAsync(ColumnSetting column)
    {
        // The turn is taken before the view parameters are captured. Everything below, including
        // the second enqueue, runs while earlier settings row writes are already finished.
        var releaseWrite = await AcquireSettingsRowTurnAsync();
        Task<bool>? followUpWrite = null;

        try
        {
            // The view parameters are captured once, so the re-read and the save use the same view
            // even if the component parameters change during the awaits.
            var viewName = ViewName;
            var viewQuery = ViewQuery;
            var parentClass = ParentClass;
            var childClass = ChildClass;
            var showRecycled = _showRecycled;

            // The removal is saved while the turn is held. The follow-up write queued below
            // therefore runs only after releaseWrite, since it chains behind the held turn.
            var saved = await SaveColumnRemovalAsync(column, viewName, viewQuery, parentClass,
                childClass, showRecycled);

            // A view setup that completed while waiting for the write has written its own settings row, so no timestamp correction is needed.
            followUpWrite = EnqueueSettingsRowWriteAsync(async () =>
            {
                if (!IsTrashView)
                {
                    // A setup building a new grid instance for the view may have started while waiting for the settings row lock. It either sees the removal or installed a fitting
                    // check baseline, so there is nothing to correct.
                    SettingsRefreshBuildingViews.Remove(viewName);

                    // The last response time is refreshed only when no settings refresh is running
                    // and the grid still shows the removed column's view. Otherwise this grid's
                    // own save could be mistaken for an external settings change.
                    if (_settingsRefreshCount == 0 &&
                        string.Equals(_viewName, viewName, StringComparison.Ordinal))
                    {
                        await SetLastResponseTime(
                            StateProvider.GetPropertySettings().GetSettingsResponseTime());
                    }
                }

                return saved;
            });
        }
        finally
        {
            // The release is in a finally block. A failing save must still unblock the write
            // chain, or every later settings row write would wait forever.
            releaseWrite();
        }

        if (followUpWrite != null)
        {
            await followUpWrite;
        }
    }

    /// <summary>
    /// Re-reads the grid view settings, removes the given column and saves the settings back.
    /// </summary>
    private async Task<bool> SaveColumnRemovalAsync(ColumnSetting column, string viewName,
        string viewQuery,
        Class? parentClass, Class? childClass, bool showRecycled)
    {
        try
        {
            // The settings are fetched fresh instead of using the in-memory columns, so changes
            // saved by other grids since this grid loaded are not overwritten.
            var csr = await SmGridHelper.GetGridViewSettingsAsync(StateProvider, viewName,
                string.IsNullOrEmpty(viewQuery),
                viewQuery, parentClass, childClass, -1, CancellationToken.None, showRecycled);

            // A missing or empty settings row means nothing can be removed. The method reports
            // false and the caller passes that through as the write result.
            if (csr == null || string.IsNullOrEmpty(csr.ViewSettings))
            {
                return false;
            }

            var columns = GridViewColumn.ExtractGridViewColumnsFromBase64(csr.ViewSettings, viewName,
                this.StateProvider.DeviceMode == DeviceClass.Smartphone ||
                this.StateProvider.DeviceMode == DeviceClass.Tablet);

            var removedIndex = FindStoredColumnIndex(columns, column);

            // A column that is already absent from the stored settings counts as a success. The
            // desired stored state already holds, so true is returned without saving.
            if (removedIndex < 0)
            {
                Log4NetLogger.Debug(typeof(SmGrid),
                    $"The removed column {column.ColumnId} is not in the stored settings of view {viewName}");
                return true;
            }

            columns.RemoveAt(removedIndex);

            // Renumber the remaining columns.
            for (var i = 0; i < columns.Count; i++)
            {
                columns[i].Index = i;
            }

            return await SmGridHelper.SaveViewSettingsAsync(StateProvider, viewName,
                viewName.IndexOf("(LL-", StringComparison.Ordinal) > 0, columns);
        }
        catch (Exception e)
        {
            Log4NetLogger.Debug(typeof(SmGrid), "Saving the removed column failed", e);
        }

        return false;
    }

    /// <summary>
    /// Finds the stored column matching the removed column. Columns without a source column match the column ID, all other columns match the class ID, column name and date time format of their source column.
    /// </summary>
    private static int FindStoredColumnIndex(List<GridViewColumn> columns, ColumnSetting column)
    {
        var sourceColumn = column.SourceColumn;

        // A null-safe comparison is used for the date time format, so a null format and an empty
        // format count as equal. Names are compared ordinally and case-sensitively. FindIndex
        // returns -1 when nothing matches.
        return sourceColumn == null
            ? columns.FindIndex(c => c.GetId() == column.ColumnId)
            : columns.FindIndex(c => c.ClassId == sourceColumn.ClassId &&
                                     string.Equals(c.ColName, sourceColumn.ColName,
                                         StringComparison.Ordinal) &&
                                     string.Equals(c.DateTimeFormat ?? string.Empty,
                                         sourceColumn.DateTimeFormat ?? string.Empty,
                                         StringComparison.Ordinal));
    }

#endregion Column removal persistence

    /// <summary>
    /// Removes the filters, sort and group descriptors of the given field from the grid state and applies the changed state.
    /// </summary>
    /// <param name="fieldName">The field name.</param>
    /// <returns>A <see cref="Task" /> representing the result of the asynchronous operation.</returns>
    private async Task ClearColumnStateAsync(string fieldName)
    {
        if (Grid == null)
        {
            return;
        }

        var state = Grid.GetState();
        var stateChanged = RemoveFieldFilters(state.FilterDescriptors, fieldName);
        
        // ToList materializes the matches before any Remove call, which avoids changing the
        // collection while it is being enumerated.
        foreach (var sortField in state.SortDescriptors.Where(s => s.Member == fieldName).ToList())
        {
            stateChanged |= state.SortDescriptors.Remove(sortField);            
        }

        foreach (var groupField in state.GroupDescriptors.Where(g => g.Member == fieldName).ToList())
        {
            stateChanged |= state.GroupDescriptors.Remove(groupField);
        }

        if (state.SearchFilter is CompositeFilterDescriptor advancedFilter &&
            RemoveFieldFilters(advancedFilter.FilterDescriptors, fieldName))
        {
            stateChanged = true;

            // An advanced search filter left with no descriptors is cleared to null rather than
            // kept as an empty composite.
            if (advancedFilter.FilterDescriptors.Count == 0)
            {
                state.SearchFilter = null;
            }
        }

        // The field is dropped from the grouped columns even when the state itself did not change,
        // so the local list never keeps a stale group.
        _groupedColumns.Remove(fieldName);

        if (!stateChanged)
        {
            return;
        }

        await SetStateAsync(state);
        await UpdateFilterDisplay(state, false);

        // The sort indicator follows whether any sort descriptor remains after the removal.
        await SetSortSet(state.SortDescriptors.Count > 0);
    }

    /// <summary>
    /// Removes all filter descriptors filtering the given field. Composite filter descriptors are traversed and removed when they become empty.
    /// </summary>
    /// <returns><c>true</c> if any filter descriptor was removed; otherwise <c>false</c>.</returns>
    private static bool RemoveFieldFilters(ICollection<IFilterDescriptor> filters, string fieldName)
    {
        var removed = false;

        // The loop iterates over a copy, because descriptors are removed from "filters" during the
        // loop.
        foreach (var filter in filters.ToList())
        {
            if (filter is FilterDescriptor filterDescriptor && filterDescriptor.Member == fieldName)
            {
                filters.Remove(filter);
                removed = true;
            }
            else if (filter is CompositeFilterDescriptor composite && RemoveFieldFilters(composite.FilterDescriptors, fieldName))
            {
                removed = true;

                // Emptied composites are removed so that no empty AND/OR group stays in the state.
                // An empty group would still count as a filter entry.
                if (composite.FilterDescriptors.Count == 0)
                {
                    filters.Remove(composite);
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Gets the filter color css.
    /// </summary>
    /// <returns>System.String.</returns>
    private string GetFilterColorCss()
    {
        // Collect the filtered fields for the header action buttons.
        _columnFilterFields.Clear();

        if (Grid == null)
        {
            return string.Empty;
        }

        var state = Grid.GetState();

        if (state == null)
        {
            return string.Empty;
        }

        CollectColumnFilterFields(state.FilterDescriptors);
        
        var iconColor = SmGridHelper.GetGridParameterValue(StateProvider, "FilteredHeaderButtonIconColor", string.Empty);
        var filterColor = SmGridHelper.GetGridParameterValue(StateProvider, "FilteredHeaderColor", string.Empty);
        var sortedHeaderColor = SmGridHelper.GetGridParameterValue(StateProvider, "SortedHeaderColor", "#fcdaff");

        // The value "(LEER)", compared case-insensitively, disables a colour. It also overrides
        // the default sorted-header colour.
        if (iconColor.ToUpper() == "(LEER)")
        {
            iconColor = string.Empty;
        }

        if (filterColor.ToUpper() == "(LEER)")
        {
            filterColor = string.Empty;
        }

        if (sortedHeaderColor.ToUpper() == "(LEER)")
        {
            sortedHeaderColor = string.Empty;
        }

        if (string.IsNullOrEmpty(iconColor) && string.IsNullOrEmpty(filterColor) &&
            string.IsNullOrEmpty(sortedHeaderColor))
        {
            return string.Empty;
        }

        var columnStates = state.ColumnStates.ToList();

        if (columnStates.Count > 0)
        {
            // Set the filter descriptions.
            var filters = new List<IFilterDescriptor>(state.FilterDescriptors)
            {
                state.SearchFilter
            };

            var customGridFilterFilter = false;
            var filteredFields        = new List<string>();

            FindFilter(filters, ref filteredFields, ref customGridFilterFilter);

            var sortedByOtherColumns = new List<SortDescriptor>(state.SortDescriptors);

            var bSortedByOther = sortedByOtherColumns.Count > 0;

            if (customGridFilterFilter || bSortedByOther)
            {
                var css = string.Empty;
                var textOnFilter = StateProvider.GetOptions()?.GetThemeTextOnFill(filterColor);
                var textOnSorted = StateProvider.GetOptions()?.GetThemeTextOnFill(sortedHeaderColor);

                for (var i = 0; i < columnStates.Count; i++)
                {
                    var colorValue = -1;

                    if (filteredFields.Contains(columnStates[i].Field))
                    {
                        colorValue = columnStates[i].Index;
                    }

                    // A filtered column takes the filter colour and is never also coloured as
                    // sorted. When sorting is active, every other column except the root class ID
                    // column gets the sorted colour.
                    if (colorValue > -1)
                    {
                        if (!string.IsNullOrEmpty(filterColor))
                        {
                            css += "#" + Id + " .k-filter-row .k-table-td[data-col-index=\"" +
                                   colorValue + "\"] {" + Environment.NewLine;
                            css += "\t background-color: " + filterColor + ";" +
                                   Environment.NewLine;
                            css += "}" + Environment.NewLine;
                            css += Environment.NewLine;
                            css += "#" + Id + " .k-table-row .k-header[data-col-index=\"" +
                                   colorValue + "\"] {" + Environment.NewLine;
                            css += "\t background-color: " + filterColor + ";" +
                                   Environment.NewLine;
                            css += "}" + Environment.NewLine;
                            css += Environment.NewLine;
                            css += GetHeaderTextCss(colorValue, textOnFilter);
                        }

                        if (!string.IsNullOrEmpty(filterColor) &&
                            !string.IsNullOrEmpty(filterColor))
                        {
                            css += "#" + Id + " .k-table-row .k-header[data-col-index=\"" +
                                   colorValue + "\"] .sm-filter-button" + ", #" + Id +
                                   " .k-table-row .k-header[data-col-index=\"" +
                                   colorValue + "\"] .sm-header-action-button {" + Environment.NewLine;
                            css += "\t background-color: " + filterColor + ";" +
                                   Environment.NewLine;
                            css += "\t color: " + iconColor + ";" +
                                   Environment.NewLine;
                            css += "}" + Environment.NewLine;
                            css += Environment.NewLine;
                        }
                    }
                    else if (bSortedByOther && columnStates[i].Id != RootClassIdColumnKey)
                    {
                        colorValue = columnStates[i].Index;

                        if (!string.IsNullOrEmpty(sortedHeaderColor))
                        {
                            css += "#" + Id + " .k-filter-row .k-table-td[data-col-index=\"" +
                                   colorValue + "\"] {" + Environment.NewLine;
                            css += "\t background-color: " + sortedHeaderColor + ";" +
                                   Environment.NewLine;
                            css += "}" + Environment.NewLine;
                            css += Environment.NewLine;
                            css += "#" + Id + " .k-table-row .k-header[data-col-index=\"" +
                                   colorValue + "\"] {" + Environment.NewLine;
                            css += "\t background-color: " + sortedHeaderColor + ";" +
                                   Environment.NewLine;
                            css += "}" + Environment.NewLine;
                            css += Environment.NewLine;
                            css += GetHeaderTextCss(colorValue, textOnSorted);
                            css += "#" + Id + " .k-table-row .k-header[data-col-index=\"" +
                                   colorValue + "\"] .sm-filter-button" + ", #" + Id +
                                   " .k-table-row .k-header[data-col-index=\"" +
                                   colorValue + "\"] .sm-header-action-button {" + Environment.NewLine;
                            css += "\t background-color: " + sortedHeaderColor + ";" +
                                   Environment.NewLine;
                            css += "}" + Environment.NewLine;
                            css += Environment.NewLine;
                        }
                    }
                }

                return css;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds the header text color rules for the column with the given index. Text elements which Telerik styles with higher specificity than the header cell are listed explicitly.
    /// </summary>
    /// <param name="index">The column index.</param>
    /// <param name="color">The text color; may be <c>null</c>.</param>
    /// <returns>The CSS rules or an empty string, if no color is given.</returns>
    private string GetHeaderTextCss(int index, string? color)
    {
        if (color == null)
        {
            return string.Empty;
        }

        var header = "#" + Id + " .k-table-row .k-header[data-col-index=\"" + index + "\"]";

        return header + ", " + header + " :is(.k-column-title, .k-sort-icon, .k-sort-order, .k-grid-header-menu, .sm-filter-button) {" + Environment.NewLine +
               "\t color: " + color + ";" + Environment.NewLine +
               "}" + Environment.NewLine + Environment.NewLine;
    }

    #region Fitting the columns to grid width
    /// <summary>
    /// Requests the exclusive right to execute the fitting of the grid columns in relation with
    /// the window size.
    /// </summary>
    /// <returns>
    /// A key when the fitting has been locked by this instance. The holder of this key must
    /// release the lock.
    /// Empty string if another instance is currently executing the fitting.
    /// </returns>
    public string LockFitting()
    {
        // The method returns an empty key when fitting is already running or a key is held. Only
        // one caller at a time owns the fitting.
        if (_isFittingColumns || !string.IsNullOrEmpty(_keyLock))
        {
            return string.Empty;
        }

        _isFittingColumns = true;

        var key = Guid.NewGuid().ToString();

        _keyLock = key;

        return key;
    }

    /// <summary>
    /// Releases the lock on the fitting of grid columns in relation to the window size.
    /// </summary>
    /// <param name="key">
    /// The key returned by the latest call to <c>LockFitting</c> for this instance.
    /// A mismatching key is ignored.
    /// </param>
    public void UnLockFitting(string key)
    {
        // Only the current key holder can release the lock. An empty or stale key leaves it held.
        if (string.IsNullOrEmpty(key) || key != _keyLock || !_isFittingColumns)
        {
            return;
        }

        _keyLock = string.Empty;
        _isFittingColumns = false;
    }
    #endregion [Ende] Fitting the columns to grid width

    #region View settings

    /// <summary>
    /// Moves the column states to the indexes of the given view columns, shifted by the number of
    /// class ID columns.
    /// </summary>
    /// <returns><c>true</c> if any column state index changed; otherwise <c>false</c>.</returns>
    internal static bool ApplyCommittedColumnOrder(
        GridState<SeltavanItem> state,
        IReadOnlyList<GridViewColumn> columns)
    {
        var columnStates = state.ColumnStates.ToList();

        // The class ID columns precede the view columns.
        var classIdCount = columnStates.Count(columnState =>
            string.Equals(columnState.Field, ClassIdGroupMember, StringComparison.Ordinal));

        var changed = false;

        foreach (var columnState in columnStates)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                if (string.Equals(columnState.Field, columns[i].FieldName, StringComparison.Ordinal))
                {
                    // Example: with one class ID column, a view column at index 2 is moved to grid
                    // index 3.
                    var index = columns[i].Index + classIdCount;

                    // The first matching view column decides the index. Later duplicates of the
                    // same field name are ignored.
                    if (columnState.Index == index)
                    {
                        break;
                    }

                    columnState.Index = index;
                    changed = true;
                    break;
                }
            }
        }

        if (changed)
        {
            // The list is assigned back only on a change, so an unchanged order returns false and
            // the caller skips SetStateAsync.
            state.ColumnStates = columnStates;
        }

        return changed;
    }

    /// <summary>
    /// Rebuilds the grid after the view settings changed, restores the column order and
    /// the given selection.
    /// </summary>
    private async Task RefreshAfterViewSettingsChangedAsync(
        List<SeltavanItem> selectedItems)
    {
        // Auto-fit is off during the rebuild and is restored in finally, even when the rebuild
        // throws.
        FirstAutoFit = false;
        AutoFitFlag = false;

        _initialColumnState = string.Empty;

        // Read the column state of the rebuilt grid once on its first render.
        _firstTimeRead = false;
        _settingsRefreshCount++;

        try
        {
            GridDataEx = await RebuildSmGrid(ViewName, ViewQuery, ViewSubQuery, ChildClass,
                ParentClass, ObjectId, false, true, CancellationToken.None, null, true);

            // Refresh the DTS data when the grid uses it.
            if (_isUsingDtsData)
            {
                await SmGridHelper.FetchDataDtsUpdateStrictAsync(
                    StateProvider.GetHttpClient(),
                    StateProvider.GetTokenId(), DtsInfo, CancellationToken.None);
            }

            await InvokeAsync(StateHasChanged);

            // Restore the committed column order without triggering a grid read.
            if (Grid != null && _gridViewColumns != null)
            {
                var state = Grid.GetState();

                if (ApplyCommittedColumnOrder(state, _gridViewColumns))
                {
                    // The flag suppresses the grid read that SetStateAsync would trigger. It is
                    // reset in finally so that later reads are never blocked.
                    _skipOnGridRead = true;

                    try
                    {
                        await SetStateAsync(state);
                    }
                    finally
                    {
                        _skipOnGridRead = false;
                    }
                }
            }

            // Wait for a pending settings refresh read before restoring the selection.
            await AwaitSettingsRefreshReadAsync();

            await InvokeAsync(StateHasChanged);

            // The selection is restored only after the pending settings refresh read. Setting it
            // earlier would be lost when that read reloads the rows.
            SelectedItems = selectedItems;
            await InvokeAsync(StateHasChanged);
        }
        finally
        {
            _settingsRefreshCount--;
            FirstAutoFit = true;
            AutoFitFlag = true;
        }
    }

    private async Task GridViewSettingsChangedHandler(
        GridViewSettingsChangedEventArgs args)
    {
        // Copy the current selection as the rebuild below resets it.
        var selectedItems = SelectedItems.ToList();

        // A null ChangedColumns keeps the current column list. The column order restore then uses
        // the previous columns.
        if (args.ChangedColumns != null)
        {
            _gridViewColumns = args.ChangedColumns.ToList();
        }

        await RefreshAfterViewSettingsChangedAsync(selectedItems);
    }

    #endregion View settings

    #region Update grid state immediately
    /// <summary>
    /// Update objects from list to gridDataEx.
    /// </summary>
    /// <param name="lstNewObjectData">The new object data.</param>
    /// <param name="gridDataEx">The grid data ex.</param>
    public static void UpdateGridData(List<SeltavanItem> lstNewObjectData, List<SeltavanItem> gridDataEx)
    {
        // Rows are keyed by OBJECT_ID together with the class ID, because the same object ID can
        // appear for different classes. A later duplicate key overwrites an earlier one.
        var dict = new Dictionary<(object, object), SeltavanItem>();

        foreach (var item in gridDataEx)
        {
            var dict_item = (IDictionary<string, object>)item;

            // Every row must contain both keys. A row missing either one makes the indexer throw.
            var key = (dict_item["OBJECT_ID"], dict_item[ClassIdGroupMember]);
            dict[key] = item;
        }

        foreach (var item in lstNewObjectData)
        {
            var key = ((IDictionary<string, object>)item)["OBJECT_ID"];
            var changedItemClassId = ((IDictionary<string, object>)item)[ClassIdGroupMember];

            // New rows that have no match in gridDataEx are ignored and never added. Only existing
            // rows are updated.
            if (dict.TryGetValue((key, changedItemClassId), out var item2))
            {
                var dict_item2 = (IDictionary<string, object>)item2;
                var dict_item = (IDictionary<string, object>)item;

                foreach (var kvp in dict_item)
                {
                    // The key fields are never overwritten, so the row keeps its identity in the
                    // grid.
                    if (kvp.Key == "OBJECT_ID" || kvp.Key == ClassIdGroupMember)
                    {
                        continue;
                    }
                   
                    dict_item2[kvp.Key] = kvp.Value;
                }
            }
        }
    }
    #endregion

    public async Task ColumnFilterButtonClicked(ColumnSetting column, MouseEventArgs args)
    {
        // Columns missing from the view cannot be filtered.
        if (_membersMissingFromView.Contains(column.FieldName))
        {
            return;
        }

        if (this.ColumnFilterWindow != null && Grid != null)
        {
            await this.ColumnFilterWindow.ShowFilter(GridDataEx, DtsInfo, this, column,
                Convert.ToInt32(args.ClientX + 5),
                Convert.ToInt32(args.ClientY + 5));
        }
    }

    public TelerikGrid<SeltavanItem> GetGrid()
    {
        return Grid;
    }
}
