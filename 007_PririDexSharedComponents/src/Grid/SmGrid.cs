/*
 * Builds the export output and restores a saved row selection inside a grouped grid, as part of
 * the SmGrid component. For export, CreateExportOrderComparer and BuildExportRequest turn the live
 * grid state into an ordering and an all-rows request. FetchExportPageAsync then reads one page at
 * a time, either from local data or from the server, and CreateExportCell picks a formatter for
 * each column. For grouped restore, RestoreGroupedSelectionAsync drives a JavaScript module that
 * expands the saved group path one segment at a time. RestoreCachedGroupedLeafAsync then pages
 * through the leaf until the saved object appears among the loaded rows. Between steps, signature
 * and read-generation checks throw OperationCanceledException once the query, view, session or
 * component no longer matches.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PririDex.Common;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using PririDex.Common.FilterAndGroups;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PririDex.Common.Logging;
using Sentry;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.SvgIcons;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Globalization;
using System.Web;
using Schichtplaner.Controls;
using QRCoder;
using GridState = PririDex.Common.FilterAndGroups.GridState;

namespace PririDex.SharedComponents.Grid;

public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    private Func<PririDex.Common.Objects.SeltavanItem, ExportRowPosition, string> CreateExportCell(ColumnSetting column, CultureInfo culture, GridSortDirection rowOrderSort)
    {
        // Captured once so every returned formatter closes over the same field name. The checks
        // run in order: DateTime columns first, then the row-order columns, then number formats,
        // and finally plain text.
        var fieldName = column.FieldName;

        if (column.ColumnType == typeof(DateTime))
        {
            // The format key is lower-cased before matching, so the special keys match regardless
            // of case. Any other format, or a null format, leaves special null and falls back to
            // the ordinary date formatter.
            Func<DateTime?, string> special = column.DateTimeFormat?.ToLowerInvariant() switch
            {
                "{0:kw}" => dt => FormatKw(dt, false),
                "{0:dayfrom}" => FormatDayFrom,
                "{0:dayto}" => FormatDayTo,
                "{0:fälligkeit}" => GetFaelligkeitString,
                _ => null
            };

            if (special == null)
            {
                return (item, _) => SmGridCellFormat.FormatDateCell(item, fieldName, column.DateTimeFormat, culture);
            }

            // The special formatters read the field that GetColumnSettingsByColumnId resolves for
            // this column id, not column.FieldName. If that lookup yields no field, or the stored
            // value is not a DateTime, the cell is empty.
            var specialField = GetColumnSettingsByColumnId(column.ColumnId)?.FieldName;

            return (item, _) =>
            {
                return specialField is not null &&
                       item.TryGetValue(specialField, out var raw) &&
                       raw is DateTime dt
                    ? special(dt)
                    : string.Empty;
            };
        }

        if (column.ColumnName is "GO_ROWORDER" or "CN_ROWORDER")
        {
            // The page-index lookup and the page count are both taken from CurrentGridData when
            // the formatter is created, not when each row is formatted. Later changes to the grid
            // data are therefore not seen.
            var pageIndexOf = GridExportMaterializer.CreatePageIndexLookup(CurrentGridData);
            var pageCount = CurrentGridData!.Count;

            return (item, position) => GetRowOrderText(item, position, rowOrderSort, pageIndexOf, pageCount);
        }

        if (!string.IsNullOrEmpty(column.NumberFormat))
        {
            return (item, _) => SmGridHelper.FormatNumberCell(item, column);
        }

        return (item, _) => SmGridCellFormat.FormatPlainCell(item, fieldName, culture);
    }

    private static string GetRowOrderText(
        PririDex.Common.Objects.SeltavanItem item,
        ExportRowPosition position,
        GridSortDirection rowOrderSort,
        Func<PririDex.Common.Objects.SeltavanItem, int> pageIndexOf,
        int pageCount)
    {
        // Unsorted row order, or a position that covers all rows, passes -1 instead of looking the
        // item up in the current page.
        var sortedPageIndex = rowOrderSort == GridSortDirection.None || position.IsAllRows
            ? -1
            : pageIndexOf(item);

        return GridExportMaterializer.GetRowOrderText(
            rowOrderSort,
            sortedPageIndex,
            pageCount,
            position);
    }

    private IComparer<SeltavanItem> CreateExportOrderComparer()
    {
        var gridState = Grid!.GetState();
        // Group descriptors come before sort descriptors, so grouping decides the order first and
        // sorts only break ties within a group. Each entry pairs a member with true for ascending.
        var orderedFields = gridState.GroupDescriptors
            .Select(group => (group.Member, group.SortDirection == ListSortDirection.Ascending))
            .Concat(gridState.SortDescriptors
                .Select(sort => (sort.Member, sort.SortDirection == ListSortDirection.Ascending)));
        var decimalDotFields = new Dictionary<string, bool>();

        // Only string columns that carry a number format get an entry here. TryAdd keeps the first
        // setting when two columns share a field name.
        foreach (var column in View?.ColumnSettings ?? new List<ColumnSetting>())
        {
            if (column.ColumnType == typeof(string) && !string.IsNullOrEmpty(column.NumberFormat))
            {
                decimalDotFields.TryAdd(column.FieldName, column.NumberFormatDotDecimal);
            }
        }

        // Natural sort stays on unless ViewSettings explicitly sets it to false. A null
        // ViewSettings or a null flag both count as enabled.
        return GridExportMaterializer.CreateOrderComparer(
            orderedFields,
            GridPropertyTypes,
            ViewSettings?.NaturalSort != false,
            decimalDotFields);
    }

    private DataSourceRequest BuildExportRequest(int page, int pageSize)
    {
        // Export needs live grid state. A missing Grid, or a null state, throws instead of
        // exporting an empty request.
        var state = Grid?.GetState() ?? throw new InvalidOperationException("The grid is not ready to export.");
        var request = GridExportMaterializer.BuildAllRowsRequest(
            GridExportMaterializer.GetQueryFilters(state.FilterDescriptors, state.SearchFilter),
            state.GroupDescriptors,
            state.SortDescriptors,
            page,
            pageSize);

        // The request is adjusted after it is built: filter values are typed against
        // GridPropertyTypes, null group filters are normalized, and then the request is cleaned
        // up.
        PririDex.Infrastructure.Data.Helper.PrepareFilterTypes(request.Filters, GridPropertyTypes);
        SmGridGroupHeaderHelper.NormalizeNullGroupFilters(request.Filters);
        CleanUpRequest(request);
        return request;
    }

    private async Task<(IReadOnlyList<SeltavanItem> Rows, int Total)> FetchExportPageAsync(
        ExportSnapshot snapshot,
        int page,
        int pageSize,
        CancellationToken cancellationToken,
        IProgress<ExportPageDownload> download = null,
        IProgress<ExportRowStep> rowStep = null)
    {
        // Each page works on a clone of the snapshot request, so the page number and size set here
        // never change the shared snapshot.
        var dtsRequest = GridExportMaterializer.ClonePage(snapshot.Request, page, pageSize);

        // Local data is paged in memory with the same request, and Total comes from that in-memory
        // result. The server branch below is skipped entirely.
        if (snapshot.LocalData != null)
        {
            var result = await ((IEnumerable<SeltavanItem>)snapshot.LocalData).ToDataSourceResultAsync(dtsRequest);
            var localRows = result.Data as IEnumerable<SeltavanItem>;
            var localList = localRows?.ToList() ?? [];
            await PrepareExportRowsAsync(localList, cancellationToken);
            return (localList, result.Total);
        }

        var data = await SmGridHelper.FetchDataDts(new FetchDataDtsCall
        {
            HttpClient = snapshot.HttpClient,
            Token = snapshot.Token,
            DtsInfo = snapshot.DtsInfo,
            DtsRequest = dtsRequest,
            SumColumns = [],
            CancelToken = cancellationToken,
            IsGrouped = false,
            ViewQueryResponse = snapshot.ViewQuery,
            SearchString = snapshot.SearchString,
            Request = snapshot.DtsRequest?.Clone(),
            DownloadProgress = download is null ? null : step => download.Report(new ExportPageDownload(step, pageSize))
        });

        if (data is null)
        {
            throw new InvalidOperationException("The server returned no data for the export.");
        }

        if (!string.IsNullOrWhiteSpace(data.ErrorMessage))
        {
            throw new InvalidOperationException(data.ErrorMessage);
        }

        var envelope = data.DataEnvelope
                       ?? throw new InvalidOperationException("The server returned no data envelope for the export.");
        // A missing total count is treated as zero. That zero then lets a null page pass the check
        // below as an empty result.
        var total = envelope.TotalItemCount ?? 0;
        var rows = new List<SeltavanItem>();

        // zero records may legitimately accompany an empty or cleared dataset;
        // otherwise a null page is server-side data-loss evidence and must abort
        if (envelope.CurrentPageData == null && total > 0)
        {
            throw new InvalidOperationException($"The server returned no rows for page {page} of the export.");
        }

        if (envelope.CurrentPageData != null)
        {
            var payload = envelope.CurrentPageData;
            Action<int, int> rowsRead = rowStep is null
                ? null
                : (done, count) => rowStep.Report(new ExportRowStep(ExportRowWork.Decode, done, count));

            // StateProvider is read once before Task.Run, so the background work uses that
            // instance.
            var stateProvider = StateProvider;
            // Decoding the payload and converting it to items runs through Task.Run, and
            // row-decode progress is reported from inside that work. An empty decode result gives
            // null, which leaves rows as the empty list.
            var objectRows = await Task.Run(() =>
            {
                var single = Converter.DeserializeSingeObjectData(Encoding.UTF8.GetString(payload), rowsRead);

                if (single.Count <= 0)
                {
                    return null;
                }

                return DataConverter.ConvertToObjectItem(stateProvider, (List<object>)single[0].Data, cancellationToken);
            }, cancellationToken);

            if (objectRows is not null)
            {
                rows = objectRows;
                await PrepareExportRowsAsync(rows, cancellationToken);
            }
        }

        return (rows, total);
    }

    private async Task PrepareExportRowsAsync(List<SeltavanItem> rows, CancellationToken cancellationToken)
    {
        // Without a DialogClass the rows are returned unchanged and no classes are loaded.
        if (string.IsNullOrEmpty(DialogClass))
        {
            return;
        }

        var classManager = StateProvider.GetClassManager();
        var loadedClasses = new HashSet<int>();
        foreach (var item in rows)
        {
            item.DialogClass = DialogClass;
            var classId = item.GetClassId();
            // HashSet.Add returns false for a class id that was already seen, so each distinct
            // class is loaded at most once per page. For example, ids 5, 5, 7 cause two loads.
            // Cancellation is checked only before a load.
            if (classManager is not null && loadedClasses.Add(classId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await classManager.GetClassAsync(classId);
            }
        }
    }

    private IReadOnlyDictionary<string, object> GetGroupPathAttributes(string member, object value)
    {
        // Exposes one group path value on rendered markup as data attributes. The value first goes
        // through GetPathIdentityValue and LocateGridGroupPathValue.Create.
        var path = LocateGridGroupPathValue.Create(member, SmGridGroupHeaderHelper.GetPathIdentityValue(value));

        return new Dictionary<string, object>
        {
            ["data-sm-group-member"] = path.Member,
            ["data-sm-group-type"] = path.ValueType,
            ["data-sm-group-value"] = path.Value
        };
    }

    private IReadOnlyDictionary<string, string> CaptureGroupIntervals(DataSourceRequest request)
    {
        // Keys ignore case. A group member with no matching grid column is still recorded, with a
        // null interval.
        var intervals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (request.Groups == null || request.Groups.Count <= 0)
        {
            return intervals;
        }

        foreach (var group in request.Groups)
        {
            var column = _gridViewColumns?.FirstOrDefault(item =>
                string.Equals(item.FieldName, group.Member, StringComparison.OrdinalIgnoreCase));
            intervals[group.Member] = column?.GroupInterval;
        }

        return intervals;
    }

    private async Task<SavedSelectionRestoreOutcome> RestoreGroupedSelectionAsync(
        ViewSelectionObject selection,
        IReadOnlyList<LocateGridGroupPathEntry> path,
        string openingView,
        string databaseView,
        string initialSignature,
        CancellationToken cancellationToken,
        Func<List<SeltavanItem>, Task> onRestored)
    {
        // Restoring needs a non-empty path and a stored read request to compare against.
        if (path.Count == 0 || _selectionReadRequest == null)
        {
            throw new InvalidOperationException("The grouped Grid path is unavailable.");
        }

        var groupedRequest = JsonSerializer.Deserialize<DataSourceRequest>(
            _selectionReadRequest,
            SelectionRequestOptions);
        // The stored request must have exactly one group per path entry, and every entry needs a
        // member, a value type and a non-null value.
        if (groupedRequest?.Groups == null ||
            groupedRequest.Groups.Count != path.Count ||
            path.Any(item => string.IsNullOrWhiteSpace(item.Member) ||
                             string.IsNullOrWhiteSpace(item.ValueType) ||
                             item.Value == null))
        {
            throw new InvalidOperationException("The grouped Grid path is malformed.");
        }

        // The members must also match in order and with exact case. For example, groups [A, B]
        // against path [B, A] is rejected.
        for (var index = 0; index < path.Count; index++)
        {
            if (!string.Equals(groupedRequest.Groups[index].Member, path[index].Member, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The grouped Grid path no longer matches the accepted request.");
            }
        }

        // The validated request is serialized once. The leaf signature it yields identifies the
        // final read that later checks must keep matching.
        var frozenRequest = JsonSerializer.SerializeToUtf8Bytes(groupedRequest, SelectionRequestOptions);
        var leafSignature = GetGroupedLeafReadSignature(frozenRequest, path);
        if (leafSignature == null)
        {
            throw new InvalidOperationException("The grouped Grid leaf identity is unavailable.");
        }

        // The JavaScript module is imported on first use and then reused through
        // _groupRestoreModule.
        _groupRestoreModule ??= await Js.InvokeAsync<IJSObjectReference>(
            "import",
            cancellationToken,
            "./_content/PririDex.SharedComponents/smGridGroupRestore.js");
        // This budget is shared by all segments, not reset for each one. The post-decrement check
        // allows exactly 8 header page moves: 8, 7 … 1 pass, and the ninth attempt sees 0 and
        // gives up.
        var maximumVirtualHeaderPageMoves = 8;

        // Each segment may perform at most one state-changing click before awaiting
        // a read. Later segments are resolved only after that exact generation is
        // distinguishable; missing repeated success signals never cause a retry click.
        for (var pathIndex = 0; pathIndex < path.Count; pathIndex++)
        {
            RequireCurrentGroupedQuery(
                openingView,
                databaseView,
                initialSignature,
                path,
                cancellationToken);
            // The read generation is recorded before the click, so the wait below can tell that a
            // new read has actually arrived.
            var readBeforeExpand = SelectionReadGeneration;

            // Expand only from rendered group-header markup. Do not compose, store,
            // or match a whole server grouping path; native headers stay within this
            // instance, and the row fetch below is the only path truth boundary.
            var expansionOutcome = await _groupRestoreModule.InvokeAsync<string>(
                "expandPathSegment",
                cancellationToken,
                Id,
                path,
                pathIndex);
            cancellationToken.ThrowIfCancellationRequested();
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(SmGrid));
            }

            // "requested" means a click caused a new read. After waiting for it, the query is
            // checked against the leaf signature as well, because the expanded query may now only
            // match that way.
            if (expansionOutcome == "requested")
            {
                await WaitForNewSelectionPageAsync(readBeforeExpand, cancellationToken);
                RequireCurrentGroupedQuery(
                    openingView,
                    databaseView,
                    initialSignature,
                    path,
                    cancellationToken,
                    leafSignature);
                continue;
            }
            // An "expanded" outcome simply moves on to the next segment. Any other outcome means
            // the header was not found on the visible header page.
            if (expansionOutcome != "expanded")
            {
                if (maximumVirtualHeaderPageMoves-- <= 0)
                {
                    return SavedSelectionRestoreOutcome.Unavailable;
                }

                var readBeforePagerMove = SelectionReadGeneration;
                var pagerOutcome = await _groupRestoreModule.InvokeAsync<string>(
                    "advanceGroupHeaderPage",
                    cancellationToken,
                    Id,
                    GroupHeaderPageWaitMilliseconds);
                cancellationToken.ThrowIfCancellationRequested();
                if (pagerOutcome != "advanced")
                {
                    return SavedSelectionRestoreOutcome.Unavailable;
                }

                // A read during the pager move means the data changed under the move, and that is
                // treated as failure rather than retried.
                if (SelectionReadGeneration != readBeforePagerMove)
                {
                    return SavedSelectionRestoreOutcome.Unavailable;
                }
                // Undoing the loop increment retries the same segment on the newly shown header
                // page.
                pathIndex--;
                continue;
            }
        }

        // A final check runs after every segment, before any row is selected.
        RequireCurrentGroupedQuery(
            openingView,
            databaseView,
            initialSignature,
            path,
            cancellationToken,
            leafSignature);

        return await RestoreCachedGroupedLeafAsync(
            selection,
            openingView,
            databaseView,
            initialSignature,
            leafSignature,
            path,
            cancellationToken,
            onRestored);
    }

    private async Task<SavedSelectionRestoreOutcome> RestoreCachedGroupedLeafAsync(
        ViewSelectionObject selection,
        string openingView,
        string databaseView,
        string initialSignature,
        string leafSignature,
        IReadOnlyList<LocateGridGroupPathEntry> path,
        CancellationToken cancellationToken,
        Func<List<SeltavanItem>, Task> onRestored)
    {
        // The token and read generation are recorded here. Every later check requires them to stay
        // unchanged, so any new read or session change ends the restore.
        var restoreToken = StateProvider?.GetTokenId();
        var restoreReadGeneration = SelectionReadGeneration;
        // The grid's page size (forced onto every read) bounds the pager moves.
        var pageSize = _pageSize;

        // Use only the rows already materialized at the accepted grouped leaf.
        // Repeated native virtual move/wait pairs may only surface target markup;
        // stale retained markup, page exhaustion, pending work, or an unset flag
        // is non-success and no virtual pixel coordinate is ever accepted.
        for (var moveIndex = 0; moveIndex <= GetMaximumCachedLeafPagerMoves(CurrentGridData?.Count ?? 0, pageSize); moveIndex++)
        {
            RequireCurrentCachedGroupedRestore(
                openingView,
                databaseView,
                initialSignature,
                leafSignature,
                path,
                restoreToken,
                restoreReadGeneration,
                cancellationToken);

            // Only rows already in CurrentGridData are searched. Owner notification is suppressed
            // for this selection.
            var selected = SelectCachedSavedObject(selection, suppressOwnerNotification: true);
            if (selected is not null)
            {
                await _groupRestoreModule.InvokeVoidAsync(
                    "markGroupedRowSelected",
                    cancellationToken,
                    Id,
                    selection.ClassId,
                    selection.ObjectId);
                cancellationToken.ThrowIfCancellationRequested();
                // The state is re-checked after each awaited step, because the JavaScript call and
                // the callback can both yield while a newer query starts.
                RequireCurrentCachedGroupedRestore(
                    openingView,
                    databaseView,
                    initialSignature,
                    leafSignature,
                    path,
                    restoreToken,
                    restoreReadGeneration,
                    cancellationToken);

                if (onRestored is not null)
                {
                    await onRestored(new List<SeltavanItem> { selected });
                    RequireCurrentCachedGroupedRestore(
                        openingView,
                        databaseView,
                        initialSignature,
                        leafSignature,
                        path,
                        restoreToken,
                        restoreReadGeneration,
                        cancellationToken);
                }

                return new SavedSelectionRestoreOutcome(selected, true);
            }

            var readBeforeCachedLeafPagerMove = SelectionReadGeneration;
            var cachedLeafPagerOutcome = await _groupRestoreModule.InvokeAsync<string>(
                "advanceGroupedLeafPage",
                cancellationToken,
                Id,
                path,
                GroupHeaderPageWaitMilliseconds);
            cancellationToken.ThrowIfCancellationRequested();
            // Anything other than "advanced", or a read that happened during the move, ends the
            // restore as unavailable.
            if (cachedLeafPagerOutcome != "advanced")
            {
                return SavedSelectionRestoreOutcome.Unavailable;
            }

            if (SelectionReadGeneration != readBeforeCachedLeafPagerMove)
            {
                return SavedSelectionRestoreOutcome.Unavailable;
            }
        }

        return SavedSelectionRestoreOutcome.Unavailable;
    }

    private SeltavanItem SelectCachedSavedObject(ViewSelectionObject selection, bool suppressOwnerNotification)
    {
        var saved = CurrentGridData?.FirstOrDefault(item =>
            item.GetClassId() == selection.ClassId && item.GetObjectId() == selection.ObjectId);
        if (saved is null)
        {
            return null;
        }

        // The suppression flag is true only while SelectedItems is assigned. The finally block
        // resets it even if the setter throws.
        _suppressSavedSelectionNotification = suppressOwnerNotification;
        try
        {
            SelectedItems = [saved];
        }
        finally
        {
            _suppressSavedSelectionNotification = false;
        }

        return saved;
    }

    private void RequireCurrentCachedGroupedRestore(
        string openingView,
        string databaseView,
        string initialSignature,
        string leafSignature,
        IReadOnlyList<LocateGridGroupPathEntry> path,
        string token,
        long readGeneration,
        CancellationToken cancellationToken)
    {
        RequireCurrentGroupedQuery(
            openingView,
            databaseView,
            initialSignature,
            path,
            cancellationToken,
            leafSignature);
        // This adds two checks to the grouped-query check: no read may have happened since the
        // recorded generation, and the session token must be unchanged under an ordinal
        // comparison.
        if (SelectionReadGeneration != readGeneration ||
            !string.Equals(token, StateProvider?.GetTokenId(), StringComparison.Ordinal))
        {
            throw new OperationCanceledException(
                "The authenticated Grid session changed during grouped saved selection restoration.", cancellationToken);
        }
    }

    private static int GetMaximumCachedLeafPagerMoves(int materializedRows, int pageSize)
    {
        // With no rows or no valid page size, only the fixed allowance of 8 moves remains.
        if (materializedRows <= 0 || pageSize <= 0)
        {
            return 8;
        }

        return (materializedRows - 1) / pageSize + 1 + 8;
    }

    private string GetGroupedLeafReadSignature(byte[] requestBytes, IReadOnlyList<LocateGridGroupPathEntry> path)
    {
        // Unparseable or non-object JSON gives null, which the caller treats as an unavailable
        // leaf identity.
        if (requestBytes == null || JsonNode.Parse(requestBytes) is not JsonObject request)
        {
            return null;
        }

        // Page, groups, group paging and the path's expansion filters are removed or reset. What
        // remains identifies the flat leaf read regardless of which page or expansion produced it.
        // The search string is appended after "|".
        request["page"] = 1;
        request.Remove("groups");
        request.Remove("groupPaging");
        RemovePathExpansionFilters(request["filters"] as JsonArray, path);
        return request.ToJsonString() + "|" + _searchString;
    }

    private void RequireCurrentGroupedQuery(
        string openingView,
        string databaseView,
        string initialSignature,
        IReadOnlyList<LocateGridGroupPathEntry> path,
        CancellationToken cancellationToken,
        string leafSignature = null)
    {
        // Both signatures are recomputed from the latest read request and compared with the ones
        // captured at the start.
        var groupedSignature = GetGroupedRestoreSignature(_selectionReadRequest, path);
        var currentLeafSignature = leafSignature == null
            ? null
            : GetGroupedLeafReadSignature(_selectionReadRequest, path);
        var refreshedSamePath = groupedSignature == initialSignature;
        // The query is accepted if it matches the original grouped request, or if it matches the
        // leaf read. In the second case the grid's group descriptors must still equal the path
        // exactly.
        var advancedSamePath = leafSignature != null && currentLeafSignature == leafSignature;
        if (cancellationToken.IsCancellationRequested ||
            _isDisposed ||
            Grid is null ||
            ViewName != openingView ||
            DtsInfo?.ViewName != databaseView ||
            !MatchesGroupedQueryIdentity(
                groupedSignature,
                initialSignature,
                currentLeafSignature,
                leafSignature) ||
            (!refreshedSamePath && advancedSamePath && !CurrentGridOwnsGroupedPath(path)))
        {
            throw new OperationCanceledException(
                "A newer Grid query superseded grouped saved selection restoration.", cancellationToken);
        }
    }

    private bool CurrentGridOwnsGroupedPath(
        IReadOnlyList<LocateGridGroupPathEntry> path)
    {
        return MatchesGroupedDescriptorPath(Grid?.GetState()?.GroupDescriptors, path);
    }

    private static bool MatchesGroupedDescriptorPath(
        IEnumerable<GroupDescriptor> descriptors,
        IReadOnlyList<LocateGridGroupPathEntry> path)
    {
        if (descriptors == null)
        {
            return false;
        }

        // Descriptors and path must match member for member, and the final MoveNext makes sure no
        // extra descriptor is left. For example, descriptors [A, B, C] against path [A, B] fail.
        using var descriptor = descriptors.GetEnumerator();
        for (var index = 0; index < path.Count; index++)
        {
            if (!descriptor.MoveNext() ||
                !string.Equals(descriptor.Current.Member, path[index].Member, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return !descriptor.MoveNext();
    }

    private static bool MatchesGroupedQueryIdentity(
        string groupedSignature,
        string initialSignature,
        string currentLeafSignature,
        string leafSignature)
    {
        return groupedSignature == initialSignature ||
               (leafSignature != null && currentLeafSignature == leafSignature);
    }

    private string GetGroupedRestoreSignature(byte[] requestBytes, IReadOnlyList<LocateGridGroupPathEntry> path)
    {
        if (requestBytes == null || JsonNode.Parse(requestBytes) is not JsonObject request)
        {
            return null;
        }

        // Only the page and the path's expansion filters are neutralized, so the grouping itself
        // stays part of this signature.
        request["page"] = 1;
        RemovePathExpansionFilters(request["filters"] as JsonArray, path);
        return request.ToJsonString() + "|" + _searchString;
    }

    private static void RemovePathExpansionFilters(JsonArray filters, IReadOnlyList<LocateGridGroupPathEntry> path)
    {
        if (filters == null)
        {
            return;
        }

        // Walking backwards lets RemoveAt drop an entry without shifting entries not yet visited.
        // Composite filters are searched recursively through their filterDescriptors arrays.
        for (var index = filters.Count - 1; index >= 0; index--)
        {
            if (filters[index] is JsonObject filter && IsPathExpansionFilter(filter, path))
            {
                filters.RemoveAt(index);
                continue;
            }

            if (filters[index] is JsonObject container)
            {
                RemovePathExpansionFilters(container["filterDescriptors"] as JsonArray, path);
            }
        }
    }
}
