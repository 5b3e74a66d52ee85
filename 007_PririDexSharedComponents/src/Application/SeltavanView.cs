/*
 * Wires the view's layout and selection handling together for one part of a Blazor component. It
 * tracks compact mobile modes and routes display-settings requests to the LinkList, Grid or Tree.
 * After each render it restores persisted splitter layout, from local storage with a server
 * fallback, then runs one-shot expand follow-ups and pending display updates. Selection changes
 * become deferred Lazy<Task> operations for profile card, link list, document viewer and geo map,
 * guarded by a captured display version. Those operations are handed to ExecutePendingTasksAsync.
 * Scheduler mode and the planning window (docked, detached or closing) are kept in step with the
 * selected class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using QRCoder;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Query;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Geo;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Scheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Application
{
    public partial class SeltavanView : SeltavanComponentBase
    {
        /// <summary>
        /// Asks the JavaScript dock helper to click the unpin control inside the given pane
        /// container; nothing is sent once ShouldStopWork reports that work should stop, and the
        /// returned bool is not inspected.
        /// </summary>
        private async Task ClickPinByContainer(string paneId)
        {
            if (ShouldStopWork())
                return;

            await Js.InvokeAsync<bool>("smDock.clickUnpinInContainer", paneId);
        }
        /// <summary>
        /// Event-callback adapter that forwards the new device class to ChangeMobileMode.
        /// </summary>
        private Task OnMobileModeChangedAsync(DeviceClass deviceMode)
        {
            return ChangeMobileMode(deviceMode);
        }

        /// <summary>
        /// Maps the "nothing selected yet" state to ObjectViewer, so callers such as
        /// CanOpenMobileDisplaySettings and ShowDisplaySettingsAsync never receive None.
        /// </summary>
        public ViewControlType GetCurrentSelectedControl()
        {
            if (_currentControlType == ViewControlType.None)
                return ViewControlType.ObjectViewer;

            return _currentControlType;
        }
        /// <summary>
        /// Only a control other than the current one gets "viewcontrol-hidden". When no control is
        /// selected, ObjectViewer counts as current, so every other control is hidden.
        /// </summary>
        private string GetCurrentSelectedControlCss(ViewControlType vct)
        {
            if (_currentControlType == ViewControlType.None && vct == ViewControlType.ObjectViewer)
                return "viewcontrol-normal";

            else if (vct == _currentControlType)
            {
                if (_currentControlType == ViewControlType.ProfileCard)
                {
                    if (HasProfileCardMode(ProfileCardMode.Viewer))
                        return "viewcontrol-normal";
                    return "viewcontrol-normal";
                }
                return "viewcontrol-normal";
            }
            return "viewcontrol-hidden";
        }



        /// <summary>
        /// Re-renders only on an actual change, so repeated notifications with the same device
        /// class cause no extra render; InvokeAsync schedules StateHasChanged on the renderer's
        /// dispatcher.
        /// </summary>
        private async Task ChangeMobileMode(DeviceClass deviceMode)
        {
            if (MobileMode != deviceMode)
            {
                MobileMode = deviceMode;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Returns true when compact mode is active AND the visible detail panel
        /// (LinkList, Grid, or TreeView) has display settings available.
        /// </summary>
        public bool CanOpenMobileDisplaySettings
        {
            // Example: MobileTelephone with the ObjectViewer showing and CurrentViewType 8 yields
            // true only if Tree is attached; any non-mobile device class yields false before the
            // selected control is looked at.
            get
            {
                var mode = MobileMode;
                if (mode != DeviceClass.MobileTablet && mode != DeviceClass.MobileTelephone)
                    return false;

                var selected = GetCurrentSelectedControl();
                if (selected == ViewControlType.LinkList)
                    return LinkListControl?.CanOpenDisplaySettings ?? false;
                if (selected == ViewControlType.ObjectViewer)
                {
                    // View type 1 is served by the Grid, types 8 and 16 by the Tree; any other
                    // view type falls through to false.
                    if (CurrentViewType == 1)
                        return Grid != null;
                    else if (CurrentViewType == 8 || CurrentViewType == 16)
                        return Tree != null;
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the display settings dialog for the component shown in the compact mobile view.
        /// Priority: LinkList (selected object's linked objects) > Grid > TreeView.
        /// </summary>
        public async System.Threading.Tasks.Task ShowDisplaySettingsAsync(string viewName)
        {
            // Only the two mobile device classes count as compact, and only there is the
            // availability check applied; desktop calls go straight to routing.
            var isCompact = MobileMode == DeviceClass.MobileTablet || MobileMode == DeviceClass.MobileTelephone;
            if (isCompact && !CanOpenMobileDisplaySettings)
                return;

            // In compact mode the visible tab decides which settings open; on desktop it is
            // decided by where the last selection came from.
            var showingLinkList = isCompact
                ? GetCurrentSelectedControl() == ViewControlType.LinkList
                : _selectionSource == SelectionSource.LinkList;

            if (showingLinkList)
            {
                if (LinkListControl != null)
                    await LinkListControl.ShowDisplaySettingsAsync();
            }
            else if (CurrentViewType == 1 && Grid != null)
            {
                // The Grid is given its own ViewName rather than the view's, while the Tree below
                // receives the view's ViewName.
                await Grid.ShowDisplaySettingsAsync(Grid.ViewName);
            }
            else if (Tree != null)
            {
                await Tree.ShowDisplaySettingsAsync(ViewName);
            }
        }




        /// <summary>
        /// Hands lifecycle exceptions to the error boundary so it can show its error state; when no
        /// boundary reference is attached, nothing happens here.
        /// </summary>
        protected override Task HandleLifecycleExceptionAsync(Exception ex)
        {
            _errorBoundaryRef?.Trigger(ex);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Order matters: the first render restores splitter state and displays the tree. Every
        /// render then retries the splitter load until it has succeeded. After that come the
        /// one-shot expand follow-ups, pending display updates and the planning-window steps.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            // Stops once disposal has begun, so no splitter, JS or planning work is started
            // against a torn-down component.
            if (_isDisposing || IsDisposed)
                return;

            if (firstRender)
            {
                await LoadSplitterState(false);
                await InitializeComponentsAfterFirstRenderAsync();
            }
            
            // Covers the case where the first-render load returned early; LoadFirstSplitterState
            // is a no-op once _isSplitterLoaded is set.
            await LoadFirstSplitterState();

            // One-shot: the selected object was kept while Goals/Input was expanded, but
            // its ProfileCard data could not be displayed then (the card is empty).
            // After the grid + ProfileCard are actually attached, re-display it now.
            if (_profileCardExpandPending)
            {
                _profileCardExpandPending = false;
                await ReloadProfileCardAfterExpandAsync();
            }

            // One-shot: LinkList was expanded and rebuilt.
            if (_linkListExpandPending)
            {
                _linkListExpandPending = false;
                await EnsureLinkListSelectionVisibleAsync();
            }

            await SyncLinkListTabApproachBandAsync();

            // --- Process Pending Updates ---
            await ProcessPendingDisplayUpdatesAsync();

            // Auto dock-out fires only for tab index 2, a docked session with a view host, and a
            // window service that supports separate windows. Otherwise the flag stays set and a
            // later render tries again. Clearing the reload flag keeps the docked reload below
            // from also running.
            bool autoDockedOut = false;
            if (_pendingAutoPlanningDockOut && _activeTabIndex == 2)
            {
                if (_planningSession?.DockState == PlanningDockState.Docked && _planningViewHost != null)
                {
                    if (_planningWindowService?.IsSupported == true)
                    {
                        _pendingAutoPlanningDockOut = false;
                        _pendingPlanningSchedulerReload = false;
                        autoDockedOut = true;
                        PlanningTelemetry.AutoRestore("fired", ViewName);
                        await DockOutPlanningViewAsync();
                    }
                }
            }

            // The docked scheduler reloads only when a live scheduler is attached. Setting
            // _schedulerInitialized stops PrepareSchedulerUpdateAsync from reloading it again for
            // the same data.
            if (!autoDockedOut && _pendingPlanningSchedulerReload)
            {
                 if (_planningSession?.DockState == PlanningDockState.Docked && _planningViewHost?.HasLiveScheduler == true)
                 {
                     _pendingPlanningSchedulerReload = false;
                     await _planningViewHost.ReloadAsync();
                     _schedulerInitialized = true;
                 }
            }
        }

        /// <summary>
        /// Closes the planning window owned by this view. Exceptions are contained.
        /// </summary>
        private async Task ClosePlanningOwnerAsync()
        {
            // Works on a local copy of the session so the closing steps use one instance even if
            // the field is replaced meanwhile.
            var session = _planningSession;
            if (session == null)
                return;

            // The lease is released and the field cleared first, so a repeated call finds nothing
            // left to dispose.
            _planningOwnerLease?.Dispose();
            _planningOwnerLease = null;

            // Each step has its own try block, so a failure in BeginOwnerClosingAsync still lets
            // the window service be told the owner is gone.
            try
            {
                await session.BeginOwnerClosingAsync();
            }
            catch
            {
            }

            if (_planningWindowService != null)
            {
                try
                {
                    await _planningWindowService.OwnerDisposedAsync(session.OwnerId);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Render-time retry path: skipped with docking, after a successful load, or while ViewName
        /// is still empty. It passes true, so only collapse flags are restored, not pane sizes.
        /// </summary>
        private async Task LoadFirstSplitterState()
        {
            if (_useDocking)
                return;

            if (_isSplitterLoaded)
                return;
           
            if (string.IsNullOrEmpty(ViewName))
                return;
 
            await LoadSplitterState(true);
        }

        /// <summary>
        /// Restores collapse flags and splitter pane states for non-docking layouts. The stored
        /// JSON comes from local storage under "Splitter_" plus the view name, or else from the
        /// server. With firstRender true, only the flags are applied and the pane states are
        /// skipped.
        /// </summary>
        private async Task LoadSplitterState(bool firstRender = false) 
        {
            if (_useDocking)
                return;


            if (!_canLoadSplitterState)
                return;

            if (string.IsNullOrWhiteSpace(ViewName))
                return;

            // With persistence suppressed, the forced profile-card state is applied and the load
            // is marked done, so nothing stored is read.
            if (SuppressLayoutPersistence)
            {
                ApplyForcedProfileCardInitialState();
                _isSplitterLoaded = true;
                return;
            }

            // Telephone mode and planner views keep their default layout and are marked loaded, so
            // later renders do not retry.
            if (MobileMode == DeviceClass.MobileTelephone || IsPlaner)
            {
                _isSplitterLoaded = true;
                return;
            }

            var viewName = ViewName;
            // Example: view "Orders" reads the key "Splitter_Orders".
            var json = await StateProvider.GetLocalStorage().GetItemAsync<string>("Splitter_" + viewName);

            // The finally block marks the load done on every path that reaches it, including a
            // throwing deserialization, so LoadFirstSplitterState does not retry after a failed
            // attempt.
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    // The server fallback posts a SaveDockingStateRequest carrying token and view
                    // name to the load endpoint and reads a docking-state response.
                    var postRequest = new PostData<SaveDockingStateResponse>(StateProvider);
                    var request = new SaveDockingStateRequest()
                    {
                        Token = StateProvider.GetTokenId(),
                        ViewName = viewName,
                    };
                    var options = StandardSerializerOptions.GetOptions();
                    var response = await postRequest.PostDataObject("ViewSettings/LoadDockingState", StateProvider.GetHttpClient(), request, typeof(SaveDockingStateRequest), options);
                    // A null response, a result other than "OK", or a missing Base64 payload
                    // leaves json null, so no stored layout is applied.
                    if (response == null || response.Result != "OK" || response.DockState == null || string.IsNullOrEmpty(response.DockState.DockManagerStateBase64))
                    {
                        json = null;
                    }
                    else
                    {
                        try
                        {
                            // The payload is Base64 of UTF-8 JSON; a decoding failure is swallowed
                            // and json keeps its earlier empty value.
                            json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(response.DockState.DockManagerStateBase64 ?? string.Empty));
                        }
                        catch { }
                    }
                }
                if (!string.IsNullOrEmpty(json))
                {

                    var options = StandardSerializerOptions.GetOptions();
                    // Deserialization has no catch here; an exception propagates after the finally
                    // block has marked the load done.
                    var state = System.Text.Json.JsonSerializer.Deserialize<ViewSplitterState>(json, options);
                    if (state != null)
                    {
                        // Nullable flags count as set only when explicitly true.
                        // ForceProfileCardCollapsed overrides the stored value, and a missing
                        // VerticalView defaults to the vertical layout.
                        IsProfileCardCollapsed = ForceProfileCardCollapsed || (state.IsProfileCardCollapsed == true);
                        IsMainViewCollapsed = (state.IsMainViewCollapsed == true);
                        IsLinkListCollapsed = state.IsLinkListCollapsed == true;
                        _isVerticalSplitter = state.VerticalView ?? true;

                        // Collapse flags are kept even when the splitter is not rendered yet; pane
                        // sizes need the component instance, so the method stops here.
                        if (VerticalSplitter == null)
                            return;

                        bool stateApplied = false;

                        try
                        {
                            // Pane state is stored double-encoded: Base64 inside the outer JSON,
                            // wrapping the SplitterState JSON. It is applied only on the path that
                            // passes false.
                            if (!firstRender)
                            {
                                json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(state.SplitterState ?? string.Empty));
                                var sState = System.Text.Json.JsonSerializer.Deserialize<SplitterState>(json, options);
                                if (sState != null)
                                {
                                    VerticalSplitter?.SetState(sState);
                                    stateApplied = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A bad vertical state is logged as a warning and the horizontal state
                            // is still attempted.
                            PririDex.Common.Logging.Log4NetLogger.Warn(typeof(SeltavanView), "The stored vertical splitter state of view '" + viewName + "' could not be applied: " + ex.Message);
                        }

                        if (HorizonalSplitter != null)
                        {
                            try
                            {
                                if (!firstRender)
                                {
                                    json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(state.SplitterStateHorizontal ?? string.Empty));
                                    var sState = System.Text.Json.JsonSerializer.Deserialize<SplitterState>(json, options);
                                    if (sState != null)
                                    {
                                        HorizonalSplitter.SetState(sState);
                                        stateApplied = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                PririDex.Common.Logging.Log4NetLogger.Warn(typeof(SeltavanView), "The stored horizontal splitter state of view '" + viewName + "' could not be applied: " + ex.Message);
                            }
                        }

                        // After a re-render, the main view counts as collapsed if its flag is set
                        // or if the first pane reports collapsed. That means either splitter in
                        // vertical layout, or only the vertical splitter otherwise. In that case
                        // LoadFirstViewItem is awaited. Errors reading pane state are swallowed
                        // and leave the flag as computed.
                        if (stateApplied)
                        {
                            await InvokeAsync(StateHasChanged);
                            bool collapsed = IsMainViewCollapsed;
                            if (!collapsed && _isVerticalSplitter && VerticalSplitter != null)
                            {
                                try
                                {
                                    var vState = VerticalSplitter.GetState();
                                    if (vState.Panes[0].Collapsed)
                                        collapsed = true;
                                    else if (HorizonalSplitter != null && HorizonalSplitter.GetState().Panes[0].Collapsed)
                                        collapsed = true;
                                }
                                catch { }
                            }
                            else if (!collapsed && VerticalSplitter != null)
                            {
                                try
                                {
                                    var vState = VerticalSplitter.GetState();
                                    if (vState.Panes[0].Collapsed)
                                        collapsed = true;
                                }
                                catch { }
                            }
                            
                            if (collapsed || IsMainViewCollapsed)
                                await LoadFirstViewItem();
                        }
                    }
                }
            }
            finally
            {
                _isSplitterLoaded = true;
            }
        }

        /// <summary>
        /// Initial tree display on first render, using the runtime grid view key with the view
        /// query; skipped until both Tree and ViewName exist.
        /// </summary>
        private async Task InitializeComponentsAfterFirstRenderAsync()
        {
            if (Tree != null && !string.IsNullOrEmpty(ViewName))
            {
                await Tree.DisplayTree(ViewName, ViewQuery, _runtimeGridViewKey);
            }
        }

        /// <summary>
        /// Returns early while a render is in progress. It also returns when there is no queued
        /// renderer or script, no complete selection, no unrendered geo map, and a tree view type
        /// (8 or 16) whose Tree or ViewName is missing.
        /// </summary>
        private async Task ProcessPendingDisplayUpdatesAsync()
        {
            if (_isRendering)
                return;

            if (_renderer == null && _scriptToExecute == null)
            {
                if (ClassId == int.MinValue || ObjectId == int.MinValue)
                {
                    if (_currentControlType != ViewControlType.Geo || (_geoControl?.HasMap() == true))
                    {
                        if (CurrentViewType == 8 || CurrentViewType == 16)
                        {
                            if (Tree == null || string.IsNullOrEmpty(ViewName))
                                return;
                        }
                    }
                }
            }

            // Capture the version locally. A concurrent tab/signal render starts with a new
            // value, so stale display setup and component updates from this cycle are skipped.
            var renderVersion = _displayVersion;

            // Steps run in sequence: tree display, versioned component updates, then the renderer
            // queue and pending script. The tree display runs on every processed render, not only
            // the first.
            await ProcessTreeDisplayAsync();
            await ProcessComponentUpdatesAsync(renderVersion);
            await ProcessRendererQueueAsync();
            await ProcessPendingScriptAsync();
        }

        private async Task ProcessTreeDisplayAsync()
        {
            if (Tree != null && !string.IsNullOrEmpty(ViewName))
            {
                await Tree.DisplayTree(ViewName, ViewQuery, _runtimeGridViewKey!);
            }
        }

        /// <summary>
        /// Builds deferred updates for the current selection and an unrendered geo map, then
        /// executes them. It returns immediately when a newer display cycle has started since
        /// renderVersion was captured.
        /// </summary>
        private async Task ProcessComponentUpdatesAsync(long renderVersion)
        {
            if (renderVersion != _displayVersion)
                return;

            // int.MinValue in either ClassId or ObjectId means no selection; a geo update is
            // pending only when the Geo control is current and has no map yet.
            var hasPendingGeo = _currentControlType == ViewControlType.Geo && _geoControl != null && !_geoControl.HasMap();
            var hasPendingSelection = ClassId != int.MinValue && ObjectId != int.MinValue;

            if (!hasPendingGeo && !hasPendingSelection)
                return;

            // Each Lazy<Task> wraps its work so nothing starts here; the work runs only when
            // ExecutePendingTasksAsync reads a Value. The list is passed in empty.
            List<Lazy<Task>> taskList = new List<Lazy<Task>>();

            Lazy<Task> showGeoControl = null;
            Lazy<Task> switchProfileCard = null;
            Lazy<Task> showProfileCardData = null;
            Lazy<Task> showLinkList = null;
            Lazy<Task> showDocument = null;
            Lazy<Task> setCurrentView = null;
            SelectionSource selectionSource = SelectionSource.None;
            bool stateChanged = false;

            if (hasPendingGeo)
            {
                showGeoControl = new Lazy<Task>(() => _geoControl.RenderMap());
                stateChanged = true;
            }

            if (hasPendingSelection)
            {
                // Snapshot of the ids so the deferred lambdas compare against and load this
                // selection even if the properties change before they run.
                int currentClassId = ClassId;
                int currentObjectId = ObjectId;
                int currentLinkClassId = LinkedClassId;
                int currentLinkObjectId = LinkedObjectId;
                selectionSource = _selectionSource;

                // Scheduler mode is refreshed first, so PrepareSchedulerUpdateAsync sees the mode
                // for the class being shown.
                await UpdateSchedulerModeAsync(currentClassId);

                // Reads the field, not the snapshot; only selections with a known source prepare
                // profile card, viewer and scheduler updates.
                if (_selectionSource != SelectionSource.None)
                {
                    var profileCardResult = await PrepareProfileCardUpdateAsync(
                        currentClassId, currentObjectId, currentLinkClassId, currentLinkObjectId, selectionSource);

                    switchProfileCard = profileCardResult.SwitchProfileCard;
                    showProfileCardData = profileCardResult.ShowProfileCardData;
                    setCurrentView = profileCardResult.SetCurrentView;
                    showLinkList = profileCardResult.ShowLinkList;
                    stateChanged = stateChanged || profileCardResult.StateChanged;

                    var viewerResult = await PrepareViewerUpdateAsync(currentClassId, currentObjectId);
                    showDocument = viewerResult.ShowDocument;
                    stateChanged = stateChanged || viewerResult.StateChanged;

                    await PrepareSchedulerUpdateAsync();
                }

                // A selection that came from the LinkList does not reload it. Otherwise the
                // LinkList result replaces any showLinkList set by the profile-card preparation.
                if (selectionSource != SelectionSource.LinkList && LinkListControl != null && IsLinkListVisible)
                {
                    var linkListResult = await PrepareLinkListUpdateAsync(currentClassId, currentObjectId);

                    showLinkList = linkListResult.ShowLinkList;
                    stateChanged = stateChanged || linkListResult.StateChanged;
                }
            }

            // Nothing is executed unless some preparation reported a change. The first such pass
            // also enables the buttons once and adjusts the view count by -2.
            if (stateChanged)
            {
                await ExecutePendingTasksAsync(renderVersion, switchProfileCard, showProfileCardData, 
                    setCurrentView, showLinkList, showDocument, showGeoControl, taskList, selectionSource);

                if (!StateProvider.IsButtonsAvailable)
                {
                    StateProvider.IsButtonsAvailable = true;
                    await StateProvider.ChangeViewCountAsync(this, -2);
                }
            }
        }

        /// <summary>
        /// Nullable comparison makes a missing shown id count as "other". Example: (null, null, 5,
        /// 7) gives true, while (5, 7, 5, 7) gives false.
        /// </summary>
        internal static bool IsOtherLinkListObject(int? shownClassId, int? shownObjectId, int currentClassId, int currentObjectId)
        {
            return !(shownClassId == currentClassId && shownObjectId == currentObjectId);
        }

        /// <summary>
        /// Adds or removes the Scheduler mode from the class's scheduler control; without a class
        /// manager the mode is removed. The previous mode is remembered to detect the loss of
        /// scheduler control.
        /// </summary>
        private async Task UpdateSchedulerModeAsync(int currentClassId)
        {
            var hadScheduler = HasProfileCardMode(ProfileCardMode.Scheduler);
            var schedulerActive = false;
            if (StateProvider.GetClassManager() != null)
            {
                schedulerActive = await Scheduler.Scheduler.IsSchedulerControlled(currentClassId, StateProvider);
                if (schedulerActive)
                    AddProfileCardMode(ProfileCardMode.Scheduler);
                else
                    RemoveProfileCardMode(ProfileCardMode.Scheduler);
            }
            else
                RemoveProfileCardMode(ProfileCardMode.Scheduler);

            // When the class loses scheduler control, close a planning window that is
            // neither docked nor already closing.
            if (hadScheduler && !schedulerActive)
            {
                var session = _planningSession;
                if (session != null && session.DockState != PlanningDockState.Docked
                    && session.DockState != PlanningDockState.OwnerClosing && _planningWindowService != null)
                {
                    await _planningWindowService.CloseAsync(session.OwnerId, PlanningWindowCloseReason.EligibilityChanged);
                }
            }
        }

        /// <summary>
        /// With an expanded card and a model, work is prepared only when the card shows another
        /// object and the object id is not negative. The card is switched only on a class change.
        /// Viewer mode is updated immediately, while data loading and the open-view message are
        /// deferred.
        /// </summary>
        private async Task<ProfileCardUpdateResult> PrepareProfileCardUpdateAsync(int currentClassId, int currentObjectId, 
            int currentLinkClassId, int currentLinkObjectId, SelectionSource selectionSource)
        {
            var result = new ProfileCardUpdateResult();

            if (!IsProfileCardCollapsed && ProfileCardModel != null)
            {
                if (ProfileCardModel.ClassId != currentClassId || ProfileCardModel.ObjectId != currentObjectId)
                {
                    if (currentObjectId < 0)
                        return result;

                    if (ProfileCardModel.ClassId != currentClassId)
                    {
                        result.SwitchProfileCard = new Lazy<Task>(() => SwitchProfileCard(currentClassId, currentLinkClassId));
                        _selectionSource = selectionSource;
                    }

                    result.StateChanged = true;
                    await UpdateViewerModeAsync(currentClassId);

                    // At run time the lambda skips itself when the model is gone or the selection
                    // has moved on. After loading, it restores the view selection if the model
                    // ended on a different object; otherwise it updates the view count and reports
                    // the start view ready.
                    result.ShowProfileCardData = new Lazy<Task>(async () =>
                    {
                        if (ProfileCardModel == null)
                            return;

                        if (ClassId != currentClassId || ObjectId != currentObjectId)
                            return;

                        Grid?.SetCurrentObject(currentClassId, currentObjectId);
                        if (IsLinkListVisible)
                            LinkListControl?.SetCurrentObject(currentClassId, currentObjectId);

                        await ProfileCardModel.DisplayObjectDataAsync(currentClassId, currentObjectId,
                            currentLinkClassId, currentLinkObjectId, _cancellation?.Token ?? CancellationToken.None);

                        if (ProfileCardModel.ClassId != currentClassId || ProfileCardModel.ObjectId != currentObjectId)
                        {
                            await RestoreViewSelectionFromProfileCardModelAsync();
                            return;
                        }

                        // Fire-and-forget: the count update is not awaited, so its completion or
                        // failure is not observed here.
                        _ = StateProvider.ChangeViewCountAsync("", -5);
                        LoginTelemetry.ReportStartViewReady(ViewName);
                    });

                    result.SetCurrentView = new Lazy<Task>(() => SendOpenViewMessageAsync(currentClassId, currentObjectId));
                }
            }
            else
            {
                OptionModel options = StateProvider.GetOptions();
                if (options == null || options.ShowProfileCard)
                {
                    if (!IsProfileCardCollapsed)
                    {
                        result.StateChanged = true;
                        result.SwitchProfileCard = new Lazy<Task>(() => SwitchProfileCard(currentClassId, currentLinkClassId));
                    }

                    if (LinkListControl != null && IsLinkListVisible)
                    {
                        // The LinkList reloads only with root selection allowed and while it shows
                        // a different object than the selection.
                        if (!_noRootSelection && IsOtherLinkListObject(LinkListControl.ClassId, LinkListControl.ObjectId,
                                currentClassId, currentObjectId))
                        {
                            result.StateChanged = true;
                            result.ShowLinkList = new Lazy<Task>(() => DisplayLinksAutomaticAsync(currentClassId, currentObjectId));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Viewer mode follows whether the class has a FILE_NAME column. With no class manager or
        /// an unknown class, the mode is left as it was.
        /// </summary>
        private async Task UpdateViewerModeAsync(int currentClassId)
        {
            ClassManager cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                Class cl = await cm.GetClassAsync(currentClassId);
                if (cl != null)
                {
                    if (cm.GetColumn(cl, "FILE_NAME") != null)
                        AddProfileCardMode(ProfileCardMode.Viewer);
                    else
                        RemoveProfileCardMode(ProfileCardMode.Viewer);
                }
            }
        }

        /// <summary>
        /// Sends the current view as compact JSON to the client under "OpenView"; CurrentObject is
        /// "classId,objectId", e.g. "12,345". Synchronous exceptions yield a completed task, but a
        /// faulted task returned by the send is passed through.
        /// </summary>
        private Task SendOpenViewMessageAsync(int currentClassId, int currentObjectId)
        {
            try
            {
                OpenViewRequest request = new OpenViewRequest();
                request.ViewName = ViewName;
                request.CurrentObject = $"{currentClassId},{currentObjectId}";
                request.ViewQuery = ViewQuery;
                request.ViewType = CurrentViewType;
                var options = new System.Text.Json.JsonSerializerOptions()
                {
                    WriteIndented = false,
                    Converters = {
                        new PririDex.Common.Objects.Seltavan.TypeConverter(),
                    }
                };
                string json = System.Text.Json.JsonSerializer.Serialize(request, options);
                return PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "OpenView", json);
            }
            catch
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Skipped when root selection is disabled, the view is disposed, or no LinkList exists.
        /// The final callback lets the LinkList re-check those same conditions.
        /// </summary>
        private Task DisplayLinksAutomaticAsync(int classId, int objectId)
        {
            if (_noRootSelection || IsDisposed || LinkListControl == null)
                return Task.CompletedTask;

            return LinkListControl.DisplayLinksAsync(classId, objectId, ViewName, ShowLinkListSelection,
                _cancellation?.Token ?? CancellationToken.None, () => !_noRootSelection && !IsDisposed);
        }

        /// <summary>
        /// Offline, hidden, root-less or absent LinkLists get no update. A LinkList showing nothing
        /// or another object is reloaded in a deferred step. Otherwise only the tab-page selection
        /// window is reconciled.
        /// </summary>
        private async Task<LinkListUpdateResult> PrepareLinkListUpdateAsync(int currentClassId, int currentObjectId)
        {
            var result = new LinkListUpdateResult();

            if (LinkListControl == null || StateProvider.IsOnline == false || !IsLinkListVisible || _noRootSelection)
                return result;

            if (LinkListControl.ClassId == null || LinkListControl.ObjectId == null ||
                LinkListControl.ClassId != currentClassId || LinkListControl.ObjectId != currentObjectId)
            {
                result.ShowLinkList = new Lazy<Task>(() => DisplayLinksAutomaticAsync(currentClassId, currentObjectId));
                result.StateChanged = true;
                return result;
            }

            // When the LinkList has tab pages the selection window lacks, the deferred step
            // reopens the window and then shows the tab-page selection. Otherwise the window is
            // shown now with false as its last argument.
            if (_lnkListSelection != null && ShowLinkListSelection && LinkListControl.HasTabPages() && !_lnkListSelection.HasTabPages())
            {
                result.ShowLinkList = new Lazy<Task>(async () =>
                {
                    if (_lnkListSelection != null)
                    {
                        _lnkListSelection.ShowWindow(System.Array.Empty<int>(), _ => Task.CompletedTask, true);
                    }
                    await LinkListControl.ShowTabPageSelectionAsync();
                });
                result.StateChanged = true;
            }
            else if (_lnkListSelection != null)
            {
                await _lnkListSelection.ShowWindow(System.Array.Empty<int>(), _ => Task.CompletedTask, false);
            }

            return result;
        }

        /// <summary>
        /// Flattens the full-text condition tree depth-first in its original order, keeping only
        /// leaf words. Quotes are stripped and whitespace trimmed, and duplicates are removed
        /// case-insensitively, keeping the first spelling. Example: ["\"Pump\"", group("valve",
        /// "PUMP")] gives ["Pump", "valve"]; no words gives null.
        /// </summary>
        private static IReadOnlyList<string> GetPdfSearchWords(FullTextQuery? query)
        {
            if (query?.Conditions == null || query.Conditions.Count <= 0)
                return null;

            var words = new List<string>();
            var wordSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Conditions are pushed reversed, and children below in reverse index order, so
            // popping yields them in their original order.
            var stack = new Stack<FullTextCondition>(query.Conditions.AsEnumerable().Reverse());
            while (stack.Count > 0)
            {
                var condition = stack.Pop();
                if (condition.Conditions?.Count > 0)
                {
                    for (var i = condition.Conditions.Count - 1; i >= 0; i--)
                        stack.Push(condition.Conditions[i]);
                    continue;
                }

                var word = (condition.Word ?? string.Empty).Replace("\"", string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(word) || !wordSet.Add(word))
                    continue;

                words.Add(word);
            }

            return words.Count > 0 ? words : null;
        }

        /// <summary>
        /// Runs only in Scheduler mode, with a session, before the scheduler is initialized, and
        /// when a data call is stored. The stored call is consumed once and recorded in the session
        /// even if no reload follows.
        /// </summary>
        private async Task PrepareSchedulerUpdateAsync()
        {
            if (!HasProfileCardMode(ProfileCardMode.Scheduler))
                return;

            if (_planningSession == null || _schedulerInitialized)
                return;

            if (_lastDataCall != null)
            {
                var data = _lastDataCall;
                _lastDataCall = null;

                _planningSession.UpdateLoadContext(ClassId, data);

                // A detached window is refreshed through the window service; without that service
                // the scheduler stays uninitialized, though the data has already been consumed.
                if (_planningSession.DockState == PlanningDockState.Detached)
                {
                    if (_planningWindowService != null)
                    {
                        await _planningWindowService.RefreshAsync(_planningSession.OwnerId);
                        _schedulerInitialized = true;
                    }
                    return;
                }

                if (_planningSession.DockState != PlanningDockState.Docked ||
                    GetSchedulerClass() != "pc-normal")
                {
                    return;
                }

                // No host attached yet: the reload is deferred to OnAfterRenderSafeAsync via
                // _pendingPlanningSchedulerReload, which reloads once a live scheduler is present.
                if (_planningViewHost == null)
                {
                    _pendingPlanningSchedulerReload = true;
                    return;
                }

                await _planningViewHost.ReloadAsync();
                _schedulerInitialized = true;
            }
        }
    }
}
