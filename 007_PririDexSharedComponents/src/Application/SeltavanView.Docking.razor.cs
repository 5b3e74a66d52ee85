/*
 * Coordinates the view's docked layout and the follow-up work after its main grid or tree first
 * loads. Dock manager events load, persist and compare pane layouts through ViewDockHelper. When
 * docking is off, a splitter fallback toggles between vertical and horizontal tiling instead. Both
 * paths drop the profile card model when they apply a new layout. The first-read and tree-restore
 * handlers pick the initial selection, fill the profile card and link list, then report readiness
 * through StateProvider and LoginTelemetry. Further members move the planning scheduler between a
 * docked host and a separate window, keep the link-list tab's JS module attached, and turn PDF
 * annotation clicks into an OpenSepView command.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using QRCoder;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Generic;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.SharedComponents.ViewSettings;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Tree;
using PririDex.SharedComponents.Viewer;
using System.Text.Json;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.SvgIcons;
using DialogResult = PririDex.Common.Dialog.DialogResult;
using OnFirstReadEventArgs = PririDex.SharedComponents.Grid.OnFirstReadEventArgs;
using ColumnDroppedEventArgs = PririDex.SharedComponents.Controls.ColumnDroppedEventArgs;

namespace PririDex.SharedComponents.Application;

public partial class SeltavanView : SeltavanComponentBase
{
    [Inject] private IServiceProvider Services { get; set; }
    /// <summary>
    /// In this part the account service carries view-count status calls, view control type
    /// switches, user notifications and command execution.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; }
    [Inject] private IImageCacheService ImageCacheService { get; set; }

    /// <summary>
    /// Finishes a saved tree-settings restore once its selection is known. The selection source
    /// captured before a class change is consumed up front and reset to None, so it applies to this
    /// restore only. Readiness is reported in the finally block only when no exception escaped.
    /// That includes the early return for a restore that is no longer current.
    /// </summary>
    private async Task CompleteTreeSettingsRestoreAsync(TreeSettingsRestoreContext restore)
    {
        var selectionSource = _selectionSourceBeforeClassChange;
        _selectionSourceBeforeClassChange = SelectionSource.None;
        // Passed on to DisplayLinksAsync and OnRootViewSelectionChanged so they can stop after
        // their own awaits if the component was disposed or a newer restore took over.
        bool IsStillCurrent() => !IsDisposed && restore.IsCurrent();

        var restoreFaulted = false;
        try
        {
            if (!IsStillCurrent())
                return;

            // An empty restored selection marks the view as having no root selection and clears
            // the links; no selection-changed handling runs.
            if (restore.Selection.Count == 0)
            {
                _noRootSelection = true;
                if (LinkListControl != null)
                    await LinkListControl.ClearLinksAsync();

                return;
            }

            // When the restored selection equals the current one, state is reassigned directly
            // instead of raising the full selection change, and only the links for the first item
            // are refreshed. A source of None falls back to RootView. Link-list objects survive
            // only when the source is LinkView.
            if (restore.SelectionUnchanged)
            {
                _noRootSelection = false;
                _selectionSource = selectionSource == SelectionSource.None
                    ? SelectionSource.RootView
                    : selectionSource;
                _rootViewCurrentObjects = restore.Selection;
                if (_selectionSource != SelectionSource.LinkView)
                    _linkListCurrentObjects = null;

                if (LinkListControl != null && IsLinkListVisible && !string.IsNullOrEmpty(ViewName))
                {
                    await LinkListControl.DisplayLinksAsync(
                        restore.Selection[0].GetClassId(),
                        restore.Selection[0].GetObjectId(),
                        ViewName,
                        ShowLinkListSelection,
                        _cancellation?.Token ?? CancellationToken.None,
                        IsStillCurrent);
                }

                return;
            }

            // Different selection: take the full selection-changed path, with the staleness check
            // so a superseded restore stops midway.
            await OnRootViewSelectionChanged(restore.Selection, true, IsStillCurrent);
            return;
        }
        catch
        {
            // Marks the failure so the finally block skips the readiness report; the exception is
            // rethrown unchanged.
            restoreFaulted = true;
            throw;
        }
        finally
        {
            if (!restoreFaulted)
            {
                StateProvider.ChangeViewCountAsync("", -5);
                LoginTelemetry.ReportStartViewReady(ViewName);
            }
        }
    }

    /// <summary>
    /// The same view-count call as on success, but telemetry records a failed start instead of a
    /// ready one.
    /// </summary>
    private async Task Main_OnTreeLoadFailed()
    {
        await StateProvider.ChangeViewCountAsync("", -5);
        LoginTelemetry.ReportStartViewFailed(ViewName);
    }

    /// <summary>
    /// A saved selection restore takes precedence; when TryBeginSavedSelectionRestoreAsync returns
    /// true the defaults below are not applied at all.
    /// </summary>
    private async Task Main_OnGridFirstRead(OnFirstReadEventArgs obj)
    {
        if (await TryBeginSavedSelectionRestoreAsync(obj))
            return;

        await ApplyGridFirstReadDefaultsAsync(obj);
    }

    /// <summary>
    /// Applies the default selection after the main grid's first read. On smartphone and tablet the
    /// first item read drives the profile card. On other devices this happens only when exactly one
    /// item was read, no filter is set and the view name lacks the given prefix. In every case the
    /// method ends by updating the view buttons and reporting the view ready, even when nothing was
    /// read.
    /// </summary>
    private async Task ApplyGridFirstReadDefaultsAsync(OnFirstReadEventArgs obj)
    {
        if (_geoControl != null)
            HasGeo = _geoControl.HasItems();

        if (MobileMode == DeviceClass.Smartphone || MobileMode == DeviceClass.Tablet)
        {
            // A null or empty read skips all selection work but still falls through to the
            // readiness report at the end.
            if (obj.ItemsRead != null && obj.ItemsRead.Count > 0)
            {
                SetCurrentProfileCard([obj.ItemsRead[0]]);

                // Ids are snapshotted right after SetCurrentProfileCard, so every later await in
                // this branch uses the same values even if the properties change meanwhile.
                var currentClassId = this.ClassId;
                var currentObjectId = this.ObjectId;
                var currentLinkClassId = this.LinkedClassId;
                var currentLinkObjectId = this.LinkedObjectId;

                // Root selection is raised for a single item, or for any count when OpenLinkList
                // is true; null counts as false. Example: three items with OpenLinkList null raise
                // no selection change, yet the profile card still gets the first item.
                if (obj.ItemsRead is { Count: 1 } || (OpenLinkList ?? false))
                {
                    _selectionSource = SelectionSource.RootView;
                    _rootViewCurrentObjects = obj.ItemsRead;
                    _linkListCurrentObjects = null;
                    await OnSelectionChanged(obj.ItemsRead);
                    await InvokeAsync(StateHasChanged);
                }

                // The grid, link list and profile card data are only updated when
                // SwitchProfileCard left a model in place.
                await SwitchProfileCard(currentClassId, currentLinkClassId);
                if (ProfileCardModel != null)
                {
                     this.Grid?.SetCurrentObject(currentClassId, currentObjectId);
                    LinkListControl?.SetCurrentObject(currentClassId, currentObjectId);
                    await ProfileCardModel.DisplayObjectDataAsync(currentClassId, currentObjectId, currentLinkClassId,
                        currentLinkObjectId, _cancellation?.Token ?? CancellationToken.None);
                }

                // The else pairs with the inner if. One item shows its links directly. Otherwise,
                // when OpenLinkList is set and at least one item was read, links show for the
                // captured ids. Both branches need a visible link list and a non-empty view name.
                // Example: four items with OpenLinkList true take the second branch.
                if (LinkListControl != null)
                    if (obj.ItemsRead is { Count: 1 } && IsLinkListVisible && !string.IsNullOrEmpty(ViewName))
                        await LinkListControl.DisplayLinksAsync(currentClassId, currentObjectId,
                            ViewName,
                            ShowLinkListSelection,
                            _cancellation?.Token ?? CancellationToken.None);
                    else if (OpenLinkList ?? false)
                    {
                        if (LinkListControl != null)
                            if (obj.ItemsRead is { Count: > 0 } && IsLinkListVisible &&
                                !string.IsNullOrEmpty(ViewName))
                                await LinkListControl.DisplayLinksAsync(currentClassId, currentObjectId,
                                    ViewName, ShowLinkListSelection,
                                    _cancellation?.Token ?? CancellationToken.None);
                    }


                await InvokeAsync(StateHasChanged);

                // On mobile, an open link list also switches the layout to the Link control type.
                if(OpenLinkList ?? false)
                {
                    //Mobile mode layout
                    await StateProvider.ChangeViewControlTypeAsync(ViewControlType.Link);
                }
            }
        }
        else if (obj.ItemsRead is { Count: 1 })
        	{
                // A missing grid counts as no filter set.
                var filterSet = (this.Grid?.FilterSet ?? false);
                // Views whose name starts with the given prefix, and filtered grids, keep their
                // single row without the automatic selection.
                if (!ViewName.StartsWith("Erweiterte ") && !filterSet)
        	{
                    SetCurrentProfileCard([obj.ItemsRead[0]]);

                    var currentClassId = this.ClassId;
                    var currentObjectId = this.ObjectId;
                    var currentLinkClassId = this.LinkedClassId;
                    var currentLinkObjectId = this.LinkedObjectId;

                    await SwitchProfileCard(currentClassId, currentLinkClassId);
                    if (ProfileCardModel != null)
                    {
                         this.Grid?.SetCurrentObject(currentClassId, currentObjectId);
                        // Unlike the mobile path, the link list only gets the current object while
                        // it is visible.
                        if (IsLinkListVisible)
                            LinkListControl?.SetCurrentObject(currentClassId, currentObjectId);
                        await ProfileCardModel.DisplayObjectDataAsync(currentClassId, currentObjectId,
                            currentLinkClassId,
                            currentLinkObjectId, _cancellation?.Token ?? CancellationToken.None);
                    }

                    // Passing false and no staleness callback distinguishes this default selection
                    // from the restore path.
                    await OnRootViewSelectionChanged([obj.ItemsRead[0]], false);
                    // Upper-casing makes the ordinal search case-insensitive. Example: "Project
                    // Cockpit " becomes "PROJECT COCKPIT", which contains the token, so the main
                    // grid tree collapses.
                    if (ViewName.Trim().ToUpper().IndexOf("COCKPIT", StringComparison.Ordinal) > -1)
                        MainGridTreeCollapsed = true;
                    await InvokeAsync(StateHasChanged);
                }
        	}

        // Reached for every device class and item count, including empty reads.
        await UpdateViewButtons();
        StateProvider.ChangeViewCountAsync("", -5);
        LoginTelemetry.ReportStartViewReady(ViewName);
    }

    /// <summary>
    /// Only an OK result switches back to the Detail control type; any other result leaves the
    /// layout as it is.
    /// </summary>
    private async Task LinkListTab_Closed(DialogResult obj)
    {
        if (obj == DialogResult.OK)
            await StateProvider.ChangeViewControlTypeAsync(ViewControlType.Detail);
    }

    /// <summary>
    /// Opens the docking mode window when one exists, then shows docking regardless.
    /// </summary>
    public async Task ShowDockingModesAsync()
    {
        if(_dockingModeWindow != null)
            await _dockingModeWindow.ShowWindow();
        await ShowDockingAsync(null);
    }

    /// <summary>
    /// Toggles between showing and hiding docking; nothing changes while the profile card is being
    /// edited.
    /// </summary>
    public async Task SwitchDockingModeAsync()
    {
        if (ProfileCardModel?.IsInUpdateMode == true)
            return;

        if (_showDocking)
            await HideDockingAsync(null);
        else
            await ShowDockingAsync(null);
    }

    /// <summary>
    /// Refuses while the profile card is in update mode. The grid is refreshed only after an
    /// earlier dock, undock or layout load set _dockingChanged.
    /// </summary>
    private async Task ShowDockingAsync(ColumnDroppedEventArgs obj)
    {
        if (ProfileCardModel?.IsInUpdateMode == true)
            return;

        _showDocking = true;
        if (_dockingChanged && this.Grid != null)
            await this.Grid.RefreshViewAsync(CancellationToken.None);
        await InvokeAsync(StateHasChanged);
        // Show and hide make this same HEADERICON status call with -2.
        await StateProvider.ChangeViewCountAsync("HEADERICON", -2);
    }

    private async Task HideDockingAsync(ColumnDroppedEventArgs obj)
    {
        _showDocking = false;
        if (_dockingChanged && this.Grid != null)
            await this.Grid.RefreshViewAsync(CancellationToken.None);
        await InvokeAsync(StateHasChanged);
        await StateProvider.ChangeViewCountAsync("HEADERICON", -2);
    }

    /// <summary>
    /// Docking is cancelled while the profile card is being edited. Otherwise the change is flagged
    /// and the refresh timer is started.
    /// </summary>
    private async Task OnDockAsync(DockManagerDockEventArgs obj)
    {
        if (ProfileCardModel?.IsInUpdateMode == true)
        {
            obj.IsCancelled = true;
            return;
        }

        _dockingChanged = true;
        _refreshTimer?.Start();
    }

    private bool CanDrawContent()
    {
        return DockManager != null && CanDrawContent(DockManager.GetState());
    }

    /// <summary>
    /// Content is drawable only with no floating panes; one pane torn out as a floating window
    /// makes this false. The parameterless overload also returns false without a dock manager.
    /// </summary>
    private bool CanDrawContent(DockManagerState state)
    {
        if (state.FloatingPanesState.Count > 0)
            return false;
        return true;
    }

    /// <summary>
    /// Undocking flags the change and re-renders at once rather than starting the refresh timer.
    /// </summary>
    private async Task OnUndockAsync(DockManagerUndockEventArgs obj)
    {
        _dockingChanged = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Supplies the initial layout to the dock manager. With persistence suppressed, only the
    /// forced profile-card state is applied. Otherwise a stored state becomes both the state handed
    /// back through args and the baseline for ComparePanelState. The collapsed flags are then read
    /// from the Unpinned setting of panes whose ids join a fixed prefix to ViewName.
    /// </summary>
    private async Task OnStateInit(DockManagerStateEventArgs args)
    {
        if (SuppressLayoutPersistence)
        {
            ApplyForcedProfileCardInitialState();
            _refreshTimer?.Start();
            return;
        }

        var dockManagerState =
            await ViewDockHelper.LoadDockManagerStateAsync(StateProvider, HelperService, ViewName, Id);

        if (dockManagerState != null && dockManagerState.DockManagerState != null)
        {
            _lastState = dockManagerState.DockManagerState;
            args.DockManagerState = dockManagerState.DockManagerState;

            // Example: ViewName "Orders" looks up "LinkListOrders"; a pane that is not found
            // leaves its collapsed flag unchanged.
            var lnkListPaneId = "LinkList" + ViewName;
            if (ViewDockHelper.FindPaneById(dockManagerState.DockManagerState.RootPaneState.Panes.ToList(),
                    lnkListPaneId) is DockManagerContentPaneState lnkListPane)
                IsLinkListCollapsed = lnkListPane.Unpinned;

            // ForceProfileCardCollapsed overrides a pinned stored pane, so the card stays
            // collapsed either way.
            var profileCardPaneId = "Profilkarte" + ViewName;
            if (ViewDockHelper.FindPaneById(dockManagerState.DockManagerState.RootPaneState.Panes.ToList(),
                    profileCardPaneId) is DockManagerContentPaneState profileCardPane)
                IsProfileCardCollapsed = ForceProfileCardCollapsed || profileCardPane.Unpinned;

            var mainId = "Main" + ViewName;
            if (ViewDockHelper.FindPaneById(dockManagerState.DockManagerState.RootPaneState.Panes.ToList(),
                    mainId) is DockManagerContentPaneState mainPane)
                IsMainViewCollapsed = mainPane.Unpinned;
        }

        _refreshTimer?.Start();

        // Reached only on the non-suppressed path: a main pane that starts unpinned loads the
        // first view item directly.
        if (IsMainViewCollapsed)
            await LoadFirstViewItem();
    }

    /// <summary>
    /// Runs after each layout change. It persists the layout unless suppressed, then keeps
    /// selections scrolled into view. A shrunken main pane re-scrolls the main grid or tree.
    /// Otherwise the link-list grid or tree re-scrolls when the link list is the selection source.
    /// The new state then becomes the baseline, and pin selectors are registered again.
    /// </summary>
    private async Task OnStateChanged(DockManagerStateEventArgs args)
    {
        if (ShouldStopWork())
            return;

        if (!SuppressLayoutPersistence)
            await ViewDockHelper.SaveDockManagerStateAsync(StateProvider, ViewName, args.DockManagerState, Id);

        ComparePanelState(args.DockManagerState, _lastState, out var isSmaller);

        if (CurrentViewType == ViewType.Grid && Grid != null && isSmaller)
            await Grid.EnsureVisibleSelection();

        if ((CurrentViewType is ViewType.Tree or ViewType.Matrix) && Tree != null && isSmaller)
            await Tree.EnsureVisibleSelection();

        if (LinkListControl != null && _selectionSource == SelectionSource.LinkView &&
            LinkListControl.CurrentGrid != null && !isSmaller)
            await LinkListControl.CurrentGrid.EnsureVisibleSelection();

        if (LinkListControl != null && _selectionSource == SelectionSource.LinkView &&
            LinkListControl.CurrentTree != null && !isSmaller)
            await LinkListControl.CurrentTree.EnsureVisibleSelection();

        _lastState = args.DockManagerState;

        await RegisterPinSelectorsAsync();
    }

    /// <summary>
    /// isSmaller is true only when both states have a Main pane, both sizes parse as percentages,
    /// and the new one is lower. Example: 60% to 45% gives true, while 45% to 60% gives false. A
    /// null baseline, such as after an init without stored state, also gives false.
    /// </summary>
    private void ComparePanelState(DockManagerState currentState, DockManagerState? oldState, out bool isSmaller)
    {
        isSmaller = false;
        if (currentState == null || oldState == null)
            return;

        var isMainPane = ViewDockHelper.FindPaneByType(currentState.RootPaneState.Panes.ToList(), "Main");

        var mainPaneOld = ViewDockHelper.FindPaneByType(oldState.RootPaneState.Panes.ToList(), "Main");

        if (isMainPane != null && mainPaneOld != null)
            if (ViewDockHelper.TryParsePercent(isMainPane.Size, out var mainP) &&
                ViewDockHelper.TryParsePercent(mainPaneOld.Size, out var mainOldP))
                if (mainP < mainOldP)
                    isSmaller = true;
    }

    /// <summary>
    /// Wraps an in-memory state so the full overload applies it with rendering and no storage or
    /// resource lookup; a null state is ignored.
    /// </summary>
    private async Task LoadDockState(DockManagerState state)
    {
        if (state != null)
            await LoadDockState(null, string.Empty, false, false, new ViewDockState
            {
                DockManagerState = state
            });
    }

    /// <summary>
    /// Resolves a layout and applies it to the dock manager. With no state given, storage is tried
    /// first when requested and persistence is not suppressed, and the named resource is the
    /// fallback. Applying records the baseline, disposes the profile card model and sets the dock
    /// manager state. With stopRendering both renders and the timer start are skipped, but the
    /// change is still flagged.
    /// </summary>
    private async Task LoadDockState(string? resourceName, string? viewName, bool loadFromStorage = false,
        bool stopRendering = false, ViewDockState? dockManagerState = null)
    {
        if (SuppressLayoutPersistence)
            loadFromStorage = false;

        if (dockManagerState == null)
        {
            // Matching ignores case under the current culture, so "STD.tilevertically" also maps
            // to pane_standard.json; any other name is used as a resource name as given.
            if (string.Equals(resourceName, "std.TileHorizontally", StringComparison.CurrentCultureIgnoreCase))
                resourceName = "wwwroot/_content/PririDex.SharedComponents/pane_horizontal.json";
            else if (string.Equals(resourceName, "std.TileVertically", StringComparison.CurrentCultureIgnoreCase))
                resourceName = "wwwroot/_content/PririDex.SharedComponents/pane_standard.json";

            if (loadFromStorage)
                dockManagerState =
                    await ViewDockHelper.LoadDockManagerStateAsync(StateProvider, HelperService, viewName!, Id);

            if (dockManagerState == null && resourceName != null)
                dockManagerState =
                    await ViewDockHelper.GetDockManagerStateFromResourceName(HelperService, resourceName, viewName!,
                        Id);
        }

        // Nothing is applied without a dock manager or when no state could be resolved.
        if (DockManager != null)
            if (dockManagerState != null && dockManagerState.DockManagerState != null)
            {
                if (!stopRendering)
                {
                    _dockingChanged = true;
                    await InvokeAsync(StateHasChanged);
                }

                _lastState = dockManagerState.DockManagerState;

                // The model is disposed and cleared before SetState, so no model from the old
                // layout stays attached.
                ProfileCardModel?.Dispose();
                ProfileCardModel = null;

                DockManager.SetState(dockManagerState.DockManagerState);

                if (!stopRendering)
                {
                    await InvokeAsync(StateHasChanged);
                    _refreshTimer?.Start();
                }
                else
                {
                    _dockingChanged = true;
                }
            }
    }

    /// <summary>
    /// With docking on, any mode name goes to LoadDockState. Without docking, only the two standard
    /// names act, and only when they change the splitter orientation: asking for vertical while
    /// already vertical does nothing. The splitter branches reset every collapse flag except a
    /// forced profile-card collapse, and drop the profile card model before re-rendering.
    /// </summary>
    public async Task SwitchDockingModeToAsync(string modeName)
    {
        if (_useDocking)
        {
            await LoadDockState(modeName, ViewName);
        }
        else if (modeName == "std.TileVertically" && !_isVerticalSplitter)
        {
            await StateProvider.ChangeViewCountAsync("Ansicht wird gewechselt ...", -4);
            _cancellation = null;
            // Held false for the whole switch and restored in finally, even when the link list
            // refresh throws.
            _canLoadSplitterState = false;
            try
            {
                IsLinkListCollapsed = false;
                IsProfileCardCollapsed = ForceProfileCardCollapsed;
                IsMainViewCollapsed = false;
                _isVerticalSplitter = true;

                ProfileCardModel?.Dispose();
                ProfileCardModel = null;

                await InvokeAsync(StateHasChanged);
                // Yielding and a 1 ms delay give the queued render of the new orientation a chance
                // to run before the link list refreshes.
                await Task.Yield();
                await Task.Delay(1);

                _cancellation = null;
                if (LinkListControl != null)
                    await LinkListControl.RefreshViewAsync();
            }
            finally
            {
                _canLoadSplitterState = true;
                await InvokeAsync(StateHasChanged);
            }
        }
        else if (modeName == "std.TileHorizontally" && _isVerticalSplitter)
        {
            // Mirror of the vertical branch, switching back to horizontal tiling.
            await StateProvider.ChangeViewCountAsync("Ansicht wird gewechselt ...", -4);
            _cancellation = null;
            _canLoadSplitterState = false;
            try
            {
                IsLinkListCollapsed = false;
                IsProfileCardCollapsed = ForceProfileCardCollapsed;
                IsMainViewCollapsed = false;
                _isVerticalSplitter = false;

                ProfileCardModel?.Dispose();
                ProfileCardModel = null;

                await InvokeAsync(StateHasChanged);
                await Task.Yield();
                await Task.Delay(1);

                _cancellation = null;
                if (LinkListControl != null)
                    await LinkListControl.RefreshViewAsync();
            }
            finally
            {
                _canLoadSplitterState = true;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// No storage lookup here, so the standard or named resource layout is applied.
    /// </summary>
    private async Task OnSwitchDockMode(string obj)
    {
        await LoadDockState(obj, ViewName);
    }

    /// <summary>
    /// Each data load is remembered and forwarded to the planning session before any scheduler
    /// check, so a later dock-out has the latest load context. A scheduler refresh follows only in
    /// scheduler mode. Detached sessions refresh their window. Docked sessions reload the host, but
    /// only when GetSchedulerClass returns "pc-normal".
    /// </summary>
    private async Task OnGridDataChanged(OnDataChangedEventArgs e)
    {
        _lastDataCall = e.DataCall;
        _planningSession?.UpdateLoadContext(ClassId, e.DataCall);

        if (!HasProfileCardMode(ProfileCardMode.Scheduler))
            return;

        if (_planningSession == null)
            return;

        if (_planningSession.DockState == PlanningDockState.Detached)
        {
            if (_planningWindowService != null)
            {
                await _planningWindowService.RefreshAsync(_planningSession.OwnerId);
                _schedulerInitialized = true;
            }
            return;
        }

        if (_planningSession.DockState != PlanningDockState.Docked)
            return;

        if (_planningViewHost == null)
        {
            // No host yet: record that a reload is owed instead of dropping it.
            _pendingPlanningSchedulerReload = true;
            return;
        }

        if (GetSchedulerClass() != "pc-normal")
            return;

        await _planningViewHost.ReloadAsync();
        _schedulerInitialized = true;
    }

    /// <summary>
    /// Moves the docked scheduler into its own window. Locals snapshot the session, window service
    /// and host, so the lambdas work on the same objects even if the fields change during awaits.
    /// The load context and the host's view state are captured before detaching. The forward step
    /// disposes the docked scheduler and opens the window; the rollback closes that window.
    /// </summary>
    private async Task DockOutPlanningViewAsync()
    {
        var session = _planningSession;
        var windowService = _planningWindowService;
        var host = _planningViewHost;
        // All three must exist and the window service must report support; a null service counts
        // as unsupported.
        if (session == null || windowService?.IsSupported != true || host == null)
            return;

        if (_lastDataCall != null)
            session.UpdateLoadContext(ClassId, _lastDataCall);
        await host.CaptureViewStateAsync();

        var dockOutDuration = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result = await session.DetachAsync(
                async cancellationToken =>
                {
                    _schedulerInitialized = false;
                    await host.EnsureSchedulerDisposedAsync(cancellationToken);
                    await windowService.OpenOrActivateAsync(session, cancellationToken);
                },
                cancellationToken => windowService.CloseAsync(
                    session.OwnerId,
                    PlanningWindowCloseReason.TransitionRollback,
                    cancellationToken));

            // Any result other than the two completed kinds is reported as not_allowed.
            PlanningTelemetry.DockCompleted(
                "out",
                result switch
                {
                    PlanningDockTransitionResult.Completed => "completed",
                    PlanningDockTransitionResult.AlreadyCompleted => "already_completed",
                    _ => "not_allowed"
                },
                session.ViewName,
                dockOutDuration.Elapsed.TotalMilliseconds);

            // When the transition had already completed, the existing window is brought to the
            // front instead.
            if (result == PlanningDockTransitionResult.AlreadyCompleted)
                await windowService.FocusAsync(session.OwnerId);
        }
        catch (OperationCanceledException) when (
            session.DockState == PlanningDockState.OwnerClosing || ShouldStopWork())
        {
            // Owner teardown deliberately revoked an in-flight transition.
        }
        catch (Exception ex)
        {
            // After a failure the pending reload flag asks for a scheduler reload, the view
            // re-renders and the user is notified.
            PlanningTelemetry.Capture(ex, "dock_out", session.ViewName);
            PlanningTelemetry.DockCompleted("out", "error", session.ViewName, dockOutDuration.Elapsed.TotalMilliseconds);
            _pendingPlanningSchedulerReload = true;
            await InvokeAsync(StateHasChanged);
            await StateProvider.NotifyAsync(StateProvider, "Die Planungsansicht konnte nicht in einem separaten Fenster geöffnet werden.");
        }
    }

    private Task FocusPlanningWindowAsync()
    {
        // A no-op when there is no session or window service.
        return _planningSession == null || _planningWindowService == null
            ? Task.CompletedTask
            : _planningWindowService.FocusAsync(_planningSession.OwnerId);
    }

    private Task DockInPlanningViewAsync()
    {
        // A no-op when there is no session or window service.
        return _planningSession == null || _planningWindowService == null
            ? Task.CompletedTask
            : _planningWindowService.DockInAsync(_planningSession.OwnerId);
    }

    private async Task OnSelectedItemChanged(List<SeltavanItem> obj)
    {
        // A selection coming from elsewhere is mirrored into the main grid; a null list or a
        // missing grid does nothing.
        if (obj == null)
            return;
        if (this.Grid == null)
            return;

        await this.Grid.SelectItems(obj);
    }

    private Task LinkListExpand(SplitterExpandEventArgs obj)
    {
        return EnsureLinkListSelectionVisibleAsync();
    }

    private async Task EnsureLinkListSelectionVisibleAsync()
    {
        // Unlike OnStateChanged there is no size comparison: every applicable main and link-list
        // view re-scrolls to its selection.
        if (CurrentViewType == ViewType.Grid && Grid != null)
            await Grid.EnsureVisibleSelection();

        if (CurrentViewType is ViewType.Tree or ViewType.Matrix && Tree != null)
            await Tree.EnsureVisibleSelection();

        if (LinkListControl != null && _selectionSource == SelectionSource.LinkView &&
            LinkListControl.CurrentGrid != null)
            await LinkListControl.CurrentGrid.EnsureVisibleSelection();

        if (LinkListControl != null && _selectionSource == SelectionSource.LinkView &&
            LinkListControl.CurrentTree != null)
            await LinkListControl.CurrentTree.EnsureVisibleSelection();
    }

    /// <summary>
    /// Does nothing while the tab is hidden. Otherwise it flips the collapse, marks a pending
    /// expand only when the list is now visible, and persists the new state.
    /// </summary>
    private async Task ToggleLinkListAsync()
    {
        if (!ShowLinkListTab)
            return;

        IsLinkListCollapsed = !IsLinkListCollapsed;
        _linkListExpandPending = IsLinkListVisible;
        await InvokeAsync(StateHasChanged);
        await SaveStateToJson();
    }

    /// <summary>
    /// Keeps the JS module attached to the currently rendered tab element. The id is null while the
    /// reference has no context. The module is imported once, lazily. The attached id is stored
    /// only when attach returns true, so a false result is retried on the next call.
    /// </summary>
    private async Task SyncLinkListTabApproachBandAsync()
    {
        var tabId = _linkListTab.Context is null ? null : _linkListTab.Id;
        if (tabId == _linkListTabAttachedId)
            return;

        if (tabId is null)
        {
            // A vanished tab only forgets its id; the module stays loaded for reuse.
            _linkListTabAttachedId = null;
            return;
        }

        try
        {
            _linkListTabModule ??=
                await Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/linkListTab.js");

            if (await _linkListTabModule.InvokeAsync<bool>("attach", _linkListTab))
                _linkListTabAttachedId = tabId;
        }
        catch
        {
            // JS interop may be unavailable during prerender/disposal.
        }
    }

    /// <summary>
    /// Detaches only if something was attached, then disposes the module. The finally block clears
    /// both fields even when interop throws, so the next sync imports afresh.
    /// </summary>
    private async Task ReleaseLinkListTabApproachBandAsync()
    {
        if (_linkListTabModule is null)
            return;

        try
        {
            if (_linkListTabAttachedId is not null)
                await _linkListTabModule.InvokeVoidAsync("detach", _linkListTab);

            await _linkListTabModule.DisposeAsync();
        }
        catch
        {
            // JS interop may be unavailable during prerender/disposal.
        }
        finally
        {
            _linkListTabModule = null;
            _linkListTabAttachedId = null;
        }
    }

    private async Task OnSplitterExpandAsync()
    {
        // Persist the state
        await SaveStateToJson();

        // A profile card reload is only marked pending when the card is expanded and both ids are
        // positive; an ObjectId of 0 just saves the state.
        if (IsProfileCardCollapsed || ClassId <= 0 || ObjectId <= 0)
            return;

        _profileCardExpandPending = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clears the model on the card and in the field so SwitchProfileCard builds a fresh one; data
    /// loads only if a model results.
    /// </summary>
    private async Task ReloadProfileCardAfterExpandAsync()
    {
        if (ProfileCard == null)
            return;

        // Clear the existing model from the previous class
        ProfileCard.SetProfileCardModel(null);
        ProfileCardModel = null;

        await SwitchProfileCard(ClassId, LinkedClassId);
        if (ProfileCardModel != null)
        {
            await ProfileCardModel.DisplayObjectDataAsync(ClassId, ObjectId, LinkedClassId, LinkedObjectId,
                _cancellation?.Token ?? CancellationToken.None);
        }
    }

    /// <summary>
    /// Turns a PDF annotation link into an OpenSepView command. It needs a parsable link, a profile
    /// card model and that model's basic object. The viewer zooms before the object check, so a
    /// missing object still zooms but sends no command.
    /// </summary>
    private async Task HandleAnnotationClicked(PdfAnnotationLink obj)
    {
        var sepview = obj.ParseSepView();
        if (sepview == null)
            return;

        if (this.ProfileCardModel == null)
            return;

        if (_PdfViewer != null)
            await _PdfViewer.ZoomToAnnotationAsync(obj);

        var item = this.ProfileCardModel.ObjDataModel?.GetBasicObject();

        if (item == null)
            return;

        // CurrentObjects holds one "viewId,objectId" entry; ViewId 12 with ObjectId 345 gives
        // "12,345".
        var gnrc = new OpenSepView
        {
            Name = nameof(OpenSepView),
            CurrentObjects = [$"{sepview.ViewId},{sepview.ObjectId}"],
            TopDown = false,
            TreeView = false,
            ViewTypeBySettings = true
        };

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };
        // The serialized command goes out with the profile card's basic object as sender.
        var script = new ExecuteScriptArgs
        {
            Sender = item,
            Generic = JsonSerializer.Serialize(gnrc, options)
        };

        await StateProvider.ExecuteCommandAsync(item, script);
    }
}
