/*
 * Renders a Blazor table of task entries with a search box, sorting by clicking a column header,
 * and an optional periodic re-render. Each render passes the Tasks parameter through ApplyFilter
 * and then ApplySort, and the row loop formats times and durations with the static Format helpers.
 * The sort column, sort direction and search text live in private fields that event callbacks
 * change, and the framework then re-renders. A System.Threading timer is rebuilt by ConfigureTimer
 * whenever parameters are set or the refresh controls change, and it calls StateHasChanged through
 * InvokeAsync at the chosen interval until Dispose stops it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using PririDex.Common.BaCop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Services;
using PririDex.SharedComponents.Application;


namespace PririDex.SharedComponents.Controls
{
    public class BaCopTaskTable : ComponentBase, IDisposable
    {
        [Inject] private IImageCacheService ImageCacheService { get; set; }
        [Inject] private IHelperService HelperService { get; set; }
        [Inject] private ICameraService CameraService { get; set; }
        [Inject] private SplashScreenHandler Splash { get; set; }
        [Inject] private MemoryLogger Logger { get; set; }
        [Inject] private ThemeFactory ThemesFactory { get; set; }
        [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject] private ClipboardService ClipboardService { get; set; }
        [Inject] private BasicObjectManager Bom { get; set; }
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] private IJSRuntime Js { get; set; }

        /// <summary>
        /// The component only reads this list and never changes it, re-reading it on every render,
        /// so a timer-driven render shows whatever the list holds at that moment.
        /// </summary>
        [Parameter] public IReadOnlyList<BaCopTask> Tasks { get; set; }

        // Auto-Refresh Parameter
        [Parameter] public bool AutoRefresh { get; set; } = true;
        /// <summary>
        /// Used as both the first delay and the repeat period of the timer; the interval drop-down
        /// below offers 500, 1000, 2000 and 5000.
        /// </summary>
        [Parameter] public int RefreshIntervalMs { get; set; } = 1000; // 1s

        /// <summary>
        /// Sort keys for ApplySort; the header buttons pass their own value to ToggleSort.
        /// </summary>
        private enum Column { Action, UserName, Status, StartTime, EndTime, Duration, TaskId, CTT, PST, STT, TTT }
        /// <summary>
        /// The table starts sorted by start time, oldest first.
        /// </summary>
        private Column _sortBy = Column.StartTime;
        private bool _ascending = true;

        /// <summary>
        /// Raw text from the search box; ApplyFilter trims it, and text that is only whitespace
        /// counts as no filter.
        /// </summary>
        private string _search = string.Empty;

        /// <summary>
        /// Null when auto-refresh is off or after Dispose; ConfigureTimer replaces it rather than
        /// changing its period.
        /// </summary>
        private Timer? _timer;

        /// <summary>
        /// A null Tasks list is treated as empty, so filtering and sorting never see null.
        /// </summary>
        private IEnumerable<BaCopTask> SortedAndFiltered =>
            ApplySort(ApplyFilter(Tasks ?? Array.Empty<BaCopTask>()));

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // SortedAndFiltered is recomputed on each access, so filtering and sorting run again
            // here and once more in the row loop. An empty result without a search term replaces
            // the whole control with the message; with a search term the search box stays visible.
            if ((SortedAndFiltered == null || !SortedAndFiltered.Any()) && string.IsNullOrWhiteSpace(_search))
            {
                builder.AddMarkupContent(0, "<div class=\"text-muted\">Keine Aufgaben vorhanden.</div>");
                return;
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "mb-2 flex items-center gap-2");

            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "class", "form-control");
            builder.AddAttribute(5, "style", "max-width:320px");
            builder.AddAttribute(6, "placeholder", "Suchen (Aktion, Benutzer, Status)…");
            builder.AddAttribute(7, "value", BindConverter.FormatValue(_search, (CultureInfo)null));
            // The binder writes each keystroke into _search, and because the callback targets this
            // component, a re-render with the new filter follows.
            builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search, (CultureInfo)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n        ");

            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "class", "form-check-label ms-2");
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "class", "form-check-input");
            builder.AddAttribute(14, "type", "checkbox");
            builder.AddAttribute(15, "checked", BindConverter.FormatValue(AutoRefresh, (CultureInfo)null));
            // Turning the checkbox on or off rebuilds the timer at once, so a disabled refresh
            // stops ticking immediately.
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                AutoRefresh = value;
                ConfigureTimer();
            }, AutoRefresh, (CultureInfo)null));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n            Auto-Refresh\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n        ");

            builder.OpenElement(19, "select");
            builder.AddAttribute(20, "class", "form-select");
            builder.AddAttribute(21, "style", "width:auto");
            // The interval choice is greyed out while auto-refresh is off, since no timer exists
            // then.
            builder.AddAttribute(22, "disabled", !AutoRefresh);
            builder.AddAttribute(23, "value", BindConverter.FormatValue(RefreshIntervalMs, (CultureInfo)null));
            // The binder parses the option's string value into an int, for example "2000" to 2000,
            // and ConfigureTimer restarts the timer at that period.
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                RefreshIntervalMs = value;
                ConfigureTimer();
            }, RefreshIntervalMs, (CultureInfo)null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(25, "option");
            builder.AddAttribute(26, "value", "500");
            builder.AddContent(27, "0,5s");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            ");
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", "1000");
            builder.AddContent(31, "1s");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n            ");
            builder.OpenElement(33, "option");
            builder.AddAttribute(34, "value", "2000");
            builder.AddContent(35, "2s");
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n            ");
            builder.OpenElement(37, "option");
            builder.AddAttribute(38, "value", "5000");
            builder.AddContent(39, "5s");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(40, "table");
            builder.AddAttribute(41, "class", "table table-sm table-striped align-middle");
            builder.OpenElement(42, "thead");
            builder.OpenElement(43, "tr");
            builder.AddContent(44, Header("Action", Column.Action, "Aktion"));
            builder.AddMarkupContent(45, "\r\n                ");
            builder.AddContent(46, Header("UserName", Column.UserName, "Benutzer"));
            builder.AddMarkupContent(47, "\r\n                ");
            builder.AddContent(48, Header("Status", Column.Status, "Status"));
            builder.AddMarkupContent(49, "\r\n                ");
            builder.AddContent(50, Header("StartTime", Column.StartTime, "Start"));
            builder.AddMarkupContent(51, "\r\n                ");
            builder.AddContent(52, Header("EndTime", Column.EndTime, "Ende"));
            builder.AddMarkupContent(53, "\r\n                ");
            builder.AddContent(54, Header("Duration", Column.Duration, "Dauer"));
            builder.AddMarkupContent(55, "\r\n                ");
            builder.AddContent(56, Header("CTT", Column.CTT, "CTT"));
            builder.AddMarkupContent(57, "\r\n                ");
            builder.AddContent(58, Header("PST", Column.PST, "PST"));
            builder.AddMarkupContent(59, "\r\n                ");
            builder.AddContent(60, Header("STT", Column.STT, "STT"));
            builder.AddMarkupContent(61, "\r\n                ");
            builder.AddContent(62, Header("TTT", Column.TTT, "TTT"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n        ");

            builder.OpenElement(64, "tbody");
            // Rows carry no key, so the diff matches them by position; sequence numbers 65 to 95
            // repeat for each row.
            foreach (var task in SortedAndFiltered)
            {
                // Only a status equal to the running text, ignoring case, highlights the row; a
                // null class value leaves the attribute off.
                bool isRunning = string.Equals(task.Status, "Läuft ...", StringComparison.OrdinalIgnoreCase);
                builder.OpenElement(65, "tr");
                builder.AddAttribute(66, "class", isRunning ? "table-warning" : null);
                builder.OpenElement(67, "td");
                builder.AddContent(68, task.Action ?? "(Leer)");
                builder.CloseElement();
                builder.AddMarkupContent(69, "\r\n                    ");
                builder.OpenElement(70, "td");
                builder.AddContent(71, task.UserName);
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                    ");
                builder.OpenElement(73, "td");
                builder.AddContent(74, task.Status);
                builder.CloseElement();
                builder.AddMarkupContent(75, "\r\n                    ");
                builder.OpenElement(76, "td");
                builder.AddContent(77, FormatDate(task.StartTime));
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n                    ");
                builder.OpenElement(79, "td");
                builder.AddContent(80, FormatEnd(task.EndTime));
                builder.CloseElement();
                builder.AddMarkupContent(81, "\r\n                    ");
                builder.OpenElement(82, "td");
                builder.AddContent(83, FormatDuration(task.Duration));
                builder.CloseElement();
                builder.AddMarkupContent(84, "\r\n                    ");
                builder.OpenElement(85, "td");
                builder.AddContent(86, FormatDuration(task.CTT));
                builder.CloseElement();
                builder.AddMarkupContent(87, "\r\n                    ");
                builder.OpenElement(88, "td");
                builder.AddContent(89, FormatDuration(task.PST));
                builder.CloseElement();
                builder.AddMarkupContent(90, "\r\n                    ");
                builder.OpenElement(91, "td");
                builder.AddContent(92, FormatDuration(task.STT));
                builder.CloseElement();
                builder.AddMarkupContent(93, "\r\n                    ");
                builder.OpenElement(94, "td");
                builder.AddContent(95, FormatDuration(task.TTT));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Keeps a task when the trimmed term appears, ignoring case, in its action, user name,
        /// status or task id; null fields count as empty text. Example: a search of " anna "
        /// becomes "anna" and matches the user name "Anna".
        /// </summary>
        private IEnumerable<BaCopTask> ApplyFilter(IEnumerable<BaCopTask> src)
        {
            if (string.IsNullOrWhiteSpace(_search)) return src;
            var term = _search.Trim();
            return src.Where(t =>
                (t.Action ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (t.UserName ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (t.Status ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (t.TaskId ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// Text columns compare with the current culture, ignoring case, and time columns compare
        /// by value. The default arm is a fallback for any other enum value.
        /// </summary>
        private IEnumerable<BaCopTask> ApplySort(IEnumerable<BaCopTask> src)
        {
            IOrderedEnumerable<BaCopTask> ordered = _sortBy switch
            {
                Column.Action => src.OrderBy(t => t.Action ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                Column.UserName => src.OrderBy(t => t.UserName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                Column.Status => src.OrderBy(t => t.Status ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                Column.StartTime => src.OrderBy(t => t.StartTime),
                Column.EndTime => src.OrderBy(t => t.EndTime == DateTime.MinValue ? DateTime.MaxValue : t.EndTime),
                Column.Duration => src.OrderBy(t => t.Duration),
                Column.TaskId => src.OrderBy(t => t.TaskId ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                Column.CTT => src.OrderBy(t => t.CTT),
                Column.PST => src.OrderBy(t => t.PST),
                Column.STT => src.OrderBy(t => t.STT),
                Column.TTT => src.OrderBy(t => t.TTT),
                _ => src.OrderBy(t => t.StartTime)
            };

            // Descending order is the ascending result reversed, so tasks with equal keys also
            // appear in reverse input order.
            return _ascending ? ordered : ordered.Reverse();
        }

        /// <summary>
        /// Returns a fragment that renders one sortable header cell; isActive is read each time the
        /// fragment renders, so the arrow follows the current sort state.
        /// </summary>
        private RenderFragment Header(string prop, Column col, string caption) => builder =>
        {
            bool isActive = _sortBy == col;
            builder.OpenElement(0, "th");
            builder.OpenElement(1, "button");
            builder.AddAttribute(2, "class", "btn btn-link p-0 text-decoration-none");
            builder.AddAttribute(3, "title", "Sortieren nach " + caption);
            // The click goes through an EventCallback bound to this component, so after ToggleSort
            // the table re-renders with the new order.
            builder.AddAttribute(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleSort(col)));
            builder.AddContent(5, caption);
            if (isActive)
                builder.AddContent(6, _ascending ? " ▲" : " ▼");
            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// Clicking the active column flips the direction; clicking another column switches to it
        /// in ascending order. Example: with Start ascending, clicking Start gives Start
        /// descending, and clicking Status then gives Status ascending.
        /// </summary>
        private void ToggleSort(Column col)
        {
            if (_sortBy == col)
                _ascending = !_ascending;
            else
            {
                _sortBy = col;
                _ascending = true;
            }
        }

        /// <summary>
        /// Shows only the 24-hour time of day, so tasks on different days with the same clock time
        /// look the same.
        /// </summary>
        private static string FormatDate(DateTime dt) => dt.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// Uses the same MinValue marker as the end-time sort and shows a dash instead of a time.
        /// </summary>
        private static string FormatEnd(DateTime dt) => (dt == DateTime.MinValue) ? "—" : FormatDate(dt);
        /// <summary>
        /// Total seconds with three decimals, formatted in the current culture; for example 1.5
        /// seconds shows as "1.500s", or "1,500s" under a German culture.
        /// </summary>
        private static string FormatDuration(TimeSpan ts) => $"{ts.TotalSeconds:0.000}s";
        /// <summary>
        /// Keeps the first eight characters and adds an ellipsis, for example "abcdef123456"
        /// becomes "abcdef12…"; null or empty gives an empty string.
        /// </summary>
        private static string ShortId(string id) => string.IsNullOrEmpty(id) ? "" : (id.Length > 8 ? id.Substring(0, 8) + "…" : id);

        /// <summary>
        /// Runs every time the parent supplies parameters, so each parent render restarts the timer
        /// and the next tick again waits a full interval.
        /// </summary>
        protected override void OnParametersSet()
        {
            ConfigureTimer();
        }

        private void ConfigureTimer()
        {
            // The old timer is disposed first, so at most one timer from this component keeps
            // ticking.
            _timer?.Dispose();
            if (AutoRefresh)
            {
                // The callback runs on a thread-pool thread; InvokeAsync moves StateHasChanged
                // onto the renderer's context, where it must run.
                _timer = new Timer(async _ =>
                {
                    // Timer.Dispose does not wait for a callback that is already running, so a
                    // tick can still arrive after the component has been removed.
                    try { await InvokeAsync(StateHasChanged); } catch { /* Ignoriere beim Disposed */ }
                }, null, RefreshIntervalMs, RefreshIntervalMs);
            }
        }

        /// <summary>
        /// The framework calls this when the component leaves the render tree, because the class
        /// implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            // Clearing the field leaves nothing for a later Dispose or ConfigureTimer call to
            // dispose again.
            _timer = null;
        }
    }
}
