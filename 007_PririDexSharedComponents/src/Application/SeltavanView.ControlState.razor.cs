/*
 * Manages the view's layout and control state. It tracks the active tab, chooses which pane is
 * visible and which one has focus, and keeps profile-card mode flags. Splitter state goes to local
 * storage and to the server. The planning session is created once, and its filter and detached
 * flags are persisted. Column drops and grid double clicks are routed to the matching control.
 * Parameter setup runs in a fixed order: the forced profile-card collapse, then the planning
 * session, then the view type. Mutation observers on the pane header spans call back into
 * SetPinnedAsync, which unpins collapsed panes through JavaScript.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Geo;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Tree;
using PririDex.SharedComponents.Viewer;
using Telerik.Blazor.Components;
using PririDex.Common.Objects.Delegates;

namespace PririDex.SharedComponents.Application
{
    public partial class SeltavanView : SeltavanComponentBase
    {
        private SmSchichtplaner.SmSchichtplaner? SmSchichtplaner { get; set; }
        private TelerikSplitter VerticalSplitter { get; set; } = null!;
        private TelerikSplitter HorizonalSplitter { get; set; } = null!;
        private bool IsDisposed { get; set; }
        private bool IsLoading { get; set; } = false;

        /// <summary>
        /// Index 0 is the profile card, 1 the viewer and 2 the scheduler, matching the Get…Class
        /// methods below. Only a real change triggers work. Switching to tab 2 while the planning
        /// session is docked clears the scheduler's initialized flag so it is reloaded.
        /// </summary>
        private int ActiveTabIndex
        {
            get { return _activeTabIndex; }
            set 
            { 
                bool changed = _activeTabIndex != value;
                _activeTabIndex = value; 
                
                if (changed)
                {
                    if (value == 2) 
                    {
                        if (_planningSession?.DockState == PlanningDockState.Docked)
                        {
                            _schedulerInitialized = false;
                            _pendingPlanningSchedulerReload = true;
                        }
                    }
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Maps tab ids to indices through TabStripTabIds. Setting an id that is not in TabIds is
        /// ignored, so the active tab stays unchanged.
        /// </summary>
        private string ActiveTabId
        {
            get => TabStripTabIds.IdAt(TabIds, ActiveTabIndex);
            set
            {
                var index = TabStripTabIds.IndexOf(TabIds, value);
                if (index >= 0)
                    ActiveTabIndex = index;
            }
        }

        /// <summary>
        /// Does nothing when persistence or the link list is suppressed, the vertical splitter is
        /// not yet rendered, or ViewName is empty. Each splitter state is serialized to JSON and
        /// Base64-encoded inside ViewSplitterState. That JSON is stored locally under "Splitter_" +
        /// ViewName, for example "Splitter_Orders". It is then Base64-encoded again and posted to
        /// ViewSettings/SaveDockingState.
        /// </summary>
        private async Task SaveStateToJson()
        {
            if (SuppressLayoutPersistence || SuppressLinkList)
                return;
            if (VerticalSplitter == null) return;
            if (string.IsNullOrEmpty(ViewName)) return;

            // ViewName is captured once so that the local key and the server request use the same
            // name.
            var viewName = ViewName;

            var state = VerticalSplitter.GetState();
            // The horizontal splitter may not exist; its state is then stored as null rather than
            // as an encoded value.
            var htState = HorizonalSplitter?.GetState();

            var options = StandardSerializerOptions.GetOptions();

            var viewSplitterState = new ViewSplitterState
            {
                VerticalView = _isVerticalSplitter,
                IsLinkListCollapsed = IsLinkListCollapsed,
                IsMainViewCollapsed = IsMainViewCollapsed,
                IsProfileCardCollapsed = IsProfileCardCollapsed,
                SplitterState = Convert.ToBase64String(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(state, options))),
                SplitterStateHorizontal = htState == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(htState, options)))
            };

            string json = System.Text.Json.JsonSerializer.Serialize(viewSplitterState, options);
            await StateProvider.GetLocalStorage().SetItemAsync("Splitter_" + viewName, json);

            var pdr = new PostData<SaveDockingStateResponse>(StateProvider);

            options = StandardSerializerOptions.GetOptions();

            // The post is started without being awaited, so the method can return before the
            // server has stored the state.
            pdr.PostDataObject("ViewSettings/SaveDockingState", StateProvider.GetHttpClient(), new SaveDockingStateRequest
            {
                Token = StateProvider.GetTokenId(),
                ViewName = viewName,
                DockState = new ViewDockState
                {
                    Id = Id,
                    DockManagerStateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                }
            }, typeof(SaveDockingStateRequest), options);
        }

        /// <summary>
        /// Produces a CSS-safe token. It strips spaces and the letters ä, ü and ö, then removes the
        /// punctuation in the regex class. For example, "PaneLink5Büro/Nord" becomes
        /// "PaneLink5BroNord".
        /// </summary>
        private string GetClassName(string name)
        {
            Regex rgx = new Regex("[!\"#$%&'()\\*\\+,\\./:;<=>\\?@\\[\\\\\\]^`{\\|}~ ]");
            return rgx.Replace(name.Replace(" ", string.Empty).Replace("ä", string.Empty).Replace("ü", string.Empty).Replace("ö", string.Empty), string.Empty);
        }

        public string GetDockClass()
        {
            return _showDocking ? "show-docking" : "hide-docking";
        }

        /// <summary>
        /// The viewer pane is visible only when Viewer mode is set and tab 1 is active.
        /// </summary>
        private string GetViewerClass()
        {
            if (HasProfileCardMode(ProfileCardMode.Viewer))
            {
                return _activeTabIndex == 1 ? "pc-normal" : "pc-hidden";
            }
            return "pc-hidden";
        }

        /// <summary>
        /// The scheduler pane is visible only when Scheduler mode is set and tab 2 is active.
        /// </summary>
        private string GetSchedulerClass()
        {
            if (HasProfileCardMode(ProfileCardMode.Scheduler))
            {
                return _activeTabIndex == 2 ? "pc-normal" : "pc-hidden";
            }
            return "pc-hidden";
        }

        /// <summary>
        /// With Viewer or Scheduler mode the card shares the tab strip and is shown only on tab 0.
        /// Otherwise there are no tabs, so the card is always visible.
        /// </summary>
        private string GetProfileCardClass()
        {
            if (HasProfileCardMode(ProfileCardMode.Viewer) || HasProfileCardMode(ProfileCardMode.Scheduler))
            {
                return _activeTabIndex == 0 ? "pc-normal" : "pc-hidden";
            }
            return "pc-normal";
        }

        /// <summary>
        /// Only None or plain ProfileCard mode get the full height. Any other combination, such as
        /// ProfileCard|Viewer, subtracts 35px.
        /// </summary>
        private string GetProfileCardStyle()
        {
            if (_profileCardMode == ProfileCardMode.None || _profileCardMode == ProfileCardMode.ProfileCard)
            {
                return "height: 100%";
            }
            return "height: calc(100% - 35px)";
        }

        private bool MainGridTreeCollapsed { get; set; } = false;

        [Parameter]
        public bool IsPlaner { get; set; } = false;

        public bool HasGeo { get; set; } = false;

        [Parameter]
        public FullTextSearchRequest FulltextSearch { get; set; } = null!;

        [Parameter]
        public Action<LinkViewRequest>? OpenLinkViewRequested { get; set; }

        [Parameter]
        public string Path { get; set; } = null!;

        [Parameter]
        public bool? IsLinkView { get; set; }

        [Parameter]
        public EventCallback<string> RequestClose { get; set; }
        [Parameter]
        public bool IsTrashView { get; set; } = false;
        [Parameter]
        public int TrashClassId { get; set; } = 0;

        [Parameter]
        public bool ForceProfileCardCollapsed { get; set; } = false;

        [Parameter]
        public bool SuppressLayoutPersistence { get; set; } = false;

        /// <summary>
        /// When set with exactly one target, grid double clicks go to this handler instead of the
        /// configured DoubleClickAction command.
        /// </summary>
        public AsyncEventHandler<SeltavanItem> OnSeltavanItemDoubleClick { get; set; } = null!;

        ProfileCardModel ProfileCardModel { get; set; } = null!;

        public ProfileCard.ProfileCard ProfileCard { get; private set; } = null!;

        public SmGrid? Grid { get; private set; } = null!;
        public SmTree? Tree { get; private set; } = null!;

        TelerikDockManager DockManager { get; set; } = null!;

        LinkListControl LinkListControl { get; set; } = null!;
        PdfViewer? _PdfViewer { get; set; }

        /// <summary>
        /// The trash view always shows the link list, whatever its collapsed flag says.
        /// </summary>
        private bool IsLinkListVisible => IsTrashView || IsLinkListCollapsed == false;
        private string LinkListPaneDomId => GetClassName("PaneLink" + Id + ViewName);
        private bool ShowLinkListTab => LinkListTabEnabled && !SuppressLinkList && !IsTrashView;

        /// <summary>
        /// The tab appears only when the LinkList setting ShowBiggerButtons equals TRUE, compared
        /// case-insensitively.
        /// </summary>
        private bool LinkListTabEnabled =>
            string.Equals(ReadLinkListParameter("ShowBiggerButtons"), "TRUE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Falls back to "Querverweise" when the LinkListName setting is unset.
        /// </summary>
        private string LinkListTabLabel =>
            ReadLinkListParameter("LinkListName") ?? "Querverweise";

        /// <summary>
        /// Reads an IXVONIXClient/LinkList setting and trims it. An empty value, or the marker
        /// (LEER) in any casing, is returned as null so callers can apply their own defaults.
        /// </summary>
        private string? ReadLinkListParameter(string key)
        {
            string? value = StateProvider.GetDatabaseParameter()
                ?.GetSetting("IXVONIXClient", "LinkList", key, true)
                ?.Value
                ?.Trim();

            return string.IsNullOrEmpty(value) || string.Equals(value, "(LEER)", StringComparison.OrdinalIgnoreCase)
                ? null
                : value;
        }

        /// <summary>
        /// The collapsed class is applied only when the link list tab is offered and the list is
        /// hidden.
        /// </summary>
        private string? LinkListSplitterClass => ShowLinkListTab && !IsLinkListVisible ? "sm-qv-collapsed" : null;

        private string LinkListTabAccessibleName =>
            IsLinkListVisible
                ? LinkListTabLabel + " ausblenden"
                : LinkListTabLabel + " anzeigen";

        private bool IsProfileCardCollapsed { get; set; } = false;

        private bool IsMainViewCollapsed { get; set; } = false;

        private bool ShowLinkListSelection { get; set; } = false;

        [Parameter]
        public DeviceClass MobileMode { get; set; } = DeviceClass.DESKTOP;

        [Parameter]
        public bool IsUsedInSelectionView { get; set; } = false;

        [Parameter]
        public bool SuppressLinkList { get; set; } = false;


        /// <summary>
        /// A handler with multiple targets does not count, so the configured command runs instead.
        /// An exception from the handler is swallowed. The fallback command is read from
        /// IXVONIXClient/Application/DoubleClickAction; an empty value or (LEER) does nothing.
        /// </summary>
        private async Task OnRowDoubleClicked(GridRowClickEventArgs args)
        {
            if (OnSeltavanItemDoubleClick != null && OnSeltavanItemDoubleClick.HasSingleTarget)
            {
                if (args.Item is SeltavanItem seltavanItem)
                {
                    try
                    {
                        await OnSeltavanItemDoubleClick(this, seltavanItem);
                    }
                    catch { }
                }
            }
            else
            {
                var dbParam = StateProvider.GetDatabaseParameter();
                if (dbParam == null)
                    return;

                var doubleClickAction = dbParam.GetSetting("IXVONIXClient", "Application", "DoubleClickAction", true);
                if (doubleClickAction == null 
                    || string.IsNullOrEmpty(doubleClickAction.Value) 
                    || doubleClickAction.Value.ToUpper() == "(LEER)")
                {
                    return;
                }

                var command = doubleClickAction.Value;

                await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs
                {
                    Command = command,
                    Script = string.Empty,
                });
            }
        }

        /// <summary>
        /// An empty ViewName is filled from the current view, but only if this view's main grid or
        /// link-list grid is showing that view. Drops without a column name or column index are
        /// ignored. A missing ClassId is taken from the profile card.
        /// </summary>
        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
        {
            if (string.IsNullOrWhiteSpace(args.ViewName)
                && StateProvider.CurrentView is SeltavanView currentView
                && ((this.Grid != null
                     && this.Grid.ViewName == currentView.ViewName)
                    || (this.LinkListControl?.CurrentGrid != null
                        && this.LinkListControl.CurrentGrid.ViewName == currentView.ViewName)))
            {
                args.ViewName = currentView.ViewName;
            }

            if (string.IsNullOrWhiteSpace(args.ColumnName))
                return;

            if (args.ColumnIndex == null)
                return;

            args.ClassId ??= ProfileCardModel?.ClassId;

            var linkListSelection = LinkListControl?.GetSelectedObjects();

            // True when the link-list grid exists and its first selected object has the profile
            // card's ObjectId and ClassId.
            var currentObjectSelected = LinkListControl?.CurrentGrid != null
                && linkListSelection?.Count > 0
                && linkListSelection[0].ObjectId == ProfileCardModel?.ObjectId
                && linkListSelection[0].ClassId == ProfileCardModel?.ClassId;

            // View types 8 and 16 send drops to the tree when a tree exists; otherwise the main
            // grid is the candidate.
            var isCalendarView = CurrentViewType
                is 8
                or 16;
            var currentObjectSelectedOnTree = isCalendarView && this.Tree != null;

            SmGrid? currentObjectSelectedOnGrid = currentObjectSelectedOnTree ? null : this.Grid;

            // True whenever a candidate grid exists; Resolve receives it as is.
            var currentObjectSelectedOnGridIsNull = currentObjectSelectedOnGrid != null;
            var currentObjectSelectedOnGridViewNameIsEqual = currentObjectSelectedOnGrid != null
                && currentObjectSelectedOnGrid.ViewName == args.ViewName;

            // Resolve picks the target from these flags. Any result other than the three handled
            // cases leaves the drop unapplied.
            switch (ColumnDropRouting.Resolve(
                args.TableData != null,
                currentObjectSelected,
                currentObjectSelectedOnGridViewNameIsEqual,
                currentObjectSelectedOnGridIsNull,
                currentObjectSelectedOnTree))
            {
                case ColumnDropTarget.LinkListGrid:
                    await LinkListControl.CurrentGrid!.ColumnDropped(args);
                    break;
                case ColumnDropTarget.MainGrid:
                    await this.Grid!.ColumnDropped(args);
                    break;
                case ColumnDropTarget.MainTree:
                    await this.Tree!.AddDisplayFieldAsync(args);
                    break;
            }
        }

        /// <summary>
        /// Request rules apply in sequence. A LinkList request with a selection open shows the
        /// selection window unless the source is already Selected. In that case it toggles: from
        /// the link list back to the profile card, or from the main grid via OpenViewButton to the
        /// profile card. A ProfileCard request while Selected, coming from any other control, is
        /// redirected to LinkList. A repeated ProfileCard request closes the view when RequestClose
        /// has a delegate.
        /// </summary>
        public async Task SetCurrentSelectedControl(ViewControlType vct)
        {
            if (vct == ViewControlType.LinkList && _lnkListSelection != null && LinkListControl != null)
            {
                if (GetSelectionSource() != SelectionSource.Selected)
                {
                    LinkListControl.LinkListTabPageSelection = _lnkListSelection;
                    await _lnkListSelection.ShowWindow(_selectionSource);
                }
                else
                {
                    if (_currentControlType == ViewControlType.LinkList)
                    {
                        vct = ViewControlType.ProfileCard;
                    }
                    else if (_currentControlType == ViewControlType.MainGrid)
                    {
                        LinkListControl.OpenViewButton(true);
                        _selectionSource = SelectionSource.Normal;
                        vct = ViewControlType.ProfileCard;
                    }
                }
            }

            if (vct == ViewControlType.ProfileCard && GetSelectionSource() == SelectionSource.Selected && _currentControlType != ViewControlType.LinkList && _currentControlType != ViewControlType.ProfileCard)
            {
                vct = ViewControlType.LinkList;
            }

            if (vct == ViewControlType.ProfileCard && _currentControlType == ViewControlType.ProfileCard)
            {
                if (RequestClose.HasDelegate)
                {
                    await RequestClose.InvokeAsync(string.Empty);
                    return;
                }
            }

            // Coordinates are computed for the current grid data. If the geo control reports it
            // was shown, the method returns and the current control type is left unchanged.
            if (vct == ViewControlType.GeoControl && this.Grid != null)
            {
                var data = this.Grid.GetCurrentGridData();
                var latLngData = await GeoControl.GetLonLat(StateProvider, data);
                var request = new GeoControlRequest
                {
                    Data = this.Grid.GetCurrentGridData(),
                    LatLngData = latLngData,
                };

                await ConfigurationHelper.InvokeRequestGeoControl(request);

                if (request.ControlShown)
                {
                    return;
                }
            }

            // Calendar requests keep MainGrid as the current control and only ask the grid to show
            // the calendar variant.
            if (vct == ViewControlType.Calendar || vct == ViewControlType.Calendar2)
            {
                _currentControlType = ViewControlType.MainGrid;
                if (this.Grid != null)
                {
                    await this.Grid.ShowObject(vct);
                }
            }
            else
            {
                _currentControlType = vct;
            }

            // On mobile only one pane is shown, so any control other than the link list collapses
            // it.
            if (MobileMode == DeviceClass.Mobile)
            {
                if (_currentControlType == ViewControlType.LinkList)
                {
                    IsLinkListCollapsed = false;
                    ShowLinkListSelection = true;
                }
                else
                {
                    IsLinkListCollapsed = true;
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Returns true immediately when no edit is pending. Otherwise it cancels or stores through
        /// the profile card, and returns false if the card is still in update mode afterwards.
        /// </summary>
        public async Task<bool> SaveObjectAsync(bool cancel = false)
        {
            if (!IsInUpdateMode())
                return true;

            if (this.ProfileCard != null)
            {
                if (cancel)
                    await this.ProfileCard.CancelObject();
                else
                    await this.ProfileCard.StoreObject();
            }

            return !IsInUpdateMode();
        }

        private bool ShouldStopWork()
        {
            return _isDisposing || IsDisposed;
        }

        /// <summary>
        /// The order matters: it waits for pending grid settings saves, drops the old DockState_
        /// local key when docking is shown, writes splitter state, then saves grid state. Failures
        /// removing the key or saving grid state are swallowed so the remaining steps still run.
        /// </summary>
        public async Task SaveStateAsync()
        {
            if (SuppressLayoutPersistence)
                return;
            if (this.Grid != null)
            {
                await this.Grid.WaitForSettingsSaveAsync();
            }

            if (_showDocking)
            {
                var ls = StateProvider.GetLocalStorage();
                if (!string.IsNullOrEmpty(ViewName))
                {
                    try
                    {
                        await ls.RemoveItem($"DockState_{ViewName}");
                    }
                    catch { }
                }
            }

            await SaveStateToJson();

            if (this.Grid != null)
            {
                try
                {
                    await this.Grid.SaveGridStateAsync();
                }
                catch { }
            }
        }

        /// <summary>
        /// _profileCardMode is a flag set; these helpers add, clear and test single flags without
        /// touching the others.
        /// </summary>
        private void AddProfileCardMode(ProfileCardMode mode)
        {
            if (!_profileCardMode.HasFlag(mode))
            {
                _profileCardMode |= mode;
            }
        }

        private void RemoveProfileCardMode(ProfileCardMode mode)
        {
            if (_profileCardMode.HasFlag(mode))
            {
                _profileCardMode &= ~mode;
            }
        }

        private bool HasProfileCardMode(ProfileCardMode mode)
        {
            return _profileCardMode.HasFlag(mode);
        }

        /// <summary>
        /// The view type lookup is skipped once CurrentViewType is set, and the other two steps
        /// guard themselves, so repeated parameter sets are cheap.
        /// </summary>
        protected override async Task OnParametersSetSafeAsync()
        {
            ApplyForcedProfileCardInitialState();
            await EnsurePlanningSessionAsync();
            await CheckViewType(ViewName);
        }

        /// <summary>
        /// Applied at most once, so a user expanding the card later is not overridden by the next
        /// parameter set.
        /// </summary>
        private void ApplyForcedProfileCardInitialState()
        {
            if (!ForceProfileCardCollapsed || _forcedProfileCardInitialStateApplied)
                return;

            IsProfileCardCollapsed = true;
            _forcedProfileCardInitialStateApplied = true;
        }

        public async Task SetProfileCardCollapsedAsync(bool collapsed)
        {
            IsProfileCardCollapsed = collapsed;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Creates the session only once and only when ViewName is set. A missing window service
        /// becomes UnsupportedPlanningViewWindowService. When persistence is allowed, stored
        /// UseFilter and OnlySchichtplanerUsers are copied into the session. Automatic dock-out is
        /// armed only if the view was stored as detached and the window service supports it.
        /// </summary>
        private async Task EnsurePlanningSessionAsync()
        {
            if (_planningSession != null || string.IsNullOrWhiteSpace(ViewName))
                return;

            _planningWindowService = Services.GetService(typeof(IPlanningViewWindowService)) as IPlanningViewWindowService
                ?? UnsupportedPlanningViewWindowService.Instance;
            _planningSession = new PlanningViewSession(ViewName, StateProvider);
            _planningOwnerLease = _planningSession.BindOwner(new PlanningViewOwnerCallbacks(
                RefreshPlanningOwnerAsync,
                SelectPlanningOwnerItemsAsync,
                OnPlanningDockStateChangedAsync));

            if (!SuppressLayoutPersistence)
            {
                var persistentState = await PlanningViewStateStore.LoadAsync(StateProvider, ViewName);
                if (persistentState != null)
                {
                    _planningSession.UpdateViewState(_planningSession.CaptureSnapshot().ViewState with
                    {
                        UseFilter = persistentState.UseFilter,
                        OnlySchichtplanerUsers = persistentState.OnlySchichtplanerUsers
                    });
                    _pendingAutoPlanningDockOut = persistentState.Detached && _planningWindowService.IsSupported;
                    if (_pendingAutoPlanningDockOut)
                        PlanningTelemetry.AutoRestore("armed", ViewName);
                }

                // Subscribed only when persistence is allowed, so suppressed views never write
                // planning state.
                _planningSession.PersistentViewStateChanged += OnPlanningPersistentViewStateChanged;
            }
        }

        /// <summary>
        /// Runs on the component's dispatcher. Cancellation is checked just before refreshing, not
        /// during the refresh.
        /// </summary>
        private Task RefreshPlanningOwnerAsync(CancellationToken cancellationToken)
        {
            return InvokeAsync(async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                await RefreshViewAsync();
            });
        }

        private async Task SelectPlanningOwnerItemsAsync(IReadOnlyList<SeltavanItem> items, CancellationToken cancellationToken)
        {
            await InvokeAsync(async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                await OnSelectedItemChanged(items?.ToList());
            });
        }

        /// <summary>
        /// A switch back to Docked forces the scheduler to reinitialize. Only Docked and Detached
        /// are persisted; other states just re-render.
        /// </summary>
        private async Task OnPlanningDockStateChangedAsync(PlanningDockState state, CancellationToken cancellationToken)
        {
            if (ShouldStopWork())
                return;

            cancellationToken.ThrowIfCancellationRequested();
            if (state == PlanningDockState.Docked)
            {
                _schedulerInitialized = false;
                _pendingPlanningSchedulerReload = true;
            }
            if (state is PlanningDockState.Docked or PlanningDockState.Detached)
                PersistPlanningState(detached: state == PlanningDockState.Detached);
            await InvokeAsync(StateHasChanged);
        }

        private void OnPlanningPersistentViewStateChanged(SchedulerViewState viewState)
        {
            PersistPlanningState(viewState: viewState);
        }

        /// <summary>
        /// Missing arguments fall back to the session: the view state from a fresh snapshot, and
        /// detached from its current DockState. The save is discarded rather than awaited.
        /// </summary>
        private void PersistPlanningState(bool? detached = null, SchedulerViewState? viewState = null)
        {
            if (SuppressLayoutPersistence)
                return;
            var session = _planningSession;
            var viewName = ViewName;
            if (session == null || string.IsNullOrWhiteSpace(viewName))
                return;

            var resolvedViewState = viewState ?? session.CaptureSnapshot().ViewState;
            var persistentState = new PlanningViewPersistentState
            {
                UseFilter = resolvedViewState.UseFilter,
                OnlySchichtplanerUsers = resolvedViewState.OnlySchichtplanerUsers,
                Detached = detached ?? session.DockState == PlanningDockState.Detached
            };

            _ = PlanningViewStateStore.SaveAsync(StateProvider, viewName, persistentState);
        }

        /// <summary>
        /// Runs only while CurrentViewType is unset (0 or less). For a link view whose name lacks
        /// "(LL-", the child class name is appended, for example "Kunden" with child class Kontakt
        /// becomes "Kunden(LL-Kontakt)". A response without a ViewType sets type 1.
        /// </summary>
        private async Task CheckViewType(string viewName, bool isLinkView = false, int parentClassId = -1, int childClassId = -1, int childObjectId = -1)
        {
            if (!string.IsNullOrEmpty(viewName) && CurrentViewType <= 0)
            {
                if (isLinkView && viewName.IndexOf("(LL-", StringComparison.Ordinal) < 0)
                {
                    var manager = StateProvider.GetClassManager();
                    if (manager != null)
                    {
                        var childClass = await manager.GetClassAsync(childClassId);
                        if (childClass != null)
                        {
                            viewName += "(LL-" + childClass.Name + ")";
                        }
                    }
                }

                var viewInformationResponse = await SmGridHelper.GetViewInformationAsync(StateProvider, viewName, isLinkView, parentClassId, childClassId, parentClassId, childObjectId, CancellationToken.None);

                if (viewInformationResponse != null
                    && viewInformationResponse.ViewType.HasValue)
                {
                    CurrentViewType = viewInformationResponse.ViewType.Value;
                }
                else
                {
                    CurrentViewType = 1;
                }
            }
        }

        /// <summary>
        /// Skipped on mobile or without docking. EndLoggerAsync is removed from the observer before
        /// it is registered for three panes. Their ids start with LinkList, Profilkarte and Main,
        /// which SetPinnedAsync later matches by prefix. Each selector targets a span whose class
        /// is built by GetClassName from pane name, Id and ViewName.
        /// </summary>
        private async Task RegisterPinSelectorsAsync()
        {
            if (MobileMode == DeviceClass.Mobile || _useDocking == false)
                return;

            var obs = StateProvider.MutationObserver;
            if (obs is not SmMutationObserver mo)
                return;

            mo.RemoveObserver(EndLoggerAsync);

            string paneId = "LinkList" + this.ViewName;
            string[] classNames = new string[] { "span." + GetClassName("SpanLinkList" + this.Id + ViewName) };
            await mo.CreateMutationObserverAsync(classNames, EndLoggerAsync, paneId);

            paneId = "Profilkarte" + this.ViewName;
            classNames = new string[] { "span." + GetClassName("SpanProfilkarte" + this.Id + ViewName) };
            await mo.CreateMutationObserverAsync(classNames, EndLoggerAsync, paneId);

            paneId = "Main" + this.ViewName;
            classNames = new string[] { "span." + GetClassName("SpanMain" + this.Id + ViewName) };
            await mo.CreateMutationObserverAsync(classNames, EndLoggerAsync, paneId);
        }

        /// <summary>
        /// The observer's text is used as the pane id.
        /// </summary>
        private async Task EndLoggerAsync(string text, IAccountManagement stateProvider)
        {
            if (ShouldStopWork())
            {
                return;
            }

            await SetPinnedAsync(text, true);
        }

        /// <summary>
        /// Only a collapsed pane triggers the JavaScript unpin. The pane is matched by id prefix,
        /// and at most one branch fires. After an unpin the profile card model is disposed and
        /// cleared before re-rendering.
        /// </summary>
        private async Task SetPinnedAsync(string paneId, bool pinned)
        {
            if (ShouldStopWork())
            {
                return;
            }

            var render = false;
            if (paneId.StartsWith("LinkList") && !IsLinkListVisible)
            {
                render = true;
                await Js.InvokeAsync<bool>("smDock.clickUnpinInContainer", paneId);
            }
            else if (paneId.StartsWith("Profilkarte") && IsProfileCardCollapsed)
            {
                render = true;
                await Js.InvokeAsync<bool>("smDock.clickUnpinInContainer", paneId);
            }
            else if (paneId.StartsWith("Main") && IsMainViewCollapsed)
            {
                render = true;
                await Js.InvokeAsync<bool>("smDock.clickUnpinInContainer", paneId);
            }

            if (render)
            {
                this.ProfileCardModel?.Dispose();
                this.ProfileCardModel = null!;

                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
