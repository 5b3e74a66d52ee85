/*
 * Handles three flows of the grid component: fitting column widths, loading every row for an
 * export inside a load window, and a queued read pipeline that fetches a page and an optional
 * count. In WebAssembly the pipeline uses HTTP clients; otherwise it calls the data methods
 * directly. Column fitting reads and rewrites the JSON in _initialColumnState. The first pass
 * records which columns were auto-fitted, and later passes fit only those again and restore the
 * stored widths and indexes. Reads go into _queuedCalls, and only a caller that finds
 * _isLoadingItems false drains the queue, so calls run one at a time in arrival order.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Primitives;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Core;
using System.Text.Json;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;

namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        #region Spalten-Auto-Fit

        /// <summary>
        /// Auto-fits visible columns that have no configured width, applies configured widths to
        /// the others, and then saves the resulting column layout to _initialColumnState for the
        /// next call. With onAfterRender true, the method waits 100 ms before collecting columns
        /// and again before fitting.
        /// </summary>
        private async Task FitColumnsAsync(bool onAfterRender)
        {
            // No fitting happens when it is switched off or when the view settings let the grid
            // size itself.
            if (_DisableAutoFitting || (ViewSettings?.AutoSizeGrid ?? false)) return;
            // Returns while another fitting pass is flagged as running.
            if (_isFittingColumns) return;
            if (View == null) return;

            if (onAfterRender)
                await Task.Delay(100);

            InitialColumnState? initialState = null;

            // The same camelCase options are used to read and to write _initialColumnState, so the
            // stored JSON round-trips with matching property names.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };

            if (!String.IsNullOrEmpty(_initialColumnState))
            {
                initialState = JsonSerializer.Deserialize<InitialColumnState>(_initialColumnState, options);
            }

            List<string> autofitColumns = [];

            // The loop runs backwards, so autofitColumns holds the candidates in reverse view
            // order. A column qualifies when it is visible, has a handle in GridColumns and has a
            // width of zero or less.
            for (int i = View.ColumnSettings.Count - 1; i >= 0; i--)
            {
                if (View.ColumnSettings[i].Visible)
                {
                    if (GridColumns.ContainsKey(View.ColumnSettings[i].ColumnId))
                    {
                        DataGridColumnHandle dc = GridColumns[View.ColumnSettings[i].ColumnId];

                        if (View.ColumnSettings[i].Width <= 0)
                        {
                            // On the first pass there is no stored state, so every qualifying
                            // column is fitted. Later passes fit a column only if the stored
                            // AutoFitColumns list names it. For example, a column the user gave a
                            // width between passes is left out.
                            if (initialState == null || (initialState.AutoFitColumns != null && initialState.AutoFitColumns.Contains(View.ColumnSettings[i].ColumnId)))
                            {
                                autofitColumns.Add(View.ColumnSettings[i].ColumnId);
                            }
                        }
                    }
                }
            }

            // Adding the root class column guarantees the list is not empty, so the layout block
            // below runs whenever Grid exists, even with no real candidates.
            if (!autofitColumns.Contains(RootClassIdColumnKey))
            {
                autofitColumns.Add(RootClassIdColumnKey);
            }


            if (autofitColumns.Count > 0 && Grid != null)
            {
                // The key from LockFitting is released in the finally block, so an exception
                // during fitting does not leave the lock held.
                string lockKey = LockFitting();

                try
                {
                    if (onAfterRender)
                        await Task.Delay(100);

                    // The root class column is removed again before fitting. It is never passed to
                    // AutoFitColumnsAsync or stored as auto-fitted, because its width comes from
                    // SmGridHelper.
                    autofitColumns.Remove(RootClassIdColumnKey);

                    if (autofitColumns.Count > 0)
                    {
                        await Grid.AutoFitColumnsAsync(autofitColumns);
                    }

                    // This state is read after the fit, so fitted columns carry their measured
                    // widths.
                    GridState<SeltavanItem> state = Grid.GetState();

                    List<GridColumnState> columnStates = state.ColumnStates.ToList();

                    List<string> handledColumns = new List<string>();

                    // Each view column found in the grid state is marked handled. A column with
                    // width zero or less keeps its fitted width, and a positive width is converted
                    // by CalcColumnWidth.
                    for (int i = 0; i < View.ColumnSettings.Count; i++)
                    {
                        for (int j = 0; j < columnStates.Count; j++)
                        {
                            if (columnStates[j].Id == View.ColumnSettings[i].ColumnId)
                            {
                                handledColumns.Add(columnStates[j].Id);

                                if (View.ColumnSettings[i].Width <= 0)
                                {

                                    break;
                                }
                                columnStates[j].Width = CalcColumnWidth(View.ColumnSettings[i].ColumnId, View.ColumnSettings[i].Width);
                                break;
                            }
                        }
                    }

                    // Grid columns that match no view column get fallback widths: the icon width
                    // for the root class column and "10px" for any other.
                    for (int i = 0; i < columnStates.Count; i++)
                    {
                        if (!handledColumns.Contains(columnStates[i].Id))
                        {
                            if (columnStates[i].Id == RootClassIdColumnKey)
                            {
                                columnStates[i].Width = SmGridHelper.GetClassIconWidthPx(StateProvider, _fileManagedView);
                            }
                            else
                            {
                                columnStates[i].Width = "10px";
                            }
                        }
                    }

                    // Layout stored from a previous pass is then applied over these values. A
                    // stored width wins unless the column was just fitted or the stored width is
                    // empty. The stored index is always applied, and the root class column is
                    // forced back to the icon width.
                    if (initialState != null && initialState.ColumnState != null)
                    {
                        List<GridColumnState> clStates = state.ColumnStates.ToList();

                        for (int i = 0; i < initialState.ColumnState.Count; i++)
                        {
                            for (int j = 0; j < clStates.Count; j++)
                            {
                                if (clStates[j].Id == initialState.ColumnState[i].Id)
                                {
                                    if (!autofitColumns.Contains(clStates[j].Id) && !String.IsNullOrEmpty(initialState.ColumnState[i].Width)) clStates[j].Width = initialState.ColumnState[i].Width;

                                    clStates[j].Index = initialState.ColumnState[i].Index;

                                    if (initialState.ColumnState[i].Id == RootClassIdColumnKey)
                                    {
                                        clStates[j].Width = SmGridHelper.GetClassIconWidthPx(StateProvider, _fileManagedView);
                                    }
                                }
                            }
                        }
                    }


                    // The computed state is pushed to the grid only when no grouping is active.
                    // With groups present the grid keeps its current state, but the snapshot below
                    // is still taken.
                    SetDefaultSizes(state);
                    if (state.GroupDescriptors.Count == 0)
                        await SetStateAsync(state);

                }
                finally
                {
                    UnLockFitting(lockKey);
                }
            }

            // Snapshots the grid's current column states as SmGridColumnState entries together
            // with this pass's auto-fit list. Any exception in this step is swallowed, and
            // _initialColumnState then keeps its previous value.
            try
            {
                if (Grid != null)
                {
                    List<GridColumnState> columnStates = Grid.GetState().ColumnStates.ToList();

                    List<SmGridColumnState> states = new List<SmGridColumnState>();
                    for (int i = 0; i < columnStates.Count; i++)
                    {
                        SmGridColumnState state = new SmGridColumnState
                        {
                            Index = columnStates[i].Index,
                            Width = columnStates[i].Width,
                            Visible = columnStates[i].Visible,
                            Locked = columnStates[i].Locked,
                            Id = columnStates[i].Id,
                            Field = columnStates[i].Field
                        };
                        states.Add(state);
                    }

                    // An existing deserialized state object is reused and its two lists are
                    // replaced, which keeps any other properties it was read with.
                    if (initialState == null)
                    {
                        initialState = new InitialColumnState
                        {
                            AutoFitColumns = autofitColumns,
                            ColumnState = states
                        };
                    }
                    else
                    {
                        initialState.AutoFitColumns = autofitColumns;
                        initialState.ColumnState = states;
                    }

                    _initialColumnState = JsonSerializer.Serialize<InitialColumnState>(initialState, options);
                }

            }
            catch { }
        }

        #endregion

        #region Daten-Export

        /// <summary>
        /// Export-Ladeablauf: Ladefenster öffnen, alle Zeilen holen (Fortschritt im Fenster).
        /// Liefert die Zeilen bzw. null bei Abbruch oder Fehler.
        /// </summary>
        private async Task<GridExportRows?> LoadExportRowsAsync(int total, CancellationToken cancellationToken, ExportSnapshot snapshot)
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source is published in _exportLoad while the load runs. It is cleared in
            // the finally block, which runs before the using declaration disposes the source.
            _exportLoad = cts;

            // The window is captured once, so the progress callbacks and the finally block use the
            // same instance even if _exportWindow changes during the load.
            WindowComponent? window = _exportWindow;

            try
            {
                try
                {
                    if (window is not null)
                        await window.BeginLoadAsync(total, CancelExportLoad, snapshot.LocalData is null);

                    // Each reporter forwards to the window through a null-conditional call, so
                    // without a window the progress reports are dropped. Progress<T> raises its
                    // handler on the context captured at construction.
                    Progress<int> totalProgress = new Progress<int>(value => window?.OnTotalProgress(value));
                    Progress<ExportPageDownload> transferProgress = new Progress<ExportPageDownload>(value => window?.OnTransferProgress(value));
                    Progress<ExportRowStep> rowProgress = new Progress<ExportRowStep>(value => window?.OnRowProgress(value));

                    return await FromAllRowsAsync(cts.Token, totalProgress, snapshot, total, transferProgress, rowProgress);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the caller's token or through the linked source ends the
                    // load quietly with null, without an error message.
                    return null;
                }
                catch (Exception ex)
                {
                    await ShowExportErrorAsync(ex);
                    return null;
                }
            }
            finally
            {
                _exportLoad = null;

                if (window is not null)
                {
                    // A window that was disposed during the load is tolerated when the load is
                    // closed.
                    try { await window.EndLoadAsync(); }
                    catch (ObjectDisposedException) { }
                }
            }
        }
        #endregion

        #region DataStreamProcessing

        /// <summary>
        /// Queues one read request and, if no drain loop is active, processes the queue until it is
        /// empty. Each processed call fetches one page, plus a total count when
        /// _needCountForReadEvent is set, and passes the result to UpdateGridDataAsync.
        /// </summary>
        private async Task ExecuteGetDataFlow(GridReadEventArgs args)
        {
            if (View == null) return;
            if (Grid == null) return;

            OnBeforeRead(args);

            // Every read gets its own token source, kept in _fetchCts as the latest one. A call
            // cancelled before its turn is skipped in the loop.
            CancellationTokenSource cts = new CancellationTokenSource();
            _fetchCts = cts;

            FetchDataDtsCall call = new FetchDataDtsCall
            {
                Args = args,
                Db = CurrentDb,
                View = ViewToUse,
                Cts = cts,
                Applicable = true,
                Descriptor = null
            };

            _queuedCalls.Enqueue(call);

            // A drain loop is already running and will pick up the call just queued.
            if (_isLoadingItems)
                return;

            while (true)
            {
                if (_queuedCalls.Count == 0)
                {
                    return;
                }

                // The head is peeked and then dequeued, and the dequeue result is ignored;
                // processing uses the peeked call.
                if (!_queuedCalls.TryPeek(out var dequeuedCall))
                {
                    return;
                }

                if (!_queuedCalls.TryDequeue(out _))
                {
                    return;
                }

                if (!dequeuedCall.Applicable)
                {
                    continue;
                }

                if (dequeuedCall.Cts.IsCancellationRequested)
                    continue;

                // A load window is shown in WebAssembly and for file-managed views. Otherwise it
                // is shown only for Dts or Table grids whose view does not block interaction.
                bool showLoadWindow = IsWebAssembly || (View != null && GridDefinition != null && ((View.BlockInteraction != true && (GridDefinition.DisplayType == DataGridDisplayTypes.Dts || GridDefinition.DisplayType == DataGridDisplayTypes.Table)) || IsFileManagedView));

                OnFetchDataLoadStartEventArgs fetchEventArgs = new OnFetchDataLoadStartEventArgs
                {
                    GridArgs = dequeuedCall.Args,
                    ShowLoadWindow = showLoadWindow
                };

                // Handlers of OnFetchDataLoadStart may override the load-window decision through
                // the event args.
                OnFetchDataLoadStart?.Invoke(fetchEventArgs);
                showLoadWindow = fetchEventArgs.ShowLoadWindow;
                // The loading flag is set before the first await, so reads that arrive during the
                // fetch only enqueue. The 10 ms delay yields so the re-render can happen.
                _isLoadingItems = true;
                StateHasChanged();
                await Task.Delay(10);

                if (dequeuedCall.View != null && Grid != null)
                {
                    List<SeltavanItem>? currentList = [];

                    try
                    {
                        if (showLoadWindow)
                        {
                            await AddWindow($"{Guid.NewGuid()}_GetData", false, true);

                            if (_fetchDataLoadWindow != null)
                            {
                                // The window's cancel action cancels only this call's token, which
                                // aborts both requests below.
                                await _fetchDataLoadWindow.BeginLoadAsync(null, () => dequeuedCall.Cts.Cancel());
                            }
                        }

                        FetchDataDtsRequest gridRequest = new FetchDataDtsRequest()
                        {
                            ConnectionId = Db,
                            Filter = dequeuedCall.Args.Request.Filter,
                            SelectedTables = dequeuedCall.View.SelectedTables,
                            Sorting = dequeuedCall.Args.Request.Sorting,
                            PageSize = dequeuedCall.Args.Request.PageSize,
                            Skip = dequeuedCall.Args.Request.Skip,
                            ColumnSortKeys = dequeuedCall.View.ColumnSortKeys
                        };

                        List<GridViewColumn>? sortColumns = await ResolveSortColumnsForQueryAsync(gridRequest);

                        DataEnvelope? envelopePaged;

                        // The count request drops filter, sorting and paging and asks only for a
                        // count over the selected tables. It still carries the view's
                        // RetrieveRandomEveryXthRow setting and the resolved sort columns.
                        FetchDataDtsRequest countRequest = new FetchDataDtsRequest()
                        {
                            ConnectionId = Db,
                            RetrieveRandomEveryXthRow = dequeuedCall.View.RetrieveRandomEveryXthRow,
                            Filter = null,
                            SelectedTables = dequeuedCall.View.SelectedTables,
                            Sorting = null,
                            PageSize = null,
                            Skip = null,
                            ColumnSortKeys = null,
                            OnlyCount = true,
                            SortColumns = sortColumns
                        };

                        Task<Data>? countTask = null;

                        // The count task is started before the page fetch, so both requests run
                        // concurrently. The count is awaited only after the page has arrived.
                        if (_needCountForReadEvent)
                        {
                            if (IsWebAssembly)
                            {
                                countTask = ClientBuilder
                                    .Serialize(countRequest)
                                    .SetPath(SeltavanServicePaths.FetchDataDtsPath)
                                    .GetClient()
                                    .GetAsync<Data>(null, null, dequeuedCall.Cts.Token);
                            }
                            else
                            {
                                countTask = GetDataAsync(countRequest, dequeuedCall.Cts.Token);
                            }
                        }

                        DataEnvelope fetched;

                        if (IsWebAssembly)
                        {
                            fetched = await ClientBuilder
                                .Serialize(gridRequest)
                                .SetPath(SeltavanServicePaths.FetchDataDtsPath)
                                .GetClient()
                                .GetAsync<DataEnvelope>(null, null, dequeuedCall.Cts.Token);
                        }
                        else
                        {
                            fetched = await GetDataEnvelopeAsync(gridRequest, dequeuedCall.Cts.Token);
                        }

                        // If the view was cleared during the fetch, the result is dropped. The
                        // finally block still resets the loading flag, and the loop moves on to
                        // the next call.
                        if (View == null)
                            continue;

                        // A view without selected tables takes them from ClassFilterSettings and
                        // is marked as changed.
                        if (View.SelectedTables == null || View.SelectedTables.Count == 0)
                        {
                            if (ClassFilterSettings != null)
                            {
                                View.SelectedTables = ClassFilterSettings.SelectedTables;
                                View.IsChanged = true;
                            }
                        }

                        envelopePaged = fetched;

                        Data? count = null;

                        if (countTask != null)
                            count = await countTask;

                        // Count stays null here because the separately fetched count is passed to
                        // UpdateGridDataAsync on its own.
                        GridDataWrapper wrapper = new GridDataWrapper { Data = envelopePaged?.Data, Count = null };

                        // A cancellation after the fetch throws out of this method. The finally
                        // block below still closes the window and clears _isLoadingItems, but
                        // calls still queued stay unprocessed until the next read drains them.
                        dequeuedCall.Cts.Token.ThrowIfCancellationRequested();

                        // Each column sort key adds a helper column named by its position. With
                        // two keys, {{OBYCOL_0}} and {{OBYCOL_1}} are removed, and the totals
                        // before and after the non-database sort are kept.
                        if (gridRequest.ColumnSortKeys != null && gridRequest.ColumnSortKeys.Count > 0 && wrapper.Data != null)
                        {
                            List<string> sortAlias = [];

                            for (int i = 0; i < gridRequest.ColumnSortKeys.Count; i++)
                            {
                                sortAlias.Add("{{OBYCOL_" + i + "}}");
                            }

                            wrapper.Data.RemoveColumns(sortAlias);
                            wrapper.TotalBeforeNonDbSort = envelopePaged?.Total;
                            wrapper.TotalAfterNonDbSort = envelopePaged?.TotalAfterUnpagedFilter;
                        }

                        // Rows that arrive without SeltavanItems are mapped from the anonymous data
                        // using the current view.
                        if (envelopePaged?.Data != null && envelopePaged.Data.SeltavanItems == null)
                        {
                            wrapper.Data = DatasourceAdapter.MapAnonymousToSeltavanItems(envelopePaged.Data, View);
                        }

                        if (envelopePaged != null)
                        {
                            currentList = wrapper.Data?.SeltavanItems;
                        }

                        await UpdateGridDataAsync(wrapper, dequeuedCall.Cts.Token, count);
                    }
                    finally
                    {
                        // The load window is closed and the flag reset even when the fetch throws,
                        // so the next read can start a new drain loop.
                        if (showLoadWindow && _fetchDataLoadWindow != null)
                        {
                            await _fetchDataLoadWindow.EndLoadAsync();
                        }

                        _isLoadingItems = false;
                    }
                }


                // The flag is also reset when the call had no view or the grid was gone, and each
                // processed call ends with a re-render.
                _isLoadingItems = false;
                StateHasChanged();
            }
        }
        #endregion
    }
}
