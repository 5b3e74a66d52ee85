/*
 * Loads a grid view's settings, column layout and data for SmGrid in one async pass. A single-word
 * fulltext condition is first copied into the universal search box. Next the view name and child
 * view are resolved, and the view settings come from the offline cache or from SmGridHelper. From
 * those settings it resets sum tracking, builds a SeltavanView whose columns are typed and
 * formatted from class metadata, reapplies extended grid state, and stores the query and columns
 * on the grid. Data then comes either from the DTS path, which only refreshes DtsInfo and column
 * types, or from the ordinary query, whose first result set becomes the returned items.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Grid;
using PririDex.Common.Helpers;
using PririDex.Common.Models.Views;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Controls;
using Telerik.Blazor.Components;
using Log4NetLogger = PririDex.Common.Logging.Log4NetLogger;
using PririDex.Common.FilterAndGroups;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;

namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid
    {
        /// <summary>
        /// Returns null when the view no longer exists, when the grid was disposed during loading,
        /// when cancellation is requested, or on the DTS path, where items is never assigned.
        /// Without strict, exceptions are logged and swallowed. With strict, they propagate, and a
        /// missing DTS result or missing columns also throw.
        /// </summary>
        public async Task<List<SeltavanItem>?> GetViewDataAdvancedAsync(
            Class parentClass,
            Class childClass,
            string viewName,
            string viewQuery,
            int? objectId,
            CancellationToken cancelToken,
            List<GridViewColumn>? requestedColumns = null,
            bool buildPc = true,
            List<string>? viewSubQueries = null,
            bool clearCache = false,
            bool strict = false)
        {
            // Called before any early return, so the selection page is invalidated even when the
            // load later aborts.
            InvalidateSelectionPage();
            List<SeltavanItem>? items = null;

            var fulltextSearch = FulltextSearch;
            // The search box is synced only when fulltext mode is off and the query holds exactly
            // one condition; zero or several conditions skip this block.
            if (fulltextSearch != null && fulltextSearch.UseFulltext == false && fulltextSearch.Query?.Conditions is { Count: 1 })
            {
                string word = FindWord(fulltextSearch.Query.Conditions[0]);
                // A value already in SearchValue is never overwritten. _searchString is set even
                // without a search box, but SearchValue and the box text are only updated when the
                // box exists.
                if (!string.IsNullOrWhiteSpace(word) && SearchValue == null)
                {
                    _searchString = word;
                    if (_gridUniversalSearchBox != null)
                    {
                        SearchValue = _searchString;
                        await _gridUniversalSearchBox.SetSearchTextBox(_searchString);
                    }
                }
            }

            try
            {
                var dp = StateProvider.GetDatabaseParameter();
                if (dp != null)
                {
                    // _partialRefresh is replaced only by a non-empty setting value, so a missing
                    // or blank setting keeps the previous value.
                    var s = dp.GetSetting("IXVONIXClient", "RadWebGridView", "UsePartialRefresh", true);
                    if (s != null && !String.IsNullOrEmpty(s.Value))
                        _partialRefresh = s.Value;
                }

                ParentClass = parentClass;
                ChildClass = childClass;
                string? tokenId = StateProvider.GetTokenId();

                GetViewQueryResponse? viewResponse = null;
                string? viewClassName = string.Empty;
                ClassManager? classManager = StateProvider.GetClassManager();

                List<GridViewColumn>? vCols = null;

                // An identity already held by the grid is reused; otherwise one is built from this
                // call's arguments and the current _linkDirection.
                ViewDialogViewIdentity? identity = this._dtsSettingsIdentity;
                if (identity == null)
                    identity = CreateDtsSettingsIdentity(viewName, viewQuery, childClass, parentClass, objectId, _linkDirection);

                // GetViewName can update _oldViewName through ref, and both branches below compare
                // against that updated value.
                viewName = SmGridHelper.GetViewName(viewName, childClass, ref _oldViewName);

                // The child view is reopened when none exists and the name differs from
                // _oldViewName, or when the existing one has another name and _oldViewName is set;
                // the target is opened from the view named _oldViewName.
                if (ChildView == null && _oldViewName != viewName)
                {
                    ChildView = ViewManager.GetInstance(SeltavanClient).OpenView(_oldViewName).OpenView(viewName, false);
                }
                else if (ChildView != null && ChildView.ViewName != viewName && !String.IsNullOrEmpty(_oldViewName))
                {
                    ChildView = ViewManager.GetInstance(SeltavanClient).OpenView(_oldViewName).OpenView(viewName, false);
                }

                SwitchChildViewReference();

                this.ViewName = viewName;

                LoadGridViewSettingsResponse? viewSettingsResponse = null;

                // When offline, a cached entry supplies DtsInfo and the settings, and setting
                // _viewCache later stops the DTS fetch from running.
                if (StateProvider.IsOnline == false)
                {
                    if (StateProvider.TryGetViewFromCache(viewName, out ViewCacheEntry? cache) && cache != null)
                    {
                        DtsInfo = cache.DtsInfo;
                        viewSettingsResponse = cache.ViewSettingsResponse;
                        _viewCache = cache;
                    }
                }

                // Reached online or on a cache miss; the child view's notification owner id and
                // key name are passed along when a child view exists.
                if (viewSettingsResponse == null)
                {
                    string? notificationId = this.ChildView != null ? await this.ChildView.GetNotificationOwnerClientId() : null;
                    viewSettingsResponse = await SmGridHelper.LoadGridViewSettings(StateProvider, classManager, viewName, viewQuery, childClass, parentClass, objectId, cancelToken, _initialViewSettings?.ShowRecycled == true, _linkDirection, this.ChildView?.GetKeyName(), notificationId);
                }

                // A query response with empty QueryXml is treated as a deleted view: the grid is
                // marked invalid, a message box is shown if the handler is an SmMessageBox, and
                // null is returned. A null ViewQueryResponse does not take this branch.
                if (viewSettingsResponse.ViewQueryResponse != null && String.IsNullOrEmpty(viewSettingsResponse.ViewQueryResponse.QueryXml))
                {
                    _invalidView = true;

                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                    {
                        await messageBox.ShowMessageBoxAsync("Die Ansicht existiert nicht mehr.", MessageType.error, MessageBoxButtons.OK);
                    }

                    return null;
                }
                else
                {
                    // Checked after the awaits above, since the grid may have been disposed while
                    // settings were loading.
                    if (_isDisposed)
                        return null;

                    // Sum state is cleared before the columns are scanned again, so sum columns
                    // from a previously loaded view do not carry over.
                    _sumDictionary.Clear();
                    _groupSums.Clear();
                    _hasSumColumns = false;

                    // DEKLARATION
                    viewResponse = viewSettingsResponse.ViewQueryResponse;
                    _viewQueryResponse = viewSettingsResponse.ViewQueryResponse;
                    // Caller-supplied columns take precedence over the loaded ones, and vCols and
                    // _gridViewColumns then refer to the same list.
                    vCols = requestedColumns ?? viewSettingsResponse.Columns;
                    _gridViewColumns = vCols;

                    GridState = viewSettingsResponse.GridState;
                    ViewSettings = SmGridHelper.ResolveInitialViewSettings(viewSettingsResponse.ViewSettings, _initialViewSettings);
                    await this.ResolveGridDataModeAsync(identity, cancelToken);
                    // Each nullable flag overrides the grid's current value only when set; null
                    // leaves the earlier value in place.
                    if (ViewSettings?.ShowGrouping != null)
                        _groupingAllowed = (bool)ViewSettings.ShowGrouping;
                    if (ViewSettings?.ShowFilter != null)
                        _filterAllowed = (bool)ViewSettings.ShowFilter;
                    if (ViewSettings?.ShowGridFilter != null)
                        _gridFilterAllowed = (bool)ViewSettings.ShowGridFilter;
                    if (_gridViewColumns != null)
                    {
                        foreach (var column in _gridViewColumns)
                        {
                            // Only a SumColumn of exactly "1" marks a sum column. ContainsKey
                            // skips duplicates, and each sum starts at 0.
                            if (!String.IsNullOrEmpty(column.SumColumn) && column.SumColumn == "1" && !_sumDictionary.ContainsKey(column))
                            {
                                _sumDictionary.Add(column, 0);
                                _hasSumColumns = true;
                            }
                        }
                    }

                    //DEKLARATION
                    if (!string.IsNullOrEmpty(viewSettingsResponse.PrimaryClassName))
                    {
                        // _fileManagedView becomes true when the primary class has a REVISION
                        // column. It is not reset to false here, so an earlier true value
                        // survives.
                        viewClassName = viewSettingsResponse.PrimaryClassName;
                        ClassManager? cm = StateProvider.GetClassManager();
                        if (cm != null)
                        {
                            Class? cl = await cm.GetClassByClassNameAsync(viewClassName);
                            if (cl != null && cm.HasColumn(cl, "REVISION"))
                                _fileManagedView = true;
                        }
                        cm = null;
                    }

                    if (buildPc)
                    {
                        // The profile card callback fires only when buildPc is set, the class id
                        // is positive and a handler is attached.
                        if (viewSettingsResponse.ProfileCardClassId > 0)
                        {
                            if (OnClassIdChanged != null)
                            {
                                await OnClassIdChanged(viewSettingsResponse.ProfileCardClassId);
                            }
                        }
                    }

                    // The view always starts with two int columns, ClassIdGroupMember and
                    // OBJECT_ID, ahead of the view's own columns.
                    SeltavanView? view = new SeltavanView() { ViewName = viewName, PrimaryClassName = viewClassName };
                    view.ColumnSettings.Add(new ColumnSetting(ClassIdGroupMember, ClassIdGroupMember, typeof(int), false));
                    view.ColumnSettings.Add(new ColumnSetting("OBJECT_ID", "OBJECT_ID", typeof(int), false));

                    string? viewTotalCommaFormat = StateProvider.GetDatabaseParameter()?.GetSetting("IXVONIXClient", "GridView", "SummMitPunkt")?.Value;
                    // The keys are compared below against "ClassId.ColumnName" strings; for
                    // example, class 5 with column PRICE matches "5.PRICE".
                    HashSet<string>? dotDecimalKeys = Common.Database.NumberFormatHelper.ParseDotDecimalKeys(viewTotalCommaFormat);

                    // DEKLARATION
                    if (classManager != null && vCols != null && vCols.Count > 0)
                    {
                        for (int i = 0; i < vCols.Count; i++)
                        {
                            // Non-data columns are skipped entirely and get no ColumnSetting.
                            if (IsNonDataColumn(vCols[i].ColName, vCols[i].ClassId))
                                continue;

                            // Each setting starts as a string column whose display name falls back
                            // from Display to ColName to empty; SourceColumn keeps the link to the
                            // view column.
                            ColumnSetting? cs = new ColumnSetting(vCols[i].ColName, vCols[i].Display ?? vCols[i].ColName ?? string.Empty, typeof(string)) { SourceColumn = vCols[i] };
                            Class? cl = await classManager.GetClassAsync(vCols[i].ClassId);

                            if (cl != null)
                            {
                                // A column is added to View only when both its class and its class
                                // column resolve; otherwise it stays in vCols but is left out of
                                // View.
                                ClassColumn? cc = classManager.GetColumn(cl, vCols[i].ColName);
                                if (cc != null)
                                {
                                    if (cc.GetInternalColumnType() == typeof(System.DateTime))
                                    {
                                        cs.ColumnType = typeof(System.DateTime);
                                    }

                                    // The class display name replaces the label only while the
                                    // label is still the raw column name, for example when Display
                                    // is null and ColName is "NAME".
                                    if (cs.DisplayColumnName == cc.Name)
                                    {
                                        cs.DisplayColumnName = cc.GetDisplayName(cl);
                                    }

                                    int width;
                                    // Width is set only when it parses as an integer: "120" gives
                                    // 120, while an empty or non-numeric value keeps the default.
                                    if (Int32.TryParse(vCols[i].Width, out width))
                                        cs.Width = width;

                                    // NEW : 18.09.2024
                                    cs.ClassId = vCols[i].ClassId;

                                    // Number format and dot-decimal handling apply only to columns
                                    // not typed as DateTime; the lookup key uses the class
                                    // column's own ClassId and Name.
                                    if (cs.ColumnType != typeof(System.DateTime))
                                    {
                                        cs.NumberFormat = Common.Database.NumberFormatHelper.ToDisplayFormat(cc.GetNumberFormat(vCols[i].ClassId));
                                        cs.NumberFormatDotDecimal = dotDecimalKeys.Contains($"{cc.ClassId}.{cc.Name}");
                                    }

                                    // The projection branch takes precedence when a DateTimeFormat
                                    // is given and the attribute type is DateTime. The projection
                                    // id is written back into vCols as a string, and
                                    // cs.DateTimeFormat is not set in this branch.
                                    if (!string.IsNullOrEmpty(vCols[i].DateTimeFormat) && cc.GetColumnType() == AttributeType.DateTime)
                                    {
                                        var p = await classManager.GetProjectionAsync(vCols[i].DateTimeFormat ?? "");
                                        if (p != null)
                                        {
                                            cs.ProjectionId = p.ProjectionId;
                                            vCols[i].ProjectionId = p.ProjectionId.ToString();
                                        }
                                    }
                                    else if (cs.ColumnType == typeof(System.DateTime))
                                    {
                                        if (!string.IsNullOrEmpty(vCols[i].DateTimeFormat)) // DateTime Felder mit Projection sind DATETIME sonst VARCHAR vom DataServer her
                                            vCols[i].ColumnType = typeof(DateTime);

                                        // The display format is resolved through the helper even
                                        // when DateTimeFormat is empty.
                                        var format = SmGridHelper.ResolveDateTimeDisplayFormat(StateProvider, vCols[i].DateTimeFormat);
                                        cs.DateTimeFormat = format;
                                    }

                                    if (cc.RefClassId > 0)
                                    {
                                        Class? icl = await classManager.GetClassAsync(cc.RefClassId);
                                    }

                                    // DEKLARATION
                                    view.ColumnSettings.Add(cs);
                                }

                                cc = null;
                            } // if cl != null

                            cl = null;
                            cs = null;
                        } // for i
                    } // classmanager != null

                    bool extendedState = false;
                    // CheckGridState decides through ref whether the loaded state needs to be
                    // applied to the live grid.
                    CheckGridState(GridState, ref extendedState);
                    if (Grid != null && extendedState)
                    {
                        // Set the flag only for the duration of the SetStateAsync call, so the async OnRead does not trigger reflection.
                        GridState<SeltavanItem> gs = Grid.GetState();
                        // LoadGridState rewrites the grid's current state through ref before it is
                        // applied; the finally block clears the flag even if SetStateAsync throws.
                        LoadGridState(ref gs, true);
                        _skipOnGridRead = true;
                        try { await SetStateAsync(gs); } finally { _skipOnGridRead = false; }
                    }

                    // DEKLARATION
                    this.View = view;

                    // Validation runs after View is assigned, so it sees the column settings built
                    // above.
                    await ValidateColumns(vCols);

                    if (viewResponse != null && vCols != null)
                    {
                        // A non-blank QueryXml from the server replaces the caller's query, and
                        // sub-queries are replaced only by a non-empty list; an empty list keeps
                        // the caller's viewSubQueries.
                        if (!string.IsNullOrWhiteSpace(viewResponse.QueryXml))
                            viewQuery = viewResponse.QueryXml;

                        if (viewResponse.SubQueryXml != null)
                        {
                            if (viewResponse.SubQueryXml.Count > 0)
                                viewSubQueries = viewResponse.SubQueryXml;
                        }

                        //DEKLARATION
                        Columns = vCols;
                        ViewQuery = viewQuery;
                        ObjectId = objectId;
                        ViewSubQuery = viewSubQueries;

                        if (!string.IsNullOrWhiteSpace(viewResponse.DialogClass))
                        {
                            DialogClass = viewResponse.DialogClass;
                        }
                    }
                    // Cancellation is checked only here, after grid state has already been
                    // updated, and yields null.
                    if (cancelToken.CanBeCanceled && cancelToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    // GridDataEx is cleared first. DTS data is fetched only when a child view
                    // exists and no offline cache entry was used; otherwise the cached or previous
                    // DtsInfo is kept.
                    if (_isUsingDtsData && vCols != null)
                    {
                        GridDataEx = null;
                        if (ChildView != null && _viewCache == null)
                            DtsInfo = await SmGridHelper.GetViewDataAdvancedDtsAsync(StateProvider, StateProvider.GetHttpClient(), tokenId, ChildView, DtsInfo, viewQuery, vCols, objectId, ViewSettings, this.ViewSubQuery, clearCache, cancelToken, identity, strict);

                        if (strict && DtsInfo is null)
                        {
                            throw new InvalidOperationException("DTS view rebuild returned no metadata.");
                        }

                        // For duplicate names the first type wins and empty names are skipped; for
                        // example, "NAME" as String followed by "NAME" as Int32 maps to String.
                        if (DtsInfo?.ColumnTypes is { Count: > 0 })
                        {
                            var innerColType = new Dictionary<string, Type>();
                            for (int i = 0; i < DtsInfo.ColumnTypes.Count; i++)
                            {
                                var key = DtsInfo.ColumnTypes[i].ColumnName;
                                if (!string.IsNullOrEmpty(key) && !innerColType.ContainsKey(key))
                                    innerColType.Add(key, DtsInfo.ColumnTypes[i].Type);
                            }
                            this.GridPropertyTypes = innerColType;

                            var innerClassManager = StateProvider.GetClassManager();
                            if (innerClassManager != null)
                                UpdateMembersMissingFromView(DtsInfo.ColumnTypes, innerClassManager);
                        }
                    } else
                    {
                        if (vCols != null)
                        {
                            // Only the first result set is used, both for column types and for
                            // rows. A null or empty result leaves GridPropertyTypes empty and
                            // items null.
                            var gridData = await GetViewDataAdvancedAsync(tokenId, viewQuery, vCols, objectId, cancelToken, strict);
                            var innerColType = new Dictionary<string, Type>();
                            if (gridData != null && gridData.Count > 0)
                            {
                                for (int i = 0; i < gridData[0].Columns.Count; i++)
                                {
                                    if (!String.IsNullOrEmpty(gridData[0].Columns[i].ColumnName))
                                    {
                                        if (!innerColType.ContainsKey(gridData[0].Columns[i].ColumnName))
                                            innerColType.Add(gridData[0].Columns[i].ColumnName, gridData[0].Columns[i].Type);
                                    }
                                }
                                items = DataConverter.ConvertToObjectItem(StateProvider, gridData[0].Data, cancelToken);
                            }
                            GridPropertyTypes = innerColType;
                        }
                        else if (strict)
                        {
                            throw new InvalidOperationException("Ordinary view load returned an unsuccessful response.");
                        }
                    }

                    tokenId = null;
                    viewResponse = null;
                    viewClassName = null;
                    classManager = null;
                    vCols = null;
                    identity = null;
                    viewSettingsResponse = null;
                    view = null;
                    dotDecimalKeys = null;
                }
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace. Otherwise the error is logged at
                // debug level and items is returned, which is null unless rows had already been
                // converted.
                if (strict)
                    throw;
                Log4NetLogger.Debug(typeof(SmGrid), "GetViewDataAdvancedAsync failed", ex);
            }

            return items;
        }
    }
}
