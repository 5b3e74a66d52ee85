/*
 * Shows one user's day of SchichtplanAbweichung entries as a Telerik day-view scheduler inside a
 * modal window, and lets the user open, delete or add entries there. A caller first runs ShowDate
 * with the entries, the user id, the day and the business hours. That sets the work-hour band,
 * rebuilds the bound _appointments list through UpdatePlanData, makes the window visible and loads
 * a hidden ProfileCard for the user. Opening and deleting an entry both post a HandleObject
 * request to the server and work on the object id that comes back. Adding an entry runs a script
 * through the profile card's data model, so _profileCardModel has to be loaded first, either by
 * ShowDate or by CreateDeviationAsync. Results go back to the host through the OnSlotDoubleClick
 * callback, and _cm caches the class manager between calls.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Exception = System.Exception;

namespace PririDex.SharedComponents.SmSchichtplaner;

/// <summary>
/// Blazor component that builds its render tree by hand and is driven from outside through its
/// public methods; its scheduler, window and profile card references are captured during rendering.
/// </summary>
public class SmSchichtplanerTag : SeltavanComponentBase, IAsyncDisposable
{
    #region [Members]

    /// <summary>
    /// Stays -1 until ShowDate sets it. It is stamped on every appointment and sent with telemetry
    /// and the add script.
    /// </summary>
    private int _userId = -1;

    /// <summary>
    /// Loaded once by EnsureProfileCardAsync and never reset. The add script and the open command
    /// both need it, so each returns or stops early while it is null.
    /// </summary>
    private ProfileCardModel _profileCardModel = null!;
    /// <summary>
    /// Captured from the hidden ProfileCard rendered in BuildRenderTree; it stays null until the
    /// first render completes.
    /// </summary>
    private PririDex.SharedComponents.ProfileCard.ProfileCard _profileCard = null!;
    /// <summary>
    /// Day shown by the scheduler. The scheduler's DateChanged writes back to it, and all-day
    /// entries and the work-hour band are computed from it.
    /// </summary>
    private DateTime StartDate { get; set; } = DateTime.Now.Date;
    /// <summary>
    /// Passed as the day view's StartTime. Only its time of day, midnight, matters, so the view
    /// starts at 00:00 whatever day is shown.
    /// </summary>
    private DateTime DayStart { get; set; } = new(2000, 1, 1, 0, 0, 0);

    /// <summary>
    /// Unique per component instance, so the key on the hidden profile card differs between several
    /// instances on one page.
    /// </summary>
    private readonly string _profileCardKey = Guid.NewGuid().ToString();
    /// <summary>
    /// Holds at most the one card returned by SetProfileCardAsync, because it is cleared before the
    /// card is added.
    /// </summary>
    private ObservableCollection<PririDex.Common.Objects.ProfileCard.ProfileCard> _profileCardCollection = new();

    private PririDex.SharedComponents.Controls.SmModalMessageWindow _baseWindow = null!;

    /// <summary>
    /// Captured at render time. The Rebind calls on it are null-conditional because it does not
    /// exist until the window content has rendered.
    /// </summary>
    private TelerikScheduler<AppointmentDto> SchedulerRef { get; set; } = null!;
    private SchedulerView CurrView { get; set; }

    /// <summary>
    /// Set by ShowDate from the first business-hours entry, anchored on the shown day. WorkHoursTo
    /// may fall on the next day for overnight hours, and both are null when no usable hours are
    /// given.
    /// </summary>
    private DateTime? WorkHoursFrom { get; set; }
    private DateTime? WorkHoursTo { get; set; }
    private DateTime? ControlValueDateTime { get; set; }
    /// <summary>
    /// This exact list instance is handed to the scheduler as Data. It is mutated in place, so
    /// every change is followed by a Rebind to make the scheduler read it again.
    /// </summary>
    private List<AppointmentDto> _appointments = new();
    private bool _mobileMode;
    
    /// <summary>
    /// When false, the button bar renders an empty container with no Ok or Abbrechen buttons.
    /// </summary>
    public bool AllowButtons { get; set; } = true;
    /// <summary>
    /// Only read to widen the Ok button to 250 pixels when it is positive; otherwise the button is
    /// 100 pixels wide.
    /// </summary>
    public int TimerCountDown { get; set; } = -1;

    /// <summary>
    /// Event callback that is invoked when a slot is double-clicked
    /// </summary>
    [Parameter]
    public EventCallback<AppointmentDto> OnSlotDoubleClick { get; set; }

    /// <summary>
    /// Event callback that requests opening a view with the specified parameters
    /// </summary>
    [Parameter]
    public EventCallback<AppointmentDto> RequestOpenView { get; set; }

    /// <summary>
    /// Class manager fetched lazily from StateProvider by the open and delete paths and then
    /// reused.
    /// </summary>
    private ClassManager _cm = null!;

    #endregion

    #region [Injected services]

    [Inject] private IAccountManagement StateProvider { get; set; } = null!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler
        MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = null!;
    #endregion
    
    #region [Build Render]
    /// <summary>
    /// Hand-written render tree: a style block, then a span holding the hidden profile card, the
    /// modal window with the scheduler and buttons, and a media query. Sequence numbers must stay
    /// constant per position for Blazor diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The last rule tints the work-hour cells, using the class set on the scheduler so it
        // still matches when the window renders outside this span.
        builder.AddMarkupContent(0,
            "<style>\r\n" +
            "    .message-box {\r\n" +
            "    display: flex;\r\n" +
            "    align-items: center;\r\n" +
            "    padding: 10px;\r\n" +
            "    margin: 5px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .icon-container {\r\n" +
            "    padding-right: 10px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .text-container {\r\n" +
            "    flex-grow: 1;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    /* Telerik only grays out non-work slots; work hours keep the plain surface\r\n" +
            "       color and vanish next to them — tint the work band so it always stands out.\r\n" +
            "       Scoped via the scheduler's own Class: the TelerikWindow hosting it renders\r\n" +
            "       detached at the root, outside the .SmSchichtplanerTag span. */\r\n" +
            "    .sm-schichtplanertag-scheduler .k-scheduler-cell.k-slot-cell:not(.k-nonwork-hour) {\r\n" +
            "    background-color: color-mix(in srgb, var(--kendo-color-primary, #1274AC) 12%, var(--kendo-color-surface, #fff));\r\n" +
            "    }\r\n" +
            "</style>\r\n\r\n\r\n");

        // Root span. Id comes from the base component, and the class name matches the scoping
        // mentioned in the style comment.
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "class", "SmSchichtplanerTag");

        // The profile card is rendered invisibly. It exists only so its component reference and
        // model can load user data and run scripts.
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "style", "display: none;");
        builder.OpenComponent<PririDex.SharedComponents.ProfileCard.ProfileCard>(6);
        builder.AddComponentParameter(7, "ProfileCardModel", _profileCardModel);
        // The key combines a fixed prefix with the per-instance GUID, so Blazor keeps the same
        // ProfileCard instance across renders.
        builder.SetKey("MainProfileCard" + _profileCardKey);
        // Stores the ProfileCard instance that EnsureProfileCardAsync later uses.
        builder.AddComponentReferenceCapture(8, value => _profileCard = (PririDex.SharedComponents.ProfileCard.ProfileCard)value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n    ");

        // Modal window that hosts the scheduler and button bar. Its reference, captured further
        // down, is what ShowDate and IsVisible toggle.
        builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalMessageWindow>(10);
        builder.AddComponentParameter(11, "WindowIcon", GetMessageIcon());
        // The window cannot be closed on its own. It closes through the Ok and Abbrechen handlers,
        // CreateEvent or the open command, all of which set IsVisible to false.
        builder.AddComponentParameter(12, "AllowCloseWindow", false);
        builder.AddComponentParameter(13, "WidthCss", "100%");
        builder.AddComponentParameter(14, "HeightCss", "calc(100% - 140px)");
        builder.AddComponentParameter(15, "FlipButtonBar", true);
        // Renders nothing until _baseWindow has been captured. On the very first render it is
        // null, so the scheduler appears only on a later render.
        builder.AddAttribute(16, "WindowContent", (RenderFragment)(contentBuilder =>
        {
            // Because of this check, SchedulerRef stays null until the content has rendered after
            // the window reference exists.
            if (_baseWindow != null)
            {
                contentBuilder.OpenElement(17, "div");
                contentBuilder.AddAttribute(18, "style", "height: 100%;");
                // Suppresses the browser context menu over the scheduler and keeps the event from
                // bubbling to outer handlers.
                contentBuilder.AddEventPreventDefaultAttribute(19, "oncontextmenu", true);
                contentBuilder.AddEventStopPropagationAttribute(20, "oncontextmenu", true);

                // Scheduler bound to _appointments, with the field names mapped to AppointmentDto
                // properties. Edit, create, delete and item-click are routed to the handlers in
                // this class.
                contentBuilder.OpenComponent<TelerikScheduler<AppointmentDto>>(21);
                contentBuilder.AddComponentParameter(22, "Class", "sm-schichtplanertag-scheduler");
                contentBuilder.AddComponentParameter(23, "Height", "calc(100% - 40px)");
                // Passes the list by reference. Later Clear, Add and Remove calls change what the
                // scheduler shows once Rebind runs.
                contentBuilder.AddComponentParameter(24, "Data", _appointments);
                contentBuilder.AddComponentParameter(25, "StartField", "Start");
                contentBuilder.AddComponentParameter(26, "EndField", "End");
                contentBuilder.AddComponentParameter(27, "DescriptionField", "Description");
                contentBuilder.AddComponentParameter(28, "OnEdit", EventCallback.Factory.Create<SchedulerEditEventArgs>(this, EditHandler));
                contentBuilder.AddComponentParameter(29, "OnUpdate", EventCallback.Factory.Create<SchedulerUpdateEventArgs>(this, UpdateAppointment));
                contentBuilder.AddComponentParameter(30, "AllowCreate", true);
                contentBuilder.AddComponentParameter(31, "AllowDelete", true);
                contentBuilder.AddComponentParameter(32, "AllowUpdate", true);
                contentBuilder.AddComponentParameter(33, "OnDelete", EventCallback.Factory.Create<SchedulerDeleteEventArgs>(this, OnDeleteItem));
                contentBuilder.AddComponentParameter(34, "OnItemClick", EventCallback.Factory.Create<SchedulerItemClickEventArgs>(this, OnItemClicked));
                contentBuilder.AddComponentParameter(35, "OnCreate", EventCallback.Factory.Create<SchedulerCreateEventArgs>(this, CreateEvent));
                contentBuilder.AddComponentParameter(36, "Date", StartDate);
                // Two-way binding: toolbar navigation updates StartDate, which in turn shifts the
                // work-hour band computed below.
                contentBuilder.AddComponentParameter(37, "DateChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime d) => StartDate = d));
                contentBuilder.AddComponentParameter(38, "View", CurrView);
                // Keeps CurrView in step with the views tool, though only a day view is declared.
                contentBuilder.AddComponentParameter(39, "ViewChanged", EventCallback.Factory.Create<SchedulerView>(this, (SchedulerView v) => CurrView = v));
                contentBuilder.AddComponentParameter(40, "ItemTemplate", (RenderFragment<object>)(context => itemBuilder =>
                {
                    var appointment = context as AppointmentDto;
                    // Colors come straight from the entry. When UpdatePlanData left them null, the
                    // CSS value becomes inherit.
                    string backgroundColorStyle = $"background-color: {appointment?.BackColor ?? "inherit"}; color: {appointment?.ForeColor ?? "inherit"}; height: 100%;";

                    itemBuilder.OpenElement(41, "div");
                    itemBuilder.AddAttribute(42, "style", backgroundColorStyle);
                    if (appointment != null)
                    {
                        // Each entry gets its own delete button, bound to that appointment through
                        // the closure. It goes through DeleteItemAsync, like the scheduler's own
                        // delete.
                        itemBuilder.OpenComponent<SchedulerEventDeleteButton>(43);
                        itemBuilder.AddComponentParameter(44, "OnDelete", EventCallback.Factory.Create(this, () => DeleteItemAsync(appointment)));
                        itemBuilder.CloseComponent();
                        itemBuilder.AddContent(45, appointment.Description);
                    }
                    itemBuilder.CloseElement();
                }));
                contentBuilder.AddComponentParameter(46, "SchedulerToolBar", (RenderFragment)(toolBarBuilder =>
                {
                    toolBarBuilder.OpenComponent<SchedulerToolBarViewsTool>(47);
                    toolBarBuilder.CloseComponent();
                    toolBarBuilder.AddMarkupContent(48, "\r\n                        ");
                    toolBarBuilder.OpenComponent<SchedulerToolBarNavigationTool>(49);
                    toolBarBuilder.CloseComponent();
                    toolBarBuilder.AddMarkupContent(50, "\r\n                        ");
                    toolBarBuilder.OpenComponent<SchedulerToolBarSpacerTool>(51);
                    toolBarBuilder.CloseComponent();
                    toolBarBuilder.AddMarkupContent(52, "\r\n                        ");
                    toolBarBuilder.OpenComponent<SchedulerToolBarCalendarTool>(53);
                    toolBarBuilder.CloseComponent();
                    toolBarBuilder.AddMarkupContent(54, "\r\n                        ");
                    toolBarBuilder.OpenComponent<SchedulerToolBarSpacerTool>(55);
                    toolBarBuilder.CloseComponent();
                }));
                // Only one view is declared, a day view, so the toolbar views tool has a single
                // choice.
                contentBuilder.AddComponentParameter(56, "SchedulerViews", (RenderFragment)(viewsBuilder =>
                {
                    viewsBuilder.OpenComponent<SchedulerDayView>(57);
                    // StartTime is DayStart, so the view starts at midnight.
                    viewsBuilder.AddComponentParameter(58, "StartTime", DayStart);
                    // Work start and end are recomputed on every render from the current
                    // StartDate, so navigating to a day outside the business hours collapses the
                    // band.
                    viewsBuilder.AddComponentParameter(59, "WorkDayStart", GetWorkDayStart(StartDate));
                    viewsBuilder.AddComponentParameter(60, "WorkDayEnd", GetWorkDayEnd(StartDate));
                    // The date header shows only the weekday name in the current culture.
                    viewsBuilder.AddAttribute(61, "DateHeaderTemplate", (RenderFragment<DateTime>)(date => headerBuilder =>
                    {
                        headerBuilder.AddContent(62, date.ToString("dddd"));
                    }));
                    viewsBuilder.CloseComponent();
                }));
                contentBuilder.AddComponentReferenceCapture(63, value => SchedulerRef = (TelerikScheduler<AppointmentDto>)value);
                contentBuilder.CloseComponent();

                contentBuilder.CloseElement();
            }
        }));
        // Button bar, empty until the window reference exists. AllowButtons also hides both
        // buttons.
        builder.AddAttribute(64, "ButtonBar", (RenderFragment)(buttonBuilder =>
        {
            if (_baseWindow != null)
            {
                buttonBuilder.OpenElement(65, "div");
                buttonBuilder.AddAttribute(66, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
                // The Enabled parameters below repeat AllowButtons, so whenever the buttons render
                // they are enabled.
                if (AllowButtons)
                {
                    buttonBuilder.OpenElement(67, "div");
                    buttonBuilder.AddAttribute(68, "style", "margin-right: 10px; margin-left: 10px;");
                    buttonBuilder.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(69);
                    buttonBuilder.AddComponentParameter(70, "Caption", " Ok");
                    // 250 pixels while TimerCountDown is positive, otherwise 100.
                    buttonBuilder.AddComponentParameter(71, "Width", TimerCountDown > 0 ? 250 : 100);
                    buttonBuilder.AddComponentParameter(72, "Height", 32);
                    buttonBuilder.AddComponentParameter(73, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Center);
                    buttonBuilder.AddComponentParameter(74, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                    buttonBuilder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
                    buttonBuilder.AddComponentParameter(76, "Enabled", AllowButtons);
                    buttonBuilder.CloseComponent();
                    buttonBuilder.CloseElement();
                    buttonBuilder.AddMarkupContent(77, "\r\n                        ");

                    buttonBuilder.OpenElement(78, "div");
                    buttonBuilder.AddAttribute(79, "style", "margin-left: 10px;");
                    buttonBuilder.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(80);
                    buttonBuilder.AddComponentParameter(81, "Caption", " Abbrechen");
                    buttonBuilder.AddComponentParameter(82, "Width", 100);
                    buttonBuilder.AddComponentParameter(83, "Height", 32);
                    buttonBuilder.AddComponentParameter(84, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Center);
                    buttonBuilder.AddComponentParameter(85, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                    buttonBuilder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                    buttonBuilder.AddComponentParameter(87, "Enabled", AllowButtons);
                    buttonBuilder.CloseComponent();
                    buttonBuilder.CloseElement();
                }
                buttonBuilder.CloseElement();
            }
        }));
        // Captures the window. This does not re-render by itself, so the content and buttons above
        // appear on the next render, for example the one ShowDate triggers.
        builder.AddComponentReferenceCapture(88, value => _baseWindow = (PririDex.SharedComponents.Controls.SmModalMessageWindow)value);
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\r\n    ");

        // Reports whether the viewport is at most 640.98 pixels wide. The result goes to
        // MobileMode, whose setter re-renders.
        builder.OpenComponent<TelerikMediaQuery>(90);
        builder.AddComponentParameter(91, "Media", "(max-width: 640.98px)");
        // The parameter holds whether the query matches, not whether it changed.
        builder.AddComponentParameter(92, "OnChange", EventCallback.Factory.Create<bool>(this, (bool changed) => MobileMode = changed));
        builder.CloseComponent();

        builder.CloseElement();
    }
    #endregion
    
    #region [Lifecycle]
    protected override async Task OnInitializedSafeAsync()
    {
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        _ = disposing;
    }

    #endregion

    #region [Controls]

    /// <summary>
    /// Start of the highlighted work band for the given day. Example: hours 08:00 to 16:30 on day D
    /// give 08:00 for D. Overnight hours 22:00 to 06:00 give 22:00 for D and midnight for D plus
    /// one.
    /// </summary>
    private DateTime GetWorkDayStart(DateTime context)
    {
        // Default is midnight of the context day, used when no hours are set or the day matches
        // neither bound.
        DateTime start = new(context.Year, context.Month, context.Day, 0, 0, 0);
        if (WorkHoursFrom.HasValue)
        {
            // Only the day the hours start on gets the start time; WorkHoursFrom is always
            // anchored on the day ShowDate received.
            if (context.Date == WorkHoursFrom.Value.Date)
            {
                start = new(context.Year, context.Month, context.Day, WorkHoursFrom.Value.Hour, WorkHoursFrom.Value.Minute, 0);
            } 
            else if (WorkHoursTo.HasValue)
            {
                // For the day an overnight shift ends on, the band starts at midnight. That equals
                // the default but is kept as its own case.
                if (context.Date == WorkHoursTo.Value.Date)
                {
                    start = new(context.Year, context.Month, context.Day, 0, 0, 0);
                }
            }
        }

        return start;
    }

    /// <summary>
    /// End of the work band for the given day, matched against the end bound first. Example: 08:00
    /// to 16:30 on D gives 16:30. With 22:00 to 06:00, D gives 23:59:59 because WorkHoursTo lies on
    /// D plus one, and D plus one gives 06:00.
    /// </summary>
    private DateTime GetWorkDayEnd(DateTime context)
    {
        // Checked before the start bound, so a same-day shift ends at its real end time rather
        // than 23:59:59.
        if (WorkHoursTo.HasValue)
        {
            if (context.Date == WorkHoursTo.Value.Date)
            {
                return new(context.Year, context.Month, context.Day, WorkHoursTo.Value.Hour, WorkHoursTo.Value.Minute, 0); 
            }    
        }

        // Reached for the first day of an overnight shift, where the band runs to the end of the
        // day.
        if (WorkHoursFrom.HasValue)
        {
            if (context.Date == WorkHoursFrom.Value.Date)
            {
                return new(context.Year, context.Month, context.Day, 23, 59, 59);
            }
        }
        
        // Any other day, or no hours set, ends one second after midnight; paired with a midnight
        // start, the band is practically empty.
        return new(context.Year, context.Month, context.Day, 0, 0, 1);
    }
    #endregion

    /// <summary>
    /// Attaches the active user to unexpected Blazor component exceptions.
    /// </summary>
    protected override Task HandleLifecycleExceptionAsync(Exception ex)
    {
        // Records the exception with the user id from the last ShowDate call, -1 if none, and then
        // logs component name and message.
        SchichtplanerTelemetry.Capture(ex, "tag.lifecycle", _userId);
        SchichtplanerTelemetry.LogError(
            "schichtplaner.lifecycle_error",
            log =>
            {
                log.SetAttribute("component", nameof(SmSchichtplanerTag));
                log.SetAttribute("error", ex.Message);
            });

        return Task.CompletedTask;
    }

    #region [Event Calls]

    /// <summary>
    /// Scheduler OnEdit handler. The built-in edit form is always cancelled, and only new-slot
    /// requests do any work.
    /// </summary>
    private async Task EditHandler(SchedulerEditEventArgs args)
    {
        // Setting this stops Telerik from opening its own editor, for existing and new items
        // alike.
        args.IsCancelled = true;

        // Editing an existing item does nothing here; clicks on existing items go through
        // OnItemClicked instead.
        if (args is { IsNew: true })
        {
            var slotData = args.Item;
            if (slotData is AppointmentDto slot)
            {
                Console.WriteLine($"Slot double-clicked: {slot.Start:yyyy-MM-dd HH:mm} - {slot.End:yyyy-MM-dd HH:mm}, AllDay: {slot.IsAllDay}");
                // The slot is stamped with the current user before it is handed to the host
                // through OnSlotDoubleClick.
                slot.UserId = _userId;
                SchichtplanerTelemetry.Breadcrumb(
                    $"Slot create requested: user={_userId}, start={slot.Start:yyyy-MM-dd HH:mm}, end={slot.End:yyyy-MM-dd HH:mm}",
                    "schichtplaner.tag");

                // The boolean result is not checked. If the profile card model is not loaded, only
                // a telemetry guard fires, and the host is still notified below.
                await ExecuteAddAzeWebScriptAsync(_userId, slot.Start, slot.End);

                // The window stays open on this path, since IsVisible is not changed here.
                await SendResultToServer(DialogResult.OK);
                await InvokeAsync(StateHasChanged);
                await OnSlotDoubleClick.InvokeAsync(slot);
            }
        }
    }
    
    /// <summary>
    /// Runs a server script through the profile card's data model with the user id and the span as
    /// minute-precision text. Returns false without doing anything while the model or its data
    /// model is missing.
    /// </summary>
    private async Task<bool> ExecuteAddAzeWebScriptAsync(int userId, DateTime von, DateTime bis)
    {
        // The model is set only by EnsureProfileCardAsync, so this fails until ShowDate or
        // CreateDeviationAsync has run once.
        if (_profileCardModel == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.add_aze_script", "profile_card_model_null");
            return false;
        }

        if (_profileCardModel.ObjDataModel == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.add_aze_script", "obj_data_model_null");
            return false;
        }

        // CN_VON and CN_BIS are formatted as year-month-day hour:minute, so seconds are dropped;
        // for example 06:00:30 is sent as 06:00.
        var input = new ExecuteScriptArgs
        {
            Command = "Schichtplaner.ixvonix [AddAzeWeb]",
            Vars = new Dictionary<string, object>
            {
                { "CN_USER_ID", userId },
                { "CN_VON", von.ToString("yyyy-MM-dd HH:mm") },
                { "CN_BIS", bis.ToString("yyyy-MM-dd HH:mm") }
            }
        };

        // Uses the profile card's callback id, which ties the script result to that card.
        await _profileCardModel.ObjDataModel.ExecuteScript(input, _profileCardModel.CallBackId);

        return true;
    }

    /// <summary>
    /// Public entry for adding an entry from outside the scheduler, for example from a context
    /// menu. It loads the profile card for the user first, so it also works before ShowDate.
    /// </summary>
    public async Task<bool> CreateDeviationAsync(int userId, DateTime von, DateTime bis)
    {
        SchichtplanerTelemetry.Breadcrumb(
            $"Create deviation (context menu): user={userId}, von={von:yyyy-MM-dd HH:mm}, bis={bis:yyyy-MM-dd HH:mm}",
            "schichtplaner.tag");

        // Makes sure _profileCardModel exists and shows the given user, so the script below does
        // not fail its guards.
        await EnsureProfileCardAsync(userId);
        return await ExecuteAddAzeWebScriptAsync(userId, von, bis);
    }

    private async Task UpdateAppointment(SchedulerUpdateEventArgs args)
    {
        
    }

    private async Task OnDeleteItem(SchedulerDeleteEventArgs obj)
    {
       await DeleteItemAsync(obj.Item as AppointmentDto);
    }

    /// <summary>
    /// Shared by the scheduler's delete event and the per-item delete button. Any exception from
    /// the delete flow, including HTTP or JSON failures, is sent to telemetry and not rethrown.
    /// </summary>
    private async Task DeleteItemAsync(AppointmentDto? item)
    {
        try
        {
            await DeleteAppointment(item);
        }
     
        catch (Exception ex)
        {
            // The appointment stays in the list when an exception occurs, because removal happens
            // only after a successful delete.
            SchichtplanerTelemetry.Capture(ex, "tag.delete_appointment", _userId);
        }
    }

    /// <summary>
    /// A single click on an entry starts the open flow, which asks for confirmation first.
    /// </summary>
    private async Task OnItemClicked(SchedulerItemClickEventArgs obj)
    {
        await OpenAppointment(obj.Item as AppointmentDto);
    }

    /// <summary>
    /// Rebuilds _appointments from the given entries and asks the scheduler to re-read them. A null
    /// or empty list leaves the scheduler empty, and without a window nothing is touched except
    /// telemetry.
    /// </summary>
    public async Task UpdatePlanData(List<SchichtplanAbweichung> abw)
    {
        int missingTimeCount = 0;
        int allDayCount = 0;
        int missingColorCount = 0;

        // Clearing and filling happen only once the window reference exists, so calling this
        // before the first render keeps the old list and only trips a guard.
        if (_baseWindow != null)
        {
            // The list is cleared before the loop, so duplicate calls never stack entries.
            _appointments.Clear();

            if (abw != null && abw.Count > 0)
            {
               foreach(var item in abw)
               {
                    var appointment = new AppointmentDto
                    {
                        Description = item.Bezeichnung ?? ""
                    };

                    // Begin, End, Von and Bis must all be present. Otherwise the appointment keeps
                    // its default Start and End and is only counted as missing time.
                    if (item is { Begin: not null, End: not null } && item.Von.HasValue && item.Bis.HasValue)
                    {
                        // Date from Begin plus time of day from Von. Example: Begin on day D with
                        // Von 07:45 gives D at 07:45; seconds in Von are dropped.
                        appointment.Start = new DateTime(item.Begin.Value.Date.Year, item.Begin.Value.Date.Month, item.Begin.Value.Date.Day)
                                            .AddHours(item.Von.Value.Hour)
                                            .AddMinutes(item.Von.Value.Minute);

                        // Same for the end: date from End, time from Bis, so entries spanning
                        // midnight keep their separate end date.
                        appointment.End = new DateTime(item.End.Value.Date.Year, item.End.Value.Date.Month, item.End.Value.Date.Day)
                                            .AddHours(item.Bis.Value.Hour)
                                            .AddMinutes(item.Bis.Value.Minute);

                        // An all-day entry is stretched over the currently shown StartDate, from
                        // 00:00:00 to 23:59:59, regardless of its own Begin and End dates. It is
                        // only reached when all four time values were present.
                        if (item.Ganztags == true)
                        {
                            allDayCount++;
                            appointment.Start = StartDate.Date;
                            appointment.End = StartDate.Date.AddDays(1).AddSeconds(-1);
                        }
                    }
                    else
                    {
                        missingTimeCount++;
                    }

                    // Colors are copied only in pairs. If either is missing, both stay unset and
                    // the item template falls back to inherit.
                    if (item is { ForeColor: not null, BackColor: not null })
                    {
                        appointment.ForeColor = item.ForeColor;
                        appointment.BackColor = item.BackColor;
                    }
                    else
                    {
                        missingColorCount++;
                    }

                    appointment.UserId = _userId;
                    // The source entry is kept on the appointment; open and delete later read it
                    // back as SchichtplanAbweichung.
                    appointment.Data = item;

                    _appointments.Add(appointment);
               }
            }

            // Needed because the bound list was changed in place. Null-conditional, since the
            // scheduler may not have rendered yet.
            SchedulerRef?.Rebind();
        }
        else
        {
            SchichtplanerTelemetry.GuardTripped("tag.update_plan_data", "base_window_null");
        }

        // Counts are logged even when the window was missing, in which case appointment_count
        // reflects the old list.
        SchichtplanerTelemetry.LogInfo(
            "schichtplaner.tag.plan_updated",
            log =>
            {
                log.SetAttribute("abw_null", abw == null);
                log.SetAttribute("abw_count", abw?.Count ?? 0);
                log.SetAttribute("appointment_count", _appointments.Count);
                log.SetAttribute("missing_time_count", missingTimeCount);
                log.SetAttribute("all_day_count", allDayCount);
                log.SetAttribute("missing_color_count", missingColorCount);
                log.SetAttribute("user_id", _userId);
                log.SetAttribute("start_date", StartDate.ToString("yyyy-MM-dd"));
            });

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Main entry point: sets user and work hours, loads the entries for startDate, opens the
    /// window and loads the user's profile card. Always returns an empty string; sender is not
    /// used.
    /// </summary>
    public async Task<string> ShowDate(string sender, List<SchichtplanAbweichung> abw, int userId, DateTime startDate, List<SchichtplanAbweichung> businessHours )
    {
        var perf = SchichtplanerTelemetry.StartOperation(
            "schichtplaner.tag.show",
            "ui.action",
            $"user {userId} {startDate:yyyy-MM-dd}");

        SchichtplanerTelemetry.Breadcrumb(
            $"ShowDate: user={userId}, date={startDate:yyyy-MM-dd}, abw_count={abw?.Count.ToString() ?? "null"}",
            "schichtplaner.tag");

        // Set first so UpdatePlanData stamps the new user on every appointment.
        _userId = userId;

        // Only the first business-hours entry is used; a null or empty list clears the work hours.
        var businessHour = businessHours?.Count > 0 ? businessHours[0] : null;
        if (businessHour is { Von: not null, Bis: not null })
        {
            // Both bounds take their time of day from the entry and their date from startDate.
            // Example: Von 22:00 and Bis 06:00 first give 22:00 and 06:00 on the same day.
            WorkHoursFrom = new(startDate.Year, startDate.Month, startDate.Day, businessHour.Von.Value.Hour, businessHour.Von.Value.Minute, 0);
            WorkHoursTo = new(startDate.Year, startDate.Month, startDate.Day, businessHour.Bis.Value.Hour, businessHour.Bis.Value.Minute, 0);

            // If the end is earlier than the start, the hours cross midnight, so the end moves to
            // the next day: 06:00 becomes 06:00 on day plus one. Equal times are not moved.
            if (WorkHoursTo < WorkHoursFrom)
            {
                WorkHoursTo = WorkHoursTo.Value.AddDays(1);
            }
        }
        else
        {
            WorkHoursFrom = null;
            WorkHoursTo = null;
        }

        // Without a captured window nothing is loaded or shown, so ShowDate only works once the
        // component has rendered once.
        if (_baseWindow != null)
        {
            _appointments.Clear();
            // StartDate must be set before UpdatePlanData, because all-day entries are placed on
            // StartDate.
            StartDate = startDate;
            // UpdatePlanData clears the list again itself; the Clear above does not change the
            // result.
            await UpdatePlanData(abw);

            _baseWindow.IsVisible = true;
        }
        else
        {
            SchichtplanerTelemetry.GuardTripped("tag.show_date", "base_window_null");
        }

        // Renders with the new StartDate and work hours before the profile card loads.
        await InvokeAsync(StateHasChanged);

        // Its result is not checked. If the card cannot be loaded, the window still shows the day,
        // but adding entries through the scheduler fails its guard.
        await EnsureProfileCardAsync(userId);
        
        SchichtplanerTelemetry.LogInfo(
            "schichtplaner.tag.shown",
            log =>
            {
                log.SetAttribute("user_id", userId);
                log.SetAttribute("start_date", startDate.ToString("yyyy-MM-dd"));
                log.SetAttribute("abw_null", abw == null);
                log.SetAttribute("abw_count", abw?.Count ?? 0);
                log.SetAttribute("appointment_count", _appointments.Count);
                log.SetAttribute("business_hours_count", businessHours?.Count ?? 0);
                log.SetAttribute("work_hours_set", WorkHoursFrom.HasValue);
            });

        SchichtplanerTelemetry.Finish(perf);

        // The caller always receives an empty string.
        return string.Empty;
    }

    /// <summary>
    /// Loads the profile card model on first use from the class named Users, then on each call
    /// displays the given user's data in it. Returns whether a model exists afterwards.
    /// </summary>
    private async Task<bool> EnsureProfileCardAsync(int userId)
    {
        // Only logs; the checks below still run and simply skip their work while the card is null.
        if (_profileCard == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.ensure_profile_card", "profile_card_null");
        }

        // Runs only while the model is unset, so the class lookup and SetProfileCardAsync happen
        // once per component instance.
        if (_profileCard != null && _profileCardModel == null &&  StateProvider != null)
        {
            ClassManager cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                // Looked up by class name; a missing class leaves the model null and trips a
                // guard.
                Class cl = await cm.GetClassByClassNameAsync("Users");

                if (cl != null)
                {

                    // Binds the hidden card to the class id; the returned card object is stored in
                    // _profileCardCollection.
                    PririDex.Common.Objects.ProfileCard.ProfileCard pc = await _profileCard.SetProfileCardAsync(cl.Id);
                    if (_profileCardCollection.Any())
                    {
                        _profileCardCollection.Clear();
                    }
                
                    if (pc != null)
                    {
                        _profileCardCollection.Add(pc);
                    }

                    // The model is taken from the card component after SetProfileCardAsync, not
                    // from the returned pc.
                    _profileCardModel = _profileCard.ProfileCardModel;
                
                    await InvokeAsync(StateHasChanged);
                }
                else
                {
                    SchichtplanerTelemetry.GuardTripped("tag.ensure_profile_card", "class_users_null");
                }
            }
            else
            {
                SchichtplanerTelemetry.GuardTripped("tag.ensure_profile_card", "class_manager_null");
            }
        }

        // Runs on every call once the model exists, switching the card to the given user even when
        // it was already loaded for someone else.
        if (_profileCard != null && _profileCardModel != null && StateProvider != null)
        {
            // The user id is used as the object id within the card's class; the two int.MinValue
            // arguments are passed as they are.
            await _profileCardModel.DisplayObjectDataAsync(_profileCardModel.ClassId, userId, int.MinValue, int.MinValue);
        }

        // True when the model has been loaded, now or on an earlier call.
        return _profileCardModel != null;
    }

    /// <summary>
    /// First step of opening an entry: checks the state provider, item and its data, then shows
    /// question message 412 with Yes and No. The answer goes on to the second overload.
    /// </summary>
    private async Task OpenAppointment(AppointmentDto? item)
    {
        var sip = StateProvider;

        if (sip == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "state_provider_null");
            return;
        }

        if (item == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "item_null");
            return;
        }

        if (item.Data == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "item_data_null");
            return;
        }

        // Works only when the message box handler is an SmMessageBox; otherwise nothing is shown
        // and the flow ends silently.
        var msgBox = sip.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
        if (msgBox != null)
        {
            // The callback carries the same item into the second step along with the dialog
            // result.
            await msgBox.ShowMessageBoxAsync(412, MessageType.Question, MessageBoxButtons.YesNo, null,
                async result => await OpenAppointment(result, item));
        }
    }

    /// <summary>
    /// Runs after the question. On Yes it asks the server for the object id of the entry and, if
    /// found, runs an AddObject command that opens that object for editing with the profile card's
    /// current object as sender.
    /// </summary>
    private async Task OpenAppointment(DialogResult arg, AppointmentDto? item)
    {
        // Any answer other than Yes ends the flow with no request.
        if (arg != DialogResult.Yes)
        {
            return;
        }

        var sip = StateProvider;

        // Reuses the class manager cached by an earlier open or delete.
        if (_cm == null)
        {
            _cm = sip.GetClassManager();
        }

        if (_cm == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "class_manager_null");
            return;
        }

        // The target class is looked up by name on every call; its id and name go into the
        // request.
        Class? cl = await _cm.GetClassByClassNameAsync("Arbeitszeitabweichung");
        if (cl == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "class_arbeitszeitabweichung_null");
            return;
        }

        if (item == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "item_null");
            return;
        }

        // The entry must have been built by UpdatePlanData, whose Data holds the
        // SchichtplanAbweichung.
        if (item.Data is not SchichtplanAbweichung abw)
        {
            SchichtplanerTelemetry.GuardTripped("tag.open_appointment", "abw_cast_failed");
            return;
        }

        List<SeltavanObjectValue> vals = new();
        List<SeltavanObjectValue> keys = new();

        // The key and the value are the same CN_AZPID field holding AzAbwId. Here ClassId comes
        // from the appointment, while the delete path sends 0.
        keys.Add(new SeltavanObjectValue
        {
            Value = abw.AzAbwId,
            ClassName = cl.Name,
            ClassId = item.ClassId,
            FieldName = "CN_AZPID",
        });
        vals.Add(new SeltavanObjectValue
        {
            Value = abw.AzAbwId,
            ClassName = cl.Name,
            ClassId = item.ClassId,
            FieldName = "CN_AZPID",
        });
        // Request in UPDATE mode, carrying the session token from the state provider.
        HandleObject ho = new()
        {
            ClassId = cl.Id,
            ClassName = cl.Name,
            Keys = keys,
            Values = vals,
            Mode = "UPDATE",
            Token = sip.GetTokenId()
        };

        // Endpoint is the HTTP client's base address with HandleObject/ appended, so the base
        // address needs its trailing slash.
        string? uriString = sip.GetHttpClient().BaseAddress?.ToString() + "HandleObject/";
            
        // Camel-case property names are used for the request body, while the response is read with
        // the defaults of ReadFromJsonAsync.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        var jsonContent = new StringContent(
            JsonSerializer.Serialize(ho, jsonOptions),
            Encoding.UTF8,
            "application/json");

        SchichtplanerTelemetry.Breadcrumb(
            $"POST HandleObject (open): az_abw_id={abw.AzAbwId}",
            "schichtplaner.tag");

        // The status code is only logged. A failing status still goes on to read the body as
        // HandleObject.
        var response = await sip.GetHttpClient().PostAsync(uriString, jsonContent);

        SchichtplanerTelemetry.Breadcrumb(
            $"HandleObject response (open): status={(int)response.StatusCode}",
            "schichtplaner.tag");

        // Key values arrive untyped from System.Text.Json and so come back as JsonElement; the
        // loop below looks for the OBJECT_ID key in them.
        HandleObject? manNr = await response.Content.ReadFromJsonAsync<HandleObject>();
        if (manNr != null)
        {
            // Only the first OBJECT_ID whose value parses as an int and resolves to an object
            // leads anywhere; the branch either breaks out or returns.
            var k = manNr.Keys.ToList();
            foreach (var key in k)
            {
                if (key.FieldName == "OBJECT_ID")
                {
                    // An OBJECT_ID that is not a JSON integer is skipped and the loop moves on to
                    // later keys.
                    if (key.Value is JsonElement jsonElement && jsonElement.TryGetInt32(out int objectId))
                    {
                        // The id must match an object known to the object manager; otherwise the
                        // loop ends and nothing opens.
                        var dbObject = sip.GetObjectManager()?.GetBasicObject(cl.Id, objectId);
                        if (dbObject == null)
                        {
                            break;
                        }
                        else
                        {

                            BasicObject? obj = null;
                            // The sender for the command is the profile card's current object, so
                            // this needs a card loaded by ShowDate or CreateDeviationAsync.
                            if (_profileCardModel != null && _profileCardModel.ObjDataModel != null)
                            {
                                obj = _profileCardModel.ObjDataModel.GetBasicObject();
                            }

                            // Without a current object on the card, the flow stops silently.
                            if (obj == null)
                            {
                                break;
                            }

                            // Apart from the name and current object, every option is off or
                            // empty. ObjectToEdit is the class id and object id joined by a comma,
                            // for example class 57 and object 1203 give 57,1203.
                            var args = new Common.Generic.AddObject()
                            {
                                Name = "AddObject",
                                CurrentObject = obj.GetKey(),
                                Read = string.Empty,
                                Write = string.Empty,
                                ReadNewObj = string.Empty,
                                WriteCurObj = string.Empty,
                                ShowNewObjInView = false,
                                GetLoglinks = false,
                                GetHlinks = false,
                                LinkClsName = string.Empty,
                                CopyLinks = false,
                                Foto = false,
                                DarkMode = false,
                                HLink = false,
                                CurObjAsParent = false,
                                LogLink = false,
                                ObjectToEdit = cl.Id.ToString() + "," + objectId.ToString()
                            };

                            // The project's TypeConverter is added so the args serialize in the
                            // shape the command expects.
                            var jsonOpt = new JsonSerializerOptions
                            {
                                WriteIndented = true,
                                Converters = { new Common.Objects.Seltavan.TypeConverter() }
                            };

                            // The command receives the sender object and the serialized args as
                            // Generic.
                            var dataArgs = new ExecuteScriptArgs()
                            {
                                Sender = obj,
                                Generic = JsonSerializer.Serialize(args, jsonOpt),
                            };

                            // The window is hidden before the command runs.
                            IsVisible = false;
                            await StateProvider.ExecuteCommandAsync(obj, dataArgs);
                            await SendResultToServer(DialogResult.OK);
                            await InvokeAsync(StateHasChanged);
                            // Returns after handling the first matching key, so later OBJECT_ID
                            // entries are ignored.
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes the entry behind an appointment through DeleteAbweichungAsync. Only on success does
    /// it remove the appointment from the scheduler and report a copy to the host. The last two
    /// parameters are not read.
    /// </summary>
    private async Task DeleteAppointment(AppointmentDto? item, bool waitForUpdate = false, string deleteFields = "")
    {
        if (item == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_appointment", "item_null");
            return;
        }

        if (item.Data == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_appointment", "item_data_null");
            return;
        }

        // Only appointments built by UpdatePlanData carry a SchichtplanAbweichung; others trip a
        // guard and are kept.
        if (item.Data is not SchichtplanAbweichung abw)
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_appointment", "abw_cast_failed");
            return;
        }

        // A refused, failed or unresolved delete leaves the appointment in place.
        if (!await DeleteAbweichungAsync(abw))
        {
            return;
        }

        // Removes the entry from the bound list and re-reads it; SchedulerRef is null-conditional
        // for the case that the scheduler has not rendered.
        _appointments.Remove(item);
        SchedulerRef?.Rebind();

        // The copy keeps times, description, all-day flag, user and data, but not the colors or
        // class id.
        var savedAppointment = new AppointmentDto
        {
            Start = item.Start,
            End = item.End,
            Description = item.Description,
            IsAllDay = item.IsAllDay,
            UserId = item.UserId,
            Data = item.Data,
        };

        // The host is notified through the same callback used for new slots.
        await OnSlotDoubleClick.InvokeAsync(savedAppointment);
    }

    /// <summary>
    /// Resolves the entry's server object id with a HandleObject UPDATE request and then deletes
    /// that object. Returns true only when the delete reports success.
    /// </summary>
    public async Task<bool> DeleteAbweichungAsync(SchichtplanAbweichung abw)
    {
        var sip = StateProvider;
        if (sip == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_abweichung", "state_provider_null");
            return false;
        }

        // Without an AzAbwId there is nothing to look up, so no request is sent.
        if (string.IsNullOrEmpty(abw.AzAbwId))
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_abweichung", "az_abw_id_empty");
            return false;
        }

        // Same lazy class-manager cache as the open path.
        if (_cm == null)
        {
            _cm = sip.GetClassManager();
        }

        if (_cm == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_abweichung", "class_manager_null");
            return false;
        }

        Class? cl = await _cm.GetClassByClassNameAsync("Arbeitszeitabweichung");
        if (cl == null)
        {
            SchichtplanerTelemetry.GuardTripped("tag.delete_abweichung", "class_arbeitszeitabweichung_null");
            return false;
        }

        List<SeltavanObjectValue> vals = new();
        List<SeltavanObjectValue> keys = new();

        // Key and value both carry AzAbwId as CN_AZPID with ClassId 0.
        keys.Add(new SeltavanObjectValue
        {
            Value = abw.AzAbwId,
            ClassName = cl.Name,
            ClassId = 0,
            FieldName = "CN_AZPID"
        });
        vals.Add(new SeltavanObjectValue
        {
            Value = abw.AzAbwId,
            ClassName = cl.Name,
            ClassId = 0,
            FieldName = "CN_AZPID"
        });

        // Same request shape as the open path: UPDATE mode, class id and name, session token.
        HandleObject ho = new()
        {
            ClassId = cl.Id,
            ClassName = cl.Name,
            Keys = keys,
            Values = vals,
            Mode = "UPDATE",
            Token = sip.GetTokenId()
        };

        var uriString = sip.GetHttpClient().BaseAddress?.ToString() + "HandleObject/";

        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        var jsonContent = new StringContent(
            JsonSerializer.Serialize(ho, jsonOptions),
            Encoding.UTF8,
            "application/json");

        SchichtplanerTelemetry.Breadcrumb(
            $"POST HandleObject (delete): az_abw_id={abw.AzAbwId}",
            "schichtplaner.tag");

        // As in the open path, the status is logged but not checked before reading the body.
        var response = await sip.GetHttpClient().PostAsync(uriString, jsonContent);

        SchichtplanerTelemetry.Breadcrumb(
            $"HandleObject response (delete): status={(int)response.StatusCode}",
            "schichtplaner.tag");

        // An empty body that reads as null counts as not deleted.
        HandleObject? manNr = await response.Content.ReadFromJsonAsync<HandleObject>();
        if (manNr == null)
        {
            return false;
        }

        // The first OBJECT_ID that parses as an int decides the result; keys that do not match are
        // skipped.
        foreach (var key in manNr.Keys.ToList())
        {
            if (key.FieldName != "OBJECT_ID")
            {
                continue;
            }

            // Values that are not JSON integers are skipped rather than failing the whole delete.
            if (key.Value is not JsonElement objectIdElement
                || !objectIdElement.TryGetInt32(out var objectId))
            {
                continue;
            }

            // A missing object only trips a guard. The null check below then passes no delete
            // function, which makes the result false.
            var basicObject = sip.GetObjectManager()?.GetBasicObject(cl.Id, objectId);
            if (basicObject == null)
            {
                SchichtplanerTelemetry.GuardTripped("tag.delete_abweichung", "basic_object_null");
            }

            // The delete runs through ConfirmDeleteAsync, which also shows the server's message
            // when the delete fails.
            var confirmed = await ConfirmDeleteAsync(
                basicObject == null
                    ? null
                    : () => basicObject.DeleteObjectWithResult(),
                message => ShowDeleteMessageAsync(sip, message));

            SchichtplanerTelemetry.Breadcrumb(
                $"Bridge delete (deviation): object_id={objectId}, confirmed={confirmed}",
                "schichtplaner.tag");

            // Returns on the first usable OBJECT_ID even when the delete failed, so later ids are
            // not tried.
            return confirmed;
        }

        // Reached when the response has no OBJECT_ID key with an integer value.
        return false;
    }

    /// <summary>
    /// Runs an optional delete and maps its result to a bool. Null delete gives false. Success
    /// gives true. Failure gives false and shows the message first when it is not blank.
    /// </summary>
    internal static async Task<bool> ConfirmDeleteAsync(
        Func<Task<DeleteObjectResult>>? delete,
        Func<string, Task> showMessage)
    {
        // A missing delete function counts as a failed delete with no message.
        if (delete == null)
        {
            return false;
        }

        // Exceptions from the delete are not caught here; they reach the caller, where
        // DeleteItemAsync sends them to telemetry.
        var result = await delete();
        if (result.Success)
        {
            return true;
        }

        // Blank or whitespace-only messages are not shown; the result is still false.
        if (!string.IsNullOrWhiteSpace(result.DeleteMessage))
        {
            await showMessage(result.DeleteMessage);
        }

        return false;
    }

    /// <summary>
    /// Shows a delete message as an information box with an Ok button, when the handler is an
    /// SmMessageBox.
    /// </summary>
    private static async Task ShowDeleteMessageAsync(IAccountManagement sip, string message)
    {
        // With any other handler type the message is dropped without notice.
        if (sip.GetMessageBoxHandler() is PririDex.SharedComponents.Controls.SmMessageBox msgBox)
        {
            await msgBox.ShowMessageBoxAsync(
                message,
                MessageType.Information,
                MessageBoxButtons.Ok,
                null,
                null,
                null);
        }
    }
    
    #endregion

    #region [Wrapper Methods]

    /// <summary>
    /// Set from the media query. Each change triggers a re-render.
    /// </summary>
    private bool MobileMode
    {
        get => _mobileMode;
        set
        {
            _mobileMode = value;
            // Called directly, not through InvokeAsync, because the setter runs from the media
            // query's event callback.
            StateHasChanged();
        }
    }
    
    
    
    private string GetMessageIcon()
    {
        return "information.ico";
    }

    /// <summary>
    /// Property for base version
    /// </summary>
    private bool IsVisible
    {
        // Reads and writes go through the modal window: reading gives false and writing does
        // nothing while the window is not captured.
        get => _baseWindow?.IsVisible ?? false;
        set
        {
            if (_baseWindow != null)
            {
                _baseWindow.IsVisible = value;
            }
        }
    }
    
    private async Task SendResultToServer(DialogResult dlgResult)
    {
    }

    /// <summary>
    /// Ok hides the window and sends an OK result; Abbrechen below does the same with Cancel.
    /// </summary>
    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        // Hides the window first, so the result is sent after it is closed.
        IsVisible = false;
        await SendResultToServer(DialogResult.OK);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same sequence as the Ok handler, but with a Cancel result.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        IsVisible = false;
        await SendResultToServer(DialogResult.Cancel);
        await InvokeAsync(StateHasChanged);
    }
    
    #endregion
    
    #region [CreateEvent]
    /// <summary>
    /// Scheduler OnCreate handler: hides the window and passes the new slot to the host. Unlike the
    /// new-slot path in EditHandler, it runs no script and does not stamp the user id.
    /// </summary>
    private async Task CreateEvent(SchedulerCreateEventArgs obj)
    {
        var slotData = obj.Item;
        if (slotData is AppointmentDto appointment)
        {
            Console.WriteLine($"Slot double-clicked: {appointment.Start:yyyy-MM-dd HH:mm} - {appointment.End:yyyy-MM-dd HH:mm}, AllDay: {appointment.IsAllDay}");
            SchichtplanerTelemetry.Breadcrumb(
                $"Create event: start={appointment.Start:yyyy-MM-dd HH:mm}, end={appointment.End:yyyy-MM-dd HH:mm}",
                "schichtplaner.tag");
            
            // Unlike EditHandler, this path closes the window before notifying the host.
            IsVisible = false;
            await SendResultToServer(DialogResult.OK);
            await InvokeAsync(StateHasChanged);
            // The host receives the scheduler's item as it is, with UserId, Data and colors left
            // as Telerik created them.
            await OnSlotDoubleClick.InvokeAsync(appointment);
        }
    }
    #endregion
}
