/*
 * Loads server results into the Telerik grid and keeps the grid's requests, search, footer sums,
 * selection and browser-side hooks consistent with the current view. A read arrives through
 * OnGridRead, whose read path fills the grid via SetGridData: grouped results are shaped for the
 * grid and per-group item counts are cached, while flat pages are deserialized into items whose
 * classes are loaded. Rebinds pass through _rebindLatch so that overlapping reads do not stack up,
 * and a queued rebind is replayed when a read finishes. A settings refresh waits on a
 * TaskCompletionSource that CompleteSettingsRefreshRead resolves, with a generation counter so
 * late reads cannot complete a newer refresh. CleanUpRequest removes filters, sorts and groups on
 * columns that UpdateMembersMissingFromView marked as absent, and the render hook binds the
 * JavaScript drop zone and cell-focus observer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using ZXing;
using ZXing.Common;
using FilterOperator = Telerik.DataSource.FilterOperator;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;
using Exception = System.Exception;
using ElementReference = Microsoft.AspNetCore.Components.ElementReference;
using Enum = PririDex.Common.Enum;

namespace PririDex.SharedComponents.Grid;

#nullable disable

public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Fills the grid's read arguments from a server envelope: grouped data takes precedence over
    /// CurrentPageData, so when both are present the page data is ignored. When oldResult carries a
    /// count, that count replaces the new one both in args.Total and in result. This lets
    /// _totalItemsCount, set at the end, report the older total.
    /// </summary>
    private async Task SetGridData(DataEnvelope result, GridReadEventArgs args, DataEnvelope oldResult = null!)
    {
        if (result is not null)
        {
            // Aggregates are copied even when null, so stale aggregates from an earlier read do
            // not survive.
            args.AggregateResults = result.AggregateData;
            // With no count in the envelope, args.Total is left at whatever the grid already had.
            if (result.TotalItemCount.HasValue)
            {
                args.Total = result.TotalItemCount.Value;
            }
            if (result.GroupedData is not null)
            {
                SmGridGroupHeaderHelper.PrepareGroupsForGrid(result.GroupedData);
                args.Data = result.GroupedData;
                SmGridGroupHeaderHelper.AddGroupSums(_groupSums, result);

                // Only the outermost group level is cached, keyed by that group's member name, so
                // nested group counts are never stored.
                if (args.Request.Groups.Count > 0)
                {
                    Dictionary<object, int>? groupCache;
                    // An existing dictionary for this member is emptied and refilled in place, so
                    // counts from the previous read of the same grouping never linger.
                    if (_groupedDataCount.ContainsKey(args.Request.Groups[0].Member))
                    {
                        groupCache = _groupedDataCount[args.Request.Groups[0].Member];
                        groupCache.Clear();
                    }
                    else
                    {
                        groupCache = new Dictionary<object, int>();
                        _groupedDataCount.Add(args.Request.Groups[0].Member, groupCache);
                    }
                    for (int i = 0; i < result.GroupedData!.Count; i++)
                    {
                        // All keys that IsEmptyValue reports as empty share the single key
                        // string.Empty. If two such groups arrive with counts 3 and 5, the
                        // ContainsKey check keeps 3.
                        object cacheKey = SmGridGroupHeaderHelper.IsEmptyValue(result.GroupedData[i].Key)
                            ? string.Empty
                            : result.GroupedData[i].Key;
                        if (!groupCache.ContainsKey(cacheKey))
                        {
                            groupCache.Add(cacheKey, result.GroupedData[i].ItemCount);
                        }
                    }
                }
            }
            else if (result.CurrentPageData is not null)
            {
                // The payload is UTF-8 text of a serialized ObjectData list, and only its first
                // element is used.
                List<ObjectData>? datas = Converter.DeserializeSingeObjectData(Encoding.UTF8.GetString(result.CurrentPageData));
                ClassManager? cm = StateProvider.GetClassManager();
                // With no rows or no class manager, args.Data is not set and CurrentGridData keeps
                // its previous items.
                if (datas.Count > 0 && cm is not null)
                {
                    // The missing-members set is rebuilt from the columns the server actually
                    // returned, before CleanUpRequest consults it on later reads.
                    UpdateMembersMissingFromView(datas[0].Columns, cm);

                    CurrentGridData = DataConverter.ConvertToObjectItem(StateProvider, datas[0].Data, CancellationToken.None);

                    // The classIds list makes each distinct class id fetched once per read. For
                    // example, 50 rows of two classes cause two awaited GetClassAsync calls, whose
                    // results are not used here.
                    List<int> classIds = new List<int>();

                    for (int i = 0; i < CurrentGridData.Count; i++)
                    {
                        CurrentGridData[i].DialogClass = DialogClass;
                        int classId = CurrentGridData[i].GetClassId();
                        if (!classIds.Contains(classId))
                        {
                            classIds.Add(classId);
                            await cm.GetClassAsync(CurrentGridData[i].GetClassId());
                        }
                    }
                    args.Data = CurrentGridData;
                    // Passing oldResult keeps the total from the earlier envelope, and writing it
                    // back into result carries it into _totalItemsCount below.
                    if (oldResult is not null)
                    {
                        if (oldResult.TotalItemCount.HasValue)
                        {
                            args.Total = oldResult.TotalItemCount.Value;
                            result.TotalItemCount = oldResult.TotalItemCount;
                        }
                    }
                }
            }
        }
        // A null result leaves _totalItemsCount unchanged, while an envelope without a count sets
        // it to null.
        if (result is not null)
        {
            _totalItemsCount = result.TotalItemCount;
        }
    }

    /// <summary>
    /// Starts a grid rebind only if _rebindLatch allows it. Otherwise the request is dropped, or,
    /// with queueIfBusy, handed to the latch so OnGridRead's ReleaseAndTakeQueued can replay it
    /// once the current read ends.
    /// </summary>
    private void RebindGrid(bool disableAutoFit, bool queueIfBusy = false)
    {
        if (Grid is null)
        {
            return;
        }
        bool rebindStarted = queueIfBusy ? _rebindLatch.TryBeginOrQueue() : _rebindLatch.TryBegin();
        if (!rebindStarted)
        {
            return;
        }
        // _disableAutoFitOnRead is set only when a rebind really starts, and it is never cleared
        // here.
        if (disableAutoFit)
        {
            _disableAutoFitOnRead = true;
        }
        Grid.Rebind();
    }

    /// <summary>
    /// Handles the search box. With a view and per-column search, the text becomes an OR of
    /// Contains filters on visible string columns, placed in the grid's SearchFilter, and
    /// _searchString is then cleared. In all-columns mode or without a view, _searchString is kept
    /// for the read path instead.
    /// </summary>
    private async Task OnSearch(string value)
    {
        // The export context is notified first, before any awaits, so listeners see the change
        // even if grid state updates fail.
        RaiseExportContextChanged();
        if (string.IsNullOrEmpty(value))
        {
            _searchString = null;
        }
        else
        {
            _searchString = value;
        }

        if (View != null && !SearchAllColumns)
        {
            // An empty search removes both the search filter and every column filter before the
            // filter flag is cleared.
            if (string.IsNullOrEmpty(value))
            {
                if (Grid is not null)
                {
                    GridState<SeltavanItem> gridState = Grid.GetState();
                    gridState.SearchFilter = null;

                    gridState.FilterDescriptors?.Clear();

                    await Grid.SetStateAsync(gridState);
                    await SetFilterSet(false);
                }
            }
            else
            {

                // For visible string columns Name and City and the text "ab", this builds (Name
                // contains "ab") OR (City contains "ab").
                CompositeFilterDescriptor compositeFilterDescriptor = new CompositeFilterDescriptor();
                compositeFilterDescriptor.LogicalOperator = FilterCompositionLogicalOperator.Or;
                for (int i = 0; i < View?.ColumnSettings.Count; i++)
                {
                    if (View.ColumnSettings[i].ColumnType == typeof(string) && View.ColumnSettings[i].Visible)
                    {
                        var filter = new FilterDescriptor(View.ColumnSettings[i].FieldName, FilterOperator.Contains, value);
                        compositeFilterDescriptor.FilterDescriptors.Add(filter);
                    }
                }

                // If no column is a visible string column, grid state is left untouched, yet
                // _searchString is still nulled below, so the text has no effect.
                if (Grid is not null && compositeFilterDescriptor.FilterDescriptors.Count > 0)
                {
                    GridState<SeltavanItem> gridState = Grid.GetState();
                    gridState.SearchFilter = compositeFilterDescriptor;

                    // Column filters are cleared whenever a search filter is set, so the two never
                    // combine.
                    gridState.FilterDescriptors?.Clear();

                    await Grid.SetStateAsync(gridState);
                    await SetFilterSet(true);
                }
            }
            _searchString = null;
        }
        else if (!string.IsNullOrEmpty(_searchString))
        {
            await SetFilterSet(true);
        }

        // The rebind is queued rather than dropped, so text entered while a read is running is
        // still applied afterwards.
        RebindGrid(false, queueIfBusy: true);
    }

    /// <summary>
    /// Rebinds the grid and waits until the resulting read calls CompleteSettingsRefreshRead. It
    /// throws at once when the grid is not ready, and WaitAsync ends the wait after 30 seconds with
    /// a TimeoutException.
    /// </summary>
    private async Task AwaitSettingsRefreshReadAsync()
    {
        if (!ReadyToRumble || !_initialStateSet || Grid is null)
        {
            throw new InvalidOperationException("Grid is not ready for a settings refresh.");
        }

        // Each call takes a new generation and installs its own completion source. Any earlier
        // waiter is failed, so only the newest refresh can succeed.
        long generation = System.Threading.Interlocked.Increment(ref _settingsRefreshReadGeneration);
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // whichever read calls TrySetResult.
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<bool> previousCompletion = System.Threading.Interlocked.Exchange(ref _settingsRefreshReadCompletion, completion);
        previousCompletion?.TrySetException(new InvalidOperationException(
            "A newer grid settings refresh superseded this read."));

        try
        {
            // Grid.Rebind is called directly, bypassing _rebindLatch.
            Grid.Rebind();
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // The slot is cleared only if it still holds this call's source, so a newer refresh's
            // source is never removed.
            System.Threading.Interlocked.CompareExchange(ref _settingsRefreshReadCompletion, null, completion);
        }
    }

    /// <summary>
    /// Resolves the pending settings-refresh wait, if one exists. With expectedGeneration, a read
    /// that captured generation 4 while refresh 5 is already pending returns without touching it.
    /// TrySet calls make repeated or late completions harmless.
    /// </summary>
    private void CompleteSettingsRefreshRead(bool success, Exception? error = null, long? expectedGeneration = null)
    {
        if (expectedGeneration.HasValue
            && expectedGeneration.Value != System.Threading.Interlocked.Read(in _settingsRefreshReadGeneration))
        {
            return;
        }

        TaskCompletionSource<bool>? completion = System.Threading.Volatile.Read(in _settingsRefreshReadCompletion);
        if (completion is null)
        {
            return;
        }

        if (success)
        {
            completion.TrySetResult(true);
        }
        else
        {
            // A failure without an exception still faults the waiter, using a generic message.
            completion.TrySetException(error
                ?? new InvalidOperationException("Grid row refresh failed."));
        }
    }

    /// <summary>
    /// Wraps the grid's read so the latch is released even when ReadAsync throws. If a rebind was
    /// queued during the read, exactly one follow-up rebind starts, without queueing and without
    /// disabling auto-fit.
    /// </summary>
    private async Task OnGridRead(GridReadEventArgs args)
    {
        try
        {
            await ReadAsync(args);
        }
        finally
        {
            if (_rebindLatch.ReleaseAndTakeQueued())
            {
                RebindGrid(false);
            }
        }
    }

    /// <summary>
    /// Builds the pager text "position von total". For page 3, page size 20 and the selection at
    /// page index 4, the position is (3-1)*20+4+1 = 45. A selection not found on the current page
    /// shows 0, and with no known total the text is not changed.
    /// </summary>
    private void UpdateInfoText()
    {
        if (_totalItemsCount.HasValue)
        {
            int currentItem = 0;

            if (CurrentSelectedData is not null)
            {
                if (CurrentSelectedData.Count > 0)
                {
                    currentItem = CurrentGridData.IndexOf(CurrentSelectedData[0]);
                    if (currentItem < 0)
                    {
                        currentItem = 0;
                    }
                    else
                    {
                        currentItem = (_currentPage - 1 ?? 1) * _pageSize + currentItem + 1;
                    }
                }
            }
            PagerInfoText = currentItem.ToString("N0") + " von " + _totalItemsCount.Value.ToString("N0");
        }
    }

    /// <summary>
    /// Records view columns that the server did not return (names compared ignoring case) and whose
    /// class is named "Tabellendaten". When there is no view or no returned columns, it returns
    /// before clearing, so the previous set stays in force.
    /// </summary>
    private void UpdateMembersMissingFromView(List<ColumnType> viewColumns, ClassManager cm)
    {
        SeltavanView? currentView = View;
        if (currentView is null || viewColumns.Count == 0)
        {
            return;
        }

        // Null column names become empty strings, so they can only match a view field whose name
        // is empty.
        HashSet<string> viewColumnNames = new(viewColumns.Select(c => c.ColumnName ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        _membersMissingFromView.Clear();
        foreach (ColumnSetting column in currentView.ColumnSettings)
        {
            if (viewColumnNames.Contains(column.FieldName))
            {
                continue;
            }

            Class? columnClass = cm.GetClass(column.ClassId);
            if (string.Equals(columnClass?.Name, "Tabellendaten", StringComparison.Ordinal))
            {
                _membersMissingFromView.Add(column.FieldName);
            }
        }
    }

    /// <summary>
    /// Strips from the request every filter, sort and group whose member is not a field of the
    /// current view or is in _membersMissingFromView. Each RemoveAt is followed by i-- so the
    /// element shifted into the freed slot is still checked.
    /// </summary>
    private void CleanUpRequest(DataSourceRequest req)
    {
        // Filters are pruned even without a view, but in that case the recursive check removes
        // only composites that end up empty.
        for (int i = 0; i < req.Filters.Count; i++)
        {
            if (CleanUpRequest(req, req.Filters[i]))
            {
                req.Filters.RemoveAt(i);
                i--;
            }
        }

        SeltavanView currentView = View;
        if (currentView is not null)
        {
            for (int i = 0; i < req.Sorts.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < currentView.ColumnSettings.Count; j++)
                {
                    // Field names are matched here with case-sensitive ==, while the
                    // missing-members set ignores case.
                    if (currentView.ColumnSettings[j].FieldName == req.Sorts[i].Member)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found || _membersMissingFromView.Contains(req.Sorts[i].Member))
                {
                    req.Sorts.RemoveAt(i);
                    i--;
                }
            }

            for (int i = 0; i < req.Groups.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < currentView.ColumnSettings.Count; j++)
                {
                    if (currentView.ColumnSettings[j].FieldName == req.Groups[i].Member)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found || _membersMissingFromView.Contains(req.Groups[i].Member))
                {
                    req.Groups.RemoveAt(i);
                    i--;
                }
            }
        }
    }

    /// <summary>
    /// Decides recursively whether a filter should be removed, pruning composite children in place.
    /// For example, OR(A contains x, Gone eq 1) becomes OR(A contains x), and OR(Gone eq 1) is
    /// removed entirely. Descriptor types other than these two are always kept.
    /// </summary>
    private bool CleanUpRequest(DataSourceRequest req, IFilterDescriptor filter)
    {

        bool isRemove = false;
        if (filter is CompositeFilterDescriptor compositeFilterDescriptor)
        {
            for (int i = 0; i < compositeFilterDescriptor.FilterDescriptors.Count; i++)
            {
                if (CleanUpRequest(req, compositeFilterDescriptor.FilterDescriptors[i]))
                {
                    compositeFilterDescriptor.FilterDescriptors.RemoveAt(i);
                    i--;
                }
            }
            if (compositeFilterDescriptor.FilterDescriptors.Count == 0)
            {
                isRemove = true;
            }
        }
        else if (filter is FilterDescriptor filterDescriptor)
        {
            SeltavanView? currentView = View;
            if (currentView is not null)
            {
                bool found = false;
                for (int i = 0; i < currentView.ColumnSettings.Count; i++)
                {
                    if (currentView.ColumnSettings[i].FieldName == filterDescriptor.Member)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found || _membersMissingFromView.Contains(filterDescriptor.Member))
                {
                    isRemove = true;
                }
            }

        }
        return isRemove;
    }

    /// <summary>
    /// Updates footer sums from a read. Server sum columns are matched case-insensitively to the
    /// keys of _sumDictionary by the name K{ClassId}_{ColName}, so class 12 with column Betrag
    /// matches "K12_Betrag". Server columns without a matching key are ignored, and keys with no
    /// server column keep their earlier value.
    /// </summary>
    private void ApplyFooterSums(Data dataResult, bool isGroupedRead)
    {
        List<FetchDataSumColumn>? sumColumns = dataResult.SumColumns;

        if (sumColumns is not null && sumColumns.Count > 0)
        {
            foreach (FetchDataSumColumn col in dataResult.SumColumns!)
            {
                foreach (GridViewColumn column in _sumDictionary.Keys)
                {
                    string colname = $"K{column.ClassId}_{column.ColName}";
                    if (string.Equals(col.ColumnName, colname, StringComparison.OrdinalIgnoreCase))
                    {
                        // A sum that does not parse is stored as 0 rather than keeping the old
                        // value.
                        if (FetchDataSumColumn.TryParse(col.Sum, out double tsum))
                        {
                            _sumDictionary[column] = tsum;
                        }
                        else
                        {
                            _sumDictionary[column] = 0;
                        }
                        break;
                    }
                }
            }
        }
        else if (isGroupedRead && string.IsNullOrWhiteSpace(dataResult.ErrorMessage))
        {
            List<AggregateFunctionsGroup>? groupedData = dataResult.DataEnvelope?.GroupedData;
            if (groupedData is not null && groupedData.Count > 0)
            {
                _sumDictionary.Clear();
                return;
            }

            // Keys are copied to a list before any value is assigned, so the assignments do not
            // act on the collection being looped over.
            foreach (GridViewColumn column in _sumDictionary.Keys.ToList())
            {
                _sumDictionary[column] = 0;
            }
        }
    }

    /// <summary>
    /// Returns the sum column names in the same K{ClassId}_{ColName} form that ApplyFooterSums
    /// matches. The result is an empty array unless the grid has sum columns and includeSums is
    /// true, and its order follows the dictionary's key enumeration.
    /// </summary>
    public string[] GetSumColumns(bool includeSums)
    {
        string[] sumColumns = Array.Empty<string>();

        if (_hasSumColumns && includeSums)
        {
            sumColumns = new string[this._sumDictionary.Count];

            int i = 0;
            foreach (var item in _sumDictionary.Keys)
            {
                string colname = "K" + item.ClassId.ToString() + "_" + item.ColName;
                sumColumns[i] = colname;
                i++;
            }
        }

        return sumColumns;
    }

    /// <summary>
    /// Moves the single selection one row up or down within the current page. The _isShowingObject
    /// guard makes a call that arrives while another is running return at once, and finally clears
    /// the guard on every exit.
    /// </summary>
    public async Task ShowObject(ViewControlType vct)
    {
        if (_isShowingObject)
        {
            return;
        }

        _isShowingObject = true;
        try
        {
        // An empty page returns before buttons are disabled. In every other case
        // IsButtonsAvailable is set false and is not restored here.
        if (CurrentGridData.Count == 0)
        {
            return;
        }
        StateProvider.IsButtonsAvailable = false;

        if (vct == ViewControlType.Up)
        {
            // With nothing selected, either direction selects the first row of the page.
            if (SelectedItems.ToList().Count == 0)
            {
                List<SeltavanItem> items = new List<SeltavanItem>() { CurrentGridData[0] };
                SelectedItems = items;
                return;
            }

            SeltavanItem selected = SelectedItems.ToList()[0];
            for (int i = 0; i < CurrentGridData.Count; i++)
            {
                if (Object.Equals(CurrentGridData[i], selected))
                {
                    // On the first row, Up changes nothing; the same is true when the selected
                    // item is not on the current page.
                    if (i > 0)
                    {
                        List<SeltavanItem> items = new List<SeltavanItem>() { CurrentGridData[i - 1] };
                        SelectedItems = items;
                        return;
                    }
                    break;
                }
            }
        }
        else if (vct == ViewControlType.Down)
        {
            if (SelectedItems.ToList().Count == 0)
            {
                List<SeltavanItem> items = new List<SeltavanItem>() { CurrentGridData[0] };
                SelectedItems = items;
                return;
            }

            SeltavanItem selected = SelectedItems.ToList()[0];
            for (int i = 0; i < CurrentGridData.Count; i++)
            {
                if (Object.Equals(CurrentGridData[i], selected))
                {
                    // On the last row, Down leaves the selection unchanged.
                    if (i + 1 < CurrentGridData.Count)
                    {
                        List<SeltavanItem> items = new List<SeltavanItem>() { CurrentGridData[i + 1] };
                        SelectedItems = items;
                        return;
                    }
                    break;
                }
            }
        }
        }
        finally
        {
            _isShowingObject = false;
        }
    }

    /// <summary>
    /// Empty column names resolve to string. Any other name is looked up directly in
    /// GridPropertyTypes, and allowNullable does not affect the result.
    /// </summary>
    private Type GetPropertyType(string columnName, bool allowNullable = false)
    {
        if (string.IsNullOrEmpty(columnName))
        {
            return typeof(string);
        }
        return GridPropertyTypes[columnName];
    }

    /// <summary>
    /// Callable from JavaScript, but it does no work and completes at once.
    /// </summary>
    [JSInvokable]
    public async Task AutoFitAllColumns()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Posts the view request as camel-cased JSON and deserializes the reply. In lenient mode any
    /// failure (unsuccessful status, unparseable or empty body, exception) returns null. In strict
    /// mode these throw InvalidOperationException, and an exception raised inside the try is
    /// wrapped again by the outer catch as "Ordinary view load failed.".
    /// </summary>
    public async Task<List<ObjectData>?> GetViewDataAdvancedAsync(string token, string viewQuery, List<GridViewColumn> columns,
        int? objectId, CancellationToken cancelToken,
        bool strict = false)
    {
        List<ObjectData>? result = null;
        // The notification owner id is sent only when a child view exists, and is null otherwise.
        string notificationOwnerClientId = ChildView is null
            ? null
            : await ChildView.GetNotificationOwnerClientId();
        // The view name prefers the settings identity's name over _oldViewName. Extra-small and
        // small devices are flagged as mobile.
        OpenViewAdvancedJsonRequest req = new OpenViewAdvancedJsonRequest()
        {
            Token = token,
            ViewName = _dtsSettingsIdentity?.ViewName ?? _oldViewName,
            ViewQuery = viewQuery,
            ViewSettings = columns,
            ObjectId = objectId,
            ViewKeyName = ChildView?.GetKeyName(),
            NotificationOwnerClientId = notificationOwnerClientId,
            IsMobile = StateProvider.DeviceMode == DeviceClass.ExtraSmall
            || StateProvider.DeviceMode == DeviceClass.Small
        };
        try
        {
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,  // Ensure property names are properly cased
                WriteIndented = true
            };

            string json = JsonSerializer.Serialize(req, serializerOptions);
            StringContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // The endpoint path is appended to BaseAddress by plain string concatenation, and
            // cancelToken flows into both the post and the body read.
            HttpResponseMessage response = await StateProvider.GetHttpClient().PostAsync(StateProvider.GetHttpClient().BaseAddress + "OpenViewAdvanced/OpenViewAdvancedJson", content, cancelToken);

            if (response.IsSuccessStatusCode)
            {
                var result2 = await response.Content.ReadAsStringAsync(cancelToken);

                if (!string.IsNullOrWhiteSpace(result2))
                {
                    try
                    {
                        var dataAsObjectCore = Converter.DeserializeSingeObjectData(result2);
                        result = dataAsObjectCore;
                    }
                    catch (Exception ex)
                    {
                        if (strict)
                        {
                            throw new InvalidOperationException("Ordinary view load response could not be parsed.", ex);
                        }
                        else
                        {
                            // In lenient mode the parse error is dropped here, so result stays
                            // null and nothing is logged.
                            string message = ex.Message;
                        }
                    }
                }
            }
            else if (strict)
            {
                throw new InvalidOperationException("Ordinary view load returned an unsuccessful response.");
            }
        }
        catch (Exception ex)
        {
            if (strict)
            {
                throw new InvalidOperationException("Ordinary view load failed.", ex);
            }
            // Cancellation also lands here: lenient mode logs it at debug level and returns null,
            // while strict mode has already wrapped and rethrown it.
            Log4NetLogger.Debug(typeof(SmGrid), "GetSelectedObject failed", ex);
        }
        if (strict && result is null)
        {
            throw new InvalidOperationException("Ordinary view load returned no data.");
        }
        return result;
    }

    /// <summary>
    /// After a file drop, selects the row recorded by SetDroppedRow and opens the upload window for
    /// that row's object. The stored number is reduced by 2 to get the page index, so "3" selects
    /// CurrentGridData[1], while "1" or "2" select nothing and open no window. The component
    /// re-renders in every case.
    /// </summary>
    private async Task OnChange(InputFileChangeEventArgs e)
    {
        BasicObject? basic = null;
        if (!string.IsNullOrWhiteSpace(_droppedRow) && int.TryParse(_droppedRow, out int r))
        {
            if (r > 0 && CurrentGridData is not null)
            {
                r -= 2;

                if (r > -1)
                {
                    List<SeltavanItem> items = new List<SeltavanItem>() { CurrentGridData[r] };
                    SelectedItems = items;
                    if (items.Count > 0)
                    {
                        basic = Bom.GetBasicObject(items[0]);
                    }
                }
            }
        }
        if (basic is not null)
        {
            // The upload opens only when the state provider's upload window is an UploadWindow,
            // under a fresh GUID id.
            if (StateProvider.GetUploadWindow() is UploadWindow uw)
            {
                await uw.ShowUploadWindowAsync(Guid.NewGuid().ToString(), e, ProfileCardModel, basic, "Grid");
            }
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Stores the raw row string from JavaScript for OnChange, and returns an empty string to the
    /// caller.
    /// </summary>
    [JSInvokable]
    public string SetDroppedRow(string obj)
    {
        _droppedRow = obj;
        return string.Empty;
    }

    /// <summary>
    /// Keeps the last focused cell as the raw string pair sent from JavaScript.
    /// </summary>
    [JSInvokable]
    public void OnFocusedCellChanged(string rowIndex, string colIndex)
    {
        _lastSelectedCell = (rowIndex, colIndex);
    }

    /// <summary>
    /// Starts the JavaScript cell-focus observer once per _GridKey, so a new grid key binds again.
    /// The key is stored before the call, so a failed invoke is not retried for the same key.
    /// </summary>
    private async Task BindCellFocusObserverAsync()
    {
        if (_isDisposed || _moduleTask is null || IndexDotNetInstance is null || string.IsNullOrWhiteSpace(Id)
            || (_cellFocusGridKey.HasValue && _cellFocusGridKey.Value == _GridKey))
        {
            return;
        }

        _cellFocusGridKey = _GridKey;
        await _moduleTask.InvokeVoidAsync("startCellFocusObserver", Id, IndexDotNetInstance);
    }

    protected override async Task HandleLifecycleExceptionAsync(Exception ex)
    {
        // Lifecycle exceptions go to the error boundary. With no boundary reference they are
        // swallowed.
        _errorBoundaryRef?.Trigger(ex);
        await Task.CompletedTask;
    }

    /// <summary>
    /// After each render this binds the browser hooks, pushes the grid state on first render and
    /// selects a pending object. The .NET reference is created first because the drop-zone and
    /// cell-focus bindings both require it and return early without it.
    /// </summary>
    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }
        if (firstRender && !_isDisposed)
        {
            IndexDotNetInstance = DotNetObjectReference.Create(this);
        }
        await BindDropZoneAsync();
        await BindCellFocusObserverAsync();

        if (firstRender && !_isDisposed && Grid is not null)
        {
            // The state is read back from the grid and pushed through SetStateAsync so the runtime
            // policy is applied. This is a no-op until _initialStateSet is true.
            GridState<SeltavanItem> gridState = Grid.GetState();
            await SetStateAsync(gridState);
            StateHasChanged();
        }

        // Both auto-fit flags are cleared after the first render in which both are set.
        if (AutoFitFlag && FirstAutoFit)
        {
            FirstAutoFit = false;
            AutoFitFlag = false;
        }

        // Selection is retried after every render while _objectToSelect is non-empty and the grid
        // is ready.
        if (ReadyToRumble && !_isDisposed && !string.IsNullOrWhiteSpace(_objectToSelect))
        {
            await SelectItem(_objectToSelect);
        }
    }

    /// <summary>
    /// Binds the JavaScript drop zone to the current drop element and file input, skipping the work
    /// when both element ids are unchanged. The previous instance is released first, and the module
    /// import is cached in _module.
    /// </summary>
    private async Task BindDropZoneAsync()
    {
        if (_isDisposed || !AllowDropZone || IndexDotNetInstance is null || dropZoneElement is null
            || inputFile?.Element is null)
        {
            return;
        }

        ElementReference element = dropZoneElement.Value;
        ElementReference inputElement = inputFile.Element.Value;
        if (element.Id == _boundDropZoneElementId && inputElement.Id == _boundInputFileElementId)
        {
            return;
        }

        // Element ids are recorded before any await, so a call from a later render either sees
        // them and skips, or overwrites them and thereby supersedes this call.
        IJSObjectReference? previousInstance = _dropZoneInstance;
        _dropZoneInstance = null;
        _boundDropZoneElementId = element.Id;
        _boundInputFileElementId = inputElement.Id;
        if (previousInstance is not null)
        {
            try
            {
                await previousInstance.InvokeVoidAsync("dispose");
                await previousInstance.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSDisconnectedException or JSException)
            {
                Log4NetLogger.Debug(typeof(SmGrid), "Releasing the previous drop zone failed", ex);
            }
        }

        IJSObjectReference instance;
        try
        {
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/dropZone.js");
            instance = await _module.InvokeAsync<IJSObjectReference>(
                "initializeFileDropZone", IndexDotNetInstance, element, inputElement);
        }
        catch (Exception ex)
        {
            // Ids are reset only if no newer call replaced them, so the next render retries the
            // binding.
            if (_boundDropZoneElementId == element.Id && _boundInputFileElementId == inputElement.Id)
            {
                _boundDropZoneElementId = null;
                _boundInputFileElementId = null;
            }
            Log4NetLogger.Debug(typeof(SmGrid), "BindDropZoneAsync failed", ex);
            return;
        }

        // If the component was disposed or a newer binding started during the awaits, the new
        // instance is released instead of being stored.
        if (_isDisposed || _boundDropZoneElementId != element.Id || _boundInputFileElementId != inputElement.Id)
        {
            try
            {
                await instance.InvokeVoidAsync("dispose");
                await instance.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSDisconnectedException or JSException)
            {
                Log4NetLogger.Debug(typeof(SmGrid), "Releasing a superseded drop zone failed", ex);
            }
            return;
        }
        _dropZoneInstance = instance;
    }

    /// <summary>
    /// Pushes state to the grid only after the initial state is set. The runtime policy is applied
    /// and multi-value filters are remembered before Telerik receives the state.
    /// </summary>
    private async Task SetStateAsync(GridState<SeltavanItem> gridState)
    {
        if (Grid is not null && _initialStateSet)
        {
            ApplyRuntimeGridStatePolicy(gridState);
            RememberMultiValueFilters(gridState);
            await Grid.SetStateAsync(gridState);
        }
    }
}
