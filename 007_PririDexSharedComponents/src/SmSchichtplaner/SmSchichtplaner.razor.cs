/*
 * Renders a shift schedule grid of employees (resources) and shift cards (events) over a date
 * window, fetched from Schichtplaner/GetPlanData and merged into the in-memory lists _resources
 * and _events. Clicking a card or double-clicking a day slot fetches that user's deviations from
 * GetAbweichungen for the day view. Context menu entries create or delete deviations through the
 * day view, or change shifts through the change dialog and the ChangeSchicht endpoint; each then
 * reloads a window around the affected day. Range loads queue behind one another through the
 * _loadChain task, while deviation fetches share _cts, so a newer fetch cancels the older one.
 * Every network call is wrapped in telemetry spans and structured logs that record outcome, HTTP
 * status, counts and duration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Schichtplaner.Controls;
using Schichtplaner.Controls.Models;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Logging;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.SmSchichtplaner;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Controls;
using PririDex.Common.Dialog;
using Sentry;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Exception = System.Exception;

namespace PririDex.SharedComponents.SmSchichtplaner;

public class SmSchichtplaner : SeltavanComponentBase
{
    /// <summary>
    /// Supplies the token, HTTP client, message box handler, online flag and waiting indicator used
    /// by every request and dialog below.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;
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
    /// <summary>
    /// Handed to BacopHelper.AddTask together with StateProvider whenever a load or delete
    /// registers its task.
    /// </summary>
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Grows by merge in LoadSchichtplanDataCoreAsync and is emptied only by RefreshAsync;
    /// resources are never removed one by one.
    /// </summary>
    private List<SchedulerResource> _resources = [];
    /// <summary>
    /// Holds every merged card keyed by BuildEventId; handlers remove cards around a changed day
    /// before reloading, so the merge can add fresh versions.
    /// </summary>
    private List<SchedulerEvent> _events = [];
    /// <summary>
    /// The scheduler's current window, replaced by HandleDateRangeChanged; the initial ±20 days
    /// matches the range forced on the first load.
    /// </summary>
    private DateTime _startDate = DateTime.Today.AddDays(-20);
    private DateTime _endDate = DateTime.Today.AddDays(20);
    /// <summary>
    /// Filled by the reference capture during rendering, so it is null before the first render;
    /// every user of it checks for null first.
    /// </summary>
    private SmSchichtplanerTag? _schichtplanerTag;
    private SmSchichtChangeDialog? _changeDialog;
    /// <summary>
    /// Cleared in OnInitializedSafeAsync and set by the first range load, which then ignores its
    /// arguments and uses today ±20 days.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Shared by HandleEventClicked, GetPlanData and DeleteDeviationsConfirmedAsync: each cancels
    /// and disposes the previous source before creating its own, so only the newest deviation fetch
    /// keeps running.
    /// </summary>
    private CancellationTokenSource? _cts = null;
    /// <summary>
    /// Re-entrancy guard for card clicks, set before the fetch and reset in finally or on a
    /// rejected id.
    /// </summary>
    private bool _eventClickRunning = false;
    /// <summary>
    /// True while SubmitChangeShiftAsync runs; the change and enter menu handlers and a second
    /// submit are dropped while it is set.
    /// </summary>
    private bool _changeShiftRunning = false;
    /// <summary>
    /// Tail of the load queue; starts completed so the first queued load runs at once.
    /// </summary>
    private Task _loadChain = Task.CompletedTask;
    /// <summary>
    /// Cancelled on dispose; linked into each range load and passed to the ChangeSchicht post, so
    /// those stop with the component rather than with _cts.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    // aze_id of every merged event by event id, so the change dialog can pass it on.
    private readonly Dictionary<string, string> _azeIdByEventId = new();

    /// <summary>
    /// Each of the four enabled menu items has a matching callback wired in BuildRenderTree.
    /// </summary>
    private SchedulerConfig _config = new()
    {
        ResourceColumnHeader = "Mitarbeiter",
        ResourceColumnWidth = 200,
        RowHeight = 32,
        Height = "calc(100vh - 140px)",
        ShowDeleteDeviationsMenuItem = true,
        ShowNewDeviationMenuItem = true,
        ShowChangeShiftMenuItem = true,
        ShowEnterShiftMenuItem = true
    };

    /// <summary>
    /// Sequence numbers are fixed literals the renderer uses to diff frames, so they must stay
    /// unique and in order. The lists are passed as references, not copies; the merge methods
    /// change them in place and then call StateHasChanged to re-render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "Sm-Schicht-Planer");
        __builder.OpenComponent<BryntumScheduler>(3);
        __builder.AddComponentParameter(4, "Resources", (IReadOnlyList<SchedulerResource>)_resources);
        __builder.AddComponentParameter(5, "Events", (IReadOnlyList<SchedulerEvent>)_events);
        __builder.AddComponentParameter(6, "StartDate", _startDate);
        __builder.AddComponentParameter(7, "EndDate", _endDate);
        __builder.AddComponentParameter(8, "Config", _config);
        __builder.AddComponentParameter(9, "OnEventClicked",
            EventCallback.Factory.Create<string>(this, HandleEventClicked));
        __builder.AddComponentParameter(10, "OnDateRangeChanged",
            EventCallback.Factory.Create<SchedulerDateRange>(this, HandleDateRangeChanged));
        __builder.AddComponentParameter(11, "OnDeleteDeviationsRequested",
            EventCallback.Factory.Create<SchedulerEventMenuInfo>(this, HandleDeleteDeviations));
        __builder.AddComponentParameter(12, "OnNewDeviationRequested",
            EventCallback.Factory.Create<SchedulerEventMenuInfo>(this, HandleNewDeviation));
        __builder.AddComponentParameter(13, "OnChangeShiftRequested",
            EventCallback.Factory.Create<SchedulerEventMenuInfo>(this, HandleChangeShift));
        __builder.AddComponentParameter(14, "OnEnterShiftRequested",
            EventCallback.Factory.Create<SchedulerScheduleMenuInfo>(this, HandleEnterShift));
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, "\r\n\r\n    ");
        __builder.OpenComponent<SmSchichtplanerTag>(16);
        __builder.AddComponentParameter(17, "OnSlotDoubleClick",
            EventCallback.Factory.Create<AppointmentDto>(this, HandleSlotDoubleClick));
        // Runs after the child is created, storing the day view instance that ShowDate,
        // UpdatePlanData, CreateDeviationAsync and DeleteAbweichungAsync are called on.
        __builder.AddComponentReferenceCapture(18, value => _schichtplanerTag = (SmSchichtplanerTag)value);
        __builder.CloseComponent();
        __builder.AddMarkupContent(19, "\r\n    ");
        __builder.OpenComponent<SmSchichtChangeDialog>(20);
        __builder.AddComponentParameter(21, "OnConfirmed",
            EventCallback.Factory.Create<SmSchichtChangeDialog.SchichtChangeArgs>(this, SubmitChangeShiftAsync));
        __builder.AddComponentReferenceCapture(22, value => _changeDialog = (SmSchichtChangeDialog)value);
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Callback for a card click: parses user and day from the card id, fetches that day's
    /// deviations and opens them in the day view.
    /// </summary>
    private async Task HandleEventClicked(string eventId)
    {
        // A click arriving while an earlier click's fetch is still running is dropped with only a
        // breadcrumb.
        if (_eventClickRunning)
        {
            SchichtplanerTelemetry.Breadcrumb(
                $"Event click swallowed (already running): {eventId}",
                "schichtplaner.data");
            return;
        }
        _eventClickRunning = true;

        // Look up the shift code for this event (optional hint — backend resolves internally)
        SchedulerEvent? evtSchedulerEvent = null;
        // No break, so if two cards shared an id the last one would win; its Code is sent as the
        // optional shift code.
        foreach (var e in _events)
        {
            if (e.Id == eventId) { evtSchedulerEvent = e; }
        }

        // Parse UserId and date from event id: "{resourceId}|{isoStart}|{isoEnd}"
        var idParts = eventId.Split('|');
        if (idParts.Length != 3 ||
            !int.TryParse(idParts[0], out var userId) ||
            !DateTime.TryParse(idParts[1], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var date) ||
            !DateTime.TryParse(idParts[2], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out _))
        {
            SchichtplanerTelemetry.LogWarning(
                "schichtplaner.event_click_rejected",
                log => log.SetAttribute("event_id", eventId));
            _eventClickRunning = false;
            return;
        }

        // Cancelling the older source makes its awaiting fetch end in OperationCanceledException,
        // which that call records as "cancelled".
        if (_cts != null)
        {
            await _cts.CancelAsync();
            _cts.Dispose();
        }
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // The task gets the same source this fetch observes and is stopped in finally.
        BaCopTask? bacopTask = BacopHelper.AddTask(StateProvider, SeltavanClient, "SchichtplanData", "schichtplan|GetPlanData", true);
        bacopTask.Cancellation = _cts;

        var loadOp = SchichtplanerTelemetry.StartOperation(
            "schichtplaner.abweichungen", "ui.load", $"user {userId} {date:yyyy-MM-dd}");
        SchichtplanerTelemetry.Tag(loadOp, "sp.endpoint", "Schichtplaner/GetAbweichungen");
        Stopwatch watch = Stopwatch.StartNew();
        // Defaults kept when the request never returns: outcome "unknown", status and count -1.
        string outcome = "unknown";
        string? errorMessage = null;
        string? wrapperStatus = null;
        int httpStatus = -1;
        int abwCount = -1;
        try
        {
            ct.ThrowIfCancellationRequested();
            PostData<SchichtplanAbwResponse> postData = new(StateProvider);
            SchichtplanAbwRequest request = new()
            {
                Token = StateProvider.GetTokenId(),
                StartDate = date,
                UserId = userId,
                SchichtCode = evtSchedulerEvent?.Code
            };
            var options = StandardSerializerOptions.GetOptions();
            var httpSpan = SchichtplanerTelemetry.StartChild("http.client", "POST Schichtplaner/GetAbweichungen");
            var abwResponse = await postData.PostDataObject(
                "Schichtplaner/GetAbweichungen", StateProvider.GetHttpClient(),
                request, typeof(SchichtplanAbwRequest), options, ct);

            // DescribeFetch gives the transport-level classification; when a response exists, the
            // outcome is then replaced by the data check below.
            var described = SchichtplanerTelemetry.DescribeFetch(postData, abwResponse != null);
            outcome = described.outcome;
            errorMessage = described.error;
            wrapperStatus = described.wrapper;
            httpStatus = described.status;
            SchichtplanerTelemetry.Tag(httpSpan, "http.status_code", httpStatus.ToString());
            SchichtplanerTelemetry.Finish(httpSpan,
                outcome == "ok" ? SpanStatus.Ok : SpanStatus.UnknownError);

            if (abwResponse != null)
            {
                // -1 marks a response without a Data list, 0 an empty one.
                abwCount = abwResponse.Data?.Count ?? -1;
                outcome = abwResponse.Data == null ? "null_data"
                    : abwResponse.Data.Count == 0 ? "empty_data" : "ok";
            }
            SchichtplanerTelemetry.CaptureFetchFailure("load_abweichungen", outcome,
                errorMessage, wrapperStatus, httpStatus, postData.GetLastException(),
                rangeFrom: date, userId: userId);

            // Checked again after the await: if a newer click cancelled this source while the
            // request was in flight, the stale result is not shown.
            ct.ThrowIfCancellationRequested();

            if (_schichtplanerTag != null)
            {
                SchichtplanerTelemetry.Breadcrumb(
                    $"Showing Tag dialog: user={userId}, date={date:yyyy-MM-dd}, abw_count={abwCount}",
                    "schichtplaner.tag");
                // Null data or business hours are passed through as null when the response is
                // missing.
                await _schichtplanerTag.ShowDate("", abwResponse?.Data, userId, date, abwResponse?.BusinessHours);
                // InvokeAsync marshals the re-render onto the renderer's context after the awaited
                // dialog call.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an expected outcome here and is not rethrown.
            outcome = "cancelled";
        }
        catch (Exception ex)
        {
            // Other exceptions are recorded and rethrown; the finally block still runs before the
            // exception leaves the method.
            SchichtplanerTelemetry.Capture(ex, "load_abweichungen", userId);
            SchichtplanerTelemetry.Finish(loadOp, ex);
            throw;
        }
        finally
        {
            // Resets the click guard, hides the waiting indicator, stops the task and writes the
            // fetch log on every path.
            _eventClickRunning = false;
            StateProvider.ShowWaitingIndicator = false;
            bacopTask?.Stop();

            LogAbweichungenFetch("event_click", outcome, errorMessage, wrapperStatus, httpStatus,
                userId, date, abwCount, watch.ElapsedMilliseconds);
            SchichtplanerTelemetry.Tag(loadOp, "sp.outcome", outcome);
            SchichtplanerTelemetry.Finish(loadOp, FetchSpanStatus(outcome));
        }
    }

    /// <summary>
    /// Loads the deviations of one user and day and hands them to the day view.
    /// </summary>
    private async Task GetPlanData(int userId, DateTime startDate)
    {
        // Same cancel-and-replace of _cts as in HandleEventClicked, so a slot reload and a card
        // click cancel each other's fetch.
        if (_cts != null)
        {
            await _cts.CancelAsync();
            _cts.Dispose();
        }
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // Registers the same task name as the other fetches and stops it in finally.
        BaCopTask? bacopTask = BacopHelper.AddTask(StateProvider, SeltavanClient, "SchichtplanData", "schichtplan|GetPlanData", true);
        bacopTask.Cancellation = _cts;

        var loadOp = SchichtplanerTelemetry.StartOperation(
            "schichtplaner.abweichungen", "ui.load", $"user {userId} {startDate:yyyy-MM-dd}");
        SchichtplanerTelemetry.Tag(loadOp, "sp.endpoint", "Schichtplaner/GetAbweichungen");
        Stopwatch watch = Stopwatch.StartNew();
        string outcome = "unknown";
        string? errorMessage = null;
        string? wrapperStatus = null;
        int httpStatus = -1;
        int abwCount = -1;
        try
        {
            ct.ThrowIfCancellationRequested();
            PostData<SchichtplanAbwResponse> postData = new(StateProvider);
            SchichtplanAbwRequest request = new()
            {
                Token = StateProvider.GetTokenId(),
                StartDate = startDate,
                UserId = userId
            };
            var options = StandardSerializerOptions.GetOptions();
            var httpSpan = SchichtplanerTelemetry.StartChild("http.client", "POST Schichtplaner/GetAbweichungen");
            var abwResponse = await postData.PostDataObject(
                "Schichtplaner/GetAbweichungen", StateProvider.GetHttpClient(),
                request, typeof(SchichtplanAbwRequest), options, ct);

            var described = SchichtplanerTelemetry.DescribeFetch(postData, abwResponse != null);
            outcome = described.outcome;
            errorMessage = described.error;
            wrapperStatus = described.wrapper;
            httpStatus = described.status;
            SchichtplanerTelemetry.Tag(httpSpan, "http.status_code", httpStatus.ToString());
            SchichtplanerTelemetry.Finish(httpSpan,
                outcome == "ok" ? SpanStatus.Ok : SpanStatus.UnknownError);

            if (abwResponse != null)
            {
                abwCount = abwResponse.Data?.Count ?? -1;
                outcome = abwResponse.Data == null ? "null_data"
                    : abwResponse.Data.Count == 0 ? "empty_data" : "ok";
            }
            SchichtplanerTelemetry.CaptureFetchFailure("load_abweichungen", outcome,
                errorMessage, wrapperStatus, httpStatus, postData.GetLastException(),
                rangeFrom: startDate, userId: userId);

            // A result that arrives after a newer fetch cancelled _cts is dropped before it
            // reaches the day view.
            ct.ThrowIfCancellationRequested();

            if (_schichtplanerTag != null)
            {
                // Unlike HandleEventClicked, this hands the list to the already open day view
                // instead of opening it for a date.
                await _schichtplanerTag.UpdatePlanData(abwResponse?.Data);
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // Recorded as "cancelled" and not rethrown, like the click fetch.
            outcome = "cancelled";
        }
        catch (Exception ex)
        {
            SchichtplanerTelemetry.Capture(ex, "load_abweichungen", userId);
            SchichtplanerTelemetry.Finish(loadOp, ex);
            throw;
        }
        finally
        {
            StateProvider.ShowWaitingIndicator = false;
            bacopTask?.Stop();

            // Logged with caller "slot_double_click", since HandleSlotDoubleClick is the one that
            // calls this method.
            LogAbweichungenFetch("slot_double_click", outcome, errorMessage, wrapperStatus, httpStatus,
                userId, startDate, abwCount, watch.ElapsedMilliseconds);
            SchichtplanerTelemetry.Tag(loadOp, "sp.outcome", outcome);
            SchichtplanerTelemetry.Finish(loadOp, FetchSpanStatus(outcome));
        }
    }

    /// <summary>
    /// Callback from the scheduler when the user scrolls or zooms; the earlier cards stay in the
    /// lists and the new window is merged in.
    /// </summary>
    private async Task HandleDateRangeChanged(SchedulerDateRange range)
    {
        SchichtplanerTelemetry.Breadcrumb(
            $"Date range changed: {range.Start:yyyy-MM-dd}..{range.End:yyyy-MM-dd}",
            "schichtplaner.data");
        _startDate = range.Start;
        _endDate = range.End;
        await LoadSchichtplanDataAsync(range.Start, range.End);
    }

    /// <summary>
    /// Serializes shift loads: each caller waits for the previous load to complete
    /// before its own load runs.
    /// </summary>
    private Task LoadSchichtplanDataAsync(DateTime startDate, DateTime endDate)
    {
        // The prior tail is captured before the new task is created, so each call awaits exactly
        // the task queued before it. Example: with load A running, calls B and C make B await A
        // and C await B, so they run A, B, C in call order.
        var prior = _loadChain;
        var next = ChainAsync();
        _loadChain = next;
        return next;

        async Task ChainAsync()
        {
            // Only the prior task's exception is swallowed; an exception from this call's own load
            // still reaches whoever awaits the returned task.
            try { await prior; } catch { /* a failed load must not abort the queued one */ }
            await LoadSchichtplanDataCoreAsync(startDate, endDate);
        }
    }

    private async Task LoadSchichtplanDataCoreAsync(DateTime startDate, DateTime endDate)
    {
        // Loads still queued when the component is disposed return without sending a request.
        if (_disposeCts.IsCancellationRequested)
        {
            return;
        }

        // initialLoad is captured before the flag flips, so the completion log can tell the first
        // load apart.
        bool initialLoad = !_isInitialized;
        if (!_isInitialized)
        {
            _isInitialized = true;
            // Pre-fetch a wide window on first load
            startDate = DateTime.Today.AddDays(-20);
            endDate = DateTime.Today.AddDays(20);
        }

        // A per-load source linked to _disposeCts: a card click cancelling _cts does not stop a
        // range load, but disposal does. It is disposed in finally.
        CancellationTokenSource loadCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        CancellationToken ct = loadCts.Token;
        BaCopTask? bacopTask = BacopHelper.AddTask(StateProvider, SeltavanClient, "SchichtplanData", "schichtplan|GetPlanData", true);
        bacopTask.Cancellation = loadCts;

        var loadTx = SchichtplanerTelemetry.StartOperation(
            "schichtplaner.load", "ui.load", $"{startDate:yyyy-MM-dd}..{endDate:yyyy-MM-dd}");
        SchichtplanerTelemetry.Tag(loadTx, "sp.endpoint", "Schichtplaner/GetPlanData");
        Stopwatch watch = Stopwatch.StartNew();
        string outcome = "unknown";
        string? errorMessage = null;
        string? wrapperStatus = null;
        int httpStatus = -1;
        int dataCount = 0;
        int invalidRowCount = 0;
        int duplicateSkipped = 0;
        int newEventCount = 0;
        int newResourceCount = 0;

        try
        {
            ct.ThrowIfCancellationRequested();
            PostData<SchichtplanDataResponse> postData = new(StateProvider);
            SchichtplanDataRequest request = new()
            {
                Token = StateProvider.GetTokenId(),
                StartDate = startDate,
                EndDate = endDate
            };
            var options = StandardSerializerOptions.GetOptions();
            var httpSpan = SchichtplanerTelemetry.StartChild("http.client", "POST Schichtplaner/GetPlanData");
            var response = await postData.PostDataObject(
                "Schichtplaner/GetPlanData", StateProvider.GetHttpClient(), request, typeof(SchichtplanDataRequest), options, ct);

            var described = SchichtplanerTelemetry.DescribeFetch(postData, response != null);
            outcome = described.outcome;
            errorMessage = described.error;
            wrapperStatus = described.wrapper;
            httpStatus = described.status;
            SchichtplanerTelemetry.Tag(httpSpan, "http.status_code", httpStatus.ToString());
            SchichtplanerTelemetry.Finish(httpSpan,
                outcome == "ok" ? SpanStatus.Ok : SpanStatus.UnknownError);
            if (response != null)
            {
                // A null response keeps DescribeFetch's outcome; otherwise null data, an empty
                // list and a non-empty list give "null_data", "empty_data" and "ok".
                outcome = response.Data == null ? "null_data" : response.Data.Count == 0 ? "empty_data" : "ok";
            }

            SchichtplanerTelemetry.CaptureFetchFailure("load_plan_data", outcome, errorMessage,
                wrapperStatus, httpStatus, postData.GetLastException(),
                rangeFrom: startDate, rangeTo: endDate);

            // After the await, disposal may have cancelled the load; throwing here skips the
            // merge.
            ct.ThrowIfCancellationRequested();

            if (response?.Data != null)
            {
                dataCount = response.Data.Count;

                // Counts rows the merge loop below skips, for the duplicate count and the log.
                invalidRowCount = response.Data.Count(d =>
                    !d.StarTime.HasValue || !d.EndTime.HasValue || string.IsNullOrEmpty(d.Key));

                // One resource per key not already present, using the first row's name and group.
                // Example: existing "7" and rows keyed "7", "7", "9" add only "9".
                var existingResourceIds = new HashSet<string>(_resources.Select(r => r.Id));
                var newResources = response.Data
                    .Where(d => !string.IsNullOrEmpty(d.Key) && !existingResourceIds.Contains(d.Key))
                    .GroupBy(d => d.Key)
                    .Select(g => g.First())
                    .Select(d => new SchedulerResource(d.Key!, d.Name ?? "", d.Gruppe ?? ""))
                    .ToList();
                newResourceCount = newResources.Count;
                _resources.AddRange(newResources);

                // Rows without start, end or key are skipped; events already present are not added twice.
                var existingEventIds = new HashSet<string>(_events.Select(e => e.Id));
                var newEvents = new List<SchedulerEvent>();
                foreach (var d in response.Data)
                {
                    if (!d.StarTime.HasValue || !d.EndTime.HasValue || string.IsNullOrEmpty(d.Key))
                        continue;
                    string eventId = BuildEventId(d.Key, d.StarTime.Value, d.EndTime.Value);
                    // Recorded for every merged row, not only new ones.
                    _azeIdByEventId[eventId] = d.AzeId;
                    if (!existingEventIds.Add(eventId))
                        continue;
                    // The deviation text plus a space is prefixed to both the name and the
                    // displayed code. Example: Abw "K", Text null, Kuerzel "F" gives DisplayCode
                    // "K F" and Name "K ", since a null string concatenates as empty.
                    var timePrefix = string.IsNullOrEmpty(d.Abw) ? "" : d.Abw + " ";
                    var name = d.Text ?? d.Kuerzel;
                    if (timePrefix != "")
                        name = timePrefix + name;
                    newEvents.Add(new SchedulerEvent(
                        Id: eventId,
                        ResourceId: d.Key ?? "",
                        StartDate: d.StarTime.Value,
                        EndDate: d.EndTime.Value,
                        Code: d.Kuerzel ?? d.Schicht ?? "",
                        Name: timePrefix + d.Text,
                        Hours: null,
                        DisplayCode: name,
                        Color: Win32ColorToHex(d.BackColor, d.BackColor, "#4CAF50"),
                        ForeColor: Win32ColorToHex(d.ForeColor, null)));
                }
                newEventCount = newEvents.Count;
                // Rows neither invalid nor newly added. Example: 10 rows, 2 invalid, 5 new gives 3
                // duplicates.
                duplicateSkipped = dataCount - invalidRowCount - newEventCount;
                _events.AddRange(newEvents);
                SchichtplanerTelemetry.Measure(loadTx, "events_rendered", newEventCount,
                    SchichtplanerTelemetry.CountUnit);

                // Rendering happens only when the response carried data; a failed or empty load
                // leaves the view as it was.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            outcome = "cancelled";
        }
        catch (Exception ex)
        {
            SchichtplanerTelemetry.Capture(ex, "load_plan_data");
            SchichtplanerTelemetry.Finish(loadTx, ex);
            throw;
        }
        finally
        {
            StateProvider.ShowWaitingIndicator = false;
            bacopTask?.Stop();
            loadCts.Dispose();

            // "empty_data", "cancelled", "ok" and "unknown" are not in this set, so those loads
            // log at info level.
            bool failed = outcome is "offline" or "transport_error" or "http_error"
                or "server_error" or "null_data";
            // The closure reads the outcome and counts when it is invoked, which happens right
            // below after they are final.
            Action<SentryLog> logAttributes = log =>
            {
                log.SetAttribute("outcome", outcome);
                log.SetAttribute("initial_load", initialLoad);
                log.SetAttribute("start_date", startDate.ToString("yyyy-MM-dd"));
                log.SetAttribute("end_date", endDate.ToString("yyyy-MM-dd"));
                // Logged as online unless IsOnline is false.
                log.SetAttribute("online", StateProvider.IsOnline is not false);
                log.SetAttribute("http_status", httpStatus);
                log.SetAttribute("wrapper_status", wrapperStatus ?? "");
                log.SetAttribute("error_message", errorMessage ?? "");
                log.SetAttribute("data_count", dataCount);
                log.SetAttribute("invalid_row_count", invalidRowCount);
                log.SetAttribute("duplicate_skipped_count", duplicateSkipped);
                log.SetAttribute("new_event_count", newEventCount);
                log.SetAttribute("new_resource_count", newResourceCount);
                log.SetAttribute("total_event_count", _events.Count);
                log.SetAttribute("total_resource_count", _resources.Count);
                log.SetAttribute("duration_ms", watch.ElapsedMilliseconds);
            };
            if (failed)
                SchichtplanerTelemetry.LogWarning("schichtplaner.load_completed", logAttributes);
            else
                SchichtplanerTelemetry.LogInfo("schichtplaner.load_completed", logAttributes);
            SchichtplanerTelemetry.Tag(loadTx, "sp.outcome", outcome);
            SchichtplanerTelemetry.Finish(loadTx,
                FetchSpanStatus(outcome));
        }
    }

    // Successful fetch outcomes map to an OK span, cancellation to Cancelled,
    // every other outcome to UnknownError.
    private static SpanStatus FetchSpanStatus(string outcome)
        => outcome is "ok" or "empty_data" ? SpanStatus.Ok
        : outcome == "cancelled" ? SpanStatus.Cancelled
        : SpanStatus.UnknownError;

    // Failed fetch outcomes are logged as warnings, all others as info.
    private static void LogAbweichungenFetch(
        string caller, string outcome, string? errorMessage, string? wrapperStatus, int httpStatus,
        int userId, DateTime date, int abwCount, long durationMs)
    {
        bool failed = outcome is "offline" or "transport_error" or "http_error" or "server_error" or "null_data";
        if (failed)
        {
            // Both branches write the same attributes; only the log level differs.
            SchichtplanerTelemetry.LogWarning("schichtplaner.abweichungen_loaded", log =>
            {
                log.SetAttribute("outcome", outcome);
                log.SetAttribute("caller", caller);
                log.SetAttribute("user_id", userId);
                log.SetAttribute("start_date", date.ToString("yyyy-MM-dd"));
                log.SetAttribute("abw_count", abwCount);
                log.SetAttribute("http_status", httpStatus);
                log.SetAttribute("wrapper_status", wrapperStatus ?? "");
                log.SetAttribute("error_message", errorMessage ?? "");
                log.SetAttribute("duration_ms", durationMs);
            });
        }
        else
        {
            SchichtplanerTelemetry.LogInfo("schichtplaner.abweichungen_loaded", log =>
            {
                log.SetAttribute("outcome", outcome);
                log.SetAttribute("caller", caller);
                log.SetAttribute("user_id", userId);
                log.SetAttribute("start_date", date.ToString("yyyy-MM-dd"));
                log.SetAttribute("abw_count", abwCount);
                log.SetAttribute("http_status", httpStatus);
                log.SetAttribute("wrapper_status", wrapperStatus ?? "");
                log.SetAttribute("error_message", errorMessage ?? "");
                log.SetAttribute("duration_ms", durationMs);
            });
        }
    }

    // Composite id = resourceId + ISO startDate + ISO endDate, so onclick can
    // recover UserId and date without any lookup state.
    private static string BuildEventId(string key, DateTime startTime, DateTime endTime)
        => $"{key}|{startTime:O}|{endTime:O}";

    // BackColor / ForeColor arrive as Win32 COLORREF integers; convert them to CSS hex strings.
    private static string? Win32ColorToHex(string? primary, string? fallback, string? defaultColor = null)
    {
        // The primary value wins when it is not blank. FromWin32 reads the integer as 0x00BBGGRR,
        // so 255 gives "#FF0000" and 16711680 gives "#0000FF"; a non-numeric value returns
        // defaultColor.
        string? raw = !string.IsNullOrWhiteSpace(primary) ? primary : fallback;
        if (!string.IsNullOrWhiteSpace(raw)
            && int.TryParse(raw, out int win32)
            && System.Drawing.ColorTranslator.FromWin32(win32) is var c)
        {
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        return defaultColor;
    }

    /// <summary>
    /// Callback for a double-click on a day in the day view, also reused by other handlers to
    /// refresh a window around a changed day.
    /// </summary>
    private async Task HandleSlotDoubleClick(AppointmentDto slot)
    {
        // Remove every event overlapping the clicked range plus a ±7-day buffer,
        // then reload that window.
        var rangeStart = slot.Start.AddDays(-7);
        var rangeEnd = slot.End.AddDays(7);
        // Wait until no load is running, so no earlier response can merge the removed cards back.
        while (!_loadChain.IsCompleted)
        {
            try { await _loadChain; } catch { /* a failed load must not abort this reload */ }
        }
        // The aze_id entries are dropped first, because RemoveAll below discards the cards whose
        // ids this needs.
        foreach (var e in _events)
        {
            if (e.StartDate < rangeEnd && e.EndDate > rangeStart)
                _azeIdByEventId.Remove(e.Id);
        }
        // Strict comparisons keep cards that only touch the window edges; cards of all resources
        // in the window are removed, not just the slot's user.
        int removed = _events.RemoveAll(e => e.StartDate < rangeEnd && e.EndDate > rangeStart);
        SchichtplanerTelemetry.Breadcrumb(
            $"Slot double-click: user={slot.UserId?.ToString() ?? "null"}, start={slot.Start:yyyy-MM-dd HH:mm}, events_removed={removed}",
            "schichtplaner.data");
        await LoadSchichtplanDataAsync(rangeStart, rangeEnd);

        // Callers that only want the grid refreshed pass a null UserId, so no deviation fetch runs
        // for them.
        if (slot.UserId.HasValue)
        {
            await GetPlanData(slot.UserId.Value, slot.Start.Date);
        }
    }

    /// <summary>
    /// "Neue Abweichung" context menu entry: creates a one-hour deviation on the chosen day
    /// starting at the current time of day, then refreshes the affected range.
    /// </summary>
    private async Task HandleNewDeviation(SchedulerEventMenuInfo info)
    {
        // Resource ids must be numeric user ids; anything else is logged and ignored.
        if (!int.TryParse(info.ResourceId, out int userId))
        {
            SchichtplanerTelemetry.LogWarning(
                "schichtplaner.context_menu_rejected",
                log => { log.SetAttribute("action", "new_deviation"); log.SetAttribute("resource_id", info.ResourceId ?? "null"); });
            return;
        }

        if (_schichtplanerTag == null)
        {
            SchichtplanerTelemetry.GuardTripped("planer.new_deviation", "tag_ref_null");
            return;
        }

        var vonUhr = DateTime.Now;
        // Keeps the chosen day but takes the current hour and minute. Example: at 14:37 on day D
        // the deviation runs D 14:37 to D 15:37; at 23:30 it ends 00:30 on the following day.
        var von = info.StartDate.Date.Add(new TimeSpan(vonUhr.Hour, vonUhr.Minute, 0));
        var bis = von.AddHours(1);

        SchichtplanerTelemetry.Breadcrumb(
            $"New deviation requested: user={userId}, von={von:yyyy-MM-dd HH:mm}",
            "schichtplaner.data");

        bool created = await _schichtplanerTag.CreateDeviationAsync(userId, von, bis);
        if (!created)
        {
            SchichtplanerTelemetry.GuardTripped("planer.new_deviation", "create_failed");
            return;
        }

        // Cards are collected first and removed afterwards, because _events cannot be changed
        // while it is being enumerated.
        var staleCards = new List<SchedulerEvent>();
        foreach (var e in _events)
        {
            if (e.Id == info.Id) staleCards.Add(e);
        }
        foreach (var staleCard in staleCards)
        {
            _events.Remove(staleCard);
            _azeIdByEventId.Remove(staleCard.Id);
        }
        // Counted after the clicked card is removed and written into the warning below as
        // day_event_count.
        var before = CountDayEvents(info.ResourceId, von.Date);

        await Task.Delay(1000);

        // End is bis.Date plus one, so a deviation that crosses midnight still reloads its second
        // day; HandleSlotDoubleClick then widens the window by 7 days on each side.
        await HandleSlotDoubleClick(new AppointmentDto
        {
            Start = von.Date,
            End = bis.Date.AddDays(1),
            UserId = null
        });

        // Written after every successful creation and reload, carrying the count taken before the
        // reload.
        SchichtplanerTelemetry.LogWarning(
            "schichtplaner.new_deviation_not_visible",
            log =>
            {
                log.SetAttribute("user_id", userId);
                log.SetAttribute("von", von.ToString("yyyy-MM-dd HH:mm"));
                log.SetAttribute("day_event_count", before);
            });
    }

    private int CountDayEvents(string resourceId, DateTime day)
    {
        // Overlap with the half-open day [day, day+1): a card from 22:00 on the previous day to
        // 06:00 counts for both days.
        return _events.Count(e => e.ResourceId == resourceId
            && e.StartDate < day.AddDays(1) && e.EndDate > day);
    }

    /// <summary>
    /// Context menu entry: changes the shift of the chosen day after confirming that the
    /// existing shift is overwritten.
    /// </summary>
    private async Task HandleChangeShift(SchedulerEventMenuInfo info)
    {
        // The same numeric-id check as the other context menu handlers.
        if (!int.TryParse(info.ResourceId, out int userId))
        {
            SchichtplanerTelemetry.LogWarning(
                "schichtplaner.context_menu_rejected",
                log => { log.SetAttribute("action", "change_shift"); log.SetAttribute("resource_id", info.ResourceId ?? "null"); });
            return;
        }

        if (_changeDialog == null)
        {
            SchichtplanerTelemetry.GuardTripped("planer.change_shift", "dialog_ref_null");
            return;
        }

        // Refuses to open the dialog while a submit from it is still running.
        if (_changeShiftRunning)
        {
            SchichtplanerTelemetry.Breadcrumb(
                "Change shift swallowed (submit already running)",
                "schichtplaner.data");
            return;
        }

        var day = info.StartDate.Date;
        // TryGetValue leaves azeId null when the card was not recorded, and null is then passed to
        // the dialog.
        _azeIdByEventId.TryGetValue(info.Id, out var azeId);
        SchichtplanerTelemetry.Breadcrumb(
            $"Change shift requested: user={userId}, date={day:yyyy-MM-dd}, aze_id={azeId ?? "null"}",
            "schichtplaner.data");

        // The card's code or name goes into the question; a missing card gives the generic "ein
        // Dienst" wording.
        if (!await ConfirmOverwriteAsync(day, DienstDisplayName(_events.FirstOrDefault(e => e.Id == info.Id))))
            return;

        await _changeDialog.ShowAsync(userId, day, azeId, false, false);
    }

    /// <summary>
    /// Context menu entry on a schedule cell: on an occupied day the existing shift is
    /// overwritten after confirmation, on an empty day a new shift is entered.
    /// </summary>
    private async Task HandleEnterShift(SchedulerScheduleMenuInfo info)
    {
        // Unlike the other entries, this one comes from a schedule cell rather than a card, so the
        // card on that day is looked up here.
        if (!int.TryParse(info.ResourceId, out int userId))
        {
            SchichtplanerTelemetry.LogWarning(
                "schichtplaner.context_menu_rejected",
                log => { log.SetAttribute("action", "enter_shift"); log.SetAttribute("resource_id", info.ResourceId ?? "null"); });
            return;
        }

        if (_changeDialog == null)
        {
            SchichtplanerTelemetry.GuardTripped("planer.enter_shift", "dialog_ref_null");
            return;
        }

        if (_changeShiftRunning)
        {
            SchichtplanerTelemetry.Breadcrumb(
                "Enter shift swallowed (submit already running)",
                "schichtplaner.data");
            return;
        }

        var day = info.Date.Date;
        // First card of this resource overlapping the clicked day, using the same half-open test
        // as CountDayEvents.
        var existing = _events.FirstOrDefault(e => e.ResourceId == info.ResourceId
            && e.StartDate < day.AddDays(1) && e.EndDate > day);
        if (existing != null)
        {
            _azeIdByEventId.TryGetValue(existing.Id, out var azeId);
            SchichtplanerTelemetry.Breadcrumb(
                $"Enter shift on occupied day: user={userId}, date={day:yyyy-MM-dd}, aze_id={azeId ?? "null"}",
                "schichtplaner.data");

            if (!await ConfirmOverwriteAsync(day, DienstDisplayName(existing)))
                return;

            await _changeDialog.ShowAsync(userId, day, azeId, false, false);
        }
        else
        {
            SchichtplanerTelemetry.Breadcrumb(
                $"Enter shift on empty day: user={userId}, date={day:yyyy-MM-dd}",
                "schichtplaner.data");
            // No card on the day, so no aze_id is sent and no confirmation is asked; the two flags
            // differ from the occupied-day call.
            await _changeDialog.ShowAsync(userId, day, null, true, true);
        }
    }

    /// <summary>
    /// Display name of an event's shift: its code, otherwise its name without a
    /// trailing parenthesised part.
    /// </summary>
    private static string? DienstDisplayName(SchedulerEvent? ev)
    {
        if (ev == null) return null;
        if (!string.IsNullOrWhiteSpace(ev.Code)) return ev.Code;
        if (string.IsNullOrWhiteSpace(ev.Name)) return null;
        // Strips one trailing parenthesised part and the spaces around it. Example: "Spät (A)"
        // becomes "Spät", while "Spät (A) x" stays unchanged because the group must end the name.
        return Regex.Replace(ev.Name, @"\s*\([^)]*\)\s*$", "");
    }

    /// <summary>
    /// Asks before an existing shift is overwritten. No / close = cancel.
    /// </summary>
    private async Task<bool> ConfirmOverwriteAsync(DateTime day, string? dienstName)
    {
        // Without an SmMessageBox handler nothing can be asked, so the overwrite counts as
        // declined.
        if (StateProvider.GetMessageBoxHandler() is not SmMessageBox messageBoxHandler)
        {
            SchichtplanerTelemetry.GuardTripped("planer.change_shift", "message_box_handler_null");
            return false;
        }

        var was = string.IsNullOrWhiteSpace(dienstName) ? "ein Dienst" : $"der Dienst \"{dienstName}\"";
        // Bridges the message box callback to an awaitable result. RunContinuationsAsynchronously
        // keeps the awaiting caller from running inline inside the callback. Yes gives true, any
        // other result false.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await messageBoxHandler.ShowMessageBoxAsync(
            $"Am {day:dd.MM.yyyy} ist bereits {was} eingetragen. Soll er überschrieben werden?",
            MessageType.Question,
            MessageBoxButtons.YesNo,
            null,
            result => { tcs.TrySetResult(result == DialogResult.Yes); return Task.CompletedTask; });
        return await tcs.Task;
    }

    /// <summary>
    /// Asks whether the shift already entered on the following day is to be deleted.
    /// </summary>
    private async Task<bool> ConfirmFollowingDayDeleteAsync(DateTime followingDay, string? dienstName)
    {
        // Shares the change-shift guard tag, since SubmitChangeShiftAsync is the only caller here.
        if (StateProvider.GetMessageBoxHandler() is not SmMessageBox messageBoxHandler)
        {
            SchichtplanerTelemetry.GuardTripped("planer.change_shift", "message_box_handler_null");
            return false;
        }

        var was = string.IsNullOrWhiteSpace(dienstName) ? "ein Dienst" : $"der Dienst \"{dienstName}\"";
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await messageBoxHandler.ShowMessageBoxAsync(
            $"Am Folgetag ({followingDay:dd.MM.yyyy}) ist bereits {was} eingetragen. Soll er gelöscht werden?",
            MessageType.Question,
            MessageBoxButtons.YesNo,
            null,
            result => { tcs.TrySetResult(result == DialogResult.Yes); return Task.CompletedTask; });
        return await tcs.Task;
    }

    /// <summary>
    /// Callback from the change dialog: posts the shift change, asks about the following day when
    /// the server requires it, then reports errors and reloads the affected window.
    /// </summary>
    private async Task SubmitChangeShiftAsync(SmSchichtChangeDialog.SchichtChangeArgs args)
    {
        // A name that is empty after trimming is ignored without a message.
        var schichtName = args.SchichtName.Trim();
        if (schichtName.Length == 0)
            return;

        if (_changeShiftRunning)
        {
            SchichtplanerTelemetry.Breadcrumb(
                "Change shift submit swallowed (already running)",
                "schichtplaner.data");
            return;
        }
        _changeShiftRunning = true;

        var changeOp = SchichtplanerTelemetry.StartOperation(
            "schichtplaner.change_schicht", "ui.action", $"user {args.UserId} {args.Date:yyyy-MM-dd}");
        SchichtplanerTelemetry.Tag(changeOp, "sp.endpoint", "Schichtplaner/ChangeSchicht");
        Stopwatch watch = Stopwatch.StartNew();
        string outcome = "unknown";
        string? errorMessage = null;
        string? wrapperStatus = null;
        int httpStatus = -1;
        string? domainError = null;
        bool refreshNeeded = false;
        bool unknownOutcome = false;
        bool? deleteFollowingDaySent = null;
        try
        {
            SchichtplanChangeRequest request = new()
            {
                Token = StateProvider.GetTokenId(),
                UserId = args.UserId,
                Date = args.Date,
                SchichtName = schichtName,
                AzeId = args.AzeId,
                SchichtartId = args.SchichtartId,
                ExpectEmptyDay = args.ExpectEmptyDay,
            };
            var options = StandardSerializerOptions.GetOptions();

            SchichtplanChangeResponse? response = null;
            // At most two posts. The first response may ask for a decision about the following
            // day's shift; the user's answer is put into the request and sent once more. The
            // second response is final whatever it contains.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                PostData<SchichtplanChangeResponse> postData = new(StateProvider);
                var httpSpan = SchichtplanerTelemetry.StartChild("http.client", "POST Schichtplaner/ChangeSchicht");
                response = await postData.PostDataObject(
                    "Schichtplaner/ChangeSchicht", StateProvider.GetHttpClient(),
                    request, typeof(SchichtplanChangeRequest), options, _disposeCts.Token);
                var described = SchichtplanerTelemetry.DescribeFetch(postData, response != null);
                outcome = described.outcome;
                errorMessage = described.error;
                wrapperStatus = described.wrapper;
                httpStatus = described.status;
                SchichtplanerTelemetry.Tag(httpSpan, "http.status_code", httpStatus.ToString());
                SchichtplanerTelemetry.Finish(httpSpan,
                    outcome == "ok" ? SpanStatus.Ok : SpanStatus.UnknownError);

                SchichtplanerTelemetry.CaptureFetchFailure("change_schicht", outcome,
                    errorMessage, wrapperStatus, httpStatus, postData.GetLastException(),
                    rangeFrom: args.Date, userId: args.UserId);

                if (attempt > 0 || response == null || !response.RequiresFollowingDayDecision)
                    break;

                // The following day already has a shift: the user decides whether it is deleted.
                bool mitFolgetag = await ConfirmFollowingDayDeleteAsync(
                    args.Date.AddDays(1), response.FollowingDayDienstName);
                request.DeleteFollowingDay = mitFolgetag;
                deleteFollowingDaySent = mitFolgetag;
            }

            // No response means the server may or may not have applied the change, so the view is
            // reloaded to show the actual state.
            if (response == null)
            {
                // No response: the result is unknown, so the view is reloaded.
                unknownOutcome = true;
                refreshNeeded = true;
            }
            else if (response.Success)
            {
                outcome = "ok";
                refreshNeeded = true;
            }
            else
            {
                // A rejection from the server is shown to the user and triggers no reload, since
                // nothing changed.
                outcome = "server_error";
                domainError = string.IsNullOrWhiteSpace(response.ErrorMessage)
                    ? "Die Schicht konnte nicht geändert werden."
                    : response.ErrorMessage;
            }
        }
        catch (OperationCanceledException)
        {
            outcome = "cancelled";
        }
        catch (Exception ex)
        {
            SchichtplanerTelemetry.Capture(ex, "change_schicht", args.UserId);
            unknownOutcome = true;
            refreshNeeded = true;
        }
        finally
        {
            // The guard is released before the message boxes are shown, so the context menu works
            // again while they are open.
            _changeShiftRunning = false;
            Action<SentryLog> logAttributes = log =>
            {
                log.SetAttribute("outcome", outcome);
                log.SetAttribute("user_id", args.UserId);
                log.SetAttribute("date", args.Date.ToString("yyyy-MM-dd"));
                log.SetAttribute("aze_id_sent", args.AzeId ?? "");
                log.SetAttribute("schichtart_id_sent", args.SchichtartId ?? "");
                log.SetAttribute("expect_empty_day", args.ExpectEmptyDay);
                log.SetAttribute("delete_following_day", deleteFollowingDaySent?.ToString() ?? "");
                log.SetAttribute("domain_error", domainError ?? "");
                log.SetAttribute("unknown_outcome", unknownOutcome);
                log.SetAttribute("http_status", httpStatus);
                log.SetAttribute("wrapper_status", wrapperStatus ?? "");
                log.SetAttribute("error_message", errorMessage ?? "");
                log.SetAttribute("duration_ms", watch.ElapsedMilliseconds);
            };
            if (domainError != null || unknownOutcome)
                SchichtplanerTelemetry.LogWarning("schichtplaner.change_schicht_completed", logAttributes);
            else
                SchichtplanerTelemetry.LogInfo("schichtplaner.change_schicht_completed", logAttributes);
            SchichtplanerTelemetry.Tag(changeOp, "sp.outcome", outcome);
            SchichtplanerTelemetry.Finish(changeOp,
                FetchSpanStatus(outcome));
        }

        // Shown after the telemetry is finished, so the time the user spends in the dialog is not
        // counted in the span.
        if (domainError != null && StateProvider.GetMessageBoxHandler() is SmMessageBox errorBox)
        {
            await errorBox.ShowMessageBoxAsync(
                domainError,
                MessageType.Error,
                MessageBoxButtons.OK,
                null,
                _ => Task.CompletedTask);
        }

        if (unknownOutcome && StateProvider.GetMessageBoxHandler() is SmMessageBox retryBox)
        {
            await retryBox.ShowMessageBoxAsync(
                "Das Ergebnis der Schichtänderung konnte nicht ermittelt werden. Die Ansicht wird aktualisiert.",
                MessageType.Error,
                MessageBoxButtons.OK,
                null,
                _ => Task.CompletedTask);
        }

        // Reloads after a success, a missing response or an exception; a server rejection or a
        // cancellation reloads nothing.
        if (refreshNeeded)
        {
            SchichtplanDataProvider.InvalidateAll();
            await QueueChangeShiftRefresh(args.UserId.ToString(), args.Date);
        }
    }

    /// <summary>
    /// Like <see cref="LoadSchichtplanDataAsync"/>: queued behind the previous load, removes the
    /// resource's events around the changed day (±7 days, widened to cover every removed event)
    /// and reloads that window.
    /// </summary>
    private Task QueueChangeShiftRefresh(string resourceId, DateTime day)
    {
        // Same queueing as LoadSchichtplanDataAsync. The removal runs inside the chain after the
        // prior load finishes, so no earlier response can merge the removed cards back.
        var prior = _loadChain;
        var next = ChainAsync();
        _loadChain = next;
        return next;

        async Task ChainAsync()
        {
            try { await prior; } catch { /* a failed load must not abort the queued one */ }
            if (_disposeCts.IsCancellationRequested)
                return;
            // Example: for day D, a card of this resource from D-8 20:00 to D-6 overlaps the
            // window and widens rangeStart to D-8 00:00, so its replacement is reloaded too.
            var rangeStart = day.AddDays(-7);
            var rangeEnd = day.AddDays(7);
            var affected = _events
                .Where(e => e.ResourceId == resourceId && e.StartDate < rangeEnd && e.EndDate > rangeStart)
                .ToList();
            // Only this resource's cards are removed, but the reload covers every resource in the
            // window; cards of the other resources are already present and are skipped as
            // duplicates.
            foreach (var e in affected)
            {
                if (e.StartDate < rangeStart)
                    rangeStart = e.StartDate.Date;
                if (e.EndDate > rangeEnd)
                    rangeEnd = e.EndDate.Date;
                _events.Remove(e);
                _azeIdByEventId.Remove(e.Id);
            }
            SchichtplanerTelemetry.Breadcrumb(
                $"Change shift refresh: resource={resourceId}, {rangeStart:yyyy-MM-dd}..{rangeEnd:yyyy-MM-dd}, events_removed={affected.Count}",
                "schichtplaner.data");
            // Renders the removal and yields so the renderer gets a turn before the new request
            // starts.
            await InvokeAsync(StateHasChanged);
            await Task.Yield();
            await Task.Delay(1);
            // Calls the core load directly. Calling LoadSchichtplanDataAsync here would make this
            // task wait on the queue tail, which is this task itself, so it would never finish.
            await LoadSchichtplanDataCoreAsync(rangeStart, rangeEnd);
        }
    }

    /// <summary>
    /// Manual refresh: clear all accumulated events/resources, render, then reload the
    /// current window widened by 15 days on each side.
    /// </summary>
    public async Task RefreshAsync()
    {
        SchichtplanerTelemetry.Breadcrumb(
            $"Manual refresh: {_startDate:yyyy-MM-dd}..{_endDate:yyyy-MM-dd}",
            "schichtplaner.data");
        // Resources, cards and aze_id entries are all dropped, so the reload rebuilds the grid
        // from scratch.
        _resources.Clear();
        _events.Clear();
        _azeIdByEventId.Clear();
        await InvokeAsync(StateHasChanged);
        // Let the cleared state render before the reload.
        await Task.Yield();
        await Task.Delay(1);
        // The load uses the window widened by 15 days on each side, but _startDate and _endDate
        // keep their old values. Example: a window of day D to D+10 loads D-15 to D+25.
        await LoadSchichtplanDataAsync(_startDate.AddDays(-15), _endDate.AddDays(15));
    }

    /// <summary>
    /// Context menu item: after confirmation deletes all deviations of the shift's day,
    /// then refreshes the affected range.
    /// </summary>
    private async Task HandleDeleteDeviations(SchedulerEventMenuInfo info)
    {
        // Same numeric-id check as the other context menu handlers.
        if (!int.TryParse(info.ResourceId, out int userId))
        {
            SchichtplanerTelemetry.LogWarning(
                "schichtplaner.context_menu_rejected",
                log => { log.SetAttribute("action", "delete_deviations"); log.SetAttribute("resource_id", info.ResourceId ?? "null"); });
            return;
        }

        if (StateProvider.GetMessageBoxHandler() is not SmMessageBox messageBoxHandler)
        {
            SchichtplanerTelemetry.GuardTripped("planer.delete_deviations", "message_box_handler_null");
            return;
        }

        // The dialog result arrives in the callback, which carries out the deletion itself; this
        // method does not wait for the answer.
        await messageBoxHandler.ShowMessageBoxAsync(
            "Alle Abweichungen des Tages löschen?",
            MessageType.Question,
            MessageBoxButtons.YesNo,
            null,
            result => DeleteDeviationsConfirmedAsync(result, userId, info));
    }

    /// <summary>
    /// Runs as the message box callback: on Yes it fetches the day's deviations fresh, deletes each
    /// one through the day view and reloads the day.
    /// </summary>
    private async Task DeleteDeviationsConfirmedAsync(DialogResult result, int userId, SchedulerEventMenuInfo info)
    {
        if (result != DialogResult.Yes)
        {
            SchichtplanerTelemetry.Breadcrumb(
                $"Delete deviations declined: user={userId}, date={info.StartDate:yyyy-MM-dd}",
                "schichtplaner.data");
            return;
        }

        if (_schichtplanerTag == null)
        {
            SchichtplanerTelemetry.GuardTripped("planer.delete_deviations", "tag_ref_null");
            return;
        }

        // The deviations to delete come from a fresh GetAbweichungen fetch for this day.
        string? schichtCode = _events.FirstOrDefault(e => e.Id == info.Id)?.Code;
        // Shares _cts with the click and slot fetches, so one of those starting later cancels this
        // fetch; FetchAbweichungenAsync then returns null and nothing is deleted.
        if (_cts != null)
        {
            await _cts.CancelAsync();
            _cts.Dispose();
        }
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        BaCopTask? bacopTask = BacopHelper.AddTask(StateProvider, SeltavanClient, "SchichtplanData", "schichtplan|DeleteDeviations", true);
        bacopTask.Cancellation = _cts;

        var deleteOp = SchichtplanerTelemetry.StartOperation(
            "schichtplaner.delete_deviations", "ui.action", $"user {userId} {info.StartDate:yyyy-MM-dd}");
        Stopwatch watch = Stopwatch.StartNew();
        int total = 0;
        int deleted = 0;
        int failed = 0;
        int skippedNoId = 0;
        try
        {
            var response = await FetchAbweichungenAsync(userId, info.StartDate.Date, schichtCode, ct);
            var abws = response?.Data;
            // An empty or missing list deletes nothing and leaves all counters at zero.
            if (abws != null && abws.Count > 0)
            {
                total = response!.Data!.Count;
                foreach (var abw in response.Data!)
                {
                    // Rows without a deviation id cannot be deleted and are counted separately
                    // from failures.
                    if (string.IsNullOrEmpty(abw.AzAbwId))
                    {
                        skippedNoId++;
                        continue;
                    }
                    // Each deletion has its own try, so one failing row is counted and recorded
                    // while the remaining rows are still processed.
                    try
                    {
                        if (await _schichtplanerTag.DeleteAbweichungAsync(abw))
                            deleted++;
                        else
                            failed++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        SchichtplanerTelemetry.Capture(ex, "delete_deviations", userId);
                    }
                }
            }
        }
        finally
        {
            bacopTask?.Stop();
            SchichtplanerTelemetry.LogInfo("schichtplaner.deviations_deleted", log =>
            {
                log.SetAttribute("user_id", userId);
                log.SetAttribute("start_date", info.StartDate.ToString("yyyy-MM-dd"));
                log.SetAttribute("total", total);
                log.SetAttribute("deleted", deleted);
                log.SetAttribute("failed", failed);
                log.SetAttribute("skipped_no_id", skippedNoId);
                log.SetAttribute("duration_ms", watch.ElapsedMilliseconds);
            });
            SchichtplanerTelemetry.Finish(deleteOp, SpanStatus.Ok);
        }

        // The grid is reloaded only when at least one deviation was actually deleted.
        if (deleted > 0)
        {
            var staleEvents = new List<SchedulerEvent>();
            foreach (var e in _events)
            {
                if (e.Id == info.Id) staleEvents.Add(e);
            }
            foreach (var staleEvent in staleEvents)
            {
                _events.Remove(staleEvent);
                _azeIdByEventId.Remove(staleEvent.Id);
            }
            await InvokeAsync(StateHasChanged);
            // A one-day slot with a null user, so the window becomes ±7 days around the day and no
            // deviation fetch follows.
            await HandleSlotDoubleClick(new AppointmentDto
            {
                Start = info.StartDate.Date,
                End = info.StartDate.Date.AddDays(1),
                UserId = null
            });
        }
    }

    /// <summary>
    /// Separate GetAbweichungen fetch for the delete loop.
    /// </summary>
    private async Task<SchichtplanAbwResponse?> FetchAbweichungenAsync(
        int userId, DateTime date, string? schichtCode, CancellationToken ct)
    {
        Stopwatch watch = Stopwatch.StartNew();
        string outcome = "unknown";
        string? errorMessage = null;
        string? wrapperStatus = null;
        int httpStatus = -1;
        int abwCount = -1;
        try
        {
            ct.ThrowIfCancellationRequested();
            PostData<SchichtplanAbwResponse> postData = new(StateProvider);
            SchichtplanAbwRequest request = new()
            {
                Token = StateProvider.GetTokenId(),
                StartDate = date,
                UserId = userId,
                SchichtCode = schichtCode
            };
            var options = StandardSerializerOptions.GetOptions();
            var response = await postData.PostDataObject(
                "Schichtplaner/GetAbweichungen", StateProvider.GetHttpClient(),
                request, typeof(SchichtplanAbwRequest), options, ct);

            var described = SchichtplanerTelemetry.DescribeFetch(postData, response != null);
            outcome = described.outcome;
            errorMessage = described.error;
            wrapperStatus = described.wrapper;
            httpStatus = described.status;
            if (response != null)
            {
                abwCount = response.Data?.Count ?? -1;
                outcome = response.Data == null ? "null_data"
                    : response.Data.Count == 0 ? "empty_data" : "ok";
            }
            SchichtplanerTelemetry.CaptureFetchFailure("load_abweichungen", outcome,
                errorMessage, wrapperStatus, httpStatus, postData.GetLastException(),
                rangeFrom: date, userId: userId);
            return response;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns null for the caller to treat as nothing to delete; any other
            // exception reaches the caller after the finally block logs the fetch.
            outcome = "cancelled";
            return null;
        }
        finally
        {
            LogAbweichungenFetch("delete_deviations", outcome, errorMessage, wrapperStatus,
                httpStatus, userId, date, abwCount, watch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Resets the first-load flag before queuing the initial load, so this load uses today ±20
    /// days.
    /// </summary>
    protected override async Task OnInitializedSafeAsync()
    {
        await base.OnInitializedSafeAsync();
        SchichtplanerTelemetry.Breadcrumb("Schichtplaner initialized", "schichtplaner.lifecycle");
        _isInitialized = false;
        await LoadSchichtplanDataAsync(_startDate, _endDate);
        await StateProvider.ChangeViewCountAsync("",-5);
    }

    /// <summary>
    /// Records the exception and a lifecycle error log, then returns a completed task without
    /// rethrowing.
    /// </summary>
    protected override Task HandleLifecycleExceptionAsync(Exception ex)
    {
        SchichtplanerTelemetry.Capture(ex, "lifecycle");
        SchichtplanerTelemetry.LogError("schichtplaner.lifecycle_error", log =>
        {
            log.SetAttribute("component", "SmSchichtplaner");
            log.SetAttribute("error", ex.Message);
        });
        return Task.CompletedTask;
    }

    protected override ValueTask DisposeAsyncCore(bool disposing)
    {
        // Cancels the current deviation fetch and every range load or change post linked to
        // _disposeCts, so loads still queued return early instead of sending requests.
        if (disposing)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _disposeCts.Cancel();
            _disposeCts.Dispose();
        }
        return base.DisposeAsyncCore(disposing);
    }
}
