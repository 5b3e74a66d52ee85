/*
 * Drives a Telerik grid that shows a SELTAVAN view: it follows the bound view name, opens or
 * rebuilds the view and its context menu, reloads rows through either the DTS update path or a
 * direct data query, and keeps the selection consistent with the rows that remain. Row and cell
 * render callbacks attach CSS classes for per-value colors read from control-right XML conditions,
 * for expired or trashed rows, and for column alignment and wrapping. Selection changes flow
 * through OnSelect, which refreshes context-menu locks and raises OnSelectionChanged when the
 * selection differs. DTS state is tied to a view identity, so a new identity clears cached results
 * and cancels the running read. Rebuilds count themselves and first wait for settings-row writes.
 * Saved grid states are checked against the current columns, and filters and groups whose column
 * is gone are renamed or dropped.
 */
using PririDex.Common.DisplaySettings;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components;
using PririDex.Common.Enum;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Query;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Core;
using PririDex.Common.Grid;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PririDex.Common.Logging;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Main grid component for displaying SELTAVAN views (Object- or Data-Grid).
    /// </summary>
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// In trash mode rows get the sm-trash-row class and double-clicks are ignored. No DTS
        /// identity is created, and the context menu is rebuilt whenever this flag differs from the
        /// one it was built for.
        /// </summary>
        [Parameter] public bool IsTrashView { get; set; } = false;
        [Parameter] public int TrashClassId { get; set; } = -1;
        /// <summary>
        /// Raised from OnSelect with the effective selection, unless
        /// _suppressSavedSelectionNotification is set.
        /// </summary>
        [Parameter] public Action<List<SeltavanItem>> OnSelectionChanged { get; set; }
        [Parameter] public Action<GridViewObject> RequestTreeView { get; set; }

        [Parameter]
        public Func<int, Task> OnClassIdChanged { get; set; }

        /// <summary>
        /// Writes the backing field directly instead of going through the SelectedItems setter, so
        /// OnSelect does not run and OnSelectionChanged is not raised. Only the context-menu locks
        /// are refreshed and the component is re-rendered.
        /// </summary>
        public void ClearSelectedItems()
        {
            _selectedItems = Array.Empty<SeltavanItem>();
            RefreshContextMenuLocksAsync();
            StateHasChanged();
        }

        /// <summary>
        /// Copies the ViewName parameter into _viewName. OnParametersSetSafeAsync compares
        /// _viewName with _oldViewName to decide whether the view must be opened.
        /// </summary>
        protected override void OnParametersSet()
        {
            SyncViewName();
        }

        /// <summary>
        /// Takes over the bound view name; a changed name re-arms the first-load auto-fit.
        /// </summary>
        private void SyncViewName()
        {
            // Only a different name re-arms auto-fit. Passing the same name again keeps the
            // current FirstAutoFit state.
            if (_viewName != ViewName)
            {
                _viewName = ViewName;
                FirstAutoFit = true;
            }
        }

        /// <summary>
        /// The setter routes every assignment, such as the one in SelectAll, through OnSelect, so
        /// listeners are notified and the info text is updated.
        /// </summary>
        public IEnumerable<SeltavanItem> SelectedItems
        {
            get => _selectedItems;
            private set
            {
                _selectedItems = value;
                OnSelect(_selectedItems);
            }
        }

        private string GetFilterButtonDeleteClass()
        {
            return FilterSet ? "sm-deletefilter-button" : "sm-deletefilter-button-hidden";
        }

        /// <summary>
        /// Acts only on a real change, so repeated calls with the same value do not call
        /// ChangeViewCountAsync again.
        /// </summary>
        private async Task SetFilterSet(bool b)
        {
            if (FilterSet != b)
            {
                FilterSet = b;
                await StateProvider.ChangeViewCountAsync(-2);
            }
        }

        /// <summary>
        /// Acts only on a real change, in the same way as SetFilterSet.
        /// </summary>
        private async Task SetSortSet(bool b)
        {
            if (SortSet != b)
            {
                SortSet = b;
                await StateProvider.ChangeViewCountAsync(-2);
            }
        }

        private bool HasActiveHeaderAction()
        {
            return SmGridHelper.HasActiveHeaderAction(
                FilterSet,
                SortSet,
                SmGridHelper.GetShowSortClearIcon(StateProvider));
        }

        /// <summary>
        /// The sort-clear button shows only when no filter is set, a sort is set and the provider
        /// enables the sort-clear icon. When both a filter and a sort are active, only the
        /// filter-delete button from GetFilterButtonDeleteClass is visible.
        /// </summary>
        private string GetSortButtonDeleteClass()
        {
            return !FilterSet && SortSet && SmGridHelper.GetShowSortClearIcon(StateProvider)
                ? "sm-deletefilter-button"
                : "sm-deletefilter-button-hidden";
        }

        /// <summary>
        /// Called before create context menu
        /// </summary>
        /// <param name="rights"></param>
        /// <returns></returns>
        public async Task SetControlRightsAsync(Dictionary<string, List<PcControlRight>> rights)
        {
            // The color table is rebuilt from scratch on each call, so colors from earlier rights
            // are dropped.
            _controlRights = rights;
            _gridColorCodes.Clear();
            // Walks every right that has a non-empty Condition, parses the condition as XML and
            // collects ROW elements from it.
            foreach (var key in _controlRights.Keys)
            {
                var v = _controlRights[key];
                if (v.Count > 0)
                {
                    foreach (var pcr in v)
                    {
                        if (!string.IsNullOrEmpty(pcr.Condition))
                        {
                            // Each condition is parsed inside its own try, so malformed XML skips
                            // only that condition and the remaining rights are still processed.
                            try
                            {
                                var xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(pcr.Condition);
                                if (xmlDoc.DocumentElement != null)
                                {
                                    // The XPath //ROW matches ROW elements at any depth of the
                                    // condition document.
                                    var nodes = xmlDoc.SelectNodes("//ROW");
                                    if (nodes != null)
                                    {
                                        for (int i = 0; i < nodes.Count; i++)
                                        {
                                            if (nodes[i] != null)
                                            {
                                                if (nodes[i]?.Attributes != null)
                                                {
                                                    if (nodes[i]?.Attributes?["COLOR"] != null)
                                                    {
                                                        if (nodes[i]?.Attributes?["VALUE"] != null)
                                                        {
                                                            // A row needs both VALUE and COLOR attributes, and a
                                                            // COLOR that does not parse as an int is skipped.
                                                            var value = nodes[i]?.Attributes?["VALUE"]?.Value ?? "";
                                                            if (int.TryParse(nodes[i]?.Attributes?["COLOR"]?.Value ?? "",
                                                                    out var intColor))
                                                            {
                                                                // Color.FromArgb(int) reads the number as a packed
                                                                // 32-bit ARGB value, which is then turned into the
                                                                // hex string used in the CSS rule.
                                                                var colHex =
                                                                    PcHelpFunctions.HexConverter(
                                                                        Color.FromArgb(intColor));
                                                                // The key is built as "COLOR" + SHA-256 hash + "C",
                                                                // the same formula OnRowRender applies to
                                                                // CND_CN_KKS_NUMMER. A row whose value equals VALUE
                                                                // therefore gets a class that matches a rule from
                                                                // GetColorClasses; for example, VALUE A1 yields
                                                                // COLOR<hash of A1>C.
                                                                value =
                                                                    "COLOR" + PririDex.Common.Helpers.HelpFunctions.CalculateSha256Hash(value) +
                                                                    "C";
                                                                // TryAdd keeps the first color found for a value;
                                                                // later duplicates of the same VALUE are ignored.
                                                                _gridColorCodes.TryAdd(value, colHex);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                }
            }

            // Re-renders only when at least one color was found, so the stylesheet from
            // GetColorClasses is regenerated. InvokeAsync marshals the render onto the renderer's
            // context.
            if (_gridColorCodes.Count > 0)
                await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Emits one CSS rule per color key, for example ".COLOR&lt;hash&gt;C { background-color:
        /// &lt;hex&gt; !important; }". The !important lets the color take precedence over ordinary
        /// background declarations. It returns an empty string when no colors exist.
        /// </summary>
        private string GetColorClasses()
        {
            string style = string.Empty;
            foreach (var cl in _gridColorCodes.Keys)
            {
                var clHex = _gridColorCodes[cl];
                style += "." + cl + " { background-color: " + clHex + " !important; }" + Environment.NewLine;
            }

            return style;
        }

        private void OnRowRender(GridRowRenderEventArgs args)
        {
            if (args.Item is SeltavanItem item)
            {
                // The effective-date keys are built from the item's class id; class 22, for
                // example, gives K22_D_EFFECTIVE_FROM and K22_D_EFFECTIVE_UNTIL.
                var effectiveFrom = "K" + item.GetClassId() + "_D_EFFECTIVE_FROM";
                var effectiveUntil = "K" + item.GetClassId() + "_D_EFFECTIVE_UNTIL";

                // A color class is assigned only when the row has a non-null CND_CN_KKS_NUMMER
                // value. The hash is the same one used as the key in SetControlRightsAsync.
                if (item.Keys.Contains("CND_CN_KKS_NUMMER") && item["CND_CN_KKS_NUMMER"] != null)
                {
                    var cs = item["CND_CN_KKS_NUMMER"].ToString() ?? "";
                    cs = "COLOR" + PririDex.Common.Helpers.HelpFunctions.CalculateSha256Hash(cs) + "C";
                    args.Class = cs;
                }

                //invalid time range on effective from and effective until
                if (item.Keys.Contains(effectiveFrom) && item.Keys.Contains(effectiveUntil))
                {
                    // Both date columns must be present, but only the until value is compared, and
                    // only when it is a DateTime. A past date replaces any color class with
                    // invalid-object (plus sm-trash-row in trash mode) and returns early.
                    object eu = item[effectiveUntil];
                    if (eu is DateTime dateTime)
                    {
                        var effUntil = dateTime;
                        if (effUntil < DateTime.Now)
                        {
                            args.Class = IsTrashView ? "invalid-object sm-trash-row" : "invalid-object";
                            return;
                        }
                    }
                }
                // In trash mode sm-trash-row is appended to a color class that was already set, or
                // used alone when no class was set.
                if (IsTrashView)
                {
                    args.Class = string.IsNullOrWhiteSpace(args.Class)
                        ? "sm-trash-row"
                        : $"{args.Class} sm-trash-row";
                }
            }
        }

        /// <summary>
        /// Forwards to OnRowDoubleClick only outside trash mode and only when a handler is bound.
        /// </summary>
        private async Task OnRowDoubleClicked(GridRowClickEventArgs args)
        {
            // Trash view mode - prevent double-click
            if (IsTrashView)
            {
                return;
            }

            if (OnRowDoubleClick.HasDelegate)
                await OnRowDoubleClick.InvokeAsync(args);
        }

        /// <summary>
        /// args.Class is changed only when an alignment class was produced, so an empty result
        /// leaves the grid's default cell class untouched.
        /// </summary>
        private void OnCellRender(GridCellRenderEventArgs args, string columnName)
        {
            if (View != null && !string.IsNullOrEmpty(columnName))
            {
                string alignClass = GetCellAlignmentClass(columnName);
                if (!string.IsNullOrEmpty(alignClass))
                {
                    args.Class = alignClass;
                }
            }
        }

        /// <summary>
        /// Gets the CSS class for cell alignment based on column settings.
        /// Alignment: 0 = left, 1 = center, 2 = right
        /// </summary>
        private string GetCellAlignmentClass(string columnName)
        {
            // The column must first appear in View.ColumnSettings; its wrapping and alignment
            // values are then read from the matching entry in Columns. A column found only in one
            // of the two lists gets no class.
            string cssClass = string.Empty;
            if (View != null && !string.IsNullOrEmpty(columnName))
            {
                for (int i = 0; i < View.ColumnSettings.Count; i++)
                {
                    if (View.ColumnSettings[i].ColumnId == columnName)
                    {
                        var columnSettings = GetColumnSettingsByColumnId(columnName);
                        string classes = "";
                        
                        // Check multi-line (MultiLine == "1" means enable wrapping, so remove ellipsis)
                        // MultiLine "" or "0" means single-line, so apply ellipsis (default)
                        if (columnSettings != null && columnSettings.MultiLine != "1")
                        {
                            // Every MultiLine value other than "1", including empty or missing,
                            // gets ellipsis. For example, MultiLine "0" with TextAlign "2" yields
                            // "custom-ellipsis custom-txtalignright " with a trailing space.
                            classes += "custom-ellipsis ";
                        }
                        
                        // Check alignment: 0 = left, 1 = center, 2 = right
                        if (columnSettings != null && columnSettings.TextAlign == "1")
                        {
                            classes += "custom-txtaligncenter ";
                        }
                        else if (columnSettings != null && columnSettings.TextAlign == "2")
                        {
                            classes += "custom-txtalignright ";
                        }
                        else if (columnSettings != null && columnSettings.TextAlign == "0")
                        {
                            // Left align - no additional class (default Telerik behavior)
                        }
                        
                        if (!string.IsNullOrEmpty(classes))
                        {
                            cssClass = classes;
                        }
                        // Stops at the first ColumnSettings entry with this id.
                        break;
                    }
                }
            }
            return cssClass;
        }

        /// <summary>
        /// Linear search by GetId that returns the first match, or null when Columns is null or no
        /// column matches.
        /// </summary>
        private GridViewColumn GetColumnSettingsByColumnId(string columnName)
        {
            if (Columns == null) return null;
            foreach (var col in Columns)
            {
                if (col.GetId() == columnName)
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Disabled entries do nothing. A menu object's View takes precedence over Script, and
        /// Script over CommandName; for example, View X becomes "execview:X". The command is sent
        /// to the state provider with this grid as sender.
        /// </summary>
        private async Task ClickHandler(ContextMenuItem clickedItem)
        {
            if (clickedItem.Disabled) return;

            string command;
            if (!string.IsNullOrEmpty(clickedItem.MenuObject.View))
                command = "execview:" + clickedItem.MenuObject.View;
            else if (!string.IsNullOrEmpty(clickedItem.MenuObject.Script))
                command = "execscript:" + clickedItem.MenuObject.Script;
            else
                command = "execcommand:" + clickedItem.MenuObject.CommandName;
            if (StateProvider != null)
            {
                await StateProvider?.ExecuteCommandAsync(new ExecuteScriptArgs
                {
                    Command = command,
                    Sender = this
                });
            }
        }

        protected override async Task OnParametersSetSafeAsync()
        {
            // A context menu built for the other trash mode is marked missing so that it is
            // rebuilt below.
            if (_contextMenuBuiltForTrash != IsTrashView)
            {
                _hasContextMenu = false;
            }

            // The view is opened only when the bound name differs from the last opened one, and it
            // is opened before the context menu is built.
            if (_oldViewName != _viewName)
            {
                _oldViewName = _viewName;
                await OpenView();
            }

            if (!_hasContextMenu)
            {
                await BuildContextMenu();
            }
        }

        //called when view changes
        public async Task ShowView()
        {
            await OpenView();
            if (!_hasContextMenu)
                await BuildContextMenu();
            StateHasChanged();
            await OnParametersSetAsync();
        }

        /// <summary>
        /// Sets a new Viewname without opening the view
        /// </summary>
        /// <param name="viewName"></param>
        public void SetViewName(string viewName)
        {
            // Setting both names to the same value means the next OnParametersSetSafeAsync sees no
            // change and does not open the view.
            _oldViewName = viewName;
            _viewName = viewName;
        }

        /// <summary>
        /// Reopens the current view with its query, classes and object id.
        /// When preserveInitialViewSettings is set and no initial view settings are given,
        /// the ones of the last opened view are used again.
        /// </summary>
        public async Task HardRefreshViewAsync(
            CancellationToken cancelToken = default,
            List<GridViewColumn> viewSettings = null,
            ViewSettingsObject initialViewSettings = null,
            bool preserveInitialViewSettings = true,
            bool clearCache = false)
        {
            // Reopens with the current query, classes, object id and link direction. An explicitly
            // passed initialViewSettings wins; otherwise the last opened view's settings are
            // reused when preserveInitialViewSettings is true, and null is used when it is false.
            await ShowViewAsync(
                ViewName,
                ViewQuery,
                ChildClass,
                ParentClass,
                ObjectId,
                cancelToken,
                viewSettings,
                initialViewSettings ?? (preserveInitialViewSettings ? _initialViewSettings : null),
                clearCache: clearCache,
                linkDirection: _linkDirection);
        }

        /// <summary>
        /// Goes through the SelectedItems setter so OnSelect runs. It does nothing when the grid is
        /// missing or has no rows.
        /// </summary>
        public async Task SelectAll()
        {
            if (Grid != null && CurrentGridData.Any())
            {
                SelectedItems = CurrentGridData.ToList();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Opens the export window only when both the grid and the window exist.
        /// </summary>
        public async Task ExportGrid()
        {
            if (Grid != null)
            {
                if (_exportWindow != null)
                    await _exportWindow.ShowWindow();
            }
        }

        public async Task RefreshViewAsync(CancellationToken cancelToken = default)
        {
            string token = StateProvider.GetTokenId();

            List<ObjectData> data = null;

            //Sum Columns preprocessing
            if (_gridViewColumns != null)
            {
                // Each column flagged with SumColumn "1" is registered once with a starting total
                // of 0. Columns that already have an entry keep their values across refreshes.
                foreach (var col in _gridViewColumns)
                {
                    if (!string.IsNullOrEmpty(col.SumColumn) && col.SumColumn == "1" &&
                        !_sumDictionary.ContainsKey(col))
                    {
                        _sumDictionary.Add(col, 0);
                        _hasSumColumns = true;
                    }
                }
            }

            // DTS path: GridDataEx is cleared, and only when the grid is ready and present is the
            // server-side update fetched. The grid then either has default sizes applied through
            // its state or, when auto-fitting is disabled, is simply rebound.
            if (_isUsingDtsData)
            {
                GridDataEx = null;
                if (ReadyToRumble && Grid != null)
                {
                    await SmGridHelper.FetchDataDtsUpdate(
                        StateProvider.GetHttpClient(),
                        token,
                        DtsInfo,
                        cancelToken);
                    if (!_DisableAutoFitting)
                    {
                        var state = SetDefaultSizes(Grid.GetState());

                        // The state is applied only when SetDefaultSizes returns one.
                        if (state != null)
                        {
                            await SetStateAsync(state);
                        }
                    }
                    else
                    {
                        Grid.Rebind();
                    }
                }
            }
            else
            {
                // Direct path: rows are fetched only when Columns is known. The Data of the first
                // result entry is cast to List<object> and converted to grid items.
                if (Columns != null)
                    data = await GetViewDataAdvancedAsync(token,
                        ViewQuery,
                        Columns,
                        ObjectId,
                        cancelToken: cancelToken);

                // An empty or null result leaves GridDataEx, _GridKey and ReadyToRumble as they
                // were.
                if (data != null && data.Count > 0)
                {
                    GridDataEx = DataConverter.ConvertToObjectItem(StateProvider,
                        (List<object>)data[0].Data,
                        cancelToken: cancelToken);

                    _GridKey = Guid.NewGuid();
                    ReadyToRumble = true;
                    await InvokeAsync(StateHasChanged);
                }
            }

            // Checks every selected item for a row with the same class id and object id, and stops
            // at the first one missing. One missing item clears the whole selection.
            bool haveStateAtAll = false;
            foreach (var selItem in _selectedItems)
            {
                haveStateAtAll = false;
                foreach (var item in CurrentGridData)
                {
                    if (selItem.GetClassId() == item.GetClassId() && selItem.GetObjectId() == item.GetObjectId())
                    {
                        haveStateAtAll = true;
                        break;
                    }
                }

                if (!haveStateAtAll)
                    break;
            }

            // With no selected items the flag stays false, so OnSelect still runs with an empty
            // list. This lets a result with exactly one row be picked up by OnSelect's single-row
            // fallback.
            if (!haveStateAtAll)
            {
                _selectedItems = new List<SeltavanItem>();
                OnSelect(_selectedItems);
            }
        }

        /// <summary>
        /// Column definitions used both for the data query in RefreshViewAsync and for the per-cell
        /// settings lookup.
        /// </summary>
        private List<GridViewColumn> Columns { get; set; }

        private List<string> ViewSubQuery { get; set; }
        private string DialogClass { get; set; }

        private ViewSettingsObject ViewSettings { get; set; }

        private int? ObjectId { get; set; }
        private Class ChildClass { get; set; }
        private Class ParentClass { get; set; }

        /// <summary>
        /// Descends while a condition has exactly one child; otherwise it takes the condition's own
        /// Word and strips one pair of surrounding quotes. For example, "pump" in quotes gives
        /// pump, while a lone quote character is kept because the length check requires at least 2.
        /// It returns null when no word is set.
        /// </summary>
        internal static string FindWord(FullTextCondition cnd)
        {
            string word = null;
            if (cnd == null)
                return word;

            if (cnd.Conditions != null && cnd.Conditions.Count == 1)
                word = FindWord(cnd.Conditions[0]);
            else if (!string.IsNullOrWhiteSpace(cnd.Word))
            {
                word = cnd.Word;
                if (word.Length >= 2 && word.StartsWith('"') && word.EndsWith('"'))
                    word = word[1..^1];
            }

            return word;
        }

        /// <summary>
        /// Convenience overload that always passes buildPc as true to the full RebuildSmGrid.
        /// </summary>
        private async Task<List<SeltavanItem>> RebuildSmGrid(string viewName,
            string viewQuery,
            List<string> viewSubQueries,
            Class childClass,
            Class parentClass,
            int? objectId,
            bool clearCache,
            CancellationToken cancelToken,
            List<GridViewColumn> requestedColumns = null,
            bool strict = false)
        {
            return await RebuildSmGrid(
                viewName,
                viewQuery,
                viewSubQueries,
                childClass,
                parentClass,
                objectId,
                true,
                clearCache,
                cancelToken,
                requestedColumns,
                strict);
        }

        /// <summary>
        /// No identity exists for trash views or blank view names. Mobile is true for both
        /// MobileList and MobileWindow. LinkObjectId is kept only when positive, so 0, negative or
        /// null become null.
        /// </summary>
        private PririDex.Common.DisplaySettings.ViewDialogViewIdentity CreateDtsSettingsIdentity(
            string viewName,
            string viewQuery,
            Class childClass,
            Class parentClass,
            int? objectId,
            LinkViewDirection linkDirection)
        {
            if (IsTrashView || string.IsNullOrWhiteSpace(viewName))
                return null;

            return new PririDex.Common.DisplaySettings.ViewDialogViewIdentity
            {
                ViewName = viewName,
                IsMobile = StateProvider.DeviceMode is DeviceClass.MobileList or DeviceClass.MobileWindow,
                LinkParentClassId = parentClass?.Id,
                LinkChildClassId = childClass?.Id,
                LinkObjectId = objectId > 0 ? objectId : null,
                LinkDirection = linkDirection
            };
        }

        /// <summary>
        /// When the new identity matches the current one field by field, only the stored instance
        /// is replaced and cached DTS data stays. Otherwise all cached DTS results are dropped and
        /// the running read is cancelled.
        /// </summary>
        internal async Task BindDtsContextAsync(
            PririDex.Common.DisplaySettings.ViewDialogViewIdentity nextIdentity)
        {
            if (CanReuseDtsInfo(_dtsSettingsIdentity, nextIdentity))
            {
                _dtsSettingsIdentity = nextIdentity;
                return;
            }

            // Interlocked.Exchange takes the token source and nulls the field in one step, so only
            // this caller cancels and disposes that instance.
            var staleRead = Interlocked.Exchange(ref _readCts, null);
            DtsInfo = null;
            _membersMissingFromView.Clear();
            _lastResult = null;
            _groupSums.Clear();
            _viewCache = null;
            // The new identity and the cleared caches are set before awaiting the cancellation, so
            // code running during the await already sees the new context.
            _dtsSettingsIdentity = nextIdentity;
            if (staleRead != null)
            {
                try
                {
                    // An ObjectDisposedException from a source already disposed elsewhere is
                    // ignored; the finally still disposes it.
                    await staleRead.CancelAsync();
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    staleRead.Dispose();
                }
            }
        }

        /// <summary>
        /// Reuse needs both identities non-null and every field equal, with the view name compared
        /// ordinally and case-sensitively. A null on either side always returns false.
        /// </summary>
        internal static bool CanReuseDtsInfo(
            PririDex.Common.DisplaySettings.ViewDialogViewIdentity current,
            PririDex.Common.DisplaySettings.ViewDialogViewIdentity next)
        {
            return current != null
                && next != null
                && string.Equals(current.ViewName, next.ViewName, StringComparison.Ordinal)
                && current.IsMobile == next.IsMobile
                && current.LinkParentClassId == next.LinkParentClassId
                && current.LinkChildClassId == next.LinkChildClassId
                && current.LinkObjectId == next.LinkObjectId
                && current.LinkDirection == next.LinkDirection;
        }

        /// <summary>
        /// Unlike CanReuseDtsInfo, this also treats two null identities, such as two trash or
        /// unnamed contexts, as the same context.
        /// </summary>
        internal static bool IsSameGridContext(
            PririDex.Common.DisplaySettings.ViewDialogViewIdentity current,
            PririDex.Common.DisplaySettings.ViewDialogViewIdentity next)
        {
            return (current == null && next == null) || CanReuseDtsInfo(current, next);
        }

        private async Task<List<SeltavanItem>> RebuildSmGrid(string viewName,
            string viewQuery,
            List<string> viewSubQueries,
            Class childClass,
            Class parentClass,
            int? objectId,
            bool buildPc,
            bool clearCache,
            CancellationToken cancelToken,
            List<GridViewColumn> requestedColumns = null,
            bool strict = false)
        {
            // The counter is decremented in finally, so it stays balanced when the rebuild throws
            // or is cancelled.
            _rebuildsInProgress++;
            try
            {
                if (!_settingsRowTurnHeld)
                {
                    // OpenView holds the turn before its own wait; this covers the other rebuild callers.
                    await WaitForSettingsRowWritesAsync(cancelToken);
                }
                return await RebuildSmGridCoreAsync(
                    viewName, viewQuery, viewSubQueries,
                    childClass, parentClass, objectId, buildPc, clearCache, cancelToken,
                    requestedColumns, strict);
            }
            finally
            {
                _rebuildsInProgress--;
            }
        }

        /// <summary>
        /// Loads the classes of the given columns.
        /// </summary>
        private async Task ValidateColumns(List<GridViewColumn> columns)
        {
            // Class lookups are awaited one after another; nothing happens when the column list or
            // the class manager is null.
            var cm = StateProvider.GetClassManager();
            if (columns != null && cm != null)
            {
                foreach (var col in columns)
                {
                    var cl = await cm.GetClassAsync(col.ClassId);
                }
            }
        }

        /// <summary>
        /// Check if a column is still there.
        /// If Column is available, but has a different name, change the name (e.g. view queries)
        /// </summary>
        /// <param name="state">The GridState</param>
        private void CheckGridState(GridState state)
        {
            // Same check as the overload below, with the change flag discarded.
            bool changed = false;
            CheckGridState(state, ref changed);
        }

        /// <summary>
        /// Check if a column is still there.
        /// If Column is available, but has a different name, change the name (e.g. view queries)
        /// </summary>
        /// <param name="state">The GridState</param>
        /// <param name="changed">True, if a change was done</param>
        private void CheckGridState(GridState state, ref bool changed)
        {
            if (state != null)
            {
                // Groups are checked without reporting changes; only filter changes set the
                // changed flag.
                CheckGridState(state.Grouping);
                CheckGridState(state.Filters, ref changed);
            }
        }

        /// <summary>
        /// Call with null for recursion
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="changed"></param>
        private void CheckGridState(List<FilterSetting> lst, ref bool changed)
        {
            if (lst != null)
            {
                for (int i = 0; i < lst.Count; i++)
                {
                    // Nested filters are cleaned first, so a composite filter with an empty
                    // PropertyName is kept even if all its children are removed.
                    if (lst[i].FilterSettings != null)
                        CheckGridState(lst[i].FilterSettings, ref changed);
                    var col = lst[i].PropertyName;
                    if (!string.IsNullOrEmpty(col))
                    {
                        var found = false;
                        // First match by exact FieldName; on a match the entry is left unchanged.
                        for (int j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                        {
                            if (_gridViewColumns[j].FieldName == col)
                            {
                                found = true;
                                break;
                            }
                        }

                        //FieldName might have changed
                        if (!found)
                        {
                            // Second chance: the saved name equals a column's ColName, so the
                            // entry is renamed to that column's FieldName.
                            for (int j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                            {
                                if (_gridViewColumns[j].ColName == col)
                                {
                                    found = true;
                                    lst[i].PropertyName = _gridViewColumns[j].FieldName;
                                    changed = true;
                                    break;
                                }
                            }
                        }

                        //K22_D_TM_ANLAGE ==> D_TM_ANLAGE
                        if (!found)
                        {
                            // The name is split on underscores, and when the second part starts
                            // with D the first two parts are dropped. K22_D_TM_ANLAGE, for
                            // example, becomes TM_ANLAGE, which must match the ColName of a
                            // DateTime column. The inner loop does not break, so the last matching
                            // column sets the name.
                            var split = col.Split("_");
                            if (split.Length > 2 && split[1].StartsWith("D"))
                            {
                                col = string.Empty;
                                for (int j = 2; j < split.Length; j++)
                                {
                                    col += split[j] + "_";
                                }

                                if (col.EndsWith("_"))
                                    col = col[..^1];

                                for (int j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                                {
                                    if (_gridViewColumns[j].ColName == col &&
                                        _gridViewColumns[j].ColumnType == typeof(DateTime))
                                    {
                                        found = true;
                                        lst[i].PropertyName = _gridViewColumns[j].FieldName;
                                        changed = true;
                                    }
                                }
                            }
                        }


                        if (!found)
                        {
                            // The entry is removed and the index stepped back so the element that
                            // moved into this slot is still checked.
                            lst.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Call with null for recursion
        /// </summary>
        /// <param name="lst"></param>
        private void CheckGridState(List<GroupElement> lst)
        {
            // Same cleanup as for filters, but without the date-name fallback and without a change
            // flag.
            if (lst != null)
            {
                for (int i = 0; i < lst.Count; i++)
                {
                    if (lst[i].Items != null)
                        CheckGridState(lst[i].Items);
                    var col = lst[i].ColumnName;
                    if (!string.IsNullOrEmpty(col))
                    {
                        var found = false;
                        for (int j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                        {
                            if (_gridViewColumns[j].FieldName == col)
                            {
                                found = true;
                                break;
                            }
                        }

                        //FieldName might have changed
                        if (!found)
                        {
                            for (int j = 0; _gridViewColumns != null && j < _gridViewColumns.Count; j++)
                            {
                                if (_gridViewColumns[j].ColName == col)
                                {
                                    found = true;
                                    lst[i].ColumnName = _gridViewColumns[j].FieldName;
                                    break;
                                }
                            }
                        }

                        if (!found)
                        {
                            lst.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }

        private void OnSelect(IEnumerable<SeltavanItem> selectedObjects)
        {
            // Context-menu locks are refreshed on every selection update, even when the selection
            // turns out unchanged.
            RefreshContextMenuLocksAsync();
            try
            {
                var lstSelection = selectedObjects.ToList();

                // An empty selection on a grid with exactly one row is treated as selecting that
                // row.
                if (lstSelection.Count == 0 && CurrentGridData.Count == 1)
                    lstSelection = CurrentGridData.ToList();

                if (!string.IsNullOrEmpty(DialogClass))
                {
                    foreach (var item in lstSelection)
                    {
                        item.DialogClass = DialogClass;
                    }
                }

                // The lists count as equal only when they have the same non-zero length and Equals
                // holds for each position in order. Two empty lists therefore count as changed and
                // notify again.
                bool changed = true;
                if (lstSelection.Count == CurrentSelectedData.Count && lstSelection.Count > 0)
                {
                    changed = false;
                    for (int i = 0; i < lstSelection.Count; i++)
                    {
                        if (!Equals(lstSelection[i], CurrentSelectedData[i]))
                        {
                            changed = true;
                            break;
                        }
                    }
                }

                if (changed)
                {
                    CurrentSelectedData = lstSelection;

                    if (!_suppressSavedSelectionNotification)
                        OnSelectionChanged?.Invoke(lstSelection);
                }
                else if (_currentClassId > 0 && _currentObjectId > 0)
                {
                    changed = true;
                    for (int i = 0; i < CurrentSelectedData.Count; i++)
                    {
                        if (CurrentSelectedData[i].GetClassId() == _currentClassId &&
                            CurrentSelectedData[i].GetObjectId() == _currentObjectId)
                        {
                            changed = false;
                            break;
                        }
                    }

                    if (changed && !_suppressSavedSelectionNotification)
                        OnSelectionChanged?.Invoke(lstSelection);
                }

                // The info text is updated after every successful pass. Any exception is logged at
                // debug level and swallowed, so selection handling never throws to the grid.
                UpdateInfoText();
            }
            catch (Exception e)
            {
                Log4NetLogger.Debug(typeof(SmGrid), "UpdateSelectionState failed", e, 0);
            }
        }
    }
}
