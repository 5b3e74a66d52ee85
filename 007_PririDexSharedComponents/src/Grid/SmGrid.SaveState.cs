/*
 * Saves and restores the grid layout for SmGrid. SaveState reads the Telerik grid state and
 * compares column widths and order with a camel-case JSON baseline kept in _initialColumnState. It
 * records which columns changed, copies clamped widths and indices into _gridViewColumns and the
 * matching view column settings, then passes the state to SaveGridStateAsync. That method stores
 * filter, sort and group descriptors and queues a settings write. SetViewAsync switches the grid
 * to a new view context, clearing the baseline, rebuilding data and resetting the Telerik state
 * with default sizes. OpenViewSettingsAsync builds the current view identity and opens the
 * settings window.
 */
using System.ComponentModel;
using ListSortDirection = Telerik.DataSource.ListSortDirection;
using System.Dynamic;
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Microsoft.JSInterop;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Schichtplaner.Controls;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Enum;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Infrastructure.Data;
using Markdig;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// SmGrid Component for Telerik using ViewSettings
    /// </summary>
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Waits for WaitForSettingsSaveAsync before reading grid state. With AutoSizeGrid on, no
        /// width or order reconciliation happens and the state goes straight to SaveGridStateAsync.
        /// </summary>
        private async Task SaveState(bool saveToDb = true)
        {
            await WaitForSettingsSaveAsync();
            // Nothing is read or saved when the grid reference or the view name is missing.
            if (Grid != null && !string.IsNullOrEmpty(_viewName))
            {
                GridState<SeltavanItem>? gridState = Grid.GetState();
                if (ViewSettings != null && ViewSettings.AutoSizeGrid == true)
                {
                    await SaveGridStateAsync(gridState);
                }
                else
                {
                    // While _isFittingColumns is set, widths are not compared or recorded, but the
                    // state is still saved at the end.
                    if (!_isFittingColumns)
                    {
                        List<GridColumnState> columns = gridState.ColumnStates.ToList();
                        List<SmGridColumnState>? columnState = new();
                        List<string> changedColumns = new();
                        InitialColumnState? initialColumnState = null;
                        // The same camel-case options are used to read and write
                        // _initialColumnState, so property names stay consistent across the round
                        // trip.
                        JsonSerializerOptions? jsonOptions = new()
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                            WriteIndented = false
                        };

                        // If the baseline is empty (SetViewAsync sets it that way), columnState
                        // stays empty and every live column is marked changed. Because
                        // initialColumnState stays null, nothing is written back and
                        // _gridViewColumns is left untouched.
                        if (!string.IsNullOrEmpty(_initialColumnState))
                        {
                            initialColumnState = JsonSerializer.Deserialize<InitialColumnState>(_initialColumnState, jsonOptions);
                            if (initialColumnState?.ColumnState != null)
                            {
                                columnState = initialColumnState.ColumnState;
                            }
                            if (initialColumnState?.ChangedColumns != null)
                            {
                                changedColumns = initialColumnState.ChangedColumns;
                            }
                            else if (initialColumnState != null)
                            {
                                // Attaches the empty list to the baseline object, so ids added in
                                // the loop end up in the JSON serialized later.
                                initialColumnState.ChangedColumns = changedColumns;
                            }
                        }

                        // Each live column is matched to its baseline entry by Id with a linear
                        // search.
                        for (int i = 0; i < columns.Count; i++)
                        {
                            GridColumnState column = columns[i];

                            SmGridColumnState? col = null;

                            for (int ii = 0; ii < columnState.Count; ii++)
                            {
                                if (columnState[ii].Id == column.Id)
                                {
                                    col = columnState[ii];
                                    break;
                                }
                            }

                            if (col != null)
                            {
                                // A width difference takes precedence. If both width and index
                                // differ, only the width is copied in this pass, and the index is
                                // copied only when the widths match.
                                if (col.Width != column.Width)
                                {
                                    if (!changedColumns.Contains(col.Id))
                                    {
                                        changedColumns.Add(col.Id);
                                        // A resized column leaves AutoFitColumns, so the width
                                        // check in the second pass lets its new width through.
                                        if (initialColumnState != null && initialColumnState.AutoFitColumns != null && initialColumnState.AutoFitColumns.Contains(col.Id))
                                        {
                                            initialColumnState.AutoFitColumns.Remove(col.Id);
                                        }
                                    }
                                    // col is the element inside initialColumnState.ColumnState, so
                                    // this edit becomes part of the JSON serialized below.
                                    col.Width = column.Width;
                                }
                                else if (col.Index != column.Index)
                                {
                                    if (!changedColumns.Contains(col.Id))
                                    {
                                        changedColumns.Add(col.Id);
                                    }
                                    col.Index = column.Index;
                                }
                            }
                            else
                            {
                                // Columns with no baseline entry are treated as changed.
                                if (!changedColumns.Contains(column.Id))
                                {
                                    changedColumns.Add(column.Id);
                                }
                            }
                        }

                        // Marks the baseline as user-changed and writes it back, including the
                        // width and index edits made in place above.
                        if (initialColumnState != null && changedColumns.Count > 0)
                        {
                            initialColumnState.UserChanged = true;
                            _initialColumnState = JsonSerializer.Serialize(initialColumnState, jsonOptions);
                        }

                        // Second pass: each changed id is looked up in the live column states and
                        // in _gridViewColumns by GetId().
                        if (_gridViewColumns != null && changedColumns.Count > 0 && initialColumnState != null)
                        {
                            for (int i = 0; i < changedColumns.Count; i++)
                            {
                                string changedColumn = changedColumns[i];
                                GridColumnState? column = null;

                                for (int ii = 0; initialColumnState.ColumnState != null && ii < initialColumnState.ColumnState.Count; ii++)
                                {
                                    if (initialColumnState.ColumnState[ii].Id == changedColumn)
                                    {
                                        SmGridColumnState probe = initialColumnState.ColumnState[ii];
                                        break;
                                    }
                                }

                                for (int ii = 0; ii < columns.Count; ii++)
                                {
                                    if (columns[ii].Id == changedColumns[i])
                                    {
                                        column = columns[ii];
                                        break;
                                    }
                                }

                                // The `column != null` condition skips ids that have no live
                                // column, such as baseline entries that are no longer shown.
                                for (int ii = 0; column != null && ii < _gridViewColumns.Count; ii++)
                                {
                                    if (changedColumn == _gridViewColumns[ii].GetId())
                                    {
                                        ColumnSetting? viewColumn = null;

                                        // There is no break here, so if several ColumnSettings
                                        // share the id, the last match wins.
                                        for (int iii = 0; View != null && iii < View.ColumnSettings.Count; iii++)
                                        {
                                            if (View.ColumnSettings[iii].ColumnId == changedColumn)
                                            {
                                                viewColumn = View.ColumnSettings[iii];
                                            }
                                        }

                                        // Width is copied only for columns outside AutoFitColumns.
                                        // When AutoFitColumns is null, no width is copied, though
                                        // the index below still is.
                                        if (initialColumnState.AutoFitColumns != null && !initialColumnState.AutoFitColumns.Contains(changedColumn))
                                        {
                                            string newWidth = "";
                                            if (!string.IsNullOrEmpty(column.Width))
                                            {
                                                // Example: "123.7px" becomes "123.7", then "123",
                                                // then 123. "3px" parses to 3 and is raised to the
                                                // minimum of 5. A value like "10%" fails TryParse,
                                                // so newWidth stays empty and the stored width is
                                                // kept.
                                                string width = column.Width.Replace("px", "").Trim();
                                                if (width.IndexOf(".", StringComparison.Ordinal) > -1)
                                                {
                                                    width = width.Substring(0, width.IndexOf(".", StringComparison.Ordinal));
                                                }

                                                if (int.TryParse(width, out int intwidth))
                                                {                                                    
                                                    if (intwidth < 5)
                                                    {
                                                        intwidth = 5;
                                                    }

                                                    if (viewColumn != null)
                                                    {
                                                        viewColumn.Width = intwidth;
                                                    }

                                                    newWidth = intwidth.ToString();
                                                }  
                                                if (!string.IsNullOrEmpty(newWidth))
                                                {
                                                    _gridViewColumns[ii].Width = newWidth;                                                    
                                                }
                                            }
                                        }

                                        // Index is updated for every matched entry, whether or not
                                        // its width was copied.
                                        _gridViewColumns[ii].Index = column.Index;
                                    }
                                }
                            }

                            // Reorders the list by Index so its order follows the new column
                            // positions.
                            _gridViewColumns.Sort((x, y) => x.Index.CompareTo(y.Index));
                        }
                    }

                    await SaveGridStateAsync(gridState);
                }
            }
        }

        // Stages a grid settings snapshot for the batched settings queue.
        private async Task SaveGridStateAsync(GridState<SeltavanItem>? gridState, bool saveToDb = true)
        {
            // These three calls run even when saveToDb is false, so the stored filter, sort and
            // group state always follows the grid.
            SaveFilterState(gridState.FilterDescriptors.ToList());
            SaveSortState(gridState.SortDescriptors.ToList());
            SaveGroupState(gridState.GroupDescriptors.ToList());

            if (saveToDb)
            {
                string snapshot = CreateGridSettingsSnapshot();

                // In a link list, the write is skipped when the snapshot matches the last
                // persisted one exactly (ordinal compare).
                if (IsUsedInLinkList && string.Equals(snapshot, _savedGridSettingsSnapshot, StringComparison.Ordinal))
                {
                    return;
                }

                // Copies the values into locals so the queued write uses those captured at this
                // moment, even if _viewName or the field references are reassigned before it runs.
                string? viewName = _viewName;
                bool linkSettings = IsUsedInLinkList;
                GridState? state = GridState;
                List<GridViewColumn> columns = _gridViewColumns;
                // Column widths and order are persisted only when the grid is not auto-sized,
                // matching SaveState, which reconciles columns only in that case.
                bool saveColumns = ViewSettings?.AutoSizeGrid != true;

                bool persisted = await EnqueueSettingsRowWriteAsync(() => UpdateViewGridStateAsync(columns, state, viewName, linkSettings, saveColumns));

                // The snapshot is remembered only after a successful write for the same view.
                // Otherwise a write for an old view could mark the current view as saved and
                // suppress its next real save.
                if (persisted && string.Equals(_viewName, viewName, StringComparison.Ordinal))
                {
                    _savedGridSettingsSnapshot = snapshot;
                }
            }
        }

        private async Task OpenViewSettingsAsync(string viewName)
        {
            // An empty name falls back to the last view name set by SetViewAsync.
            if (string.IsNullOrEmpty(viewName) && !string.IsNullOrEmpty(_oldViewName))
            {
                viewName = _oldViewName;
            }

            // Tablets are handled the same way as phones.
            bool isMobile = StateProvider.DeviceMode is DeviceClass.Mobile or DeviceClass.Tablet;

            ViewDialogViewIdentity identity = new()
            {
                ViewName = viewName,
                IsMobile = isMobile
            };
            identity.LinkParentClassId = ParentClass?.Id;
            identity.LinkChildClassId = ChildClass?.Id;
            // An ObjectId of zero or less is sent as no object.
            identity.LinkObjectId = ObjectId > 0 ? ObjectId : null;
            identity.LinkDirection = _linkDirection;

            GridViewDialogOpenContext context = new(identity, ViewQuery, IsTrashView, ChildView?.GetKeyName());

            // Does nothing if the settings window component is not available.
            if (GridViewSettingsWindow != null)
            {
                await GridViewSettingsWindow.ShowDisplaySettingsAsync(context);
            }
        }

        public async Task SetViewAsync(string viewName, string viewQuery, PririDex.Common.Objects.Seltavan.Class childClass, PririDex.Common.Objects.Seltavan.Class parent, int? objectId, LinkViewDirection linkDirection, ViewSettingsObject initialViewSettings, bool clearCache, CancellationToken cancelToken, List<GridViewColumn> viewSettings)
        {
            ViewDialogViewIdentity identity = CreateDtsSettingsIdentity(viewName, viewQuery, childClass, parent, objectId, linkDirection);
            // contextChanged compares the new identity with the previous one. It decides below
            // whether search text and the search filter are cleared.
            bool contextChanged = !IsSameGridContext(_dtsSettingsIdentity, identity);
            bool filterWasSet = FilterSet;

            // The unit-separator character keeps field boundaries distinct, so ("a","bc") and
            // ("ab","c") give different stamps. Null ids join as empty text.
            string queryStamp = string.Join('\u001f', viewName, viewQuery, childClass?.Id, parent?.Id, objectId, linkDirection);
            bool exportContextChanged = contextChanged || !string.Equals(_exportQueryStamp, queryStamp, StringComparison.Ordinal);
            _exportQueryStamp = queryStamp;
            if (exportContextChanged)
            {
                RaiseExportContextChanged();
            }

            await BindDtsContextAsync(identity);

            _linkDirection = linkDirection;
            _initialViewSettings = initialViewSettings;
            _firstTimeRead = false;
            _disableOpenView = true;
            // New, empty dictionaries for column and filter-cell references before the grid is
            // rebuilt.
            GridColumns = new Dictionary<string, GridColumn>();
            GridFilterCells = new Dictionary<string, ComponentBase>();
            // Captures the Telerik state before the rebuild and uses it as the object to reset
            // later.
            GridState<SeltavanItem>? state = Grid?.GetState();
            _oldViewName = viewName;
            // Clearing the baseline means the next SaveState finds no stored column state until
            // one is set again.
            _initialColumnState = string.Empty;

            // Within the same context, the search text survives a view reload.
            if (contextChanged)
            {
                SearchValue = null;
                _searchString = null;
            }

            GridDataEx = await RebuildSmGrid(viewName, viewQuery, null, childClass, parent, objectId, clearCache, cancelToken, viewSettings, false);

            // On cancellation it returns before the grid key changes or ReadyToRumble is set, so
            // the state reset below is skipped.
            if (cancelToken.CanBeCanceled && cancelToken.IsCancellationRequested)
            {
                return;
            }

            _GridKey = Guid.NewGuid();
            ReadyToRumble = true;

            if (state != null && Grid != null)
            {
                // Every layout, sort, group, expansion and filter entry is cleared. SortSet and
                // FilterSet are reset to match.
                state.ColumnStates.Clear();
                state.CollapsedGroups.Clear();
                state.GroupDescriptors.Clear();
                state.SortDescriptors.Clear();
                SortSet = false;
                FilterSet = false;
                state.ExpandedItems.Clear();
                state.FilterDescriptors.Clear();

                if (contextChanged)
                {
                    state.SearchFilter = null;
                }

                // Adds a descending sort on the member chosen by ResolveRecycledDefaultSortMember,
                // based on the recycled flag, any existing sorting and the view columns, and marks
                // SortSet.
                bool showRecycled = initialViewSettings?.ShowRecycled == true;
                bool hasSorting = GridState?.Sorting != null && GridState.Sorting.Count > 0;
                string? sortMember = SmGridHelper.ResolveRecycledDefaultSortMember(showRecycled, hasSorting, _gridViewColumns);
                if (!string.IsNullOrEmpty(sortMember))
                {
                    state.SortDescriptors.Add(new SortDescriptor { Member = sortMember, SortDirection = ListSortDirection.Descending });
                    SortSet = true;
                }

                // Outside link lists, default sizes are applied directly. In a link list, the
                // sized state is also passed through LoadGridState before it is applied.
                if (!IsUsedInLinkList)
                {
                    GridState<SeltavanItem>? defaultState = SetDefaultSizes(state);
                    if (defaultState != null)
                    {
                        await SetStateAsync(defaultState);
                    }
                }
                else
                {
                    state = SetDefaultSizes(state);
                    if (state != null && Grid != null)
                    {
                        LoadGridState(ref state, true);
                        await SetStateAsync(state);
                    }
                }
            }

            AutoFitFlag = true;
            FirstAutoFit = true;
            // Called after the reset, so the state remembered as saved reflects the new view.
            RememberSavedGridSettings();

            // Runs only when FilterSet differs from its value on entry, which the reset above can
            // cause by clearing it.
            if (FilterSet != filterWasSet)
            {
                await StateProvider.ChangeViewCountAsync(-2);
            }

            if (View == null)
            {
                await InvokeAsync(StateHasChanged);
            }

            await InvokeAsync(StateHasChanged);
            // Runs after the re-render requests are queued, at the end of every completed view
            // switch.
            global::PririDex.Infrastructure.Data.Helper.UploadLogging(Logger, StateProvider);
        }
    }
}
