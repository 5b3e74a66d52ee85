/*
 * Decides whether the grid reads rows through the server-side DTS path or from locally held grid
 * data, and turns grid rows into export data for clipboard copy and printing. An export starts in
 * ExportToClipboard, which calls CollectExportRowsAsync. That method measures the selection and
 * the page, may fetch a one-row page to learn the true total, and asks whether all rows are
 * wanted. It then builds rows through LoadAllRowsWithProgressAsync, FromSelectionAsync or
 * FromSelection, all of which share BuildExportColumns and GridExportMaterializer. A running
 * export is tied to the grid's filter and search context: DetectExportContextChange compares
 * fingerprints and, on a change, bumps ExportContextVersion, cancels _exportLoad and raises
 * ExportContextChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Controls;
using PririDex.Common.Objects;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Common.Models.Views;
using PririDex.Common.Services;
using PririDex.Common.Grid;
using PririDex.Common.Dialog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Telerik.Blazor;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using PririDex.Common.FilterAndGroups;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;

namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        private string? _exportQueryStamp;
        /// <summary>
        /// Shared cancellation source for a running export page load; CancelExportLoad cancels it
        /// whenever the export context changes.
        /// </summary>
        private CancellationTokenSource? _exportLoad;

        private int _rebuildsInProgress;
        private bool _disableGridRead;
        private DataEnvelope? _lastResult;
        /// <summary>
        /// Fingerprint of the filters and search from the previous DetectExportContextChange call;
        /// null until the first call, so that call records a baseline and raises nothing.
        /// </summary>
        private string? _exportContextFingerprint;
        /// <summary>
        /// Cached result of the DtsMode grid parameter; filled once by ResolveGridDataModeAsync and
        /// reused on later calls.
        /// </summary>
        private bool? _configuredDtsMode;
        private bool _disableAutoFitOnRead;
        private bool _firstTimeRead;
        private bool _invalidView;
        private bool _skipOnGridRead;
        private CancellationTokenSource? _readCts;
        private TaskCompletionSource<bool>? _settingsRefreshReadCompletion;
        private long _settingsRefreshReadGeneration;
        private bool _columnSettingsWriteInProgress;
        private string? _searchString;
        private IJSObjectReference? _groupRestoreModule;
        private bool _suppressSavedSelectionNotification;
        private byte[]? _selectionReadRequest;
        private string? _selectionQuerySignature;
        private long _selectionReadGeneration;
        private bool _selectionPageAccepted;

        private bool _isShowingObject;
        private string? _droppedRow;
        private bool _settingsRowTurnHeld;
        private string? _savedGridSettingsSnapshot;
        private bool? _showSwitchButton;
        private Guid? _cellFocusGridKey;

        private const string ClassIdGroupMember = "CLASS_ID";
        private const int MaximumGroupHeaderPageMoves = 8;
        private const int GroupHeaderPageWaitMilliseconds = 2000;
        private IJSObjectReference? _moduleTask;
        private SafeErrorBoundary? _errorBoundaryRef;
        private bool _ShowColumnMenu;
        private bool _isFittingColumns;
        private List<GridViewColumn>? _gridViewColumns;
        private bool _hasContextMenu;
        private TelerikContextMenu<ContextMenuItem>? _ctxMenu;
        private int _ctxLockVersion;
        private bool _classRightsUpdateSubscribed;
        private bool? _contextMenuBuiltForTrash;
        private const string GridClass = "autofitter-columns ";
        /// <summary>
        /// True when rows come through the DTS request path; export snapshots then hold request
        /// state instead of copies of local rows.
        /// </summary>
        private bool _isUsingDtsData;
        private IJSObjectReference? _javaTask;
        private string? _initialColumnState;
        private ExportWindow? _exportWindow;
        private bool _fileManagedView;
        private bool _hasSumColumns;
        private int _currentClassId;
        private int _currentObjectId;
        private bool _showLoadingIndicator;
        private bool _initialStateSet;
        private GetViewQueryResponse? _viewQueryResponse;
        private GridUniversalSearchBox? _gridUniversalSearchBox;
        private string? _partialRefresh;
        private bool _refreshOnlyCurrentData;
        /// <summary>
        /// Server-reported row total when known; GetExportSelectionInfo falls back to the page row
        /// count when this is null.
        /// </summary>
        private int? _totalItemsCount;
        private int? _currentPage;
        private ViewCacheEntry? _viewCache;
        private (string, string)? _lastSelectedCell;
        private bool SortSet;
        private IJSObjectReference? _module;
        private IJSObjectReference? _dropZoneInstance;
        private string? _boundDropZoneElementId;
        private string? _boundInputFileElementId;
        private bool _isDisposed;
        private bool _disableOpenView;
        private ElementReference? dropZoneElement;
        private InputFile? inputFile;
        private GridUpdateEventArgs? _pendingUpdate;
        private string? _objectToSelect;
        private int _pendingColumnRemovalSaves;
        internal const string RootClassIdColumnKey = "root-ClassId";
        private ViewDialogViewIdentity? _dtsSettingsIdentity;
        private LinkViewDirection _linkDirection;
        private ViewSettingsObject? _initialViewSettings;

        /// <summary>
        /// Sets _isUsingDtsData for the given view. The configured parameter wins when it is on.
        /// Otherwise the server is asked for runtime options, and DTS is used only for a registered
        /// view with natural sort enabled. Caches are dropped only when the mode actually changes.
        /// </summary>
        private async Task ResolveGridDataModeAsync(ViewDialogViewIdentity? identity, CancellationToken cancellationToken)
        {
            // Offline with a cached view, the current mode is kept because the server cannot be
            // asked.
            if (StateProvider.IsOnline == false && _viewCache is not null)
            {
                return;
            }

            // Any value starting with T or t counts as on, and a missing parameter defaults to
            // "TRUE". Because of ??=, a value read once is kept for this component's lifetime.
            _configuredDtsMode ??= SmGridHelper.GetGridParameterValue(StateProvider, "DtsMode", "TRUE")
                .StartsWith("T", StringComparison.OrdinalIgnoreCase);
            var useDts = _configuredDtsMode.Value;

            // The server is asked only when the configuration turns DTS off and a view identity is
            // available; with a null identity the mode stays off.
            if (!useDts && identity is not null)
            {
                var httpClient = StateProvider.GetHttpClient();
                var request = new GridRuntimeOptionsRequest
                {
                    Token = StateProvider.GetTokenId(),
                    View = identity
                };
                // The key of the child view, if any, so the server can resolve options for that
                // runtime view; null when there is no child view.
                request.RuntimeGridViewKey = ChildView?.GetKeyName();

                using (var response = await httpClient.PostAsJsonAsync(
                           "GridRuntimeOptions/Load",
                           request,
                           StandardSerializerOptions.GetOptions(),
                           cancellationToken))
                {
                    // A non-success status throws here, so the mode and caches stay unchanged on a
                    // failed lookup.
                    response.EnsureSuccessStatusCode();
                    var options = await response.Content.ReadFromJsonAsync<GridRuntimeOptionsResponse>(
                                      StandardSerializerOptions.GetOptions(),
                                      cancellationToken)
                                  ?? throw new InvalidOperationException("The Grid runtime options response is missing.");
                    useDts = options.IsRegisteredView && options.NaturalSortEnabled;
                }
            }

            // Checked after the request so a cancelled resolution never switches the mode or
            // clears caches.
            cancellationToken.ThrowIfCancellationRequested();
            // Same mode as before: cached view, DtsInfo and grid data stay valid and are kept.
            if (_isUsingDtsData == useDts)
            {
                return;
            }

            // Switching modes clears every cache filled under the old mode, so data loaded one way
            // is never shown or exported as the other.
            _isUsingDtsData = useDts;
            _viewCache = null;
            DtsInfo = null;
            GridDataEx = null;
        }

        /// <summary>
        /// Exports relevant data to clipboard in TSV format with "copy-friendly" semantics:
        /// - One entry per final row (respecting group/foot aggregates).
        /// - Each cell contains exactly the same content and formatting as on screen.
        /// </summary>
        public async Task ExportToClipboard(CancellationToken cancellationToken = default)
        {
            // Linked to the caller's token, so caller cancellation stops collection, formatting
            // and the clipboard write.
            using var collection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            void OnContextChanged() => CancelExportLoad();

            // Subscribed for the whole export so a filter or search change mid-export cancels the
            // shared page load; the finally block always unsubscribes.
            ExportContextChanged += OnContextChanged;
            try
            {
                GridExportRows? export;

                try
                {
                    export = await CollectExportRowsAsync(collection.Token);
                    // Null covers a missing grid or view, a dismissed prompt, an aborted load and
                    // an empty result; each of these has already been handled, so nothing more is
                    // shown.
                    if (export is null)
                    {
                        return;
                    }

                    var tsv = GridExportMaterializer.ToTsv(export.Value.Captions, export.Value.Rows, collection.Token);
                    // Checked after TSV formatting so an export cancelled during formatting never
                    // reaches the clipboard.
                    collection.Token.ThrowIfCancellationRequested();
                    await ClipboardService.WriteTextAsync(tsv);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any failure other than cancellation is reported in a message box;
                    // cancellation ends the export silently.
                    await ShowExportErrorAsync(ex);
                }
            }
            finally
            {
                ExportContextChanged -= OnContextChanged;
            }
        }

        /// <summary>
        /// True only with at least one group descriptor; a null grid or state gives a null
        /// comparison, which is false.
        /// </summary>
        private bool IsExportGrouped() =>
            Grid?.GetState()?.GroupDescriptors?.Count > 0;
        /// <summary>
        /// Returns two parallel arrays, one caption and one cell formatter per exported column, in
        /// the grid's current on-screen order. Each formatter is bound to the current culture and
        /// to the given row-order sort.
        /// </summary>
        private (string[] Captions,
         Func<SeltavanItem, ExportRowPosition, string>[] Cells) BuildExportColumns(GridSortDirection rowOrderSort)
        {
            if (View == null)
            {
                throw new InvalidOperationException("The grid has no view to export.");
            }

            var culture = CultureInfo.CurrentCulture;
            var order = GridExportMaterializer.SelectColumns(View.ColumnSettings, _gridViewColumns);
            var gridState = Grid?.GetState();
            if (gridState is not null)
            {
                // Reorders the chosen columns by each grid column state's field and index, so a
                // column the user dragged to the front is exported first.
                order = GridExportMaterializer.OrderByGridState(
                    order,
                    gridState.ColumnStates
                        .Select(columnState => (columnState.Field, columnState.Index)));
            }

            return (order.Select(column => column.DisplayColumnName).ToArray(),
                    order.Select(column => CreateExportCell(column, culture, rowOrderSort)).ToArray());
        }

        internal GridExportSelectionInfo GetExportSelectionInfo()
        {
            var grouped = IsExportGrouped();
            // When grouped, the page row ids are left empty and the grouped case is flagged
            // instead; ungrouped, every row of the current page is identified.
            var pageRowIds = grouped
                ? new List<string>()
                : CurrentGridData.Select(GridExportMaterializer.GetRowIdentity).ToList();
            var selectedRowIds = SelectedItems.Select(GridExportMaterializer.GetRowIdentity).ToList();
            // The total falls back to the page count, for example 25 when the server total is
            // unknown and the page shows 25 rows.
            return new GridExportSelectionInfo(selectedRowIds, pageRowIds, _totalItemsCount ?? pageRowIds.Count, grouped);
        }

        /// <summary>
        /// Builds export rows from in-memory data only. Without a selection it exports the whole
        /// current page; otherwise it orders the selected items against the current data and
        /// grouping with the export comparer.
        /// </summary>
        internal GridExportRows FromSelection(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (captions, cells) = BuildExportColumns(_rowOrderSort);
            var ownSelection = SelectedItems.ToList();
            var exportItems = ownSelection.Count == 0
                ? CurrentGridData.ToList()
                : GridExportMaterializer.OrderSelectedItems(
                    ownSelection,
                    CurrentGridData,
                    IsExportGrouped(),
                    CreateExportOrderComparer());
            var rows = new List<string[]>();
            var keys = new List<string>();
            var rowIds = new List<string>();
            cancellationToken.ThrowIfCancellationRequested();

            // Fills rows, keys and rowIds together; row ids are returned only when AppendRows
            // reports composed rows, otherwise null.
            var composed = GridExportMaterializer.AppendRows(
                exportItems,
                cells,
                rows,
                keys,
                exportItems.Count,
                false,
                cancellationToken,
                onFormatted: null,
                rowIds);
            return new GridExportRows(captions, rows.ToArray(), keys.ToArray(), composed ? rowIds.ToArray() : null);
        }

        /// <summary>
        /// A grouped selection with object ids is re-read through an export snapshot so rows come
        /// back in server order. Every other case uses FromSelection on in-memory data.
        /// </summary>
        internal async Task<GridExportRows> FromSelectionAsync(CancellationToken cancellationToken)
        {
            var selected = SelectedItems.ToList();
            var objectIds = IsExportGrouped()
                ? GridExportMaterializer.GetSelectionObjectIds(selected)
                : null;
            if (objectIds is null)
            {
                return FromSelection(cancellationToken);
            }

            var (captions, cells) = BuildExportColumns(_rowOrderSort);
            var inMemoryOrder = CreateExportOrderComparer();
            // In DTS mode no local rows are passed, so the snapshot asks the server for exactly
            // these object ids; in local mode the selected items themselves become the snapshot
            // rows.
            var snapshot = await CaptureExportSnapshotAsync(
                objectIds,
                _isUsingDtsData ? null : selected);
            // Page 1 with int.MaxValue as page size asks for every matching row in a single page.
            var (page, _) = await FetchExportPageAsync(
                snapshot,
                1,
                int.MaxValue,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var selectedByRow = new Dictionary<string, SeltavanItem>(StringComparer.Ordinal);
            foreach (var item in selected)
            {
                // TryAdd keeps the first item per row identity, so a duplicate selection entry is
                // exported once.
                selectedByRow.TryAdd(GridExportMaterializer.GetRowIdentity(item), item);
            }
            var selectedRows = GridExportMaterializer.KeepSelected(page, selectedByRow.Values);
            // When every selected row came back, the fetched order is kept but mapped back to the
            // user's own item objects. Otherwise it falls back to in-memory ordering as a grouped
            // list, with no page data to match against.
            var exportRows = selectedRows.Count == selectedByRow.Count
                ? selectedRows
                    .Select(row => selectedByRow[GridExportMaterializer.GetRowIdentity(row)])
                    .ToList()
                : GridExportMaterializer.OrderSelectedItems(selected, Array.Empty<SeltavanItem>(), true, inMemoryOrder);

            var rows = new List<string[]>();
            var keys = new List<string>();
            var rowIds = new List<string>();
            var composed = GridExportMaterializer.AppendRows(
                exportRows,
                cells,
                rows,
                keys,
                exportRows.Count,
                false,
                cancellationToken,
                onFormatted: null,
                rowIds);
            return new GridExportRows(captions, rows.ToArray(), keys.ToArray(), composed ? rowIds.ToArray() : null);
        }

        /// <summary>
        /// Exports every row of the snapshot's query page by page. LoadAllPagesAsync drives the
        /// fetch callback and feeds each loaded page to AppendRows; download, row-format and page
        /// progress are reported through the optional progress sinks.
        /// </summary>
        internal async Task<GridExportRows> FromAllRowsAsync(CancellationToken cancellationToken,
                                                             IProgress<int>? progress = null,
                                                             ExportSnapshot? snapshot = null,
                                                             int? expectedTotal = null,
                                                             IProgress<ExportPageDownload>? download = null,
                                                             IProgress<ExportRowStep>? rowStep = null)
        {
            // Without a caller snapshot the current grid state is captured here, so the columns
            // and the query both reflect this moment.
            snapshot ??= await CaptureExportSnapshotAsync();

            var (captions, cells) = BuildExportColumns(snapshot.RowOrderSort);
            var rows = new List<string[]>();
            var keys = new List<string>();
            var rowIds = new List<string>();
            var composed = false;
            var exportCount = 0;

            await GridExportMaterializer.LoadAllPagesAsync(
                async (int page, int pageSize, CancellationToken loadToken) =>
                {
                    var (items, total) = await FetchExportPageAsync(snapshot, page, pageSize, loadToken, download, rowStep);
                    if (page == 1)
                    {
                        // Only the first page's total is stored; it serves as the expected row
                        // count for later pages.
                        exportCount = total;
                    }

                    return (items, total);
                },
                page => composed |= GridExportMaterializer.AppendRows(
                    page,
                    cells,
                    rows,
                    keys,
                    Math.Max(exportCount, rows.Count + page.Count),
                    true,
                    cancellationToken,
                    rowStep is null
                        ? null
                        : formatted => rowStep.Report(new ExportRowStep(
                            ExportRowWork.Format,
                            formatted,
                            page.Count)),
                    rowIds),
                snapshot.SingleRequest,
                progress,
                cancellationToken,
                expectedTotal);
            cancellationToken.ThrowIfCancellationRequested();

            return new GridExportRows(captions, rows.ToArray(), keys.ToArray(), composed ? rowIds.ToArray() : null);
        }

        /// <summary>
        /// Freezes everything later page fetches need, so export paging keeps using one query even
        /// if the grid changes meanwhile.
        /// </summary>
        internal async Task<ExportSnapshot> CaptureExportSnapshotAsync(
            IReadOnlyList<int>? objectIds = null,
            List<SeltavanItem>? localRows = null)
        {
            // Base request of page 1 with 50000 rows; FetchExportPageAsync is given its own page
            // and size for each call.
            var request = BuildExportRequest(1, 50000);
            var defaultSortByObjId = SmGridHelper.GetDefaultSortByObjId(StateProvider);
            var hasSubQueries = (ViewSubQuery is { Count: > 0 }) ||
                                _viewQueryResponse?.SubQueryXml is { Count: > 0 };
            // Local data is always read in one request; in DTS mode the materializer decides,
            // based on default object-id sorting, the request and whether subqueries exist.
            var singleRequest = !_isUsingDtsData ||
                                GridExportMaterializer.NeedsSingleRequest(defaultSortByObjId, request, hasSubQueries);
            List<SeltavanItem>? local = null;
            FetchDataDtsRequest? dts = null;
            DtsInfo? dtsInfo = null;
            GetViewQueryResponse? viewQuery = null;
            string? searchString = null;
            HttpClient? httpClient = null;
            string? token = null;
            GridSortDirection rowOrderSort = _rowOrderSort;

            if (!_isUsingDtsData || DtsInfo is null)
            {
                // Local snapshot: the given rows, or a list copy of GridDataEx; throws when no
                // grid data has been loaded.
                local = localRows ?? (GridDataEx ?? throw new InvalidOperationException("The Grid data is unavailable.")).ToList();
            }
            else
            {
                // DTS snapshot: DtsInfo and the view query are cloned, and the search, client and
                // token are taken now, so later changes to the grid do not alter pages still to be
                // fetched.
                dtsInfo = DtsInfo.Clone();
                viewQuery = _viewQueryResponse?.Clone();
                searchString = _searchString;
                httpClient = StateProvider.GetHttpClient();
                token = StateProvider.GetTokenId();
                dts = new FetchDataDtsRequest
                {
                    ObjectIds = objectIds?.ToList(),
                    GridViewColumns = await SmGridHelper.CreateServerRequestColumnsAsync(StateProvider, _gridViewColumns),
                    DefaultSortByObjId = defaultSortByObjId
                };
            }

            return new ExportSnapshot(
                request,
                singleRequest,
                local,
                dts,
                dtsInfo,
                viewQuery,
                searchString,
                httpClient,
                token,
                rowOrderSort);
        }

        /// <summary>
        /// Raised by RaiseExportContextChanged when filters or search change; exports subscribe to
        /// it to stop their loads.
        /// </summary>
        internal event Action? ExportContextChanged;
        /// <summary>
        /// Incremented on every context change, so a caller can compare versions to spot a change
        /// since it started.
        /// </summary>
        internal int ExportContextVersion { get; private set; }

        /// <summary>
        /// Returns the rows to export, or null when there is nothing to export or the user
        /// cancelled. It shows a notice when the result has no rows.
        /// </summary>
        internal async Task<GridExportRows?> CollectExportRowsAsync(CancellationToken cancellationToken)
        {
            if (Grid is null || View is null)
            {
                return null;
            }

            var info = GetExportSelectionInfo();
            ExportSnapshot? snapshot = null;
            var total = info.TotalCount;
            // A grouped grid with no selection cannot count its rows from the page, so the server
            // total is needed.
            var groupedWithoutSelection = info.IsGrouped && info.SelectedRowIds.Count == 0;
            // In local mode, an ungrouped grid with both a selection and page rows also fetches a
            // fresh total before deciding whether to prompt.
            var dtsCountNeeded = !_isUsingDtsData
                                 && !info.IsGrouped
                                 && info.SelectedRowIds.Count > 0
                                 && info.PageRowIds.Count > 0;
            if (groupedWithoutSelection || dtsCountNeeded)
            {
                snapshot = await CaptureExportSnapshotAsync();
                (_, var captured) = await FetchExportPageAsync(snapshot, 1, 1, cancellationToken);
                total = captured;
            }
            var askAllRows = GridExportMaterializer.ShouldPromptForAllPages(
                info.SelectedRowIds,
                info.PageRowIds,
                total);
            GridExportRows export;
            // Grouped without a selection, the prompt is always shown, even when the materializer
            // would not ask.
            if (askAllRows || groupedWithoutSelection)
            {
                var pageRows = info.IsGrouped ? CurrentGridData.Count : info.PageRowIds.Count;
                snapshot ??= await CaptureExportSnapshotAsync();
                // Yes loads all rows with progress, No exports the selection or current page, and
                // any other answer aborts the export.
                var answer = await AskForPrintRowsInTotal(total, pageRows, cancellationToken);
                if (answer == DialogResult.Yes)
                {
                    var loaded = await LoadAllRowsWithProgressAsync(total, snapshot, cancellationToken);
                    // Null means the all-rows load was cancelled or did not finish, so nothing is
                    // exported.
                    if (loaded is null)
                    {
                        return null;
                    }
                    export = loaded.Value;
                }
                else if (answer == DialogResult.No)
                {
                    export = await FromSelectionAsync(cancellationToken);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                export = await FromSelectionAsync(cancellationToken);
            }

            // An empty export is reported to the user and returns null, so callers never receive
            // zero rows.
            if (export.Rows.Length == 0)
            {
                await StateProvider.NotifyAsync(this, "Keine Zeilen zum Drucken.");
                return null;
            }

            cancellationToken.ThrowIfCancellationRequested();
            return export;
        }

        // Cancels the export load
        private void CancelExportLoad()
        {
            // Cancel can throw ObjectDisposedException once the source has been disposed; that
            // case is ignored because there is nothing left to stop.
            try { _exportLoad?.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Compares the current filters and search against the last export context fingerprint.
        /// </summary>
        private void DetectExportContextChange()
        {
            // Builds a fingerprint from the grid's filter descriptors, its search filter and the
            // universal search string.
            var state = Grid?.GetState();
            var fingerprint = GridExportMaterializer.DescribeContext(
                GridExportMaterializer.GetQueryFilters(state?.FilterDescriptors, state?.SearchFilter),
                _searchString);
            // Ordinal comparison, and only when a previous fingerprint exists, so the very first
            // call never counts as a change.
            var changed = _exportContextFingerprint is { } previous
                          && !string.Equals(previous, fingerprint, StringComparison.Ordinal);
            _exportContextFingerprint = fingerprint;
            if (changed)
            {
                RaiseExportContextChanged();
            }
        }

        private void RaiseExportContextChanged()
        {
            // The version is bumped before cancelling and notifying, so handlers already see the
            // new version.
            ExportContextVersion++;
            CancelExportLoad();
            ExportContextChanged?.Invoke();
        }

        // Shows progress in the export window, if any.

        internal Task ShowReportProgressAsync(string text, double? percent, Action cancel) =>
            _exportWindow?.ShowReportProgressAsync(text, percent, cancel) ?? Task.CompletedTask;

        // Ends export progress; harmless when export started without the window.

        internal Task EndReportProgressAsync() =>
            _exportWindow?.EndReportAsync() ?? Task.CompletedTask;

        internal async Task ShowExportErrorAsync(Exception exception)
        {
            // The error is shown only when the registered handler is an SmMessageBox; with any
            // other handler nothing is displayed.
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox handler)
            {
                await handler.ShowMessageBoxAsync(
                    exception.Message,
                    MessageType.Error,
                    MessageBoxButtons.OK);
            }
        }
    }
}
