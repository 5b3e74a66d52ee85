/*
 * Coordinates what a view component shows and which of its child controls owns the current
 * selection: a grid, a tree, a link list, a map, a profile card and a scheduler. Display work runs
 * in numbered passes: CancelDisplayAsync cancels the running pass, waits for its task and
 * increments _displayVersion, and ExecutePendingTasksAsync drops out whenever its version no
 * longer matches. ShowViewAsync sends a view to the grid or the tree, or stores the call in
 * _renderer when the needed control is null, so ProcessRendererQueueAsync can replay it later.
 * Selection handlers for the root view, link list and map set _selectionSource, which later routes
 * select-all, export, refresh and selection queries to the matching control. Root selections are
 * serialized through _selectionLock.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using MudBlazor.Services;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Geo;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.SmSchichtplaner;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.Application
{
    public partial class SeltavanView : SeltavanComponentBase
    {
        /// <summary>
        /// Runs the display steps of one pass. Each step is a Lazy&lt;Task&gt;, so its work only
        /// starts when Value is read, and a step skipped by an early return never starts.
        /// switchProfileCard runs alone and the UI re-renders before the other steps begin. The
        /// other steps are appended to taskList, which may already hold steps from the caller, and
        /// all of them then run concurrently.
        /// </summary>
        private async Task ExecutePendingTasksAsync(
            long renderVersion,
            Lazy<Task>? switchProfileCard, Lazy<Task>? showProfileCardData, Lazy<Task>? setCurrentView, Lazy<Task>? showLinkList, Lazy<Task>? showDocument, Lazy<Task>? showGeoControl,
            List<Lazy<Task>> taskList, SelectionSource selectionSource)
        {
            // A newer pass has already begun, because CancelDisplayAsync incremented
            // _displayVersion after this one was queued.
            if (renderVersion != _displayVersion)
                return;

            // The finally below resets this flag on every exit path, including the early returns
            // and exceptions.
            _isRendering = true;
            try
            {
                if (switchProfileCard != null)
                {
                    // Stored so that CancelDisplayAsync can wait for this step before it starts a
                    // new pass.
                    _activeDisplayTask = switchProfileCard.Value;
                    await _activeDisplayTask;
                    await InvokeAsync(StateHasChanged);
                }

                // Checked again because the awaits above let another pass start in the meantime.
                if (renderVersion != _displayVersion)
                    return;

                if (showProfileCardData != null) taskList.Add(showProfileCardData);
                if (setCurrentView != null) taskList.Add(setCurrentView);
                if (showLinkList != null) taskList.Add(showLinkList);
                if (showDocument != null) taskList.Add(showDocument);
                if (showGeoControl != null) taskList.Add(showGeoControl);

                if (taskList.Count > 0)
                {
                    // Reading Value starts each step here, and ToList makes them all start before
                    // WhenAll combines them.
                    var realTasks = taskList.Select(t => t.Value).ToList();

                    // The steps are already running at this point, so returning here only skips
                    // waiting on them in this pass.
                    if (renderVersion != _displayVersion)
                        return;

                    _activeDisplayTask = Task.WhenAll(realTasks);
                    try
                    {
                        await _activeDisplayTask;
                    }
                    finally
                    {
                        // Cleared only while this pass is still current, so a task that a newer
                        // pass stored in the same field is kept.
                        if (renderVersion == _displayVersion) _activeDisplayTask = null;
                    }
                }

                IsLoading = false;

                // The caller's selection source is only adopted when at least one step ran. When
                // every Lazy is null and taskList starts empty, the current source is kept.
                if (taskList.Count > 0)
                    _selectionSource = selectionSource;
            }
            finally
            {
                _isRendering = false;
            }
            // Placed after the finally, so this render sees _isRendering as false. Early returns
            // inside the try skip this render.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Replays a view call that ShowViewAsync stored because neither the grid nor the tree
        /// could show it. The field is cleared before the replay, so if ShowViewAsync has to store
        /// the call again, that new entry survives.
        /// </summary>
        private async Task ProcessRendererQueueAsync()
        {
            if (_renderer == null) return;

            var renderer = _renderer;
            _renderer = null;

            // No cancellation token is passed, and the runtime grid key is the one ShowViewAsync
            // saved when it stored the call.
            await ShowViewAsync(
                renderer.Value.ViewName, renderer.Value.ViewQuery, renderer.Value.childClass,
                renderer.Value.parent, renderer.Value.objectId, CancellationToken.None,
                renderer.Value.viewType, renderer.Value.basicObjectKey,
                renderer.Value.ViewSettings.viewSettings,
                renderer.Value.ViewSettings.viewSettingsObject,
                _runtimeGridViewKey);

            await InvokeAsync(StateHasChanged);

            // After the re-render a grid may now exist, so the row remembered by basicObjectKey is
            // selected in it.
            if (Grid != null && !string.IsNullOrWhiteSpace(renderer.Value.basicObjectKey))
            {
                await Grid.SelectItem(renderer.Value.basicObjectKey);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// A queued script stays queued until CanExecuteScript accepts it, which requires profile
        /// card object data. The field is cleared before the run, so each queued script runs at
        /// most once.
        /// </summary>
        private async Task ProcessPendingScriptAsync()
        {
            if (_scriptToExecute == null || !CanExecuteScript(_scriptToExecute.Script)) return;

            var script = _scriptToExecute;
            _scriptToExecute = null;
            await ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Public entry point that lets other code trigger the pending display processing.
        /// </summary>
        public async Task TriggerDisplayUpdateAsync()
        {
            await ProcessPendingDisplayUpdatesAsync();
        }

        #region Selection
        /// <summary>
        /// Builds the two objects of a selected link. With the link list as source, the first root
        /// row becomes a BasicObject. If the link list returns exactly two objects, that list is
        /// returned as it is. If it returns another non-zero count, its first object is added after
        /// the root object. If it returns none, the result is empty. Example: root row with class
        /// 5, object 12 plus one link-list object gives [5/12, link]. With a tree as source, the
        /// tree's list is kept only when it has exactly two entries.
        /// </summary>
        public List<BasicObject> GetSelectedLink()
        {
            var boList = new List<BasicObject>();
            if (_selectionSource == SelectionSource.LinkControl && LinkListControl != null)
            {
                var selectedObjectsInRootGrid = new List<SeltavanItem>();
                if (Grid != null) selectedObjectsInRootGrid = Grid.SelectedItems.ToList();
                else if (Tree != null) selectedObjectsInRootGrid = Tree.SelectedObjects;

                if (selectedObjectsInRootGrid.Count > 0)
                {
                    var item = selectedObjectsInRootGrid[0];
                    // Only the first selected root row is used. A row without both keys, or with
                    // ids that do not parse as int, leaves the root side out without an error.
                    if (item.ContainsKey("CLASS_ID") && item.ContainsKey("OBJECT_ID"))
                    {
                        item.TryGetValue("CLASS_ID", out var classId);
                        item.TryGetValue("OBJECT_ID", out var objectId);

                        if (classId != null && objectId != null)
                        {
                            if (int.TryParse(classId.ToString(), out var cId) &&
                                int.TryParse(objectId.ToString(), out var oId))
                            {
                                var basicObject = Bom.GetBasicObject(cId, oId);
                                if (basicObject != null) boList.Add(basicObject);
                            }
                        }
                    }
                }

                // The null-forgiving operator relies on the null check in the branch condition
                // above.
                var boViaLinkListSelection = LinkListControl!.GetSelectedLink();
                if (boViaLinkListSelection.Count == 2) return boViaLinkListSelection;
                if (boViaLinkListSelection.Count > 0) boList.Add(boViaLinkListSelection[0]);
                else boList.Clear();
            }
            else if (Tree != null)
            {
                boList = Tree.GetSelectedLink();
                if (boList.Count != 2) boList.Clear();
            }
            return boList;
        }

        /// <summary>
        /// Turns the selected rows into BasicObjects, keeping their order. When the link list owns
        /// the selection, its result is returned directly. Otherwise rows come from the grid, or
        /// from the tree if there is no grid. Rows that lack ids, have ids that are not integers,
        /// or are unknown to Bom are skipped, so the result can be shorter than the selection.
        /// </summary>
        public List<BasicObject> GetSelectedObjects()
        {
            if (LinkListControl != null && _selectionSource == SelectionSource.LinkControl)
                return LinkListControl!.GetSelectedObjects();

            var boList = new List<BasicObject>();

            List<SeltavanItem> objectList = new();
            if (Grid != null)
                objectList = Grid.SelectedItems.ToList();
            else if (Tree != null)
                objectList = Tree.SelectedObjects;

            for (var i = 0; i < objectList.Count; i++)
            {
                var item = objectList[i];
                if (item.ContainsKey("CLASS_ID") && item.ContainsKey("OBJECT_ID"))
                {
                    item.TryGetValue("CLASS_ID", out var classId);
                    item.TryGetValue("OBJECT_ID", out var objectId);

                    if (classId != null && objectId != null)
                    {
                        if (int.TryParse(classId.ToString(), out var cId) &&
                            int.TryParse(objectId.ToString(), out var oId))
                        {
                            var basicObject = Bom.GetBasicObject(cId, oId);
                            if (basicObject != null) boList.Add(basicObject);
                        }
                    }
                }
            }
            return boList;
        }

        /// <summary>
        /// Ends the current display pass before a new one starts. It cancels the token, then waits
        /// for the active task and ignores any exception from either step, so a failed old pass
        /// cannot block the new one. If isCurrent reports that the caller is stale, it returns
        /// without creating a token or changing the version. Otherwise the new token source
        /// replaces the old one, and the version increment makes older ExecutePendingTasksAsync
        /// runs return at their next check.
        /// </summary>
        private async Task CancelDisplayAsync(Func<bool>? isCurrent = null)
        {
            var cts = _cancellation;
            var previousTask = _activeDisplayTask;
            if (cts != null)
            {
                try { await cts.CancelAsync(); } catch { }
            }

            if (previousTask != null)
            {
                try { await previousTask; } catch (OperationCanceledException) { } catch { }
            }

            if (isCurrent != null && !isCurrent())
                return;

            _cancellation = new CancellationTokenSource();
            _displayVersion++;
        }

        /// <summary>
        /// Reloads the grid with the view settings from the last ShowViewAsync call, kept in
        /// _viewCall. With preserveCallerSettings false, the initial settings passed are null and
        /// are not preserved. The link list is refreshed afterwards, whatever the selection source.
        /// </summary>
        public async Task HardRefreshViewAsync(bool preserveCallerSettings = true, bool clearCache = false)
        {
            if (Grid != null)
                await Grid.HardRefreshViewAsync(
                    CancellationToken.None,
                    viewSettings: _viewCall?.ViewSettings.viewSettings,
                    initialViewSettings: preserveCallerSettings ? _viewCall?.ViewSettings.viewSettingsObject : null,
                    preserveInitialViewSettings: preserveCallerSettings,
                    clearCache: clearCache);

            // LinkListControl muss analog zum Grid refreshed werden
            if (LinkListControl != null)
                await LinkListControl.HardRefreshViewAsync();
        }

        /// <summary>
        /// Sends select-all to the control that owns the selection: the root grid for RootContent
        /// or Default, the link list for LinkControl. A tree in the root and any other source get
        /// no call.
        /// </summary>
        public async Task SelectAll()
        {
            if (_selectionSource == SelectionSource.RootContent || _selectionSource == SelectionSource.Default)
            {
                if (Grid != null) await Grid.SelectAll();
            }
            else if (_selectionSource == SelectionSource.LinkControl && LinkListControl != null)
            {
                await LinkListControl.SelectAll();
            }
        }

        /// <summary>
        /// Uses the same routing as SelectAll, so an export covers the grid that currently owns the
        /// selection.
        /// </summary>
        public async Task ExportView()
        {
            if (_selectionSource == SelectionSource.RootContent || _selectionSource == SelectionSource.Default)
            {
                if (Grid != null) await Grid.ExportGrid();
            }
            else if (_selectionSource == SelectionSource.LinkControl && LinkListControl != null)
            {
                await LinkListControl.ExportGrid();
            }
        }

        public async Task RefreshViewAsync()
        {
            // In planner mode only the scheduler and the profile card are refreshed. The
            // notification is sent only when a scheduler exists, and the normal routing below is
            // skipped.
            if (IsPlaner)
            {
                if (SmSchichtplaner != null)
                    await SmSchichtplaner.RefreshAsync();
                await RefreshProfileCardAsync();
                if (SmSchichtplaner != null)
                {
                    await StateProvider.NotifyAsync(StateProvider as object, "Ansicht aktualisiert.");
                }
                return;
            }

            // The root refresh goes to the grid first and to the tree only when there is no grid.
            if (_selectionSource == SelectionSource.RootContent || _selectionSource == SelectionSource.Default)
            {
                if (Grid != null)
                {
                    await Grid.RefreshViewAsync(CancellationToken.None);
                }
                else if (Tree != null)
                {
                    await Tree.RefreshViewAsync();
                }
            }
            else if (_selectionSource == SelectionSource.LinkControl && LinkListControl != null)
            {
                await LinkListControl.RefreshViewAsync();
            }

            await RefreshProfileCardAsync();

            // Do not use StateProvider.NotifiyAsync() as it's called by individual SmSchichtplanerRows aswell and causes event accumulation
            var detachedSchedulerRefresh =
                HasProfileCardMode(ProfileCardMode.Scheduler)
                && _planningSession?.DockState == PlanningDockState.Detached;
            var embeddedSchedulerRefresh =
                HasProfileCardMode(ProfileCardMode.Scheduler)
                && (_planningViewHost?.HasLiveScheduler ?? false)
                && GetSchedulerClass() == "pc-normal";
            // The notification is skipped while Scheduler mode shows either a detached planning
            // session or an embedded live scheduler with class "pc-normal". Example: Scheduler
            // mode with a detached dock sends no notification from here.
            if (!detachedSchedulerRefresh && !embeddedSchedulerRefresh)
                await StateProvider.NotifyAsync(StateProvider as object, "Ansicht aktualisiert.");
        }

        /// <summary>
        /// A collapsed card, or a card without a model, is not reloaded.
        /// </summary>
        private async Task RefreshProfileCardAsync()
        {
            if (!IsProfileCardCollapsed && ProfileCardModel != null)
                await ProfileCardModel.RefreshObjectDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Records the call in _viewCall, which HardRefreshViewAsync reuses, and derives a link
        /// view name when a child class is given. It then fixes the view type and sends the view to
        /// the grid or the tree. If the needed control is null, it stores the call in _renderer for
        /// ProcessRendererQueueAsync to replay.
        /// </summary>
        public async Task ShowViewAsync(string viewName, string viewQuery, Class? childClass = null, Class? parent = null, int? objectId = null, CancellationToken cancelToken = default,
            int? viewType = null, string? basicObjectKey = null,
            List<GridViewColumn>? viewSettings = null, ViewSettingsObject? viewSettingsObject = null,
            string? runtimeGridViewKey = null)
        {
            await PrepareSavedSelectionOpeningAsync();

            _runtimeGridViewKey = runtimeGridViewKey;
            // The null-forgiving operators only satisfy the tuple type; the stored class values
            // can still be null.
            _viewCall = (viewName, viewQuery, childClass!, parent!, objectId, viewType, basicObjectKey, (viewSettings, viewSettingsObject));

            var lnkViewName = null as string;
            if (childClass != null)
                lnkViewName = SmGridHelper.GetViewName(viewName, childClass);

            // A supplied viewType is only adopted while CurrentViewType is at or below Default. A
            // type that is already above Default is kept.
            if (viewType.HasValue && CurrentViewType <= SeltavanViewTypes.Default)
            {
                CurrentViewType = viewType.Value;
                await InvokeAsync(StateHasChanged);
            }

            // Wenn der Name der Ansicht vorgegeben ist, dann nimm die Ansicht auch so, wie sie ist
            if (CurrentViewType <= SeltavanViewTypes.Default)
            {
                // The link form of the check needs parent, child class and object id together.
                // Otherwise -1 is passed for each of them, along with the link view name if one
                // was derived.
                if (parent != null && childClass != null && objectId != null)
                    await CheckViewType(viewName, true, parent.Id, childClass.Id, objectId.Value);
                else await CheckViewType(lnkViewName ?? viewName, false, -1, -1, -1);
                await InvokeAsync(StateHasChanged);
            }

            // Every view type up to and including Grid is shown in the grid whenever a grid
            // exists.
            if (Grid != null && CurrentViewType <= SeltavanViewTypes.Grid)
            {
                Grid.SetViewName(viewName); //workaround!?

                await Grid.ShowViewAsync(viewName, viewQuery, childClass, parent, objectId, cancelToken, viewSettings,
                    viewSettingsObject);
                // The grid gets the plain viewName, while the component records the link name if
                // one was derived.
                ViewName = lnkViewName ?? viewName;
                ViewQuery = viewQuery;

                if (!string.IsNullOrWhiteSpace(basicObjectKey))
                {
                    // A render happens before the row is selected, and Grid is read again into a
                    // local afterwards.
                    await InvokeAsync(StateHasChanged);
                    var grid1 = Grid;
                    if (grid1 != null) await grid1.SelectItem(basicObjectKey);
                }
            }

            else
            if (Tree != null && (CurrentViewType == SeltavanViewTypes.LinkTreeView || CurrentViewType == SeltavanViewTypes.TreeView))
            {
                ViewName = lnkViewName ?? viewName;
                ViewQuery = viewQuery;

                // The link tree is only used when a link name was derived and parent, child class
                // and object id are all present. Otherwise a plain tree is shown with the runtime
                // grid key.
                if (!string.IsNullOrEmpty(lnkViewName) && childClass != null && parent != null && objectId != null)
                {
                    await Tree.DisplayLinkTree(viewName, childClass.Id, parent.Id, objectId.Value, IsTrashView);
                }
                else
                {
                    await Tree.DisplayTree(lnkViewName ?? viewName, viewQuery, runtimeGridViewKey);
                }

                await InvokeAsync(StateHasChanged);
                await Tree.ThrowFirstTimeRead();
            }

            else
            {
                // Reached when the view type needs a control that is currently null. The call is
                // kept complete so that ProcessRendererQueueAsync can replay it unchanged.
                _renderer = (viewName, viewQuery, childClass!, parent!, objectId, viewType, basicObjectKey, (viewSettings, viewSettingsObject));
            }
        }

        private async Task UpdateViewButtons()
        {
            // Makes this view the current one in StateProvider before the view count is adjusted.
            StateProvider.CurrentView = this;
            await StateProvider.ChangeViewCountAsync(-1);
        }

        /// <summary>
        /// Behandlung des Selektierens eines verlinkten Objekts,
        /// was zu zwei Objekten in der Profilkarte führt und somit auch GeoControl-Kartenmarken."
        /// </summary>
        private async Task OnLinkSelectionChanged(List<SeltavanItem> obj, bool savedSelection = false)
        {
            if (!savedSelection)
            {
                // Skipped when the selection itself comes from a saved selection.
                await SupersedeSavedSelectionRestoreAsync(obj);
            }

            _selectionSource = SelectionSource.LinkControl;
            _linkListCurrentObjects = obj;

            await OnSelectionChanged(obj);

            // Set again after the await, because _selectionSource is shared and can be reassigned
            // while OnSelectionChanged runs, for example by ExecutePendingTasksAsync or another
            // selection handler.
            _selectionSource = SelectionSource.LinkControl;
            await UpdateViewButtons();
        }

        /// <summary>
        /// Restores the root selection state and reloads the links of the first object without a
        /// full commit. The caller only invokes it with a non-empty list, because obj[0] is read
        /// here.
        /// </summary>
        private async Task ReestablishRootSelectionAsync(List<SeltavanItem> obj, Func<bool>? isCurrent)
        {
            if (isCurrent != null && !isCurrent())
                return;

            _noRootSelection = false;
            _selectionSource = SelectionSource.RootContent;
            _rootViewCurrentObjects = obj;
            _linkListCurrentObjects = null;

            if (LinkListControl != null && IsLinkListVisible && !string.IsNullOrEmpty(ViewName))
            {
                await LinkListControl.DisplayLinksAsync(obj[0].GetClassId(), obj[0].GetObjectId(), ViewName,
                    ShowLinkListSelection, _cancellation?.Token ?? CancellationToken.None,
                    isCurrent);
            }
        }

        /// <summary>
        /// Änderung in der Objektselektierung
        /// </summary>
        /// <param name="obj"></param>
        private async Task OnRootViewSelectionChanged(List<SeltavanItem> obj, bool savedSelection = false,
            Func<bool>? isCurrent = null)
        {
            // A disposed component or a stale request ends the call before any state changes.
            if (IsDisposed)
                return;
            if (isCurrent != null && !isCurrent())
                return;

            if (!savedSelection)
            {
                await SupersedeSavedSelectionRestoreAsync(obj);
            }

            // HyperEdit2-Datenanzeige soll nicht dauernd neu geladen werden, wenn ein Datenwert geändert wird
            // und nun dadurch ein Refresh der Ansicht ausgelöst wird.
            if (IsInUpdateMode() &&
                (obj.Count == 0 || (obj[0].GetClassId() == ClassId && obj[0].GetObjectId() == ObjectId)))
            {
                if (obj.Count > 0 && _noRootSelection)
                    await ReestablishRootSelectionAsync(obj, isCurrent);
                return;
            }

            // On mobile an empty selection is ignored, so the current display stays.
            if (MobileMode == DeviceClass.Mobile && obj.Count == 0)
                return;

            var holdsLock = false;
            // With isCurrent, the lock is awaited in 250 ms slices, and staleness is checked after
            // each slice. A stale request releases the lock if it got it and returns. A disposed
            // semaphore ends the call silently.
            if (isCurrent != null)
            {
                try
                {
                    while (!holdsLock)
                    {
                        holdsLock = await _selectionLock.WaitAsync(TimeSpan.FromMilliseconds(250));
                        if (!isCurrent())
                        {
                            if (holdsLock)
                                _selectionLock.Release();
                            return;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
            else
            {
                // Without isCurrent, a zero-wait probe is made. If the lock is busy the selection
                // is dropped. If it is free it is released at once, and the commit runs with
                // holdsLock false.
                if (!await _selectionLock.WaitAsync(TimeSpan.Zero))
                    return;
                _selectionLock.Release();
            }

            await CommitRootViewSelectionAsync(obj, isCurrent, holdsLock);
        }

        /// <summary>
        /// Ownership of the selection lock passes to OnSelectionChanged through selectionLockHeld.
        /// held is set to false first, so the finally does not release the lock a second time. If a
        /// staleness check returns before the handoff, the finally releases the lock.
        /// </summary>
        private async Task CommitRootViewSelectionAsync(List<SeltavanItem> obj, Func<bool>? isCurrent, bool holdsLock)
        {
            var held = holdsLock;
            try
            {
                await InvokeAsync(StateHasChanged);
                if (isCurrent != null && !isCurrent())
                    return;

                _selectionSource = SelectionSource.RootContent;
                _rootViewCurrentObjects = obj;
                _linkListCurrentObjects = null;

                if (ProfileCardModel != null)
                {
                    // The full-text query is copied every time. Required fields are only checked
                    // when a search query exists.
                    ProfileCardModel.FullTextQuery = FulltextSearch?.Query;
                    if (ProfileCardModel.ObjDataModel != null)
                    {
                        // Bei "echter" Suche ausserhalb des Grids sollen Pflichtfelder jetzt auch schon angezeigt werden
                        if (FulltextSearch?.Query != null)
                        {
                            await ProfileCardModel.ObjDataModel.CheckRequiredFields();
                        }
                    }
                }

                if (isCurrent != null && !isCurrent())
                    return;
                var selectionLockHeld = held;
                held = false;
                await OnSelectionChanged(obj, isCurrent, selectionLockHeld);
                if (isCurrent != null && !isCurrent())
                    return;
                await UpdateViewButtons();

                // Logging upload is skipped on mobile devices.
                if (MobileMode != DeviceClass.Mobile) Helper.UploadLogging(Logger, StateProvider);
            }
            finally
            {
                if (held)
                {
                    try { _selectionLock.Release(); } catch (ObjectDisposedException) { }
                }
            }
        }

        /// <summary>
        /// A map marker key has the form "classId,objectId". Example: "5,12" gives CLASS_ID 5 and
        /// OBJECT_ID 12. A key with only one part is ignored, parts after the second are unused,
        /// and parse errors are caught and dropped.
        /// </summary>
        private async Task ConfigurationHelperOnGeoItemClicked(LatLng e)
        {
            if (string.IsNullOrEmpty(e.ObjectKey))
                return;
            var okValue = e.ObjectKey.Split(",");

            if (okValue.Length > 1)
            {
                try
                {
                    var o1 = new Dictionary<string, object>();
                    o1["CLASS_ID"] = int.Parse(okValue[0]);
                    o1["OBJECT_ID"] = int.Parse(okValue[1]);

                    var iList = new List<SeltavanItem> { new(StateProvider.GetClassManager(), o1) };
                    await OnGeoSelectionChanged(iList);
                }
                catch { }
            }
        }

        public SelectionSource GetSelectionSource()
        {
            return _selectionSource;
        }

        /// <summary>
        /// Returns the grid that currently has focus
        /// </summary>
        /// <returns></returns>
        public SmGrid? GetSelectionSourceGrid()
        {
            // Returns the link list's current grid while it owns the selection. Otherwise it
            // returns the root grid, which is null when a tree is shown.
            if (LinkListControl != null && _selectionSource == SelectionSource.LinkControl)
                return LinkListControl.CurrentGrid;
            return Grid;
        }

        /// <summary>
        /// A map click counts as a root selection. If the GPS/SelectionScript parameter is set to
        /// anything other than "(LEER)", compared without regard to case, the script is queued
        /// rather than run. Running it needs profile card object data, which
        /// ProcessPendingScriptAsync checks through CanExecuteScript.
        /// </summary>
        private async Task OnGeoSelectionChanged(List<SeltavanItem> obj)
        {
            _selectionSource = SelectionSource.RootContent;
            _rootViewCurrentObjects = obj;
            _linkListCurrentObjects = null;

            await OnSelectionChanged(obj);

            await InvokeAsync(StateHasChanged);

            // Execute an optionally defined script which might make the map "larger" (zoom in)
            var script = SmGridHelper.GetParameterValue(StateProvider, "GPS", "SelectionScript", "(LEER)");
            if (!string.IsNullOrWhiteSpace(script) && script.Trim().ToUpper() != "(LEER)")
            {
                await InvokeAsync(StateHasChanged);
                var scArgs = new ExecuteScriptArgs
                {
                    Command = script,
                    Script = ""
                };
                _scriptToExecute = scArgs;
                await InvokeAsync(StateHasChanged);
            }

            await UpdateViewButtons();
        }

        private bool CanExecuteScript(string script)
        {
            // All three checks must pass: a script value, profile card object data, and a basic
            // object in that data.
            if (script == null) return false;
            if (ProfileCard?.ProfileCardModel?.ObjDataModel == null) return false;
            return ProfileCardModel?.ObjDataModel?.GetBasicObject() != null;
        }

        private async Task ExecuteScriptAsync(ExecuteScriptArgs scArgs)
        {
            // Checked again, because the profile card can change between queuing the script and
            // running it.
            if (CanExecuteScript(scArgs.Script))
            {
                await ProfileCard!.ProfileCardModel!.ObjDataModel!.ExecuteScript(scArgs,
                    ProfileCard.ProfileCardModel.CallBackId);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Sets the ids of the profile card from the first item. An empty list sets ObjectId to -1
        /// and leaves ClassId and the linked ids as they were. When the linked item equals the
        /// profile object, the first root row becomes the linked pair instead. Example: profile
        /// 5/12, linked 5/12, root 7/3 gives linked 7/3. Any missing or unparsable linked id sets
        /// both linked ids to int.MinValue.
        /// </summary>
        private void SetCurrentProfileCard(List<SeltavanItem> profileCardObject, List<SeltavanItem>? linkedObject = null)
        {
            if (profileCardObject.Count > 0)
                _noRootSelection = false;

            if (profileCardObject.Count == 0)
            {
                ObjectId = -1;
            }
            else
            {
                var profileCardItem = profileCardObject[0];
                if (profileCardItem.ContainsKey("CLASS_ID") && profileCardItem.ContainsKey("OBJECT_ID"))
                {
                    // The ids are parsed only to check them; the values assigned come from
                    // GetClassId and GetObjectId.
                    if (int.TryParse(profileCardItem["CLASS_ID"].ToString(), out var profileClassId) &&
                        int.TryParse(profileCardItem["OBJECT_ID"].ToString(), out var profileObjectId))
                    {
                        ClassId = profileCardObject[0].GetClassId();
                        ObjectId = profileCardObject[0].GetObjectId();
                    }

                    if (linkedObject != null && linkedObject.Count > 0)
                    {
                        var linkedItem = linkedObject[0];
                        if (int.TryParse(linkedItem["CLASS_ID"].ToString(), out var linkedClassId) &&
                            int.TryParse(linkedItem["OBJECT_ID"].ToString(), out var linkedObjectId))
                        {
                            if (ClassId == linkedClassId && ObjectId == linkedObjectId)
                            {
                                if (_rootViewCurrentObjects != null && _rootViewCurrentObjects.Count > 0)
                                {
                                    linkedItem = _rootViewCurrentObjects[0];
                                    if (int.TryParse(linkedItem["CLASS_ID"].ToString(), out linkedClassId) &&
                                        int.TryParse(linkedItem["OBJECT_ID"].ToString(), out linkedObjectId))
                                    {
                                        LinkedClassId = _rootViewCurrentObjects[0].GetClassId(); ;
                                        LinkedObjectId = _rootViewCurrentObjects[0].GetObjectId(); ;
                                    }
                                    else
                                    {
                                        LinkedClassId = int.MinValue;
                                        LinkedObjectId = int.MinValue;
                                    }
                                }
                                else
                                {
                                    LinkedClassId = int.MinValue;
                                    LinkedObjectId = int.MinValue;
                                }
                            }
                            else
                            {
                                LinkedClassId = linkedObject[0].GetClassId();
                                LinkedObjectId = linkedObject[0].GetObjectId();
                            }
                        }
                        else
                        {
                            LinkedClassId = int.MinValue;
                            LinkedObjectId = int.MinValue;
                        }
                    }
                    else
                    {
                        LinkedClassId = int.MinValue;
                        LinkedObjectId = int.MinValue;
                    }
                }
            }
        }
    }
    #endregion Selection
}
