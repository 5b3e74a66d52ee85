/*
 * Hosts a Telerik scheduler that shows the records of one configured class as appointments,
 * grouped by user resources, and writes moves, drops and date-clearing deletions back with
 * HandleObject UPDATE posts. A full load runs through ReloadAsync and ReloadCoreAsync. They check
 * the class against the DragDropClasses setting, read the server settings for ViewName, validate
 * the configured fields and fetch the rows. They then build resources, display names and
 * appointments and rebind. Two operation gates keep full reloads and Schichtplan range refreshes
 * apart, with a staleness check after each await. View state (date, view, filters, scroll) goes
 * out through ViewStateChanged and comes back through ViewState, with JS modules restoring the
 * scroll.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.SvgIcons;
using Telerik.DataSource;
using PririDex.SharedComponents.Grid;
using PririDex.Common.Dialog;
using PririDex.Common.Helpers;
using PririDex.Common.Http;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.Common.DisplaySettings;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Implements IDragDropTarget so that drops can reach OnItemDropped. It registers itself with
/// StateProvider once during initialization and unregisters during disposal, guarded by
/// _dragTargetRegistered.
/// </summary>
public class Scheduler : SeltavanComponentBase, IDragDropTarget
{
    /// <summary>
    /// Every server and settings access goes through this provider: the class manager, the database
    /// parameter settings, the HTTP client, the token, notifications, commands and drag-drop
    /// registration.
    /// </summary>
    [Parameter, EditorRequired] public IAccountManagement StateProvider { get; set; } = null!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Sent with Scheduler/ReadSettings to choose the server-side scheduler configuration, and
    /// passed to the error boundary and to planning telemetry.
    /// </summary>
    [Parameter] public string ViewName { get; set; } = "";
    /// <summary>
    /// Applied only when the transfer tracker's Receive reports it as a transferred state, compared
    /// against the last state this component published. A state echoed back by the parent is
    /// therefore not applied again.
    /// </summary>
    [Parameter] public SchedulerViewState ViewState { get; set; } = new();
    /// <summary>
    /// Receives the items matching a clicked appointment, as looked up by _schedulerData.FindItems.
    /// </summary>
    [Parameter] public EventCallback<List<SeltavanItem>> OnSelectionChanged { get; set; }
    [Parameter] public EventCallback<SchedulerViewState> ViewStateChanged { get; set; }
    /// <summary>
    /// When set, it is preferred over the message box from StateProvider for the delete question
    /// that is asked when RemoveDatesWhenDeleting is "2".
    /// </summary>
    [Parameter] public Func<SchedulerDialogRequest, Task<DialogResult>>? DialogHandler { get; set; }
    /// <summary>
    /// Must be non-null at first render for the planning drop module to be imported.
    /// HandlePlanningDropAsync refuses every drop while it is null.
    /// </summary>
    [Parameter] public PlanningViewSession? PlanningSession { get; set; }
    [Parameter] public bool CanDockOut { get; set; }
    [Parameter] public EventCallback DockOutRequested { get; set; }

    /// <summary>
    /// Same value as the id written on the host div in BuildRenderTree.
    /// </summary>
    public string TargetId => Id;

    /// <summary>
    /// Pairs the appointment list with the items it was built from. A successful reload replaces
    /// the snapshot as a whole, while deletions remove entries from its Appointments list in place.
    /// </summary>
    private SchedulerDataSnapshot _schedulerData =
        new(new List<AppointmentDto>(), new List<SeltavanItem>());

    private List<AppointmentDto> Appointments => _schedulerData.Appointments;
    /// <summary>
    /// Filtered resources that the scheduler groups by. ApplyResourceFilter derives them from
    /// _allResources.
    /// </summary>
    private IEnumerable<ResourceDto> _resources = new List<ResourceDto>();
    /// <summary>
    /// Groups by the RoomId field, which is also the Field and ValueField of the SchedulerResource
    /// in BuildRenderTree.
    /// </summary>
    private List<string> _groupingResources = ["RoomId"];
    private bool ShowWeekEnds { get; set; } = true;

    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree and reset to null during
    /// disposal. Callers therefore use ?. or check for null before Rebind.
    /// </summary>
    private TelerikScheduler<AppointmentDto> SchedulerRef { get; set; } = null!;

    private SchedulerView CurrView { get; set; } = SchedulerView.Week;
    /// <summary>
    /// Drives both the scheduler's Date and the start date handed to the Schichtplan provider.
    /// </summary>
    private DateTime StartDate { get; set; } = DateTime.Now.Date;
    /// <summary>
    /// Only its time of day, midnight, is relevant to the views it is passed to as StartTime.
    /// Subtracting five days for the multi-day view keeps that time.
    /// </summary>
    private DateTime DayStart { get; set; } = new DateTime(2000, 1, 1, 0, 0, 0);

    // ── Filter state ────────────────────────────────────────────────
    private bool UseFilter { get; set; }
    /// <summary>
    /// When true, ApplyResourceFilter keeps only resources whose RoomId is among the Schichtplan
    /// provider's UserKeys. This applies only while the provider reports HasData.
    /// </summary>
    private bool OnlySchichtplanerUsers { get; set; }

    // ── Planning user filter (Abteilung → Nutzer multi-select) ──────

    /// <summary>All resources built from the users of the scheduler settings.</summary>
    private List<ResourceDto> _allResources = new();

    /// <summary>True if <c>IXVONIXClient → PlanView → PlanUserFilter</c> starts with "T".</summary>
    private bool _planUserFilterEnabled;

    /// <summary>Distinct departments that appear in <see cref="_allResources"/>.</summary>
    private List<string> _departmentOptions = new();

    /// <summary>Options of the user multi-select (restricted by the checked departments).</summary>
    private List<ResourceDto> _userOptions = new();

    /// <summary>The canonical set of departments currently checked in the Abteilung dropdown.</summary>
    private List<string> _checkedDepartments = new();

    /// <summary>Canonical user keys whose selection survives department-option rebuilds.</summary>
    private readonly HashSet<string> _checkedUsers = new(StringComparer.Ordinal);

    /// <summary>Bound directly to the Nutzer multi-select (same lifetime as the options).</summary>
    private List<string> _userSelection = new();

    /// <summary>Loads and holds Schichtplan range events.</summary>
    private SchichtplanDataProvider? _schichtplanProvider;

    /// <summary>
    /// Captured by ReloadCoreAsync as soon as a class manager exists. Until then UpdateAppointment
    /// returns without posting anything.
    /// </summary>
    private ClassManager? _cm;

    /// <summary>
    /// Column names taken from the server settings. They are assigned only after all validations in
    /// ReloadCoreAsync pass. The two title fields may each list several column names separated by
    /// ';'.
    /// </summary>
    private string _startDateField = string.Empty;
    private string _endDateField = string.Empty;
    private string _resourceField = string.Empty;
    private string _title1Field = string.Empty;
    private string _title2Field = string.Empty;
    /// <summary>
    /// Shows the pulsing loader in the toolbar while a reload runs. Only the operation that is
    /// still current hides it again.
    /// </summary>
    private bool LoaderVisible { get; set; }
    private bool IsDayView => CurrView == SchedulerView.Day;

    /// <summary>
    /// Normalized by SchedulerLayoutPolicy. It feeds both the data attribute on the host and the
    /// minimum canvas width used in day view.
    /// </summary>
    private int VisibleResourceCount =>
        SchedulerLayoutPolicy.NormalizeResourceCount(_resources.Count());

    private SchedulerGroupOrientation GroupingOrientation =>
        SchedulerLayoutPolicy.GetGroupingOrientation(CurrView);

    /// <summary>
    /// Adds the day-resource-columns class to the host only in day view. The same class is passed
    /// to the scheduler itself through SchedulerCssClass.
    /// </summary>
    private string SchedulerHostClass =>
        BuildClassNames(Class, [
            ("sm-scheduler-host", true),
            ("sm-scheduler-day-resource-columns", IsDayView)
        ]);

    /// <summary>
    /// Sets the minimum canvas width CSS variable, computed from the visible resource count, only
    /// in day view.
    /// </summary>
    private string SchedulerHostStyle =>
        BuildStyleNames(Style, [
            ($"--sm-scheduler-min-canvas-width:{SchedulerLayoutPolicy.GetMinimumCanvasWidth(VisibleResourceCount)}px", IsDayView)
        ]);

    private string? SchedulerCssClass => IsDayView ? "sm-scheduler-day-resource-columns" : null;
    /// <summary>
    /// Stays -1 until a reload gets past the scheduler-controlled check. The filter checkbox reruns
    /// the load with this id and _lastDataCall.
    /// </summary>
    private int _lastClassId = -1;
    /// <summary>
    /// Decides whether an incoming ViewState is a transfer and supplies its pending scroll position
    /// to ReloadAsync. While SuppressScrollCapture is set, JS scroll reports are ignored.
    /// </summary>
    private readonly SchedulerViewStateTransferTracker _viewStateTransfer = new();
    /// <summary>
    /// Full reloads and range refreshes each begin operations on their own gate and call
    /// ThrowIfStale after awaits, so only the latest operation of each kind applies its results. A
    /// reload also cancels the current range operation.
    /// </summary>
    private readonly LatestSchedulerOperationGate _reloadOperations = new();
    private readonly LatestSchedulerOperationGate _rangeOperations = new();

    // Remembered on every load so the filter checkbox can re-run it.
    private FetchDataDtsCall _lastDataCall = null!;
    /// <summary>
    /// The last state passed to ViewStateChanged. It lets PublishViewStateAsync skip an equal state
    /// and lets the transfer tracker recognize echoes.
    /// </summary>
    private SchedulerViewState? _lastNotifiedViewState;
    /// <summary>
    /// Scroll position cached from JS callbacks or restores, used by CaptureViewState.
    /// </summary>
    private double _scrollTop;
    private double _scrollLeft;
    /// <summary>
    /// Module, instance and .NET reference for view-state interop, created at first render and
    /// released in DisposeSchedulerAsync.
    /// </summary>
    private IJSObjectReference? _viewStateModule;
    private IJSObjectReference? _viewStateInterop;
    private DotNetObjectReference<Scheduler>? _viewStateDotNetReference;
    /// <summary>
    /// Same trio for planning drops, created only when PlanningSession is set at first render.
    /// </summary>
    private IJSObjectReference? _planningDropModule;
    private IJSObjectReference? _planningDropInterop;
    private DotNetObjectReference<Scheduler>? _planningDropDotNetReference;
    private bool _dragTargetRegistered;
    /// <summary>
    /// Checked at the start of the async entry points so that work arriving after disposal does
    /// nothing.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Builds the tree by hand. Sequence numbers restart inside each nested fragment. The host div
    /// carries the id, class, style and data attributes, and it wraps the Telerik scheduler in an
    /// error boundary whose ErrorContent shows a reload message instead of the scheduler.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "sm-control", "SchedulerControl");
        builder.AddAttribute(3, "sm-control-id", Id);
        builder.AddAttribute(4, "class", SchedulerHostClass);
        builder.AddAttribute(5, "style", SchedulerHostStyle);
        builder.AddAttribute(6, "data-sm-scheduler-view", CurrView);
        builder.AddAttribute(7, "data-sm-resource-count", VisibleResourceCount);
        builder.OpenComponent<SchedulerErrorBoundary>(8);
        builder.AddComponentParameter(9, "ViewName", ViewName);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<TelerikScheduler<AppointmentDto>>(11);
            content.AddComponentParameter(12, "Height", "100%");
            content.AddComponentParameter(13, "Class", SchedulerCssClass);
            // Binds the list of the current snapshot. Changes made to that list in place become
            // visible only after SchedulerRef.Rebind.
            content.AddComponentParameter(14, "Data", Appointments);
            content.AddComponentParameter(15, "Date", StartDate);
            // Date and view changes update local state, publish the view state and refresh only
            // the Schichtplan range, not the appointments.
            content.AddComponentParameter(16, "DateChanged",
                EventCallback.Factory.Create<DateTime>(this, OnSchedulerDateChanged));
            content.AddComponentParameter(17, "View", CurrView);
            content.AddComponentParameter(18, "ViewChanged",
                EventCallback.Factory.Create<SchedulerView>(this, OnSchedulerViewChanged));
            content.AddComponentParameter(19, "StartField", "Start");
            content.AddComponentParameter(20, "EndField", "End");
            // EditHandler cancels every edit, so appointments change only through OnUpdate,
            // deletion and drops.
            content.AddComponentParameter(21, "OnEdit",
                EventCallback.Factory.Create<SchedulerEditEventArgs>(this, EditHandler));
            content.AddComponentParameter(22, "OnUpdate",
                EventCallback.Factory.Create<SchedulerUpdateEventArgs>(this,
                    new Func<SchedulerUpdateEventArgs, Task>(UpdateAppointment)));
            content.AddComponentParameter(23, "AllowUpdate", true);
            content.AddComponentParameter(24, "AllowDelete", true);
            content.AddComponentParameter(25, "OnDelete",
                EventCallback.Factory.Create<SchedulerDeleteEventArgs>(this,
                    new Func<SchedulerDeleteEventArgs, Task>(OnDeleteItem)));
            content.AddComponentParameter(26, "OnItemClick",
                EventCallback.Factory.Create<SchedulerItemClickEventArgs>(this, OnItemClicked));
            // Each appointment gets its own delete button bound to that appointment, followed by
            // its title. The cast yields null for other item types, so the title is read
            // null-conditionally.
            content.AddComponentParameter(27, "ItemTemplate", (RenderFragment<object>)(context => item =>
            {
                var appointment = context as AppointmentDto;
                item.OpenComponent<SchedulerEventDeleteButton>(0);
                item.AddComponentParameter(1, "OnDelete",
                    EventCallback.Factory.Create(this, () => DeleteAppointmentAsync(appointment)));
                item.CloseComponent();
                item.AddMarkupContent(2, " ");
                item.AddContent(3, appointment?.Title);
            }));
            // Same layout for all-day items, with the same delete path through
            // DeleteAppointmentAsync.
            content.AddComponentParameter(28, "AllDayItemTemplate", (RenderFragment<object>)(context => item =>
            {
                var allDayAppointment = context as AppointmentDto;
                item.OpenComponent<SchedulerEventDeleteButton>(0);
                item.AddComponentParameter(1, "OnDelete",
                    EventCallback.Factory.Create(this, () => DeleteAppointmentAsync(allDayAppointment)));
                item.CloseComponent();
                item.AddMarkupContent(2, " ");
                item.AddContent(3, allDayAppointment?.Title);
            }));
            // Toolbar order: views, navigation, spacer, calendar, spacer, then loader, the filter
            // checkbox, the Schichtplaner checkbox, the optional planning multi-selects and the
            // optional dock-out button.
            content.AddComponentParameter(29, "SchedulerToolBar", (RenderFragment)(toolBar =>
            {
                toolBar.OpenComponent<SchedulerToolBarViewsTool>(0);
                toolBar.CloseComponent();
                toolBar.OpenComponent<SchedulerToolBarNavigationTool>(1);
                toolBar.CloseComponent();
                toolBar.OpenComponent<SchedulerToolBarSpacerTool>(2);
                toolBar.CloseComponent();
                toolBar.OpenComponent<SchedulerToolBarCalendarTool>(3);
                toolBar.CloseComponent();
                toolBar.OpenComponent<SchedulerToolBarSpacerTool>(4);
                toolBar.CloseComponent();

                toolBar.OpenComponent<SchedulerToolBarCustomTool>(5);
                toolBar.AddComponentParameter(6, "ChildContent", (RenderFragment)(tool =>
                {
                    tool.OpenComponent<TelerikLoader>(0);
                    tool.AddComponentParameter(1, "Type", LoaderType.Pulsing);
                    tool.AddComponentParameter(2, "Size", "md");
                    tool.AddComponentParameter(3, "Visible", LoaderVisible);
                    tool.CloseComponent();
                }));
                toolBar.CloseComponent();

                toolBar.OpenComponent<SchedulerToolBarCustomTool>(7);
                toolBar.AddComponentParameter(8, "ChildContent", (RenderFragment)(tool =>
                {
                    tool.OpenComponent<SmTelerikCheckBox<bool>>(0);
                    // The "Fi" and "Sp" suffixes give each checkbox its own id, which the
                    // following label's for attribute references.
                    tool.AddComponentParameter(1, "Id", Id + "Fi");
                    tool.AddComponentParameter(2, "Value", UseFilter);
                    tool.AddComponentParameter(3, "Title", "Filter anwenden");
                    tool.AddComponentParameter(4, "Indeterminate", false);
                    tool.AddComponentParameter(5, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, CheckBoxFilter_Changed));
                    tool.CloseComponent();
                    tool.AddMarkupContent(6, " ");
                    tool.OpenElement(7, "label");
                    tool.AddAttribute(8, "style", "margin-left: 5px;");
                    tool.AddAttribute(9, "for", Id + "Fi");
                    tool.AddContent(10, "Filter anwenden");
                    tool.CloseElement();
                }));
                toolBar.CloseComponent();

                toolBar.OpenComponent<SchedulerToolBarCustomTool>(9);
                toolBar.AddComponentParameter(10, "ChildContent", (RenderFragment)(tool =>
                {
                    tool.OpenComponent<SmTelerikCheckBox<bool>>(0);
                    tool.AddComponentParameter(1, "Id", Id + "Sp");
                    tool.AddComponentParameter(2, "Value", OnlySchichtplanerUsers);
                    tool.AddComponentParameter(3, "Title", "Nur Schichtplaner-Benutzer");
                    tool.AddComponentParameter(4, "Indeterminate", false);
                    tool.AddComponentParameter(5, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, CheckBoxSchichtplaner_Changed));
                    tool.CloseComponent();
                    tool.AddMarkupContent(6, " ");
                    tool.OpenElement(7, "label");
                    tool.AddAttribute(8, "style", "margin-left: 5px;");
                    tool.AddAttribute(9, "for", Id + "Sp");
                    tool.AddContent(10, "Nur Schichtplaner-Benutzer");
                    tool.CloseElement();
                }));
                toolBar.CloseComponent();

                // Both planning multi-selects appear only when the PlanUserFilter setting is
                // enabled. The department picker additionally needs at least one non-blank
                // department.
                if (_planUserFilterEnabled)
                {
                    if (_departmentOptions.Count > 0)
                    {
                        toolBar.OpenComponent<SchedulerToolBarCustomTool>(11);
                        toolBar.AddComponentParameter(12, "ChildContent", (RenderFragment)(tool =>
                        {
                            tool.OpenElement(0, "span");
                            tool.AddAttribute(1, "data-sm-planning-filter", "departments");
                            tool.OpenComponent<TelerikMultiSelect<string, string>>(2);
                            tool.AddComponentParameter(3, "Data", _departmentOptions);
                            // Bound to _checkedDepartments. Its ValueChanged replaces that list
                            // and rebuilds the user options.
                            tool.AddComponentParameter(4, "Value", _checkedDepartments);
                            tool.AddComponentParameter(5, "ValueChanged",
                                EventCallback.Factory.Create<List<string>>(this, v => DepartmentFilter_Changed(v)));
                            tool.AddComponentParameter(6, "Placeholder", "Abteilungen");
                            tool.AddComponentParameter(7, "AutoClose", false);
                            tool.AddComponentParameter(8, "TagMode", MultiSelectTagMode.Multiple);
                            tool.AddComponentParameter(9, "MaxAllowedTags", (int?)null);
                            tool.AddComponentParameter(10, "Width", "170px");
                            tool.CloseComponent();
                            tool.CloseElement();
                        }));
                        toolBar.CloseComponent();
                    }

                    toolBar.OpenComponent<SchedulerToolBarCustomTool>(13);
                    toolBar.AddComponentParameter(14, "ChildContent", (RenderFragment)(tool =>
                    {
                        tool.OpenElement(0, "span");
                        tool.AddAttribute(1, "data-sm-planning-filter", "users");
                        // Values are RoomId strings, which are user ids. The bound Value is
                        // _userSelection, which UpdateUserOptions rebuilds from _checkedUsers and
                        // the current options.
                        tool.OpenComponent<TelerikMultiSelect<ResourceDto, string>>(2);
                        tool.AddComponentParameter(3, "Data", _userOptions);
                        tool.AddComponentParameter(4, "TextField", "Name");
                        tool.AddComponentParameter(5, "ValueField", "RoomId");
                        tool.AddComponentParameter(6, "Value", _userSelection);
                        tool.AddComponentParameter(7, "ValueChanged",
                            EventCallback.Factory.Create<List<string>>(this, v => UserFilter_Changed(v)));
                        tool.AddComponentParameter(8, "Placeholder", "Benutzer");
                        tool.AddComponentParameter(9, "AutoClose", false);
                        tool.AddComponentParameter(10, "TagMode", MultiSelectTagMode.Multiple);
                        tool.AddComponentParameter(11, "MaxAllowedTags", (int?)null);
                        tool.AddComponentParameter(12, "Width", "170px");
                        tool.CloseComponent();
                        tool.CloseElement();
                    }));
                    toolBar.CloseComponent();
                }

                // Rendered only when CanDockOut is set. The click just invokes DockOutRequested.
                if (CanDockOut)
                {
                    toolBar.OpenComponent<SchedulerToolBarCustomTool>(15);
                    toolBar.AddComponentParameter(16, "ChildContent", (RenderFragment)(tool =>
                    {
                        tool.OpenElement(0, "span");
                        tool.AddAttribute(1, "data-sm-planning-action", "dock-out");
                        tool.OpenComponent<TelerikButton>(2);
                        tool.AddComponentParameter(3, "Size", "sm");
                        tool.AddComponentParameter(4, "FillMode", "flat");
                        tool.AddComponentParameter(5, "Icon", SvgIcon.HyperlinkOpen);
                        tool.AddComponentParameter(6, "Title", "In eigenem Fenster öffnen");
                        tool.AddComponentParameter(7, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => DockOutRequested.InvokeAsync()));
                        tool.CloseComponent();
                        tool.CloseElement();
                    }));
                    toolBar.CloseComponent();
                }
            }));
            // Month, day, week and a 14-day multi-day view. All but month use SchichtplanSlot to
            // color time slots from Schichtplan data.
            content.AddComponentParameter(30, "SchedulerViews", (RenderFragment)(views =>
            {
                views.OpenComponent<SchedulerMonthView>(0);
                views.CloseComponent();

                views.OpenComponent<SchedulerDayView>(1);
                views.AddComponentParameter(2, "StartTime", DayStart);
                views.AddComponentParameter(3, "SlotTemplate", SchichtplanSlot);
                views.AddComponentParameter(4, "DateHeaderTemplate", (RenderFragment<DateTime>)(date => header =>
                    header.AddContent(0, date.ToString("dddd"))));
                views.CloseComponent();

                views.OpenComponent<SchedulerWeekView>(5);
                views.AddComponentParameter(6, "StartTime", DayStart);
                views.AddComponentParameter(7, "SlotTemplate", SchichtplanSlot);
                views.AddComponentParameter(8, "DateHeaderTemplate", (RenderFragment<DateTime>)(date => header =>
                    header.AddContent(0, date.ToString("ddd dd.MM"))));
                views.CloseComponent();

                views.OpenComponent<SchedulerMultiDayView>(9);
                views.AddComponentParameter(10, "StartTime", DayStart.Subtract(new TimeSpan(5, 0, 0, 0)));
                views.AddComponentParameter(11, "NumberOfDays", 14);
                views.AddComponentParameter(12, "SlotTemplate", SchichtplanSlot);
                views.AddComponentParameter(13, "DateHeaderTemplate", (RenderFragment<DateTime>)(date => header =>
                    header.AddContent(0, date.ToString("ddd dd.MM"))));
                views.CloseComponent();
            }));
            // Resources map AppointmentDto.RoomId to ResourceDto.RoomId and show ResourceDto.Name,
            // so an appointment lands in the column whose RoomId equals its own.
            content.AddComponentParameter(31, "SchedulerResources", (RenderFragment)(resources =>
            {
                resources.OpenComponent<SchedulerResource>(0);
                resources.AddComponentParameter(1, "Field", "RoomId");
                resources.AddComponentParameter(2, "TextField", "Name");
                resources.AddComponentParameter(3, "Title", "Benutzer");
                resources.AddComponentParameter(4, "ValueField", "RoomId");
                resources.AddComponentParameter(5, "Data", _resources);
                resources.CloseComponent();
            }));
            content.AddComponentParameter(32, "SchedulerSettings", (RenderFragment)(settings =>
            {
                settings.OpenComponent<SchedulerGroupSettings>(0);
                settings.AddComponentParameter(1, "Resources", _groupingResources);
                settings.AddComponentParameter(2, "Orientation", GroupingOrientation);
                settings.CloseComponent();
            }));
            // The only place SchedulerRef is assigned.
            content.AddComponentReferenceCapture(33,
                reference => SchedulerRef = (TelerikScheduler<AppointmentDto>)reference);
            content.CloseComponent();
        }));
        builder.AddComponentParameter(11, "ErrorContent", (RenderFragment<Exception>)(schedulerError => error =>
            error.AddMarkupContent(0,
                "<div class=\"sm-scheduler-recovering\">Die Planungsansicht wird neu geladen ...</div>")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Registers as a drag-drop target once, even if initialization runs again.
    /// </summary>
    protected override Task OnInitializedSafeAsync()
    {
        if (!_dragTargetRegistered)
        {
            StateProvider.AddDragDropTarget(this);
            _dragTargetRegistered = true;
        }
        return base.OnInitializedSafeAsync();
    }

    /// <summary>
    /// Applies a transferred ViewState. UpdateUserOptions runs before ApplyResourceFilter because
    /// the filter reads the _userSelection it rebuilds. Before first render _viewStateInterop is
    /// still null, so the scroll restore is skipped there and left to ReloadAsync.
    /// </summary>
    protected override async Task OnParametersSetSafeAsync()
    {
        if (_isDisposed)
            return;

        var isTransferredState = _viewStateTransfer.Receive(ViewState, _lastNotifiedViewState);
        if (isTransferredState)
        {
            StartDate = ViewState.SelectedDate;
            CurrView = ViewState.View;
            UseFilter = ViewState.UseFilter;
            OnlySchichtplanerUsers = ViewState.OnlySchichtplanerUsers;
            _scrollTop = ViewState.ScrollTop;
            _scrollLeft = ViewState.ScrollLeft;
            // Copies the incoming lists, and Clear plus UnionWith replaces _checkedUsers, so later
            // changes here do not alter the parameter object.
            _checkedDepartments = ViewState.CheckedDepartments.ToList();
            _checkedUsers.Clear();
            _checkedUsers.UnionWith(ViewState.CheckedUsers);
            UpdateUserOptions();
            ApplyResourceFilter();
            SchedulerRef?.Rebind();
            if (_viewStateInterop is not null)
                await _viewStateInterop.InvokeVoidAsync(
                    "restore", ViewState.ScrollTop, ViewState.ScrollLeft);
        }

        await base.OnParametersSetSafeAsync();
    }

    /// <summary>
    /// First render imports the view-state module and initializes it with the host id, a .NET
    /// reference and the current state. Later renders only call refresh. The planning drop module
    /// is set up only at first render, so a PlanningSession that is set later gets no drop interop.
    /// </summary>
    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (_isDisposed)
            return;

        if (firstRender)
        {
            _viewStateModule = await JsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/PririDex.SharedComponents/schedulerViewState.js");
            _viewStateDotNetReference = DotNetObjectReference.Create(this);
            _viewStateInterop = await _viewStateModule.InvokeAsync<IJSObjectReference>(
                "initialize", Id, _viewStateDotNetReference, CaptureViewState());

            if (PlanningSession is not null)
            {
                _planningDropModule = await JsRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/PririDex.SharedComponents/schedulerPlanningDrop.js");
                _planningDropDotNetReference = DotNetObjectReference.Create(this);
                _planningDropInterop = await _planningDropModule.InvokeAsync<IJSObjectReference>(
                    "initializePlanningDrop", Id, _planningDropDotNetReference);
            }
        }
        else if (_viewStateInterop is not null)
        {
            await _viewStateInterop.InvokeVoidAsync("refresh");
        }

        await base.OnAfterRenderSafeAsync(firstRender);
    }

    /// <summary>
    /// Resolves the class by id and delegates to the private overload. It returns false when the
    /// class manager or the class is missing.
    /// </summary>
    public static async Task<bool> IsSchedulerControlled(int classId, IAccountManagement stateProvider)
    {
        var result = false;
        var cm = stateProvider.GetClassManager();
        if (cm == null) return result;
        var cls = await cm.GetClassAsync(classId);
        if (cls == null) return result;
        result = await IsSchedulerControlled(cls, stateProvider);
        return result;
    }

    /// <summary>
    /// True only when some name in the semicolon-separated DragDropClasses setting resolves to a
    /// class with the same id. Example: for the setting "A;B" where B resolves to c's id, A is
    /// looked up, B matches and the loop stops. It returns false for a missing database parameter,
    /// a missing setting or a blank value.
    /// </summary>
    private static async Task<bool> IsSchedulerControlled(Class? c, IAccountManagement stateProvider)
    {
        var result = false;
        if (c == null) return result;
        var db = stateProvider.GetDatabaseParameter();
        if (db == null) return result;
        var setting = db.GetSetting("IXVONIXClient", "PlanView", "DragDropClasses");
        if (setting == null) return result;
        var settingValue = setting.Value ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(settingValue))
        {
            var cm = stateProvider.GetClassManager();
            if (cm == null) return result;
            // Empty segments, for example from a trailing ';', are still looked up by name.
            var classNames = settingValue.Split(";");
            foreach (var className in classNames)
            {
                var clsToCheck = await cm.GetClassByClassNameAsync(className);
                if (clsToCheck is not null && clsToCheck.Id == c.Id)
                {
                    result = true;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Same as ReloadAsync, kept as a separate public entry point.
    /// </summary>
    public Task LoadData(int classId, FetchDataDtsCall dataCall)
    {
        return ReloadAsync(classId, dataCall);
    }

    /// <summary>
    /// Ignores null and grouped data calls. The pending transferred scroll position wins over the
    /// cached one. An ObjectDisposedException from Begin is handled only when disposal is already
    /// under way.
    /// </summary>
    public async Task ReloadAsync(int classId, FetchDataDtsCall dataCall)
    {
        if (_isDisposed || dataCall is null || dataCall.IsGrouped) return;

        var transferredState = _viewStateTransfer.CapturePending();
        var scrollTopToRestore = transferredState?.ScrollTop ?? _scrollTop;
        var scrollLeftToRestore = transferredState?.ScrollLeft ?? _scrollLeft;

        LatestSchedulerOperation operation;
        try
        {
            operation = _reloadOperations.Begin();
        }
        catch (ObjectDisposedException) when (_isDisposed)
        {
            return;
        }

        using (operation)
        {
            // Stale Schichtplan range updates must not combine with a fresh grid.
            _rangeOperations.CancelCurrent();

            try
            {
                LoaderVisible = true;
                await RenderIfActiveAsync();
                await ReloadCoreAsync(classId, dataCall, operation);
                // Checked again so that a superseded load does not move the scroll position or
                // publish state.
                operation.ThrowIfStale();
                await RestoreScrollPositionAsync(scrollTopToRestore, scrollLeftToRestore);
            }
            catch (OperationCanceledException) when (operation.Token.IsCancellationRequested || _isDisposed)
            {
                // A newer request or disposal superseded this load.
            }
            finally
            {
                // Settles the transfer whether the load finished, was superseded or failed. Only
                // the current operation hides the loader, so a newer reload keeps it visible.
                _viewStateTransfer.CompleteOrSupersede(transferredState);
                if (operation.IsCurrent)
                {
                    LoaderVisible = false;
                    await RenderIfActiveAsync();
                }
            }
        }
    }

    /// <summary>
    /// Updates the cache first, restores the scroll through JS if interop exists, then publishes
    /// the state with those scroll values.
    /// </summary>
    private async Task RestoreScrollPositionAsync(double scrollTop, double scrollLeft)
    {
        _scrollTop = scrollTop;
        _scrollLeft = scrollLeft;
        if (_viewStateInterop is not null)
        {
            await _viewStateInterop.InvokeVoidAsync("restore", scrollTop, scrollLeft);
        }
        await PublishViewStateAsync(CaptureViewState());
    }

    /// <summary>
    /// Every early return leaves the previous appointments, resources and field names in place and
    /// sends no notification. ThrowIfStale follows each await so that a superseded load stops
    /// before it changes any state.
    /// </summary>
    private async Task ReloadCoreAsync(
        int classId,
        FetchDataDtsCall dataCall,
        LatestSchedulerOperation operation)
    {
        var classManager = StateProvider.GetClassManager();
        if (classManager == null) return;
        operation.ThrowIfStale();
        // Captured before the class checks, so UpdateAppointment can resolve classes even if this
        // class later turns out not to be scheduler-controlled.
        _cm = classManager;

        var cls = await classManager.GetClassAsync(classId);
        operation.ThrowIfStale();
        if (cls == null) return;
        var isSchedulerControlled = await IsSchedulerControlled(cls, StateProvider);
        operation.ThrowIfStale();
        if (!isSchedulerControlled) return;

        // Recorded only for scheduler-controlled classes, so the filter checkbox reruns against a
        // class that passed the check.
        _lastClassId = classId;

        // Fetch the server-side scheduler configuration for this ViewName.
        var response = await new PostData<SchedulerSettingsResponse>(StateProvider)
            .PostDataObject("Scheduler/ReadSettings", StateProvider.GetHttpClient(),
                new SchedulerSettingsRequest
                {
                    Token    = StateProvider.GetTokenId(),
                    ViewName = ViewName
                },
                typeof(SchedulerSettingsRequest),
                StandardSerializerOptions.GetOptions());
        // A null settings response ends the load silently.
        operation.ThrowIfStale();
        if (response == null) return;

        // A missing or unknown configured field suppresses the scheduler.
        if (string.IsNullOrWhiteSpace(response.StartDateField)
            || !classManager.HasColumn(cls, response.StartDateField)) return;
        if (string.IsNullOrWhiteSpace(response.EndDateField)
            || !classManager.HasColumn(cls, response.EndDateField)) return;
        if (string.IsNullOrWhiteSpace(response.ResourceField)
            || !classManager.HasColumn(cls, response.ResourceField)) return;
        // Title fields are optional. When present, HasColumns validates the whole value, which may
        // name several columns.
        if (!string.IsNullOrWhiteSpace(response.Title1) && !classManager.HasColumns(cls, response.Title1)) return;
        if (!string.IsNullOrWhiteSpace(response.Title2) && !classManager.HasColumns(cls, response.Title2)) return;

        // The coalescing keeps the fields non-null for the Split calls in BuildAppointments and
        // UpdateAppointment.
        _startDateField = response.StartDateField ?? "";
        _endDateField   = response.EndDateField   ?? "";
        _resourceField  = response.ResourceField  ?? "";
        _title1Field    = response.Title1         ?? "";
        _title2Field    = response.Title2         ?? "";

        // The capacity of 3 is only an initial size. Title columns are appended after it, for
        // example title1 "X;Y" adds X and Y, while empty segments are skipped. The resource column
        // is requested through the Users. prefix.
        var addColumns = new List<string>(3)
        {
            _startDateField,
            _endDateField,
            $"Users.{_resourceField}"
        };

        if (!string.IsNullOrEmpty(_title1Field))
            foreach (var child in _title1Field.Split(';'))
                if (!string.IsNullOrEmpty(child)) addColumns.Add(child);

        if (!string.IsNullOrEmpty(_title2Field))
            foreach (var child in _title2Field.Split(';'))
                if (!string.IsNullOrEmpty(child)) addColumns.Add(child);

        // The original Request is replaced by one that asks only for these columns, keeping
        // DefaultSortByObjId from the caller.
        var dtsData = new FetchDataDtsRequest
        {
            AddColumns             = addColumns.ToArray(),
            DefaultSortByObjId     = dataCall.Request?.DefaultSortByObjId,
        };

        // The working copy keeps the caller's object unchanged. _lastDataCall is cloned before the
        // Request is replaced, the page size is raised and the filters are cleared.
        dataCall = dataCall.Clone();
        _lastDataCall = dataCall.Clone();
        dataCall.Request = dtsData;
        // Only CurrentPageData is read below, so all rows are requested on a single page.
        if (dataCall.DtsRequest is not null)
            dataCall.DtsRequest.PageSize = int.MaxValue;
        if (!UseFilter)
            dataCall.DtsRequest?.Filters.Clear();

        // Created once and reused by later reloads and range refreshes.
        if (_schichtplanProvider is null)
            _schichtplanProvider = new SchichtplanDataProvider(StateProvider);

        // Started without awaiting so the range load runs alongside the fetch and the display-name
        // lookup. It is awaited after both.
        var schichtplanRequest = _schichtplanProvider.EnsureRangeAsync(StartDate, forceRefresh: false);

        var fetchData = await SmGridHelper.FetchDataDts(dataCall);
        operation.ThrowIfStale();

        // Build the scheduler resources from the users of the settings response.
        var resourcesFromNewMethod = new List<ResourceDto>();
        // One resource per settings user with a non-empty login. RoomId is the user id as text,
        // and Name starts as the login until display names replace it.
        if (response.Users is { Count: > 0 })
        {
            foreach (var user in response.Users)
            {
                if (string.IsNullOrEmpty(user.Login))
                {
                    continue;
                }

                resourcesFromNewMethod.Add(new ResourceDto
                {
                    RoomId = user.Id.ToString(),
                    Name = user.Login ?? "",
                    Department = user.Department?.Trim() ?? string.Empty,
                });
            }
        }

        await LoadUserDisplayNamesAsync(
            classManager,
            resourcesFromNewMethod);
        operation.ThrowIfStale();

        await schichtplanRequest;
        operation.ThrowIfStale();

        DataEnvelope? dataEnvelope = null;
        if (fetchData is not null)
        {
            dataEnvelope = fetchData.DataEnvelope;
        }

        List<AppointmentDto>? appointmentsFromNewMethod = null;
        List<SeltavanItem>? itemsFromNewMethod = null;

        // When the envelope or its page data is null, both lists stay null and the previous
        // snapshot is kept. An empty object list gives empty lists, which clears the appointments.
        if (dataEnvelope?.CurrentPageData is not null)
        {
            // The page bytes are decoded as UTF-8 text, and only the first object data entry is
            // converted.
            var objectData = Converter.DeserializeSingeObjectData(
                Encoding.UTF8.GetString(dataEnvelope.CurrentPageData));
            if (objectData.Count > 0)
            {
                var result = DataConverter.ConvertToObjectItem(
                    StateProvider,
                    objectData[0].Data,
                    operation.Token);
                // Awaits a class lookup once for each distinct class id among the rows, checking
                // for staleness after each, before the appointments are built.
                var classIds = new List<int>();
                for (int i = 0; i < result.Count; i++)
                {
                    var currentClassId = result[i].GetClassId();
                    if (classIds.Contains(currentClassId))
                    {
                        continue;
                    }
                    classIds.Add(currentClassId);
                    await classManager.GetClassAsync(result[i].GetClassId());
                    operation.ThrowIfStale();
                }
                // BuildAppointments reuses existing appointment instances that have the same id.
                appointmentsFromNewMethod = BuildAppointments(result);
                itemsFromNewMethod = result;
            }
            else
            {
                appointmentsFromNewMethod = new List<AppointmentDto>();
                itemsFromNewMethod = new List<SeltavanItem>();
            }
        }

        // Apply department/user options from the already-built resources list.
        bool planUserFilterEnabled = IsPlanUserFilterEnabled();
        var departments = resourcesFromNewMethod
            .Select(r => r.Department)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();

        // The last staleness check before the fields are assigned. No await follows until Rebind,
        // so the resources, options, filter and snapshot change together.
        operation.ThrowIfStale();

        _allResources = resourcesFromNewMethod;
        _planUserFilterEnabled = planUserFilterEnabled;
        _departmentOptions = departments;
        UpdateUserOptions();
        ApplyResourceFilter();

        // RequireCurrent ties the new snapshot to this operation. It is only replaced when row
        // data was actually read.
        if (appointmentsFromNewMethod is not null && itemsFromNewMethod is not null)
        {
            _schedulerData = new SchedulerDataSnapshot(
                appointmentsFromNewMethod, itemsFromNewMethod)
                .RequireCurrent(operation);
        }
        // The grid is rebound and rendered before the notification goes out.
        SchedulerRef?.Rebind();
        await RenderIfActiveAsync();
        operation.ThrowIfStale();
        await StateProvider.NotifyAsync(StateProvider, $"Ansicht aktualisiert.");
    }

    /// <summary>
    /// Renders through InvokeAsync so it works from any context. An ObjectDisposedException is
    /// absorbed only when this component is already disposed.
    /// </summary>
    private async Task RenderIfActiveAsync()
    {
        if (_isDisposed)
            return;
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException) when (_isDisposed)
        {
        }
    }

    /// <summary>
    /// Alle sichtbaren Resources in einem einzigen POST auflösen.
    /// </summary>
    private async Task LoadUserDisplayNamesAsync(
        ClassManager classManager,
        List<ResourceDto> resources)
    {
        if (resources.Count == 0) return;

        var usersClass = await classManager.GetClassByClassNameAsync("Users");
        if (usersClass == null) return;

        var request = new GetObjectDescriptionRequest
        {
            Token = StateProvider.GetTokenId(),
            ObjectKeys = resources
                .Select(r => BasicObjectManager.GetKey(usersClass.Id, int.Parse(r.RoomId)))
                .ToList(),
            UseCurrentUserDisplayMask = true
        };

        var response = await new PostData<GetObjectDescriptionResponse>(StateProvider)
            .PostDataObject(
                "HandleObject/GetObjectDescription",
                StateProvider.GetHttpClient(),
                request,
                typeof(GetObjectDescriptionRequest),
                StandardSerializerOptions.GetOptions());

        // Receives a null description when the response is null.
        SchedulerResourceDisplayPolicy.ApplyDisplayNames(
            resources,
            usersClass.Id,
            response?.ObjectDescription);
    }

    /// <summary>Liest <c>PlanUserFilter</c>; nur "T"/"t" schaltet ein.</summary>
    private bool IsPlanUserFilterEnabled()
    {
        var value = StateProvider.GetDatabaseParameter()
            ?.GetSetting("IXVONIXClient", "PlanView", "PlanUserFilter")
            ?.Value?.Trim() ?? string.Empty;
        return value.StartsWith("T", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuild the user multi-select options from the canonical department set.
    /// The two dropdowns are intentionally independent: a department selection
    /// never discards user choices, and a user check is never implicit.
    /// </summary>
    private void UpdateUserOptions()
    {
        // Source options by department only; user chips are already canonical.
        IEnumerable<ResourceDto> filtered = _checkedDepartments.Count == 0
            ? _allResources
            : _allResources.Where(r => !string.IsNullOrWhiteSpace(r.Department)
                && _checkedDepartments.Contains(r.Department));

        // Options are sorted by Name with ordinal comparison, so uppercase letters sort before
        // lowercase.
        _userOptions = filtered
            .OrderBy(r => r.Name, StringComparer.Ordinal)
            .ToList();

        _userSelection = _userOptions
            .Select(r => r.RoomId)
            .Where(_checkedUsers.Contains)
            .ToList();
    }

    /// <summary>
    /// When the Schichtplaner filter is on, restrict the scheduler resources to users
    /// known to the current Schichtplan range.
    /// Otherwise feed the scheduler all resources so it can group by them.
    /// </summary>
    private void ApplyResourceFilter()
    {
        var baseResources = OnlySchichtplanerUsers && _schichtplanProvider?.HasData == true
            ? _allResources.Where(r => _schichtplanProvider.UserKeys.Contains(r.RoomId)).ToList()
            : _allResources;

        _resources = _planUserFilterEnabled
            ? SchedulerResourceFilterPolicy.ApplyDepartmentUserFilter(
                baseResources, _checkedDepartments, _userSelection)
            : baseResources;
    }

    /// <summary>
    /// Computes the slot info once per slot and renders a div whose label and colors come from the
    /// Schichtplan data.
    /// </summary>
    private RenderFragment<SchedulerSlotTemplateContext> SchichtplanSlot =>
        context =>
        {
            var info = GetSlotInfo(context);
            return builder =>
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "sm-schichtplan-slot");
                builder.AddAttribute(2, "style", GetSlotStyle(info.Color));
                builder.AddContent(3, info.Label);
                builder.CloseElement();
            };
        };

    /// <summary>
    /// A null color gives a null style, so no style is applied. The text stays white unless
    /// ThemeColorPolicy.AdjustText returns another color for the 4.6 target against the background.
    /// Only in that case are color and text-shadow:none added.
    /// </summary>
    internal static string? GetSlotStyle(string? color)
    {
        if (color is null)
        {
            return null;
        }

        var foreground = ThemeColorPolicy.AdjustText(
            "#FFFFFF",
            [color],
            4.6).Color;
        if (foreground == "#FFFFFF")
        {
            return $"background-color:{color};";
        }

        return $"background-color:{color};color:{foreground};text-shadow:none;";
    }

    /// <summary>
    /// Uses the first RoomId resource of the slot together with the slot's start and end. It
    /// returns the default info when there is no data or no resources.
    /// </summary>
    private SchichtplanDataProvider.SlotInfo GetSlotInfo(SchedulerSlotTemplateContext ctx)
    {
        if (_schichtplanProvider is null || !_schichtplanProvider.HasData || ctx.Resources is null)
            return default;

        foreach (var res in ctx.Resources)
        {
            if (res.Key == "RoomId" && res.Value is not null)
                return _schichtplanProvider.GetSlotInfo(res.Value.ToString() ?? string.Empty, ctx.Start, ctx.End);
        }
        return default;
    }

    /// <summary>
    /// Items that are not AppointmentDto arrive as null and end in DeleteAppointmentAsync's null
    /// check.
    /// </summary>
    private Task OnDeleteItem(SchedulerDeleteEventArgs obj)
    {
        return DeleteAppointmentAsync(obj.Item as AppointmentDto);
    }
    /// <summary>
    /// Looks the appointment up by id in the current list, so an instance from an older snapshot
    /// still resolves. A missing database parameter or a missing RemoveDatesWhenDeleting setting
    /// ends the method with no rebind. Null, empty and "(LEER)" count as "FALSE".
    /// </summary>
    private async Task DeleteAppointmentAsync(AppointmentDto? itm)
    {

        if (itm == null)
        {
            return;
        }
        AppointmentDto? appointmentDto = Appointments.Find(dto => dto.Id == itm.Id);
        if (appointmentDto == null)
        {
            return;
        }

        DatabaseParameter? databaseParameter = StateProvider.GetDatabaseParameter();
        if (databaseParameter == null)
        {
            return;
        }

        var rdwd = databaseParameter.GetSetting("IXVONIXClient", "PlanView", "RemoveDatesWhenDeleting");
        if (rdwd == null)
        {
            return;
        }
        var RemoveDatesWhenDeleting = rdwd.Value ?? "FALSE";
        if (string.IsNullOrEmpty(RemoveDatesWhenDeleting) ||
            RemoveDatesWhenDeleting == "(LEER)")
        {
            RemoveDatesWhenDeleting = "FALSE";
        }

        // "2" means ask with message 406 as Yes/No, through DialogHandler if present, otherwise
        // through an SmMessageBox. If neither exists, the code falls through with "2" unchanged,
        // which clears nothing.
        if (RemoveDatesWhenDeleting == "2")
        {
            if (DialogHandler is not null)
            {
                var result = await DialogHandler(new SchedulerDialogRequest(
                    406,
                    MessageType.Info,
                    MessageBoxButtons.YesNo,
                    null));
                await OnDeleteItem(result, RemoveDatesWhenDeleting, appointmentDto, databaseParameter);
                return;
            }

            var messageBoxHandler = StateProvider.GetMessageBoxHandler() as SmMessageBox;
            if (messageBoxHandler is not null)
            {
                await messageBoxHandler.ShowMessageBoxAsync(406, MessageType.Info, MessageBoxButtons.YesNo, null,
                    async (result) => await OnDeleteItem(result, RemoveDatesWhenDeleting, appointmentDto, databaseParameter));
                return;
            }
        }

        await OnDeleteItem(DialogResult.None, RemoveDatesWhenDeleting, appointmentDto, databaseParameter);
    }

    /// <summary>
    /// Yes turns the setting into "1" and No into "0". Other results keep the configured value. The
    /// check is ordinal and case-sensitive: "TRUE" and "1" clear dates, "true", "FALSE" and "0" do
    /// not. In every case the grid is rebound and rendered.
    /// </summary>
    private async Task OnDeleteItem(DialogResult result, string RemoveDatesWhenDeleting, AppointmentDto appointmentDto, DatabaseParameter databaseParameter)
    {
        if (result == DialogResult.Yes)
        {
            RemoveDatesWhenDeleting = "1";
        }
        else if (result == DialogResult.No)
        {
            RemoveDatesWhenDeleting = "0";
        }

        if (RemoveDatesWhenDeleting.StartsWith("T") || RemoveDatesWhenDeleting == "1")
        {
            var fields = databaseParameter.GetSetting("IXVONIXClient", "PlanView", "RemoveDatesWhenDeletingFields")?.Value ?? string.Empty;
            // Example: configured "A;B" gives "A;B;start;end;resource;CN_PLANUNG", using the
            // configured field names. An empty configuration gives a leading ';', whose empty
            // entry UpdateAppointment drops.
            fields = $"{fields};{_startDateField};{_endDateField};{_resourceField};CN_PLANUNG";

            // The clearing update waits for the server. The appointment leaves the local list only
            // once the server has stored the change.
            try
            {
                await UpdateAppointment(appointmentDto, true, fields);
                Appointments.Remove(appointmentDto);
            }
            catch (Exception)
            {
            }
        }

        if (SchedulerRef is not null) SchedulerRef.Rebind();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handles the scheduler's OnUpdate. An item whose id is not in the current list saves nothing.
    /// Exceptions rethrown after the rollback end in the outer catch, so the event completes
    /// without an error.
    /// </summary>
    private async Task UpdateAppointment(SchedulerUpdateEventArgs args)
    {
        try
        {
            var itm = (AppointmentDto)args.Item;
            var appointments = Appointments.FirstOrDefault(a => a.Id == itm.Id);
            if (appointments != null)
            {
                var (previousStart, previousEnd, previousRoomId) = (appointments.Start, appointments.End, appointments.RoomId);
                appointments.Start = itm.Start;
                appointments.End = itm.End;
                appointments.RoomId = itm.RoomId;
                // Only start, end and resource are copied from the edited item. The title stays as
                // built from the record. The save waits for the server, and a failed save puts the
                // appointment back in its previous slot.
                try
                {
                    await UpdateAppointment(appointments, waitForUpdate: true);
                }
                catch
                {
                    (appointments.Start, appointments.End, appointments.RoomId) = (previousStart, previousEnd, previousRoomId);
                    throw;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Cancels every edit, so the built-in edit form never opens.
    /// </summary>
    private void EditHandler(SchedulerEditEventArgs args)
    {
        args.IsCancelled = true;
    }

    /// <summary>
    /// Returns without posting until a reload has set _cm, or when the class cannot be resolved.
    /// The record is addressed by OBJECT_ID. With deleteFields, each name resolving to a column is
    /// set to an empty string and unknown names are skipped. Otherwise start and end are written,
    /// plus the resource only when RoomId is non-empty.
    /// </summary>
    private async Task UpdateAppointment(AppointmentDto item, bool waitForUpdate = false, string deleteFields = "")
    {
        if (_cm == null) return;
        var cls = await _cm.GetClassAsync(item.ClassId);
        if (cls is null) return;
        var values = new List<SeltavanObjectValue>();
        var keys = new List<SeltavanObjectValue>();
        keys.Add(new ()
        {
            Value = item.Id,
            ClassName = cls.Name,
            ClassId = item.ClassId,
            FieldName = "OBJECT_ID"
        });

        if (!string.IsNullOrEmpty(deleteFields))
        {
            foreach (var fieldName in deleteFields.Split(";", StringSplitOptions.RemoveEmptyEntries))
            {
                var col = _cm.GetColumn(cls, fieldName);
                if (col is null) continue;
                values.Add(new()
                {
                    Value = string.Empty,
                    ClassName = cls.Name,
                    ClassId = item.ClassId,
                    FieldName = col.Name
                });
            }
        }
        else
        {

            values.Add(new ()
            {
                Value = item.Start,
                ClassName = cls.Name,
                ClassId = item.ClassId,
                FieldName = _startDateField
            });
            values.Add(new ()
            {
                Value = item.End,
                ClassName = cls.Name,
                ClassId = item.ClassId,
                FieldName = _endDateField
            });
            if (!string.IsNullOrEmpty(item.RoomId))
            {
                values.Add(new ()
                {
                    Value = item.RoomId,
                    ClassName = cls.Name,
                    ClassId = item.ClassId,
                    FieldName = _resourceField
                });
            }
        }
        var handleObject = new HandleObject
        {
            ClassId = cls.Id,
            ClassName = cls.Name,
            Keys = keys,
            Values = values,
            Mode = "UPDATE",
            Token = StateProvider.GetTokenId()
        };
        // A null BaseAddress concatenates to just "HandleObject/".
        var uri = StateProvider.GetHttpClient().BaseAddress?.ToString() + "HandleObject/";
        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
        var content = new StringContent(JsonSerializer.Serialize(handleObject, jsonOptions), Encoding.UTF8, "application/json");
        try
        {
            // A waited post throws on a non-success status through EnsureSuccessStatusCode. A
            // background post returns without waiting for the server.
            if (waitForUpdate)
            {
                var response = await StateProvider.GetHttpClient().PostAsync(uri, content);
                response.EnsureSuccessStatusCode();
            }
            else
            {
                BackgroundRequest.Post(StateProvider.GetHttpClient(), uri, content, "HandleObject");
            }

        }
        catch when (!waitForUpdate)
        {
        }
    }

    /// <summary>
    /// Reuses an existing appointment with the same id, otherwise creates one. A row without start
    /// or end is skipped, and a row whose values fail the cast is skipped by the catch.
    /// </summary>
    private List<AppointmentDto> BuildAppointments(List<SeltavanItem> seltavanItems)
    {
        var appointmentsToBuild = new List<AppointmentDto>(seltavanItems.Count);
        foreach (var item in seltavanItems)
        {
            var selectedAppointment = Appointments.FirstOrDefault(a => a.Id == item.GetObjectId());
            try
            {
                var appointment = selectedAppointment ?? new AppointmentDto
                {
                    Id = item.GetObjectId(),
                    ClassId = item.GetClassId()
                };
                if (item.ContainsKey(_startDateField) && item[_startDateField] != null)
                {
                    appointment.Start = (DateTime)item[_startDateField];
                }
                else
                {
                    continue;
                }
                if (item.ContainsKey(_endDateField) && item[_endDateField] != null)
                {
                    appointment.End = (DateTime)item[_endDateField];
                }
                else
                {
                    continue;
                }

                // Title example: title1 "N" = X and title2 "O;P" = Y and 7 give "X: Y 7". Only X
                // gives "X:" and then "X". Only Y gives ": Y". No values give ":" and then an
                // empty title.
                appointment.Title = string.Empty;
                var title1Field = _title1Field.Split(';');
                foreach (var fieldName in title1Field)
                {
                    if (item.TryGetValue(fieldName, out var itemValue1))
                    {
                        appointment.Title += itemValue1 + " ";
                    }

                }

                appointment.Title = appointment.Title.Trim();
                appointment.Title += ": ";
                var title2Field = _title2Field.Split(';');
                foreach (var fieldName in title2Field)
                {
                    if (item.TryGetValue(fieldName, out var itemValue1))
                    {
                        appointment.Title += itemValue1 + " ";
                    }
                }

                appointment.Title = appointment.Title.Trim();
                if (appointment.Title.EndsWith(":"))
                {
                    appointment.Title = appointment.Title[..^1];
                }

                // A row without a resource value keeps a reused appointment's RoomId, or the
                // default of a new one.
                if (item.ContainsKey(_resourceField) && item[_resourceField] != null)
                {
                    appointment.RoomId = item[_resourceField].ToString() ?? string.Empty;
                }
                appointmentsToBuild.Add(appointment);
            }
            catch
            {
            }
        }
        return appointmentsToBuild;
    }

    /// <summary>
    /// The flag is set before the gates are disposed, because the ObjectDisposedException handlers
    /// around Begin act only when _isDisposed is set. The first call also releases callbacks and
    /// data and unregisters the drop target. JS cleanup runs on every call.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            _reloadOperations.Dispose();
            _rangeOperations.Dispose();
            SchedulerRef = null!;
            ReleaseOwnerAndData();
            if (_dragTargetRegistered)
            {
                StateProvider.RemoveDragDropTarget(this);
                _dragTargetRegistered = false;
            }
        }

        await DisposeSchedulerAsync(disposing);
    }

    /// <summary>
    /// Drops the parent callbacks and session, and empties both snapshot lists in place.
    /// </summary>
    private void ReleaseOwnerAndData()
    {
        OnSelectionChanged = default;
        ViewStateChanged = default;
        DockOutRequested = default;
        DialogHandler = null;
        PlanningSession = null;
        _schedulerData.Appointments.Clear();
        _schedulerData.Items.Clear();
    }

    /// <summary>
    /// Each interop instance is disposed before its .NET reference and its module. Every reference
    /// is set to null afterward, so a repeated call skips it.
    /// </summary>
    private async ValueTask DisposeSchedulerAsync(bool disposing)
    {
        if (disposing)
        {
            if (_viewStateInterop is not null)
            {
                await JsInteropDisposer.DisposeInstanceAsync(_viewStateInterop);
                _viewStateInterop = null;
            }
            _viewStateDotNetReference?.Dispose();
            _viewStateDotNetReference = null;
            if (_viewStateModule is not null)
            {
                await JsInteropDisposer.DisposeReferenceAsync(_viewStateModule);
                _viewStateModule = null;
            }
            if (_planningDropInterop is not null)
            {
                await JsInteropDisposer.DisposeInstanceAsync(_planningDropInterop);
                _planningDropInterop = null;
            }
            _planningDropDotNetReference?.Dispose();
            _planningDropDotNetReference = null;
            if (_planningDropModule is not null)
            {
                await JsInteropDisposer.DisposeReferenceAsync(_planningDropModule);
                _planningDropModule = null;
            }
        }

        await base.DisposeAsyncCore(disposing);
    }

    /// <summary>
    /// args.Data is a drop index that the scheduler resolves to a time slot. A known appointment
    /// keeps its duration, for example 09:00–10:30 dropped on 14:00 becomes 14:00–15:30, and takes
    /// the slot's RoomId when one is given. Otherwise a new appointment is created for the slot and
    /// saved, and the view-part refresh command runs only if that save succeeds.
    /// </summary>
    public async Task OnItemDropped(DragDropArgs args, SeltavanItem item)
    {
        if (_isDisposed)
            return;
        if (SchedulerRef == null) return;
        if (string.IsNullOrEmpty(args.Data)) return;
        if (item == null) return;
        var timeSlotObject = SchedulerRef.GetTimeSlotFromDropIndex(args.Data);
        if (timeSlotObject == null) return;
        foreach (var appointment in Appointments)
        {
            //update existing appointment
            if (appointment.Id == item.GetObjectId())
            {
                var (previousStart, previousEnd, previousRoomId) = (appointment.Start, appointment.End, appointment.RoomId);
                var timeDifference = appointment.End - appointment.Start ;
                appointment.Start = timeSlotObject.Start;
                appointment.End = timeSlotObject.Start.Add(timeDifference);
                if (timeSlotObject.Resources.Count > 0)
                {
                    foreach (var resource in timeSlotObject.Resources)
                    {
                        if (resource.Key == "RoomId" && resource.Value != null)
                        {
                            appointment.RoomId = resource.Value.ToString() ?? "";
                        }
                    }
                }

                // The local view is rebound first, so the move shows at once. The save then waits
                // for the server, and a failed save puts the appointment back in its previous slot.
                SchedulerRef.Rebind();
                try
                {
                    await UpdateAppointment(appointment, waitForUpdate: true);
                }
                catch
                {
                    (appointment.Start, appointment.End, appointment.RoomId) = (previousStart, previousEnd, previousRoomId);
                    SchedulerRef?.Rebind();
                    throw;
                }

                // Returns right after the matching appointment so the loop over Appointments does
                // not continue.
                return;
            }
        }

        //create new appointment
        string roomId = string.Empty;
        if (timeSlotObject.Resources.Count > 0)
        {
            foreach (var resource in timeSlotObject.Resources)
            {
                if (resource.Key == "RoomId" && resource.Value != null)
                {
                    roomId = resource.Value.ToString() ?? "";
                }
            }
        }

        var appx = SchedulerPlanningDropPolicy.CreateAppointment(
            item,
            timeSlotObject.Start,
            timeSlotObject.End,
            roomId);

        await UpdateAppointment(appx, waitForUpdate: true);
        await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs { Command = "execcommand:STD.REFRESHVIEWPART" });
    }

    /// <summary>
    /// Called from the planning drop JS module. The token reaches TryConsume only after the drop
    /// index resolves to a time slot. It returns false on rejection, true after a successful drop,
    /// and rethrows failures to JS after reporting "error" telemetry.
    /// </summary>
    [JSInvokable]
    public async Task<bool> HandlePlanningDropAsync(string token, string dropIndex)
    {
        if (_isDisposed ||
            PlanningSession is null ||
            SchedulerRef is null ||
            string.IsNullOrWhiteSpace(token) ||
            string.IsNullOrWhiteSpace(dropIndex) ||
            SchedulerRef.GetTimeSlotFromDropIndex(dropIndex) is null)
            return false;

        var item = PlanningSession.DragRegistry.TryConsume(
            PlanningSession.OwnerId, token, out var dragged) ? dragged : null;
        if (item is null)
        {
            PlanningTelemetry.DropCompleted("invalid_token", ViewName);
            return false;
        }
        try
        {
            await OnItemDropped(
                new DragDropArgs { ControlType = "SchedulerControl", Data = dropIndex, Sender = Id },
                item);
        }
        catch (Exception exception)
        {
            PlanningTelemetry.Capture(exception, "planning_drop", ViewName);
            PlanningTelemetry.DropCompleted("error", ViewName, exception.Message);
            throw;
        }
        PlanningTelemetry.DropCompleted("ok", ViewName);
        return true;
    }

    /// <summary>
    /// Does nothing when no selection callback is attached.
    /// </summary>
    private async Task OnItemClicked(SchedulerItemClickEventArgs obj)
    {
        if (_isDisposed) return;
        if (obj.Item is not AppointmentDto ditm) return;
        if (OnSelectionChanged.HasDelegate)
        {
            var selectedItems = _schedulerData.FindItems(ditm);
            await OnSelectionChanged.InvokeAsync(selectedItems);
        }
    }

    /// <summary>
    /// Publishes the new flag, then runs a full reload from the remembered class and data call.
    /// Before any reload, _lastDataCall is null and ReloadAsync returns at once.
    /// </summary>
    private async Task CheckBoxFilter_Changed(bool value)
    {
        UseFilter = value;
        await PublishViewStateAsync();
        await ReloadAsync(_lastClassId, _lastDataCall);
    }

    /// <summary>
    /// Only the Schichtplan range and the resource filter are refreshed, not the appointments.
    /// </summary>
    private async Task CheckBoxSchichtplaner_Changed(bool value)
    {
        OnlySchichtplanerUsers = value;
        await PublishViewStateAsync();
        await RefreshSchichtplanRangeAsync();
    }

    /// <summary>
    /// A null value, which clears the picker, becomes an empty list, and that shows every resource
    /// in the user options.
    /// </summary>
    private async Task DepartmentFilter_Changed(List<string>? values)
    {
        _checkedDepartments = values?.ToList() ?? new List<string>();
        UpdateUserOptions();
        ApplyResourceFilter();
        SchedulerRef?.Rebind();
        await PublishViewStateAsync();
    }

    /// <summary>
    /// Only users offered in the current options are toggled, so checks on hidden users survive.
    /// Example: options [A], checked {A, B}, new value [] leaves {B}.
    /// </summary>
    private async Task UserFilter_Changed(List<string>? values)
    {
        var canonicalValues = values?.ToList() ?? new List<string>();
        var selected = new HashSet<string>(canonicalValues, StringComparer.Ordinal);
        foreach (var option in _userOptions)
        {
            if (selected.Contains(option.RoomId))
                _checkedUsers.Add(option.RoomId);
            else
                _checkedUsers.Remove(option.RoomId);
        }
        _userSelection = canonicalValues;
        ApplyResourceFilter();
        SchedulerRef?.Rebind();
        await PublishViewStateAsync();
    }

    private async Task OnSchedulerDateChanged(DateTime newDate)
    {
        StartDate = newDate;
        await PublishViewStateAsync();
        await RefreshSchichtplanRangeAsync();
    }

    private async Task OnSchedulerViewChanged(SchedulerView newView)
    {
        CurrView = newView;
        await PublishViewStateAsync();
        await RefreshSchichtplanRangeAsync();
    }

    /// <summary>
    /// Called from JS while the user scrolls. It is ignored while a transfer suppresses capture,
    /// and it publishes the state with the reported position.
    /// </summary>
    [JSInvokable]
    public async Task OnSchedulerScrollChanged(double scrollTop, double scrollLeft)
    {
        if (_isDisposed || _viewStateTransfer.SuppressScrollCapture)
            return;
        _scrollTop = scrollTop;
        _scrollLeft = scrollLeft;
        var state = CaptureViewState() with
        {
            ScrollTop = scrollTop,
            ScrollLeft = scrollLeft
        };
        await PublishViewStateAsync(state);
    }

    /// <summary>
    /// Uses the cached scroll position, which JS keeps updated through OnSchedulerScrollChanged.
    /// </summary>
    public SchedulerViewState CaptureViewState()
    {
        return CaptureViewState(_scrollTop, _scrollLeft);
    }

    /// <summary>
    /// Asks JS for the live scroll position first and updates the cache when one comes back.
    /// </summary>
    public async Task<SchedulerViewState> CaptureViewStateAsync()
    {
        if (_viewStateInterop is not null)
        {
            var position = await _viewStateInterop
                .InvokeAsync<SchedulerScrollPosition>("capture");
            if (position is not null)
            {
                _scrollTop = position.ScrollTop;
                _scrollLeft = position.ScrollLeft;
            }
        }
        return CaptureViewState();
    }

    /// <summary>
    /// Copies both filter collections so that the published state does not share lists with this
    /// component.
    /// </summary>
    private SchedulerViewState CaptureViewState(double scrollTop, double scrollLeft)
    {
        return new SchedulerViewState
        {
            SelectedDate = StartDate,
            View = CurrView,
            UseFilter = UseFilter,
            OnlySchichtplanerUsers = OnlySchichtplanerUsers,
            ScrollTop = scrollTop,
            ScrollLeft = scrollLeft,
            CheckedDepartments = _checkedDepartments.ToList(),
            CheckedUsers = _checkedUsers.ToList()
        };
    }

    private Task PublishViewStateAsync()
    {
        return PublishViewStateAsync(CaptureViewState());
    }

    /// <summary>
    /// Skips publishing after disposal or when the state equals the last one published, and records
    /// the state before invoking the callback.
    /// </summary>
    private async Task PublishViewStateAsync(SchedulerViewState state)
    {
        if (_isDisposed || _lastNotifiedViewState == state)
            return;
        _lastNotifiedViewState = state;
        if (ViewStateChanged.HasDelegate)
            await ViewStateChanged.InvokeAsync(state);
    }

    /// <summary>
    /// Re-loads only the Schichtplan range events for the current view,
    /// then re-applies the resource filter and rebinds the scheduler.
    /// This avoids a full scheduler reload when only the date, the view or the
    /// Schichtplaner checkbox changes.
    /// </summary>
    private async Task RefreshSchichtplanRangeAsync()
    {
        if (_isDisposed) return;
        LatestSchedulerOperation operation;
        try
        {
            operation = _rangeOperations.Begin();
        }
        catch (ObjectDisposedException) when (_isDisposed)
        {
            return;
        }
        // The date is captured before the await, so a date change during the load does not alter
        // this request. Unlike the reload, this one forces a refresh.
        var targetStartDate = StartDate;
        using (operation)
        {
            try
            {
                if (_schichtplanProvider is null)
                    _schichtplanProvider = new SchichtplanDataProvider(StateProvider);
                await _schichtplanProvider.EnsureRangeAsync(targetStartDate, forceRefresh: true);
                operation.ThrowIfStale();
                ApplyResourceFilter();
                SchedulerRef?.Rebind();
                await RenderIfActiveAsync();
            }
            catch (OperationCanceledException)
                when (operation.Token.IsCancellationRequested || _isDisposed)
            {
                // A newer range or full scheduler reload superseded this refresh.
            }
        }
    }

    /// <summary>
    /// Shape of the position that the JS capture call returns.
    /// </summary>
    private sealed record SchedulerScrollPosition(double ScrollTop, double ScrollLeft);
}
