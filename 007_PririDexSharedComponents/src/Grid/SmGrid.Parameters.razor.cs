using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using log4net;
using Sentry;
using PririDex.Common;
using PririDex.Common.Database;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Grid;
using PririDex.Common.Models;
using PririDex.Common.Models.Views;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Views;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using Microsoft.AspNetCore.WebUtilities;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Viewer;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Api;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;

#pragma warning disable S1481

namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        #region parameter
        /// <summary>
        /// Indicates whether this SmGrid instance is used in a LinkList within the SelectionView.
        /// </summary>
        [Parameter]
        public bool IsUsedInLinkList { get; set; } = false;
        #endregion

        private bool ShowSwitchButton
        {
            get
            {
                if (_showSwitchButton == null)
                {
                    // The setting is read once and cached for the life of the component. Any value
                    // that starts with "F" after trimming, in any case, hides the button. A
                    // missing setting falls back to "TRUE", which shows it.
                    _showSwitchButton = !SmGridHelper.GetParameterValue(StateProvider,"WEB", "ShowSwitchTreeGrid", "TRUE").Trim().StartsWith("F", StringComparison.OrdinalIgnoreCase);
                }

                return _showSwitchButton.Value;
            }
        }

        /// <summary>
        /// IndicatesNote: Only set to true if the current Grid object is used within the scope of SelectionView.
        /// it's required to modify some of the default behaviour in order to improve the performance.
        /// </summary>
        [Parameter]
        public bool IsUsedInSelectionView { get; set; } = false;

        /// <summary>
        /// Currently chosen child view.
        /// </summary>
        [Parameter]
        public ChildView? ChildView { get; set; }

        /// <summary>
        /// data for the profilecard.
        /// </summary>
        [Parameter]
        public ProfileCardModel? ProfileCardModel { get; set; }

        /// <summary>
        /// Data for map
        /// </summary>
        [Parameter]
        public Geo.GeoControl? GeoControl { get; set; }

        #region events
        /// <summary>
        /// Called when view is initialized.
        /// </summary>
        [Parameter]
        public EventCallback<OnFirstReadEventArgs> OnFirstRead { get; set; }

        /// <summary>
        /// Called when an row is double clicked.
        /// </summary>
        [Parameter]
        public EventCallback<GridRowClickEventArgs> OnRowDoubleClick { get; set; }

        /// <summary>
        /// Is fulltextsearch selected
        /// </summary>
        [Parameter]
        public FullTextSearchRequest? FulltextSearch { get; set; } = null;

        /// <summary>
        /// Called when data has changed.
        /// </summary>
        [Parameter]
        public EventCallback<OnDataChangedEventArgs> OnDataChanged { get; set; }

        /// <summary>
        /// The planning session
        /// </summary>
        [Parameter]
        public PlanningViewSession? PlanningSession { get; set; }
        #endregion

        /// <summary>
        /// Sort and Grouping Properties of the Grid.
        /// used as Parameter in FetchData. So a Grid Requst can be send to the server.
        /// </summary>
        private GridState? GridState { get; set; } = null;
        
        /// <summary>
        /// A Reference to Column Filter Element
        /// </summary>
        ColumnFilter? ColumnFilterWindow { get; set; } = null;

        /// <summary>
        /// Indicates whether filter buttons should be displayed.
        /// </summary>
        public bool ShowFilterButtons { get; set; } = false;

        /// <summary>
        /// Passes instance of SmGrid to javascript function onScroll
        /// </summary>
        private DotNetObjectReference<SmGrid>? IndexDotNetInstance { get; set; } = null;

        /// <summary>
        /// Telerik Grid
        /// </summary>
        private TelerikGrid<SeltavanItem>? Grid { get; set; } = null;

        /// <summary>
        /// If filtering is active or column header template will be used a backup copy of the rows for paging is required
        /// </summary>
        private List<SeltavanItem>? GridDataEx { get; set; } = null;

        /// <summary>
        /// Holds the Grids data returned from the view
        /// </summary>
        private SeltavanView? View { get; set; } = null;
        
        /// <summary>
        /// Filtering data of the grid.
        /// </summary>
        private List<SeltavanItem>? GridFilteringData { get; set; } = null;

        /// <summary>
        /// Determines the status of autofit, Used for database views to determine if grid should be autofited once on first bind.
        /// </summary>
        private bool AutoFitFlag { get; set; }

        // flag used to determine if javascript is loaded and grid rowheight and rowcount was computed.
        private bool ReadyToRumble { get; set; } = false;

        /// <summary>
        /// A reference to the grid view settings window.
        /// </summary>
        private GridViewSettingsWindow? GridViewSettingsWindow { get; set; } = null;

        /// <summary>
        /// Current /helper object of a database based view object. should be null if ViewObject is of type chart
        /// </summary>
        private DtsInfo? DtsInfo { get; set; } = null;


        /// <summary>
        /// The name of the database view if this instance returns a database based view object, should be null if ViewObject is of type chart
        /// </summary>
        public string? DatabaseViewName => DtsInfo?.ViewName;

        /// <summary>
        /// Search-String , injected by UniversalSearchBox by @bind:get and @bind:set
        /// </summary>
        private string? SearchValue { get; set; } = null;

        /// <summary>
        /// Grid-Updater
        /// </summary>
        private SmGridUpdater? GridUpdater { get; set; } = null;

        private bool SearchAllColumns {
            get
            {
                return _searchAllColumns;
            }
            set
            {
                // Changing the search mode clears the current search text and the search box, then
                // removes the filter. Setting the same value again does nothing.
                bool modified = _searchAllColumns != value;
                _searchAllColumns = value;
                if (modified)
                {
                    SearchValue = null;
                    if(_gridUniversalSearchBox != null)
                    {
                        _gridUniversalSearchBox.ClearSearch();
                    }

                    if (string.IsNullOrEmpty(SearchValue))
                    {
                        DeleteFilterAsync();
                    }
                }
            }
        }

        /// <summary>
        /// indicates if a filter set is assigned to the grid.
        /// </summary>
        public bool FilterSet { get; set; } = false;

        /// <summary>
        /// Css to hide the toolbar if necessary.
        /// </summary>
        private string GetToolBarStyle()
        {
            string style = "";

            // The toolbar is hidden through CSS scoped to this grid's Id, unless this is the trash
            // view or filtering is usable.
            if (!IsTrashView && !CanUseGridFilter())
            {
                style = "#" + Id;
                style += " .k-grid .k-toolbar { " + Environment.NewLine;
                style += "	 display: none;" + Environment.NewLine;
                style += "}" + Environment.NewLine;
            }

            return style;
        }

        private bool CanUseGridFilter()
        {
            // Filtering is allowed either by the flag or by a full-text request that explicitly
            // has UseFulltext set to false. A null UseFulltext does not count.
            bool result = _gridFilterAllowed;

            if (!result)
            {
                FullTextSearchRequest? request = FulltextSearch;

                if (request != null)
                {
                    bool? useFulltext = request.UseFulltext;
                    if (useFulltext == false)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Converts date time Compares the date-time to system clock etc
        /// </summary>
        private static bool IsFaelligkeitOverdue(DateTime? dt)
        {
            if(dt == null)
            {
                return false;
            }
            TimeSpan? diffTime = dt - DateTime.Now;

            // The update counts as overdue only when it is at least one whole day in the past.
            // TimeSpan.Days truncates toward zero, so 20 hours late gives Days 0 and is not
            // overdue, while 30 hours late gives Days -1 and is overdue.
            if (Math.Abs(diffTime.Value.Days) > 0 && TimeSpan.Compare(diffTime.Value, TimeSpan.Zero) < 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts timespan in Datetime from today etc..
        /// </summary>
        private static string GetFaelligkeitString(DateTime? dt)
        {
            string faelligkeitString = string.Empty;

            if (dt==null)
            {
                return faelligkeitString;
            }

            if (dt != null)
            {
                TimeSpan? diffTime = (dt - DateTime.Now);
                if (diffTime == null)
                {
                    return faelligkeitString;
                }
                TimeSpan fristTime = diffTime.Value;

                bool heute = false;
                bool hour = false;
                bool minutes = false;

                if (Math.Abs(fristTime.Days) > 0)
                {
                    // The value is rounded up in magnitude for future dates. For example, 2.3 days
                    // ahead gives Round(2.8) = 3. For 2.3 days past, Round(-1.8) = -2, which is
                    // shown as 2.
                    faelligkeitString = Math.Abs(Math.Round(fristTime.TotalDays + 0.5)).ToString();
                }
                else if (Math.Abs(fristTime.Hours) > 0)
                {
                    hour = true;
                    faelligkeitString = Math.Abs(Math.Round(fristTime.Hours + 0.5)).ToString();

                    // Less than a day in the past is shown as "Heute". Less than a day in the
                    // future is shown in hours or minutes.
                    if (TimeSpan.Compare(fristTime, TimeSpan.Zero) <= 0)
                    {
                        heute = true;
                    }
                }
                else
                {
                    hour = false;
                    minutes = true;
                    faelligkeitString = Math.Abs(Math.Round(fristTime.Minutes + 0.5)).ToString();

                    if (TimeSpan.Compare(fristTime, TimeSpan.Zero) <= 0)
                    {
                        heute = true;
                    }
                }

                if (heute)
                {
                    faelligkeitString = "Heute";
                }
                else if (TimeSpan.Compare(fristTime, TimeSpan.Zero) < 0)
                {
                    if (minutes)
                    {
                        faelligkeitString = "seit " + faelligkeitString + " Minuten fällig";
                    }
                    else if (hour)
                    {
                        faelligkeitString = "seit " + faelligkeitString + " Stunden fällig";
                    }
                    else
                    {
                        faelligkeitString = "seit " + faelligkeitString + " Tagen fällig";
                    }
                }
                else
                {
                    if (minutes)
                    {
                        faelligkeitString = "in " + faelligkeitString + " Minuten fällig";
                    }
                    else if (hour)
                    {
                        faelligkeitString = "in " + faelligkeitString + " Stunden fällig";
                    }
                    else
                    {
                        faelligkeitString = "in " + faelligkeitString + " Tagen fällig";
                    }
                }
            }

            return faelligkeitString;
        }

        /// <summary>
        /// Converts datetime to "days from now"
        /// </summary>
        static string FormatDayFrom(DateTime? dt)
        {
            if (dt == null)
            {
                return string.Empty;
            }

            // Only the date parts are compared, so the time of day is ignored. A date 3 days ago
            // gives "03" and a future date gives a negative value such as "-03". The "00" format
            // pads to at least two digits.
            TimeSpan ts = DateTime.Now.Date - dt.Value.Date;
            return ($"{ts.TotalDays:00}");
        }

        /// <summary>
        /// Converts datetime to "days from now"
        /// </summary>
        static string FormatDayTo(DateTime? dt)
        {
            if (dt == null)
            {
                return string.Empty;
            }

            // This is the mirror of FormatDayFrom: future dates are positive, so a date in 5 days
            // gives "05".
            TimeSpan ts = dt.Value.Date - DateTime.Now.Date;
            return ($"{ts.TotalDays:00}");
        }

        static string FormatKw(DateTime? dt, bool showYear = false)
        {
            if (dt == null)
            {
                return string.Empty;
            }

            // ISO 8601 weeks start on Monday, and week 1 contains the first Thursday. The year is
            // taken from ISOWeek.GetYear because late December can belong to week 1 of the next
            // year, and early January can belong to week 52 or 53 of the previous year.
            int weekOfYear = ISOWeek.GetWeekOfYear(dt.GetValueOrDefault(DateTime.Now));

            if (showYear)
            {
                int year = ISOWeek.GetYear(dt.GetValueOrDefault(DateTime.Now));
                return ($"{weekOfYear:00}/{year}");
            }

            return ($"{weekOfYear:00}");
        }

        /// <summary>
        /// Key für die einzelne Spalte - durch den Index wird sichergestellt, wenn mehrere Spalten identisch sind,
        /// dass diese nicht gleichzeitig im Funktionsumfang angesprochen werden. (Z.B.: Onlinegeometrie aus und einschalten)
        /// Die ID wird für den Filterbutton @ref genutzt.
        /// </summary>
        private string GetColumnKey(string columnId,int index)
        {
            if (View == null)
            {
                return columnId;
            }

            string columnKey = columnId;
            int duplicateIndex = 0;

            // This counts how often columnId occurs up to and including this index. The first
            // occurrence keeps the plain id and the second becomes "id-2". The grid Id suffix
            // keeps keys unique when several grids are on one page. For example, "A-grid1" and
            // "A-2-grid1".
            for (int i = 0; i < View.ColumnSettings.Count && i <= index; i++)
            {
                if (View.ColumnSettings[i].ColumnId == columnId)
                {
                    duplicateIndex++;
                }
            }

            if (duplicateIndex > 1)
            {
                columnKey = $"{columnId}-{duplicateIndex}";
            }

            return columnKey + "-" + Id;
        }

        /// <summary>
        /// Sets the _currentClassId and _currentObjectId variables to communicate between TreeView and grids.
        /// </summary>
        public void SetCurrentObject(int classId, int objectId)
        {
            _currentClassId = classId;
            _currentObjectId = objectId;
        }

        private string GetGroupHeaderText(string? fieldName, object? value, int? count)
        {
            // A count given by the caller wins. Otherwise the count is looked up by field and then
            // by group value. Empty values are stored under string.Empty, so they are looked up
            // the same way.
            if (count == null && !string.IsNullOrEmpty(fieldName))
            {
                if (_groupedDataCount.TryGetValue(fieldName, out var countsByValue))
                {
                    object key = SmGridGroupHeaderHelper.IsEmptyValue(value) ? string.Empty : value!;

                    if (countsByValue.TryGetValue(key, out var searchCount))
                    {
                        count = searchCount;
                    }
                }
            }

            return SmGridGroupHeaderHelper.AppendSums(SmGridGroupHeaderHelper.Format(value, count), GetGroupSumTexts(value));
        }

        // Label-Segmente (Label, Wert) der eigenen Gruppensummen in Anzeige-Reihenfolge der Spalten.
        private IEnumerable<(string label, string text)> GetGroupSumTexts(object? groupKey)
        {
            // Sums are keyed by the group value. If there is no group, no view or no sums, the
            // result is an empty sequence rather than null.
            if (groupKey == null || View == null || !_groupSums.TryGetValue(groupKey, out Dictionary<string, double>? sumsByWire))
            {
                return Array.Empty<(string label, string text)>();
            }

            return SmGridGroupHeaderHelper.GetSumTexts(
                SmGridGroupHeaderHelper.OrderByDisplay(View.ColumnSettings, _gridViewColumns),
                sumsByWire);
        }

        // Gruppenfuß-Summe aus derselben Wert-Quelle wie der Gruppenkopf.
        private string GetGroupFooterSum(ColumnSetting column, object? groupKey)
        {
            // This uses the same _groupSums source as the header, so the footer and the header
            // show the same number. A group or column without a sum shows an empty cell.
            if (groupKey == null || !_groupSums.TryGetValue(groupKey, out Dictionary<string, double>? sumsByWire)
                || !sumsByWire.TryGetValue(SmGridGroupHeaderHelper.GetSumWireName(column), out double value))
            {
                return string.Empty;
            }

            return PririDex.Common.Database.NumberFormatHelper.FormatSum(value, column.NumberFormat);
        }

        private string AppendGroupSums(string header, object? groupKey)
        {
            return SmGridGroupHeaderHelper.AppendSums(header, GetGroupSumTexts(groupKey));
        }

        // Für Erweiterungsprojekte / Kunden indirekt nutzbar: Den aktuell auf dem Grid angezeigten Datensatz abholen.
        public List<SeltavanItem>? GetCurrentGridData()
        {
            return CurrentGridData;
        }

        /// <summary>
        /// This returns [previous, selected, next] around the first selected item, with null at the
        /// first or last row. It returns null when nothing is selected.
        /// </summary>
        public List<SeltavanItem> GetSelectedTriple()
        {
            // Resultat beginnen
            List<SeltavanItem>? result = null;

            // Ausgewähltes Element
            if (SelectedItems.Any())
            {
                List<SeltavanItem> selectedItems = SelectedItems.ToList();

                if (CurrentGridData.IndexOf(selectedItems[0]) > 0 && CurrentGridData.IndexOf(selectedItems[0]) < CurrentGridData.Count - 1)
                {
                    result = [
                        CurrentGridData[CurrentGridData.IndexOf(selectedItems[0])-1],
                        selectedItems[0],
                        CurrentGridData[CurrentGridData.IndexOf(selectedItems[0])+1]
                    ];
                }
                else if (CurrentGridData.IndexOf(selectedItems[0]) == 0)
                {

                    result = [
                        null,
                        selectedItems[0],
                        CurrentGridData.Count > 1 ? CurrentGridData[CurrentGridData.IndexOf(selectedItems[0])+1] : null
                    ];

                }
                else if (CurrentGridData.IndexOf(selectedItems[0]) == CurrentGridData.Count - 1)
                {
                    result = [
                        CurrentGridData[CurrentGridData.IndexOf(selectedItems[0])-1],
                        selectedItems[0],
                        null
                    ];

                }

            }

            return result;
        }

        public bool IsSorted()
        {
            if (Grid != null)
            {
                GridState<SeltavanItem> state = Grid.GetState();
                if (state == null)
                {
                    return false;
                }

                _ = state.ColumnStates.ToList();

                List<SortDescriptor> sortDesc = state.SortDescriptors.ToList();

                return sortDesc.Count > 0;
            }

            return false;
        }

        public async Task TreeIndexDownAsync()
        {

            // Resultat
            List<SeltavanItem> currentItemPart = GetSelectedTriple();
            SeltavanItem? currentItem = currentItemPart?[1];
            if (currentItemPart != null && currentItem != null)
            {
                int currentItemId = currentItem.GetObjectId();

                if (await SmGridHelper.TreeIndexDown(StateProvider, currentItemPart) == true)
                {
                    // The moved object's id is remembered so that it can be selected again after
                    // the rebind reloads the rows.
                    _selectItemAfterRender = currentItemId;
                    await RebindAsync();
                }

            }
        }

        public async Task TreeIndexUpAsync()
        {

            // Resultat
            List<SeltavanItem> currentItemPart = GetSelectedTriple();
            SeltavanItem? currentItem = currentItemPart?[1];
            if (currentItemPart != null && currentItem != null)
            {
                int currentItemId = currentItem.GetObjectId();

                if (await SmGridHelper.TreeIndexUp(StateProvider, currentItemPart) == true)
                {
                    // The same re-select after rebind as in TreeIndexDownAsync.
                    _selectItemAfterRender = currentItemId;
                    await RebindAsync();
                }

            }
        }

        public async Task RebindAsync()
        {
            if (Grid != null)
            {
                Grid.Rebind();
                
                // Rendering is marshalled through InvokeAsync, so this can be called from outside
                // the renderer's context, for example after an await in a live update.
                await InvokeAsync(StateHasChanged);
            }
        }

        private string CalcColumnWidth(string colId, int width)
        {
            string colWidth = "";

            if (width <= 0)
            {
                // A width of zero or less falls back to 64px.
                colWidth = "64px";
            }
            else
            {
                colWidth = width.ToString() + "px";
            }


            return colWidth;
        }

        /// <summary>
        /// Stellt sicher, dass der Breiten-Cache zur aktuellen Grid-Instanz
        /// gehoert und verwirft ihn andernfalls.
        /// </summary>
        private void EnsureFrozenWidthsForCurrentGrid()
        {
            // The width cache belongs to one _GridKey. When the key changes, for example for a new
            // grid instance, all frozen widths are discarded and calculated again.
            if (_frozenWidthsForKey != _GridKey)
            {
                _frozenColumnWidths = new Dictionary<string, string?>();
                _frozenWidthsForKey = _GridKey;
            }
        }

        /// <summary>
        /// Liefert die eingefrorene Breite einer Spalte. Sie wird beim ersten Aufruf
        /// berechnet und bleibt bis zum Wechsel des Grid-Schlüssels unverändert.
        /// </summary>
        private string? GetStableColumnWidth(string colKey, int width)
        {
            EnsureFrozenWidthsForCurrentGrid();

            bool fillWidth = ViewSettings?.AutoSizeGrid == true;
            // Fill mode uses its own cache key, so switching AutoSizeGrid does not reuse a fixed
            // width, and vice versa. Fill columns are cached as null, which means no width is set.
            string cacheKey = fillWidth ? colKey + ":fill" : colKey;

            if (_frozenColumnWidths!.TryGetValue(cacheKey, out string? existing))
            {
                return existing;
            }

            // Fill-Spalten bekommen keine feste Breite.
            string? computed = fillWidth ? null : CalcColumnWidth(colKey, width);

            _frozenColumnWidths[cacheKey] = computed;

            return computed;
        }

        /// <summary>
        /// Eingefrorene Breite der ClassId-Icon-Spalte, damit nachfolgende Binds
        /// die Breite nicht verändern.
        /// </summary>
        private string? GetStableClassIdWidth()
        {
            // When the ClassId icon column is not rendered, no width is reported and nothing is
            // cached.
            if (!SmGridHelper.ShouldRenderClassIdColumn(ViewSettings, _fileManagedView, HasActiveHeaderAction()))
            {
                return null;
            }

            EnsureFrozenWidthsForCurrentGrid();

            // The icon column shares the frozen cache under its own key, so later binds keep its
            // first width.
            if (_frozenColumnWidths!.TryGetValue(RootClassIdColumnKey, out string? existing))
            {
                return existing;
            }

            string width = SmGridHelper.GetClassIconWidthPx(StateProvider, _fileManagedView);
            _frozenColumnWidths[RootClassIdColumnKey] = width;
            return width;
        }

        /// <summary>
        /// Creates a new Child Reference that points to ChildView and marks the last ChildView as inactive.
        /// This function should be invoked by TreeView.razor after the user selects a new ChildView.
        /// </summary>
        private void SwitchChildViewReference() => _childViewReferenceLease.SwitchTo(ChildView);

        private async Task ApplyPendingUpdateAsync()
        {
            GridUpdateEventArgs? pendingUpdate = _pendingUpdate;
            // A held update is applied only once the grid exists and JavaScript has set up the row
            // metrics. It is cleared before it is applied, so it runs only once.
            if (pendingUpdate == null || !ReadyToRumble || Grid == null)
            {
                return;
            }

            _pendingUpdate = null;
            await OnGridUpdated(pendingUpdate);
        }

        private async Task OnGridUpdated(GridUpdateEventArgs args)
        {
            if (_isUsingDtsData == false) return;

            if (!ReadyToRumble || Grid == null)
            {
                // Only one update is held while the grid is not ready. The first one is kept
                // unless a later one needs a full refresh, in which case that later one replaces
                // it. So a full refresh is never lost to a partial one.
                _pendingUpdate = _pendingUpdate == null || args.RequiresFullRefresh ? args : _pendingUpdate;
                return;
            }

            // Updates are passed through the debouncer, so a burst of live changes leads to fewer
            // refetches and rebinds.
            await _updateDebouncer.QueueAsync(args, ApplyGridUpdateAsync);
        }

        private async Task ApplyGridUpdateAsync(GridUpdateEventArgs args)
        {
            if (_isUsingDtsData == false) return;

            if (!ReadyToRumble || Grid == null)
            {
                // Same holding rule as in OnGridUpdated, because a debounced update can arrive
                // after the grid has stopped being ready.
                _pendingUpdate = _pendingUpdate == null || args.RequiresFullRefresh ? args : _pendingUpdate;
                return;
            }

            string tokenId = StateProvider.GetTokenId();
            var http = StateProvider.GetHttpClient();

            await SmGridHelper.FetchDataDtsUpdate(http, tokenId, DtsInfo!, CancellationToken.None);
            if (_isUsingDtsData)
            {
                // An empty setting, or one starting with "T", allows a partial refresh. Only the
                // current rows are refreshed, and only when the incoming update does not itself
                // require a full refresh.
                if (string.IsNullOrWhiteSpace(_partialRefresh) || _partialRefresh.StartsWith("T"))
                {
                    // Kommt die Anfrage ursprünglich als Partial Refresh
                    if (args.RequiresFullRefresh == false)
                    {
                        _refreshOnlyCurrentData = true;
                    }
                }

                RebindGrid(true, false);
            }

            // The ":TRACE" variants of the setting also report each refresh to the user as a debug
            // notice.
            if (string.Equals(_partialRefresh, "TRUE:TRACE", StringComparison.OrdinalIgnoreCase))
            {
                await StateProvider.NotifyAsync(StateProvider, "DEBUG: Partielles Update für '" + ViewName + "' durchgeführt.");
            }
            else if (string.Equals(_partialRefresh, "FALSE:TRACE", StringComparison.OrdinalIgnoreCase))
            {
                await StateProvider.NotifyAsync(StateProvider, "DEBUG: Refresh für '" + ViewName + "' durchgefüht.");
            }

            await InvokeAsync(() => StateHasChanged());
        }

        private async Task SwitchToTreeButton_Clicked(MouseEventArgs e)
        {
            await RequestTreeViewAsync();
        }

        /// <summary>
        /// Raises the RequestTreeView event so that a Treeview will be displayed.
        /// </summary>
        public async Task RequestTreeViewAsync()
        {
            RequestTreeView?.Invoke(new GridViewObject
            {
                ViewName = ViewName,
                ViewQuery = ViewQuery,
                ChildClass = ChildClass,
                ParentClass = ParentClass,
                ObjectId = ObjectId,
                RuntimeGridViewKey = ChildView?.GetKeyName(),
                LinkDirection = _linkDirection
            });

            await InvokeAsync(() => StateHasChanged());
        }

        public async Task SelectItem(string basicObjectKey)
        {
            if (_isDisposed || CurrentGridData == null)
            {
                return;
            }

            // If there is no data yet, the key ("classId,objectId") is kept in _objectToSelect so
            // that it can be selected once rows arrive. Any match clears the earlier pending key.
            var selectItems = CurrentGridData.ToList();
            if (selectItems.Count == 0)
            {
                _objectToSelect = basicObjectKey;
                return;
            }

            _objectToSelect = null;

            bool rebind = false;
            for (int i = 0; i < selectItems.Count; i++)
            {
                int objectClassId = selectItems[i].GetClassId();
                int objectId      = selectItems[i].GetObjectId();

                string combinedKey = $"{objectClassId},{objectId}";
                if (basicObjectKey == combinedKey)
                {
                    List<SeltavanItem> item = new List<SeltavanItem>(1);
                    item.Add(selectItems[i]);
                    SelectedItems = item;
                    rebind = true;
                    break;
                }
            }

            if (rebind == true)
            {
                await InvokeAsync(() => StateHasChanged());
            }
        }

        public async Task SelectItems(List<SeltavanItem> selectItems)
        {
            if (_isDisposed || CurrentGridData == null)
            {
                return;
            }

            var currentData = CurrentGridData.ToList();
            if (currentData.Count == 0)
            {
                return;                
            }
            
            bool rebind = false;
            List<SeltavanItem> item = new List<SeltavanItem>();

            // Items are matched by class id and object id, and the instances from the current data
            // are selected, not the ones passed in. Callers' items that are not found are skipped.
            for (int i = 0; i < selectItems.Count; i++)
            {
                for (int j = 0; j < currentData.Count; j++)
                {
                    int objectClassId = currentData[j].GetClassId();
                    int objectId = currentData[j].GetObjectId();

                    if (selectItems[i].GetClassId() == objectClassId && selectItems[i].GetObjectId() == objectId)
                    {
                        item.Add(currentData[j]);
                        rebind = true;
                        break;
                    }
                }
            }

            if (rebind == true)
            {
                SelectedItems = item;
                await InvokeAsync(() => StateHasChanged());
                await EnsureVisibleSelection();
            }
        }

        public async Task EnsureVisibleSelection()
        {
            if (_moduleTask != null && SelectedItems.ToList().Count > 0)
            {
                // The short delay lets the selection render before scrolling. The class name "ctx"
                // + lower-case Id + "d" has to match the class used in the row markup and in the
                // JS module.
                await Task.Delay(20);
                // In JS referenzierter Klassenname ist quasi aus BlazorId abgeleitet
                string refName = "ctx" + Id?.ToLower() + "d";

                // Zur ausgewählten Zeile scrollen
                await _moduleTask.InvokeVoidAsync("scrollToSelectedRow", "." + refName);
            }

        }

        /// <summary>
        /// Event Handler für ColumnDropped Events der SmGridViewHeaderActionRow.
        /// Verarbeitet Spalten von Tabellendaten oder von Attributen.
        /// </summary>
        public async Task ColumnDropped(ColumnDroppedEventArgs e)
        {
            // A drop that arrives while a column settings write is running is ignored, not queued.
            if (_columnSettingsWriteInProgress)
                return;

            _columnSettingsWriteInProgress = true;
            // Die Settings-Row-Turn wird über den gesamten Schreibvorgang gehalten
            // und danach wieder freigegeben.
            Action releaseTurn = await AcquireSettingsRowTurnAsync();
            _settingsRowTurnHeld = true;
            try
            {
                if (e.TableData is not null)
                {
                    await HandleTableDataColumnDroppedAsync(e.TableData, e);
                    return;
                }

                await OnColumnDropped(e);
            }
            finally
            {
                _settingsRowTurnHeld = false;
                releaseTurn();
                _columnSettingsWriteInProgress = false;
            }
        }

        private RenderFragment<object>? GetNumberFormatTemplate(ColumnSetting column)
        {
            // Without a number format, no template is returned, so the grid uses its default cell
            // rendering.
            if (string.IsNullOrEmpty(column.NumberFormat))
            {
                return null;
            }

            return item => builder =>
            {
                builder.AddContent(0, SmGridHelper.FormatNumberCell(item, column));
            };
        }
    }
}
