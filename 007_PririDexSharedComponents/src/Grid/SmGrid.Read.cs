/*
 * Answers one Telerik grid read request and decides which run's results may reach the grid. A swap
 * of _readCts cancels any older read still running. The settings-refresh generation, captured at
 * entry, is checked again after every await through IsCurrentRead, so a stale read stops before
 * touching args or selection. Rows come either from the DTS server path (SmGridHelper.FetchDataDts
 * or a cached view result) or from the in-memory GridDataEx source. Every exit reports to
 * EndSelectionRead through CompleteRead. Every run past the guards releases _rebindLatch in the
 * finally block, which may schedule one more read.
 */
using System.Collections;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor.Extensions;
using QRCoder;
using PririDex.Common;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Settings;
using PririDex.Common.Grid;
using PririDex.Common.Requests;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Api;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Icons;
using System.Timers;
using HttpClient = System.Net.Http.HttpClient;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.SvgIcons;
using PririDex.Common.DisplaySettings;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Klasse, welche die Telerik Komponente mit eigenen Werten konfiguriert und diese Werte initialisiert.
    /// </summary>
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The two guard exits run before the try/finally, so they release _rebindLatch themselves;
        /// every later exit relies on the finally block.
        /// </summary>
        private async Task ReadAsyncCore(GridReadEventArgs args)
        {
            // Both generations are taken before any await, so a settings refresh that starts
            // during this read makes the run stale.
            var selectionReadGeneration = BeginSelectionRead();
            var readGeneration = Interlocked.Read(ref _settingsRefreshReadGeneration);

            // A grid that is not ready gets an empty page, and the read is reported as not
            // accepted.
            if (!ReadyToRumble)
            {
                CompleteRead(false, new InvalidOperationException("Grid read was not ready."));
                _rebindLatch.Release();
                args.Data = EmptyItems;
                args.Total = 0;
                return;
            }

            // do not read until initial state is set
            if (!_initialStateSet || _skipOnGridRead)
            {
                CompleteRead(false, new InvalidOperationException("Grid read was skipped before row data was accepted."));
                _rebindLatch.Release();
                // A skipped read keeps showing the last rows instead of blanking the grid; Total
                // is then the local row count, not a server total.
                if (_lastResult != null)
                {
                    args.Data = CurrentGridData;
                    args.Total = CurrentGridData.Count;
                }
                else
                {
                    args.Data = EmptyItems;
                    args.Total = 0;
                }
                return;
            }
            // Existing Data is kept, but Total stays 0 until a result is applied, so an early exit
            // later shows no row total.
            args.Data ??= EmptyItems;
            args.Total = 0;
            _currentPage = args.Request.Page;

            DetectExportContextChange();

            // The exchange puts the new source in place before the old one is cancelled, so the
            // older read's IsCurrentRead fails right away. If that read's finally already disposed
            // the source, the exception is ignored.
            var newCts = new CancellationTokenSource();
            var token = newCts.Token;
            var readCts = Interlocked.Exchange(ref _readCts, newCts);
            try
            {
                if (readCts != null)
                {
                    try
                    {
                        _firstTimeLoadingData = false;
                        await readCts.CancelAsync();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            finally
            {
                readCts?.Dispose();
            }

            // Declared outside the try so the notification at the end can pass the same call
            // object to OnDataChanged listeners.
            FetchDataDtsCall request = null;

            try
            {
                // With reads disabled the read is reported as rejected, but the current run still
                // rebinds the last result so the grid keeps its rows.
                if (_disableGridRead)
                {
                    CompleteRead(false, new InvalidOperationException("Grid row refresh was disabled."));
                    if (IsCurrentRead())
                        await SetGridData(_lastResult, args, null);
                    return;
                }

                // A null filter list is replaced by an empty one only for this call; the request
                // itself is left unchanged.
                PririDex.Infrastructure.Data.Helper.PrepareFilterTypes(args.Request?.Filters ?? new List<IFilterDescriptor>(), GridPropertyTypes);
                SmGridGroupHeaderHelper.NormalizeNullGroupFilters(args.Request?.Filters);

                if (_isUsingDtsData && DtsInfo != null)
                {
                    // Clearing GridDataEx keeps the in-memory source out of play while server data
                    // is bound.
                    GridDataEx = null;

                    var grouped = false;
                    if (Grid != null)
                    {
                        var state = Grid.GetState();
                        grouped = state?.GroupDescriptors?.Count > 0;
                    }

                    // Data from a cached view is always treated as ungrouped.
                    if (_viewCache != null)
                        grouped = false;

                    args.Request.PageSize = _pageSize;

                    // Each request group takes the column type of the first view column whose
                    // FieldName equals its member; groups with no match keep their type.
                    if (grouped && View != null)
                    {
                        foreach (var cd in args.Request.Groups)
                        {
                            foreach (var columnSetting in View.ColumnSettings)
                            {
                                if (columnSetting.FieldName == cd.Member)
                                {
                                    cd.MemberType = columnSetting.ColumnType;
                                    break;
                                }
                            }
                        }
                    }

                    // The sum table is filled only while empty. Every view column with SumColumn
                    // "1" gets a zero entry, and _hasSumColumns is set.
                    if (_sumDictionary is { Count: 0 } && _gridViewColumns != null)
                    {
                        foreach (var gvc in _gridViewColumns)
                        {
                            if (!string.IsNullOrEmpty(gvc.SumColumn) &&
                                gvc.SumColumn == "1" && !_sumDictionary.ContainsKey(gvc))
                            {
                                _sumDictionary.Add(gvc, 0);
                                _hasSumColumns = true;
                            }
                        }
                    }

                    CleanUpRequest(args.Request);

                    CaptureSelectionReadRequest(args.Request);

                    var hasGroups = args.Request.Groups.Count > 0;
                    // True only when the request's first group has the same member as the grid
                    // state's first group descriptor (ordinal compare). For example, both "Status"
                    // gives true; a request with no groups gives false.
                    var isRefreshSingleRow = hasGroups
                                 && string.Equals(
                                     args.Request.Groups[0].Member,
                                     Grid?.GetState()?.GroupDescriptors?.FirstOrDefault()?.Member,
                                     StringComparison.Ordinal);

                    List<int> objIds = null;

                    var lastResult = _lastResult;

                    // A one-shot flag, cleared before use. The last page is decoded from UTF-8 to
                    // read the object ids of the rows shown, so the server refetches just those
                    // rows. If nothing decodes, the previous result is dropped and a normal fetch
                    // follows.
                    if (_refreshOnlyCurrentData)
                    {
                        _refreshOnlyCurrentData = false;

                        if (lastResult is { CurrentPageData: not null })
                        {
                            var objData =
                                Converter.DeserializeSingeObjectData(
                                    Encoding.UTF8.GetString(lastResult.CurrentPageData));
                            if (objData.Count > 0)
                            {
                                var seltavanObjects =
                                    DataConverter.ConvertToObjectItem(StateProvider, objData[0].Data, CancellationToken.None);
                                if (seltavanObjects.Count > 0)
                                {
                                    objIds = new List<int>();
                                    foreach (var o in seltavanObjects)
                                        objIds.Add(o.GetObjectId());
                                }
                                else
                                {
                                    lastResult = null;
                                }
                            }
                            else
                            {
                                lastResult = null;
                            }
                        }
                    }
                    else
                    {
                        lastResult = null;
                    }

                    // Without object ids there is no previous page to merge, so SetGridData
                    // receives null as the prior result.
                    if (objIds == null || objIds.Count == 0)
                        lastResult = null;

                    request = new FetchDataDtsCall()
                    {
                        Request = new FetchDataDtsRequest()
                        {
                            ObjectIds = objIds,
                            GridViewColumns = await SmGridHelper.CreateServerRequestColumnsAsync(StateProvider, _gridViewColumns),
                            DefaultSortByObjId = SmGridHelper.GetDefaultSortByObjId(StateProvider),
                        },
                        HttpClient = StateProvider.GetHttpClient(),
                        Token = StateProvider.GetTokenId(),
                        DtsInfo = DtsInfo,
                        DtsRequest = args.Request,
                        SumColumns = GetSumColumns(!grouped || hasGroups),
                        CancelToken = token,
                        IsGrouped = grouped,
                        ViewQueryResponse = _viewQueryResponse,
                        SearchString = _searchString
                    };

                    Data resultData = null;

                    // A cached view result is used without a server call. A result that is not a
                    // Data object leaves resultData null, and the read is rejected below.
                    if (_viewCache is { DataResult: not null })
                    {
                        resultData = _viewCache.DataResult as Data;
                    }
                    else
                    {
                        resultData =
                            await SmGridHelper.FetchDataDts(request);
                    }

                    // Checked after the await: a newer read, a cancel or a settings refresh makes
                    // this result stale, and it is dropped.
                    if (!IsCurrentRead())
                        return;

                    if (resultData != null)
                    {
                        // _lastResult is replaced before the error check, so a response with an
                        // error message still becomes the last result.
                        _lastResult = resultData.DataEnvelope;

                        // The error is shown only when the message box handler is an SmMessageBox;
                        // the read is still rejected below in either case.
                        if (!string.IsNullOrWhiteSpace(resultData.ErrorMessage)
                            && StateProvider.GetMessageBoxHandler() is SmMessageBox messageBoxHandler)
                        {
                            await messageBoxHandler.ShowMessageBoxAsync(
                                message: resultData.ErrorMessage,
                                msgType: MessageType.Error);
                        }

                        // Footer sums are applied when the grid is ungrouped or for a single-row
                        // refresh; the second argument is true only in the grouped single-row
                        // case.
                        if (!grouped || isRefreshSingleRow)
                            ApplyFooterSums(resultData, grouped && isRefreshSingleRow);
                    }

                    if (resultData == null)
                    {
                        CompleteRead(false, new InvalidOperationException("Grid row refresh returned no data."));
                        return;
                    }

                    // On an error, SetGridData is not called, so args keep the earlier Data with
                    // Total 0.
                    if (!string.IsNullOrWhiteSpace(resultData.ErrorMessage))
                    {
                        // Problem is handled, don't show it to telerik as point==data
                        CompleteRead(false, new InvalidOperationException("Grid row refresh returned an error."));
                        return;
                    }

                    if (IsCurrentRead())
                    {
                        // Precedence reads as isRefreshSingleRow || (!hasGroups && !grouped);
                        // group sums survive only ordinary grouped reads.
                        if (isRefreshSingleRow || !hasGroups && !grouped)
                        {
                            _groupSums.Clear();
                        }

                        await SetGridData(_lastResult, args, lastResult);
                        // The read counts as accepted only when SetGridData left page data in
                        // args.
                        CompleteRead(args.Data != null,
                            args.Data == null ? new InvalidOperationException("Grid row refresh did not provide page data.") : null);
                    }

                    if (IsCurrentRead())
                    {
                        // A one-shot suppression: one read skips auto-fit, and every later read
                        // fits columns again for the current view name.
                        if (_disableAutoFitOnRead)
                        {
                            _disableAutoFitOnRead = false;
                        }
                        else
                        {
                            AutoFitFlag = true;
                            FirstAutoFit = true;
                            await DoAutoFit(setColumns: true, viewName: View?.ViewName ??
                                                                       string.Empty);
                        }
                    }
                    _firstTimeLoadingData = false;
                    lastResult = null;
                    resultData = null;
                }
                else
                {
                    // In-memory path: the Telerik ToDataSourceResultAsync extension pages, sorts,
                    // filters and groups GridDataEx by the request.
                    if (!IsCurrentRead())
                        return;

                    CaptureSelectionReadRequest(args.Request);
                    DataSourceResult result = await GridDataEx.ToDataSourceResultAsync(args.Request);

                    if (!IsCurrentRead())
                        return;

                    AutoFitFlag = true;
                    // A result that is not a sequence of SeltavanItem becomes an empty list, so
                    // CurrentGridData is never null here.
                    CurrentGridData = (result.Data as IEnumerable<SeltavanItem>)?.ToList() ?? new List<SeltavanItem>();

                    // Each row gets the grid's DialogClass before it is bound.
                    foreach (var item in CurrentGridData)
                    {
                        item.DialogClass = this.DialogClass;
                    }

                    if (IsCurrentRead())
                    {
                        // Grouped results hold group objects, which the grid renders itself.
                        args.Data = args.Request.Groups?.Count > 0 ? result.Data : CurrentGridData;
                        args.Total = result.Total;
                        args.AggregateResults = result.AggregateResults;
                        CompleteRead(args.Data != null,
                            args.Data == null ? new InvalidOperationException("Grid row refresh did not provide page data.") : null);
                    }
                    _firstTimeLoadingData = false;

                }

                // The map is redrawn from the rows of the current read only.
                if (IsCurrentRead() && GeoControl != null && CurrentGridData != null)
                {
                    await GeoControl.RenderPoints(CurrentGridData);
                }

                // Runs once, after the first current read. Column state is saved when auto-fitting
                // is off or the grid sits in a link list. OnFirstRead handlers may take over
                // selection; otherwise a desktop grid outside a link list selects its first row.
                if (IsCurrentRead() && !_firstTimeRead)
                {
                    _firstTimeRead = true;
                    _firstTimeLoadingData = false;

                    if (_DisableAutoFitting || IsUsedInLinkList)
                    {
                        SaveInitialColumnStateAsync();
                    }

                    var firstReadArgs = new OnFirstReadEventArgs()
                    {
                        Grid = this,
                        ItemsRead = CurrentGridData
                    };

                    if (OnFirstRead.HasDelegate)
                        await OnFirstRead.InvokeAsync(firstReadArgs);

                    if (!firstReadArgs.SelectionHandled && !IsUsedInLinkList && StateProvider is
                        { DeviceMode: DeviceClass.desktop } && CurrentGridData != null && CurrentGridData.Any())
                    {
                        SelectedItems = new SingleItemCollection<SeltavanItem>(CurrentGridData.First());
                    }
                }

                // Select saved item after first render
                if (IsCurrentRead() && _selectItemAfterRender > -1 && CurrentGridData != null)
                {
                    _firstTimeLoadingData = false;
                    // The saved id is copied and the field reset to -1 before the search, so it is
                    // used once even when no row matches.
                    var targetId = _selectItemAfterRender;
                    _selectItemAfterRender = -1;
                    var item = CurrentGridData.FirstOrDefault(i => i.GetObjectId() == targetId);
                    if (item != null)
                    {
                        SelectedItems = new SingleItemCollection<SeltavanItem>(item);
                    }
                }

                // Notify OnDataChanged after data bind
                if (IsCurrentRead() && OnDataChanged.HasDelegate)
                {
                    // The call given to listeners drops this read's token, which the next read
                    // would cancel.
                    if (request != null)
                        request.CancelToken = CancellationToken.None;
                    await OnDataChanged.InvokeAsync(new OnDataChangedEventArgs()
                    {
                        DataCall = request,
                        Grid = this
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and every other failure are absorbed here and reported to the
                // selection tracking as a rejected read.
                CompleteRead(false, new InvalidOperationException("Grid row refresh was cancelled."));
            }
            catch
            {
                CompleteRead(false, new InvalidOperationException("Grid row refresh failed."));
            }
            finally
            {
                // The source is disposed only while it is still this read's; otherwise a newer
                // read owns it.
                if (ReferenceEquals(_readCts, newCts))
                {
                    _readCts?.Dispose();
                    _readCts = null;
                }
                // A rebind queued while this read ran starts a fresh ReadAsync with empty
                // arguments on the component's dispatcher; its task is not awaited.
                var hasQueuedRebind = _rebindLatch.ReleaseAndTakeQueued();
                // The one-shot auto-fit suppression is cleared whatever the outcome.
                _disableAutoFitOnRead = false;
                UpdateInfoText();

                if (hasQueuedRebind)
                    _ = InvokeAsync(() => ReadAsync(new GridReadEventArgs()));
            }

            // A run is current only while its token is not cancelled, its source is still the
            // shared _readCts and no settings refresh has changed the generation.
            bool IsCurrentRead()
            {
                return !token.IsCancellationRequested
                       && ReferenceEquals(_readCts, newCts)
                       && Interlocked.Read(ref _settingsRefreshReadGeneration) == readGeneration;
            }

            // Ties every outcome to the selection generation captured at entry, so
            // EndSelectionRead can match it to this read.
            void CompleteRead(bool accepted, Exception error)
            {
                EndSelectionRead(selectionReadGeneration, accepted, error);
            }
        }
    }
}
