/*
 * Handles a selection in a Seltavan view: it keeps the grid, link list and profile card on the
 * same object, and it switches between grid and tree views, profile card and PDF viewer.
 * OnSelectionChanged uses a semaphore that is tried without waiting, so only one selection runs at
 * a time. A selection that arrives while another is running is kept as the single newest pending
 * one, then replayed from the finally block once the current run finishes normally. The tuples
 * _lastProcessedSelection and _lastSelectedProcessed are shared with
 * RestoreViewSelectionFromProfileCardModelAsync, which fills them so a repeat selection of the
 * restored object is skipped. The filter, sort and view-change members forward to the grid, tree
 * or link list, chosen by device class, selected control and selection source.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Grid;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using PririDex.Common.Models.Views;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Search;
using PririDex.SharedComponents.Tree;
using System.Net.Http.Json;
using System.Text.Json;
using Telerik.SvgIcons;
using PririDex.SharedComponents.LinkList;
using System.Linq;
using Telerik.Blazor.Components;
using System.Threading;
using Telerik.DataSource;
using Telerik.Blazor; 
using DialogResult = PririDex.Common.Dialog.DialogResult;
namespace PririDex.SharedComponents.Application;

public partial class SeltavanView : SeltavanComponentBase
{
    /// <summary>
    /// isCurrent lets a caller mark its selection as stale; null means it is never treated as
    /// stale. lockHeld tells the method that the caller already owns _selectionLock, so it must not
    /// acquire it again but must still release it.
    /// </summary>
    private async Task OnSelectionChanged(System.Collections.Generic.List<SeltavanItem> obj, Func<bool> isCurrent = null, bool lockHeld = false)
    {
        if (IsDisposed)
        {
            // A caller that handed over the lock expects this method to release it, so the release
            // happens even on the disposed path; otherwise the semaphore would stay taken.
            if (lockHeld)
            {
                try { _selectionLock.Release(); }
                catch (ObjectDisposedException) { }
            }
            return;
        }

        // This is cleared before the lock is tried, so it also happens for a selection that only
        // gets queued.
        LinkListObjects = string.Empty;

        // Serialise concurrent selection processing. Skip the WaitAsync when the caller
        // already holds the lock.
        var obtained = lockHeld || await _selectionLock.WaitAsync(TimeSpan.Zero);
        // WaitAsync with TimeSpan.Zero never waits; it returns false at once while another
        // selection holds the semaphore.
        if (!obtained)
        {
            // Selection is busy: remember the newest selection (overwriting any stale one)
            // so the current processing can switch to it once it finishes.
            _queuedSelection = obj.Count > 0 ? new QueuedSelection(obj[0], isCurrent) : null;
            return;
        }

        // Processing this overlap supersedes any previously queued selection.
        _queuedSelection = null;
        // handleQueued becomes true only on the paths that finish normally or give way to a newer
        // selection. It stays false on the duplicate-selection return and on the returns after a
        // double-click action runs, so a queued selection is not replayed from those paths.
        var handleQueued = false;
        try
        {
            await CancelDisplayAsync(isCurrent);
            if (isCurrent != null && !isCurrent())
            {
                handleQueued = true;
                return; // superseded by a newer selection
            }

            // ClassId is captured before the profile card update so the loading indicator further
            // down can tell whether the class changed.
            var currentClassId = ClassId;

            // Update the profile card to the new selection.
            SetCurrentProfileCard(obj, _linkListCurrentObjects);

            // This compares the view's ClassId and ObjectId as they stand after the profile card
            // update. Selecting the same object again ends here, with the card refreshed but no
            // control or action work.
            if (_lastProcessedSelection is not null &&
                _lastProcessedSelection.Value.Item1 == ClassId &&
                _lastProcessedSelection.Value.Item2 == ObjectId)
            {
                return;
            }

            // Record the selection being processed.
            _lastProcessedSelection = (ClassId, ObjectId);
            if (obj.Count > 0)
            {
                // This tuple is keyed from the raw selected item rather than the view properties,
                // and the queued replay in the finally block compares against it.
                _lastSelectedProcessed = (obj[0].GetClassId(), obj[0].GetObjectId());
            }

            // Check whether an action exist for the double click
            string sDblAction = string.Empty;
            string sDblActionViews = string.Empty;
            // The double-click settings are only read on mobile devices or when offline mode is
            // available. A missing setting gives an empty string, and the literal "(LEER)" marker,
            // in any case and with any surrounding spaces, is also treated as no value.
            if (MobileMode == DeviceClass.Mobile || OfflineModeHelper.OfflineModeAvailable)
            {
                var settings = StateProvider.GetDatabaseParameter();

                if (settings != null)
                {
                    sDblAction = settings.GetSetting("IXVONIXClient", "WEB", "DblClickAction", false)?.Value ?? "";
                    sDblActionViews = settings.GetSetting("IXVONIXClient", "WEB", "DblClickViews", false)?.Value ?? "";
                    if (sDblAction.Trim().ToUpper() == "(LEER)")
                    {
                        sDblAction = string.Empty;
                    }
                    if (sDblActionViews.Trim().ToUpper() == "(LEER)")
                    {
                        sDblActionViews = string.Empty;
                    }
                }
            }

            if (MobileMode == DeviceClass.Mobile || OfflineModeHelper.OfflineModeAvailable)
            {
                if (!string.IsNullOrEmpty(sDblActionViews) && !string.IsNullOrEmpty(sDblAction))
                {
                    // The two settings are matched by position. For example, with views "A;B;C",
                    // actions "x;y;z" and ViewName "B", the loop sets "x" and then "y", hits the
                    // match and stops, so "y" is used. If the matching slot has no action, the
                    // last valid pair seen wins.
                    string[] actView = sDblActionViews.Split(";");
                    string[] actAction = sDblAction.Split(";");
                    sDblAction = string.Empty;
                    if (actView.Contains(ViewName))
                    {
                        for (int i = 0; i < actView.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(actView[i]) && i < actAction.Length && !string.IsNullOrEmpty(actAction[i]))
                            {
                                sDblAction = actAction[i];
                                if (actView[i] == ViewName)
                                {
                                    break;
                                }
                            }
                        }

                        // A value without ".IXVONIX" is taken as a menu id rather than a script, and
                        // is resolved through the main menu. An empty string comes back when no
                        // menu entry matches.
                        if (sDblAction.Trim().ToUpper().IndexOf(".IXVONIX", StringComparison.Ordinal) < 0)
                        {
                            // Missing action: Search in MenuStructure
                            sDblAction = FindAction(StateProvider.MainMenu, sDblAction);
                        }

                        // An empty result here means no action applies, and processing falls
                        // through to choosing the display control.
                        if (!string.IsNullOrEmpty(sDblAction))
                        {
                            // Execute action
                            await CancelDisplayAsync(isCurrent);
                            await InvokeAsync(StateHasChanged);
                            if (isCurrent != null && !isCurrent())
                            {
                                handleQueued = true;
                                return; // superseded while waiting for UI updates
                            }
                            // If there is no item, or CLASS_ID or OBJECT_ID is missing or not an
                            // integer, or the object is not found, lst stays empty. Nothing runs,
                            // yet the method still returns at the end of this branch, so the
                            // control type below is left unchanged.
                            if (obj.Count > 0)
                            {
                                List<BasicObject> lst = new List<BasicObject>();
                                var dict = obj[0];
                                if (dict.ContainsKey("CLASS_ID") && dict.ContainsKey("OBJECT_ID"))
                                {
                                    dict.TryGetValue("CLASS_ID", out var val1);
                                    dict.TryGetValue("OBJECT_ID", out var val2);
                                    if (val1 != null && val2 != null)
                                    {
                                        if (int.TryParse(val1.ToString(), out var classId))
                                        {
                                            if (int.TryParse(val2.ToString(), out var objectId))
                                            {
                                                var bo = Bom.GetBasicObject(classId, objectId);
                                                if (bo != null)
                                                {
                                                    lst.Add(bo);
                                                }
                                            }
                                        }
                                    }
                                }
                                if (lst.Count > 0)
                                {
                                    if (ProfileCardModel != null)
                                    {
                                        // ClassId, set by SetCurrentProfileCard, is used here, so all
                                        // three controls point at the class of the new selection.
                                        Grid?.SetCurrentObject(ClassId, lst[0].ObjectId);
                                        LinkListControl?.SetCurrentObject(ClassId, lst[0].ObjectId);
                                        await ProfileCardModel.DisplayObjectDataAsync(ClassId, lst[0].ObjectId, int.MinValue, int.MinValue);
                                    }

                                    // Drop stale work once a newer selection has arrived.
                                    if (isCurrent != null && !isCurrent())
                                    {
                                        handleQueued = true;
                                        return;
                                    }

                                    // This command string, offline, is the only case handled on
                                    // the client. The message is serialised with the custom
                                    // TypeConverter and passed to the client method, and
                                    // ExecuteCommandAsync is skipped.
                                    if (ProfileCardModel != null && StateProvider.IsOnline == false)
                                    {
                                        if (sDblAction == "ESTW_WAB_2.ixvonix [AddPegelmessung]")
                                        {
                                            // Only for offline action pegelmessung we trigger it on the client without the server
                                            PegelMessungWindowMessage message = new();
                                            message.ObjectKey = lst[0].GetKey();
                                            message.Title = "Pegelstand [m]";
                                            message.Text = "Pegelmessung";
                                            message.DialogResult = DialogResult.None;
                                            JsonSerializerOptions options = new JsonSerializerOptions
                                            {
                                                WriteIndented = true,
                                                Converters = { new TypeConverter() }
                                            };
                                            var data = JsonSerializer.Serialize(message, options);
                                            await SeltavanClient.InvokeMethod("ShowPegelMessungWindow", data);
                                            return;
                                        }
                                    }
                                    // Every other resolved action, and this one when online, is
                                    // run through the state provider against the first resolved
                                    // object.
                                    await StateProvider.ExecuteCommandAsync(lst[0], new ExecuteScriptArgs { Command = sDblAction });
                                }
                                return;
                            }
                        }
                    }
                }

                // The profile card is the default. It changes only for classes that have a
                // FILE_NAME column.
                _currentControlType = ViewControlType.ProfileCard;

                // Check on the display mode
                var cm = StateProvider.GetClassManager();
                if (cm != null)
                {
                    var _class = await cm.GetClassAsync(ClassId);
                    if (isCurrent != null && !isCurrent())
                    {
                        handleQueued = true;
                        return;
                    }
                    // StandardTabMobile picks the tab. An empty value or "Viewer" keeps the PDF
                    // viewer, and any other non-empty value, for example "Card", falls back to the
                    // profile card.
                    if (_class != null && cm.HasColumn(_class, "FILE_NAME"))
                    {
                        // The class has a FILE_NAME column: show the PDF viewer unless the
                        // StandardTabMobile setting names another tab.
                        _currentControlType = ViewControlType.PdfViewer;
                        var db = StateProvider.GetDatabaseParameter();
                        if (db != null)
                        {
                            string _sStd = db.GetSettingsValue("IXVONIXClient", "WEB", "StandardTabMobile", true);
                            if (!string.IsNullOrEmpty(_sStd) && _sStd == "Viewer")
                            {
                                _currentControlType = ViewControlType.PdfViewer;
                            }
                            else if (!string.IsNullOrEmpty(_sStd))
                            {
                                _currentControlType = ViewControlType.ProfileCard;
                            }
                        }

                        if (_PdfViewer != null)
                        {
                            _PdfViewer.IsLoading = true;
                        }
                    }
                    else
                    {
                        // Normal view: show the loading indicator
                        if (ClassId != currentClassId)
                        {
                            // The loading indicator is only raised when the selection moved to
                            // another class. A new object of the same class does not show it.
                            IsLoading = true;
                        }
                    }
                }
            }
            else
            {
                // Outside mobile and offline modes no double-click action or PDF check applies.
                _currentControlType = ViewControlType.ProfileCard;
            }
            await InvokeAsync(StateHasChanged);
            // Reaching here means the run finished, so a selection queued meanwhile may now be
            // replayed.
            handleQueued = true;
        }
        finally
        {
            try
            {
                // The lock is released before the replay because the replay calls this method with
                // lockHeld false and has to acquire the lock again.
                _selectionLock.Release();
            }
            catch (ObjectDisposedException) { /* disposed after cancellation wins the race */ }

            if (handleQueued)
            {
                // Handle a selection raised while this one was being processed.
                var queued = _queuedSelection;
                _queuedSelection = null;
                // A queued selection is replayed only when something was processed before, the
                // queued one is still current, and it names a different class or object than the
                // last processed item. Re-selecting the same row is therefore dropped.
                if (queued != null && _lastSelectedProcessed != null
                    && (queued.IsCurrent == null || queued.IsCurrent())
                    && (queued.Item.GetClassId() != _lastSelectedProcessed.Value.Item1 || queued.Item.GetObjectId() != _lastSelectedProcessed.Value.Item2))
                {
                    await OnSelectionChanged([queued.Item], queued.IsCurrent, false);
                }
            }
        }
    }

    /// <summary>
    /// Loads the first row of the view named by ViewName and passes it to the grid's first-read
    /// handler. The chain is: grid view settings, then the view's DTS info, then a page-1 fetch
    /// with page size 1. A null at any step, or an empty ViewName, ends the method without doing
    /// anything.
    /// </summary>
    private async Task LoadFirstViewItem()
    {
        string viewName = ViewName;

        if (!string.IsNullOrEmpty(viewName))
        {
            LoadGridViewSettingsResponse lgvResponse = await SmGridHelper.LoadGridViewSettings(StateProvider, StateProvider.GetClassManager(), viewName, string.Empty);

            DtsInfo dtsInfo = null;

            if (lgvResponse.Columns != null)
            {
                // OpenView is called twice, the second time with the true flag, and the DTS query
                // runs against that inner result.
                var child = ViewManager.GetInstance(SeltavanClient).OpenView(viewName).OpenView(viewName, true);

                dtsInfo = await SmGridHelper.GetViewDataAdvancedDtsAsync(
                    StateProvider,
                    StateProvider.GetHttpClient(),
                    StateProvider.GetTokenId(),
                    child,
                    dtsInfo,
                    lgvResponse.ViewQueryResponse?.QueryXml ?? string.Empty,
                    lgvResponse.Columns,
                    null,
                    lgvResponse.ViewSettings,
                    null,
                    false,
                    CancellationToken.None);

                if (dtsInfo != null)
                {
                    var dataSourceRequest = new DataSourceRequest
                    {
                        PageSize = 1,
                        Page = 1,
                        Groups = new List<GroupDescriptor>(),
                        Filters = new List<IFilterDescriptor>(),
                        Sorts = new List<SortDescriptor>()
                    };
                    // ObjectIds is left null, so the fetch is not limited to particular objects;
                    // only the columns and the default sort are sent.
                    var request = new FetchDataDtsRequest()
                    {
                        ObjectIds = null,
                        GridViewColumns = await SmGridHelper.CreateServerRequestColumnsAsync(StateProvider, lgvResponse.Columns),
                        DefaultSortByObjId = SmGridHelper.GetDefaultSortByObjId(StateProvider),
                    };

                    var tmp = await SmGridHelper.FetchDataDts(new()
                    {
                        HttpClient = StateProvider.GetHttpClient(),
                        Token = StateProvider.GetTokenId(),
                        DtsInfo = dtsInfo,
                        DtsRequest = dataSourceRequest,
                        SumColumns = Array.Empty<string>(),
                        CancelToken = CancellationToken.None,
                        IsGrouped = false,
                        ViewQueryResponse = lgvResponse.ViewQueryResponse,
                        SearchString = null,
                        Request = request
                    });

                    if (tmp != null)
                    {
                        if (tmp.DataEnvelope?.CurrentPageData != null)
                        {
                            // The page data arrives as UTF-8 bytes and is decoded to a string
                            // before it is deserialised.
                            var tmpItems = Converter.DeserializeSingeObjectData(System.Text.Encoding.UTF8.GetString(tmp.DataEnvelope.CurrentPageData));
                            var cm = StateProvider.GetClassManager();
                            if (tmpItems.Count > 0 && cm != null)
                            {
                                List<SeltavanItem> gridData = DataConverter.ConvertToObjectItem(StateProvider, tmpItems[0].Data, CancellationToken.None);

                                // Load all classes from list
                                List<int> _classIds = new List<int>();
                                // Each row gets the view's dialog class, and each distinct class
                                // is loaded once through the class manager before the grid handler
                                // runs. For example, class ids 5, 5, 7 lead to two GetClassAsync
                                // calls.
                                for (int i = 0; i < gridData.Count; i++)
                                {
                                    gridData[i].DialogClass = lgvResponse.DialogClass;
                                    var cid = gridData[i].GetClassId();
                                    if (!_classIds.Contains(cid))
                                    {
                                        _classIds.Add(cid);
                                        _ = await cm.GetClassAsync(gridData[i].GetClassId());
                                    }
                                }

                                await Main_OnGridFirstRead(new Grid.OnFirstReadEventArgs()
                                {
                                    ItemsRead = gridData
                                });
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Searches the menu tree depth-first for the first leaf whose Id equals action and returns
    /// that leaf's script. Entries with children are only searched through and are never matched
    /// themselves. A null or empty menu, or no matching leaf, gives an empty string.
    /// </summary>
    private string FindAction(List<MenuObject> mainMenu, string action)
    {
        string act = string.Empty;

        if (mainMenu != null && mainMenu.Count > 0)
        {
            foreach (var menu in mainMenu)
            {
                // Has children?
                if (menu.Children != null && menu.Children.Count > 0)
                {
                    // Find action in children menu
                    act = FindAction(menu.Children, action);
                    if (string.IsNullOrEmpty(act))
                        continue;
                    else
                    {
                        // A result from a child level has already been reshaped by the recursive
                        // call, so it is returned directly. This keeps the "Generik:" prefix from
                        // being added twice.
                        return act;
                    }
                }
                else
                {
                    if (menu.Id == action)
                    {
                        act = menu.Script;
                        // The search stops at the first matching leaf even when its script is
                        // empty, in which case the result is empty.
                        break;
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(act))
        {
            // A non-".IXVONIX" script keeps only the part before the first "|" and gets the
            // "Generik:" prefix. For example, "Foo|Bar" becomes "Generik:Foo".
            if (act.Trim().ToUpper().IndexOf(".IXVONIX", StringComparison.Ordinal) < 0)
            {
                // Search for action in MenuStructure
                var tmp = act.Split("|");
                // Split always returns at least one element, so tmp[0] exists. A script without
                // "|", such as "Foo", becomes "Generik:Foo". Scripts that contain ".ixvonix", in
                // any case, are returned unchanged.
                if (tmp != null && tmp.Length > 0)
                {
                    act = "Generik:" + tmp[0];
                }
            }
        }

        return act;
    }

    /// <summary>
    /// Resets the selection source on a class change but remembers the previous non-None source.
    /// After several class changes in a row, _selectionSourceBeforeClassChange still holds the last
    /// real source.
    /// </summary>
    private Task OnClassIdChanged(int arg)
    {
        if (_selectionSource != SelectionSource.None)
        {
            _selectionSourceBeforeClassChange = _selectionSource;
        }
        _selectionSource = SelectionSource.None;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the profile card for classId only when no card model exists or its class differs;
    /// otherwise nothing happens. Once a new card model is in place, it gathers every column's
    /// control rights and hands them to the grid. Any exception is caught and not reported.
    /// </summary>
    private async Task SwitchProfileCard(int classId, int linkedClassId)
    {
        try
        {
            if (ProfileCardModel == null || ProfileCardModel.ClassId != classId)
            {
                if (ProfileCard != null)
                {
                    // The state provider's class manager is added only when the list is still
                    // empty, so it is not added twice.
                    if (StateProvider != null && !_classManagers.Any())
                    {
                        // Add class manager if not already existing
                        if (StateProvider.GetClassManager() != null)
                        {
                            _classManagers.Add(StateProvider.GetClassManager());
                        }
                    }

                    if (ProfileCard == null) { return; }
                    var previousModel = ProfileCardModel;
                    var pc = await ProfileCard.SetProfileCardAsync(classId, linkedClassId);
                    ProfileCardModel = ProfileCard.ProfileCardModel;
                    // Carry the active search query over to the profile card.
                    if (ProfileCardModel != null)
                    {
                        ProfileCardModel.FullTextQuery = FulltextSearch?.Query;
                    }

                    // When SetProfileCardAsync gives back the same model object, the card did not
                    // change. The view takes its selection from that model, and the rights are not
                    // rebuilt.
                    if (previousModel != null && ProfileCardModel == previousModel)
                    {
                        await RestoreViewSelectionFromProfileCardModelAsync();
                        return;
                    }

                    _controlRights.Clear();

                    if (pc != null)
                    {
                        if (_profileCard.Any())
                        {
                            _profileCard.Clear();
                        }
                        // _profileCard holds at most the one most recently loaded card.
                        _profileCard.Add(pc);
                    }

                    if (ProfileCard == null) { return; }
                    if (ProfileCardModel != null)
                    {
                        // Rights are merged per column name across all pages. Two controls bound
                        // to the same column, even on different pages, add their rights to one
                        // shared list.
                        foreach (var page in ProfileCardModel.CardPages)
                        {
                            foreach (var control in page.Controls)
                            {
                                string colName = control.Control.ColumnName;
                                if (!string.IsNullOrEmpty(colName))
                                {
                                    List<PcControlRight> _rights;
                                    if (_controlRights.TryGetValue(colName, out var value))
                                    {
                                        _rights = value;
                                    }
                                    else
                                    {
                                        _rights = new List<PcControlRight>();
                                        _controlRights.Add(colName, _rights);
                                    }

                                    var ctrlRights = control.GetControlRights();
                                    if (ctrlRights != null)
                                    {
                                        _rights.AddRange(ctrlRights);
                                    }
                                }
                            }
                        }

                        // Update the changes
                        if (Grid != null)
                        {
                            await Grid.SetControlRightsAsync(_controlRights);
                        }
                    }

                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the card model's class, object and linked ids back into the view. Both last-processed
    /// tuples are set and the queued selection is cleared, so a later OnSelectionChanged for this
    /// object stops at its duplicate check.
    /// </summary>
    private async Task RestoreViewSelectionFromProfileCardModelAsync()
    {
        if (ProfileCardModel == null)
        {
            return;
        }

        ClassId = ProfileCardModel.ClassId;
        ObjectId = ProfileCardModel.ObjectId;
        LinkedClassId = ProfileCardModel.LinkedClassId;
        LinkedObjectId = ProfileCardModel.LinkedObjectId;
        _lastProcessedSelection = (ClassId, ObjectId);
        _lastSelectedProcessed = (ClassId, ObjectId);
        _queuedSelection = null;

        // Also preselect in the Grid so its selection matches the profile card.
        Grid?.SetCurrentObject(ClassId, ObjectId);

        if (Grid != null)
        {
            // The grid item key is class id and object id joined by a comma, for example "12,345".
            await Grid.SelectItem($"{ClassId},{ObjectId}");
        }

        if (IsLinkListVisible)
        {
            // The link list is only repositioned while it is visible.
            LinkListControl?.SetCurrentObject(ClassId, ObjectId);
        }
    }

    private void LinkListCollapsedChanged(bool collapsed)
    {
        IsLinkListCollapsed = collapsed;
        StateHasChanged();
    }

    private void OnOpenLinkViewRequested(LinkViewRequest obj)
    {
        // Without a subscriber the request is ignored.
        OpenLinkViewRequested?.Invoke(obj);
    }

    private async Task RequestGridView(GridViewObject obj)
    {
        await RequestViewByType(obj, (int)ViewType.VIEWTYPE_GRID);
    }
    private async Task RequestTreeView(GridViewObject obj)
    {
        await RequestViewByType(obj, (int)ViewType.VIEWTYPE_TREE);
    }
    private async Task RequestViewByType(GridViewObject obj, int viewType)
    {
        // Nothing happens unless the view name and the view query are both set.
        if (obj != null && obj.ViewName != null && obj.ViewQuery != null)
        {
            string viewName = ViewName;
            SetViewInformationResponse? svResponse = null;
            // Parent class, child class and object id are only sent together. When any of them is
            // missing, -1 is sent for each and the flag is false.
            if (obj.ParentClass != null && obj.ChildClass != null && obj.ObjectId != null)
            {
                svResponse = await SmGridHelper.SetViewInformationAsync(StateProvider, viewName, true, obj.ParentClass.Id, obj.ChildClass.Id, -1, obj.ObjectId.Value, viewType, CancellationToken.None);
            }
            else
            {
                svResponse = await SmGridHelper.SetViewInformationAsync(StateProvider, viewName, false, -1, -1, -1, -1, viewType, CancellationToken.None);
            }

            // The view is shown again only when the returned view type differs from the current
            // one. Setting CurrentViewType to -1 and rendering clears the old view first; note
            // that the -1 counts as grid in the filter, sort and view-change checks below.
            if (svResponse != null && svResponse.ViewType != null && svResponse.ViewType.Value != CurrentViewType)
            {
                CurrentViewType = -1;
                await InvokeAsync(StateHasChanged);
                await ShowViewAsync(viewName, obj.ViewQuery, obj.ChildClass, obj.ParentClass, obj.ObjectId, runtimeGridViewKey: obj.RuntimeGridViewKey);
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// On mobile and tablet the selected control picks the target, and other controls do nothing.
    /// On desktop the link list is used only when the last selection came from it.
    /// </summary>
    public async Task RequestViewChangeAsync(bool? showAsTree = null)
    {
        if (MobileMode == DeviceClass.Mobile || MobileMode == DeviceClass.Tablet)
        {
            if (GetCurrentSelectedControl() == ViewControlType.Grids)
            {
                await RequestRootViewChangeAsync(showAsTree);
            }
            else if (GetCurrentSelectedControl() == ViewControlType.LinkList)
            {
                if (LinkListControl != null)
                {
                    await LinkListControl.RequestViewChangeAsync(showAsTree);
                }
            }
        }
        else
        {
            if (_selectionSource == SelectionSource.LinkList && LinkListControl != null)
            {
                await LinkListControl.RequestViewChangeAsync(showAsTree);
            }
            else
            {
                await RequestRootViewChangeAsync(showAsTree);
            }
        }
    }

    /// <summary>
    /// showAsTree null toggles the view. true only switches a grid to a tree, and false only
    /// switches a tree to a grid, so a grid with showAsTree false stays as it is.
    /// </summary>
    private async Task RequestRootViewChangeAsync(bool? showAsTree)
    {
        if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
        {
            if (showAsTree != false)
            {
                await Grid.RequestTreeViewAsync();
            }
        }
        else if (Tree != null && showAsTree != true)
        {
            await Tree.RequestGridViewAsync();
        }
    }

    public bool IsInUpdateMode()
    {
        return ProfileCardModel != null && ProfileCardModel.IsInUpdateMode;
    }

    /// <summary>
    /// Uses the same routing as RequestViewChangeAsync, except that on desktop the link list is
    /// never consulted. A tree view, or a missing grid, counts as not filtered.
    /// </summary>
    public bool IsFiltered()
    {
        bool _bIsFiltered = false;

        if (MobileMode == DeviceClass.Mobile || MobileMode == DeviceClass.Tablet)
        {
            if (GetCurrentSelectedControl() == ViewControlType.Grids)
            {
                if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
                {
                    _bIsFiltered = Grid.FilterSet;
                }
            }
            else if (GetCurrentSelectedControl() == ViewControlType.LinkList)
            {
                if (LinkListControl != null)
                {
                    _bIsFiltered = LinkListControl.IsFiltered();
                }
            }
        }
        else
        {
            if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
            {
                _bIsFiltered = Grid.FilterSet;
            }
        }
        return _bIsFiltered;
    }

    /// <summary>
    /// Has the same routing and fallbacks as IsFiltered, but for sorting.
    /// </summary>
    public bool IsSorted()
    {
        bool _bSorted = false;

        if (MobileMode == DeviceClass.Mobile || MobileMode == DeviceClass.Tablet)
        {
            if (GetCurrentSelectedControl() == ViewControlType.Grids)
            {
                if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
                {
                    _bSorted = Grid.IsSorted();
                }
            }
            else if (GetCurrentSelectedControl() == ViewControlType.LinkList)
            {
                if (LinkListControl != null)
                {
                    _bSorted = LinkListControl.IsSorted();
                }
            }
        }
        else
        {
            if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
            {
                _bSorted = Grid.IsSorted();
            }
        }
        return _bSorted;
    }

    /// <summary>
    /// Clears the filter on the control IsFiltered would read. A tree view is left untouched.
    /// </summary>
    public async Task DeleteFilter()
    {
        if (MobileMode == DeviceClass.Mobile || MobileMode == DeviceClass.Tablet)
        {
            if (GetCurrentSelectedControl() == ViewControlType.Grids)
            {
                if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
                {
                    // A new MouseEventArgs stands for the click the grid's delete-filter handler
                    // expects.
                    await Grid.DeleteFilter(new MouseEventArgs());
                }
            }
            else if (GetCurrentSelectedControl() == ViewControlType.LinkList)
            {
                if (LinkListControl != null)
                {
                    await LinkListControl.DeleteFilter();
                }
            }
        }
        else
        {
            if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
            {
                await Grid.DeleteFilter(new MouseEventArgs());
            }
        }
    }

    /// <summary>
    /// Clears sorting on the control IsSorted would read. A tree view is left untouched.
    /// </summary>
    public async Task DeleteSorting()
    {
        if (MobileMode == DeviceClass.Mobile || MobileMode == DeviceClass.Tablet)
        {
            if (GetCurrentSelectedControl() == ViewControlType.Grids)
            {
                if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
                {
                    await Grid.DeleteSortingAsync();
                }
            }
            else if (GetCurrentSelectedControl() == ViewControlType.LinkList)
            {
                if (LinkListControl != null)
                {
                    await LinkListControl.DeleteSorting();
                }
            }
        }
        else
        {
            if ((CurrentViewType < 0 || CurrentViewType == (int)ViewType.VIEWTYPE_GRID) && Grid != null)
            {
                await Grid.DeleteSortingAsync();
            }
        }
    }
    /// <summary>
    /// Runs when the tree has loaded its first items. At the root level, with at least one item, it
    /// selects the first item and shows it in the profile card and the link list.
    /// </summary>
    private async Task Main_OnTreeFirstRead(Tree.OnFirstReadEventArgs obj)
    {
        // A pending tree settings restore settles the selection itself.
        var settingsRestore = obj.SettingsRestore;
        if (settingsRestore != null)
        {
            // This return also skips the view count change and the telemetry report at the end.
            await CompleteTreeSettingsRestoreAsync(settingsRestore);
            return;
        }

        // Only the root level, an empty or missing tree path, selects the first item. Expanding a
        // child node does not change the selection.
        if (string.IsNullOrEmpty(obj.Tree?.Path) && obj.ItemsRead is { Count: >= 1 })
        {
            SetCurrentProfileCard([obj.ItemsRead[0]]);

            // The ids are captured right after the profile card update, so every call below uses
            // the same object.
            var currentClassId = ClassId;
            var currentObjectId = ObjectId;
            var linkedClassId = LinkedClassId;
            var linkedObjectId = LinkedObjectId;

            if (ProfileCardModel != null)
            {
                if (CurrentViewType == (int)ViewType.VIEWTYPE_GRID)
                {
                    // The grid is only moved when it is the active view type.
                    Grid?.SetCurrentObject(currentClassId, currentObjectId);
                }
                LinkListControl?.SetCurrentObject(currentClassId, currentObjectId);
                await ProfileCardModel.DisplayObjectDataAsync(currentClassId, currentObjectId, linkedClassId, linkedObjectId, _cancellation?.Token ?? CancellationToken.None);
            }

            if (LinkListControl != null && IsLinkListVisible && !string.IsNullOrEmpty(ViewName))
            {
                await LinkListControl.DisplayLinksAsync(currentClassId, currentObjectId, ViewName, ShowLinkListSelection, _cancellation?.Token ?? CancellationToken.None);
            }
        }
        // The call is not awaited, so the telemetry report runs without waiting for the count
        // change.
        _ = StateProvider.ChangeViewCountAsync("", -5);
        LoginTelemetry.ReportStartViewReady(ViewName);
    }
}
