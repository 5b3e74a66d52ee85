/*
 * Restores a saved row selection in the grid, and separately hides a column picked from the grid
 * menu and queues its settings save. The public restore first tries to select the saved object on
 * the current page. If that fails it finds the row's position: through the GridRowPosition/Locate
 * endpoint for generated-view data, or by reading every row locally for ordinary data. It then
 * moves the grid to that page, waits for the resulting read, and selects the object. Grouped
 * results are passed to a group-path restore, and a cached grouped leaf is paged forward through a
 * JavaScript module. Each await is followed by checks of view names, query signature and read
 * generation, and the restore throws OperationCanceledException once a newer read or refresh has
 * superseded it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.SvgIcons;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Hides a visible, removable column, removes its stored view entry if one matches, queues
        /// the save, and then clears that field's column state.
        /// </summary>
        private async Task ApplyColumnRemovedFromGridMenuAsync(ColumnSetting column)
        {
            // A write already in progress blocks this only when no removal save is pending, so
            // further removals can pass while earlier ones are queued. Hidden columns, columns the
            // grid won't let be removed, and any rebuild in progress also end the call here.
            if ((_columnSettingsWriteInProgress && _pendingColumnRemovalSaves == 0)
                || !column.Visible || !CanRemoveColumns()
                || _rebuildsInProgress > 0)
            {
                return;
            }

            // A removal is one complete read-modify-write, so it must not be
            // partially superseded by another table-state callback.
            _columnSettingsWriteInProgress = true;
            // While this counter is above zero, the write-in-progress flag no longer blocks the
            // guard above for later removals.
            _pendingColumnRemovalSaves++;
            column.Visible = false;

            List<GridViewColumn>? gridViewColumns = _gridViewColumns;
            // The index is -1 when no stored column list exists or no stored entry matches, and
            // then nothing is removed from the list.
            int gridViewColumnIndex = gridViewColumns == null
                ? -1
                : FindStoredColumnIndex(gridViewColumns, column);
            GridViewColumn? gridViewColumn = gridViewColumnIndex < 0
                ? null
                : gridViewColumns![gridViewColumnIndex];
            if (gridViewColumn != null)
                gridViewColumns!.RemoveAt(gridViewColumnIndex);

            // The view identity and class context are passed to the queued save as locals, so the
            // save carries the values current at removal.
            string? viewName = ViewName;
            string? viewQuery = ViewQuery;
            PririDex.Common.Objects.Seltavan.Class? parentClass = ParentClass;
            PririDex.Common.Objects.Seltavan.Class? childClass = ChildClass;
            // With no initial view settings, recycled items count as not shown.
            bool showRecycled = _initialViewSettings?.ShowRecycled ?? false;
            QueueColumnRemovalSave(column,
                gridViewColumns,
                gridViewColumn,
                viewName,
                viewQuery,
                parentClass,
                childClass,
                showRecycled);
            await ClearColumnStateAsync(column.FieldName);
        }

        /// <summary>
        /// Selects a cached saved object under a grouped result, then asks the client module to
        /// page forward within the selected leaf group until the row is visible, within a bounded
        /// number of moves.
        /// </summary>
        private async Task<SavedSelectionRestoreOutcome> RestoreCachedGroupedLeafAsync(ViewSelectionObject selection,
            IReadOnlyList<LocateGridGroupPathEntry> path,
            string openingView,
            string databaseView,
            string initialSignature,
            string leafSignature,
            CancellationToken cancellationToken,
            Func<List<SeltavanItem>, Task>? onRestored = null)
        {
            RequireCurrentGroupedQuery(openingView, databaseView, initialSignature, path, cancellationToken, leafSignature);
            // The second argument is true only when a restore callback was supplied.
            SeltavanItem? savedObject = SelectCachedSavedObject(selection, onRestored != null);
            if (savedObject == null)
                return SavedSelectionRestoreOutcome.Unavailable;

            // Token and read generation are captured so each later check can detect a session
            // change or a newer grid read.
            string? tokenId = StateProvider?.GetTokenId();
            long readGeneration = SelectionReadGeneration;
            // Re-renders on the component's dispatcher before any client-side paging starts.
            await InvokeAsync(StateHasChanged);
            RequireCurrentCachedGroupedRestore(openingView, databaseView, initialSignature, leafSignature, path, tokenId, readGeneration, cancellationToken);

            // This bounds the paging loop by the current row count and page size, so a leaf that
            // never becomes visible cannot loop forever.
            int maximumPagerMoves = GetMaximumCachedLeafPagerMoves(CurrentGridData?.Count ?? 0, _pageSize);
            for (int pagerMove = 0; pagerMove < maximumPagerMoves; pagerMove++)
            {
                // The check runs both before and after the module call, because a new read can
                // land during the await.
                RequireCurrentCachedGroupedRestore(openingView, databaseView, initialSignature, leafSignature, path, tokenId, readGeneration, cancellationToken);
                string pageResult = await _groupRestoreModule.InvokeAsync<string>(
                    "advanceSelectedLeafPage",
                    cancellationToken,
                    Id,
                    GroupHeaderPageWaitMilliseconds);
                RequireCurrentCachedGroupedRestore(openingView, databaseView, initialSignature, leafSignature, path, tokenId, readGeneration, cancellationToken);

                // "visible" ends in success. "advanced" tries another move, and any other result
                // stops the restore as unavailable.
                if (pageResult == "visible")
                {
                    if (onRestored != null)
                        await onRestored(new List<SeltavanItem>(1) { savedObject });
                    return SavedSelectionRestoreOutcome.Restored;
                }

                if (pageResult != "advanced")
                    return SavedSelectionRestoreOutcome.Unavailable;
            }

            // The row did not become visible within the allowed number of pager moves.
            return SavedSelectionRestoreOutcome.Unavailable;
        }

        /// <summary>
        /// Returns Restored, NotFound or Unavailable. It throws InvalidOperationException when the
        /// grid or the accepted request is not usable, and OperationCanceledException when a newer
        /// read, refresh or cancellation supersedes the restore.
        /// </summary>
        public async Task<SavedSelectionRestoreOutcome> RestoreSelectionOutcomeAsync(ViewSelectionObject selection,
            CancellationToken cancellationToken,
            long? expectedReadGeneration = null,
            Func<List<SeltavanItem>, Task>? onRestored = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WaitForSelectionPageAsync(cancellationToken);

            // A caller holding an older read generation is cancelled rather than restored against
            // different data.
            if (expectedReadGeneration.HasValue && expectedReadGeneration.Value != SelectionReadGeneration)
            {
                throw new OperationCanceledException("A newer Grid read superseded selection restoration.", cancellationToken);
            }

            // Saved class and object ids must both be positive.
            if (_isDisposed || Grid == null || !ReadyToRumble || !_initialStateSet
                || selection.ClassId <= 0 || selection.ObjectId <= 0)
            {
                throw new InvalidOperationException("The Grid is not ready to restore a saved selection.");
            }

            // Fast path: the saved object is already on the current page.
            if (await TrySelectSavedObjectAsync(selection, onRestored))
                return SavedSelectionRestoreOutcome.Restored;

            if (_selectionReadRequest == null)
            {
                throw new InvalidOperationException("The accepted Grid request is unavailable.");
            }

            // These values are the baseline for every later ThrowIfSelectionChanged check.
            string? querySignature = _selectionQuerySignature;
            string? databaseView = DtsInfo?.ViewName;
            string openingView = ViewName;
            long initialRead = SelectionReadGeneration;
            int? targetPage;

            if (_isUsingDtsData)
            {
                if (string.IsNullOrWhiteSpace(databaseView))
                {
                    throw new InvalidOperationException("The generated Grid view is unavailable.");
                }

                // The accepted request is deserialized only to capture its group intervals, and a
                // null result is treated as malformed.
                DataSourceRequest acceptedRequest = JsonSerializer.Deserialize<DataSourceRequest>(
                    _selectionReadRequest,
                    SelectionRequestOptions)
                    ?? throw new InvalidOperationException("The accepted Grid request is malformed.");

                // The server receives the raw accepted request bytes, the search string and the
                // default object-id sort setting, so it can reproduce the grid's ordering and
                // report a page or group path.
                using var response = await StateProvider.GetHttpClient().PostAsJsonAsync(
                    "GridRowPosition/Locate",
                    new LocateGridRowRequest
                    {
                        Token = StateProvider.GetTokenId(),
                        ViewName = databaseView,
                        ClassId = selection.ClassId,
                        ObjectId = selection.ObjectId,
                        DtsRequest = _selectionReadRequest.ToArray(),
                        SearchString = _searchString,
                        DefaultSortByObjId = SmGridHelper.GetDefaultSortByObjId(StateProvider),
                        GroupIntervals = CaptureGroupIntervals(acceptedRequest)
                    },
                    StandardSerializerOptions.GetOptions(),
                    cancellationToken);

                // A non-success status throws HttpRequestException before the body is read.
                response.EnsureSuccessStatusCode();
                LocateGridRowResponse? located = await response.Content.ReadFromJsonAsync<LocateGridRowResponse>(
                    StandardSerializerOptions.GetOptions(),
                    cancellationToken);
                ThrowIfSelectionChanged(cancellationToken, openingView, databaseView, initialRead, querySignature);

                // A non-empty Reason means the position could not be computed. That is an error,
                // unlike Found being false, which returns NotFound.
                if (located == null || !string.IsNullOrEmpty(located.Reason))
                {
                    throw new InvalidOperationException("The saved row position could not be determined.");
                }

                if (!located.Found)
                    return SavedSelectionRestoreOutcome.NotFound;

                // A non-empty group path sends the restore through grouped restoration, keyed by a
                // signature built from the request and that path.
                if (located.GroupPath is { Count: > 0 })
                {
                    string? groupedRestoreSignature = GetGroupedRestoreSignature(_selectionReadRequest, located.GroupPath);
                    if (groupedRestoreSignature == null)
                    {
                        throw new InvalidOperationException("The accepted grouped Grid request is unavailable.");
                    }
                    return await RestoreGroupedSelectionAsync(
                        selection,
                        located.GroupPath,
                        openingView,
                        databaseView,
                        groupedRestoreSignature,
                        cancellationToken,
                        onRestored);
                }

                // The pattern `is not > 0` rejects both null and non-positive pages.
                if (located.Page is not > 0)
                {
                    throw new InvalidOperationException("The saved row position did not provide a page.");
                }

                targetPage = located.Page;
            }
            else
            {
                if (GridDataEx == null)
                {
                    throw new InvalidOperationException("The ordinary Grid data is unavailable.");
                }

                var originalRequest = JsonSerializer.Deserialize<DataSourceRequest>(_selectionReadRequest, SelectionRequestOptions);
                // Only ungrouped requests can be positioned here, and a null deserialization also
                // lands in this throw.
                if (originalRequest is not { Groups: null or { Count: 0 } })
                {
                    throw new InvalidOperationException("The ordinary Grid result cannot currently be positioned.");
                }

                // allRows is the same object as originalRequest, so the page size is saved before
                // it is overwritten.
                DataSourceRequest allRows = originalRequest;
                int previousPageSize = allRows.PageSize;
                allRows.Page = 1;
                allRows.PageSize = int.MaxValue;
                // Page 1 with int.MaxValue page size returns every row in the accepted filter and
                // sort order.
                var allRowsResult = await GridDataEx.ToDataSourceResultAsync(allRows);
                ThrowIfSelectionChanged(cancellationToken, openingView, databaseView, initialRead, querySignature);

                var ordinaryRows = allRowsResult.Data as IEnumerable<SeltavanItem>;
                // When Data is not a sequence of SeltavanItem the index falls back to -1, and the
                // result is NotFound.
                int matchIndex = ordinaryRows?.ToList().FindIndex(item => item.GetClassId() == selection.ClassId
                    && item.GetObjectId() == selection.ObjectId) ?? -1;
                if (matchIndex < 0)
                    return SavedSelectionRestoreOutcome.NotFound;

                // Example: index 57 with page size 20 gives 57 / 20 = 2, plus 1, so page 3. A page
                // size of 0 goes to page 1.
                targetPage = previousPageSize > 0 ? matchIndex / previousPageSize + 1 : 1;
            }

            ThrowIfSelectionChanged(cancellationToken, openingView, databaseView, initialRead, querySignature);
            // On the target page already, selection is retried without another read.
            if (targetPage == _currentPage)
                return await TrySelectSavedObjectAsync(selection, onRestored)
                    ? SavedSelectionRestoreOutcome.Restored
                    : SavedSelectionRestoreOutcome.Unavailable;

            // A non-null completion means another settings refresh read is pending, so this
            // restore yields to it.
            if (Volatile.Read(in _settingsRefreshReadCompletion) != null)
                throw new OperationCanceledException(
                    "A Grid settings refresh superseded saved selection restoration.",
                    cancellationToken);
            // RunContinuationsAsynchronously keeps the completer from running this method's
            // continuation inline.
            TaskCompletionSource<bool> restoreReadCompletion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Increment(ref _settingsRefreshReadGeneration);
            // The completion is published only if the slot is still empty. Losing that race to
            // another refresh cancels this restore.
            if (Interlocked.CompareExchange(ref _settingsRefreshReadCompletion,
                    restoreReadCompletion,
                    null) != null)
            {
                throw new OperationCanceledException(
                    "A Grid settings refresh superseded saved selection restoration.",
                    cancellationToken);
            }
            try
            {
                // Changing the page in the grid state triggers the read that this method then
                // waits for.
                GridState<SeltavanItem> selectionState = Grid.GetState();
                selectionState.Page = targetPage;
                await SetStateAsync(selectionState);
                // An elapsed 30 seconds throws TimeoutException, and the token throws
                // OperationCanceledException.
                await restoreReadCompletion.Task.WaitAsync(
                    TimeSpan.FromSeconds(30),
                    cancellationToken);
                // After the read, the view, query and landed page must still match what was
                // located. Otherwise the selection would be applied to different data.
                if (_isDisposed || cancellationToken.IsCancellationRequested
                    || ViewName != openingView
                    || DtsInfo?.ViewName != databaseView
                    || _selectionQuerySignature != querySignature
                    || _currentPage != targetPage)
                {
                    throw new OperationCanceledException("A newer Grid query superseded saved selection restoration.", cancellationToken);
                }
                bool secondReadRestored = await TrySelectSavedObjectAsync(selection, onRestored);
                return secondReadRestored
                    ? SavedSelectionRestoreOutcome.Restored
                    : SavedSelectionRestoreOutcome.Unavailable;
            }
            finally
            {
                // The slot is cleared only if it still holds this restore's completion, so a newer
                // refresh's completion stays in place.
                Interlocked.CompareExchange(ref _settingsRefreshReadCompletion,
                    null,
                    restoreReadCompletion);
            }
        }
    }
}
