/*
 * A Blazor dialog lets the user pick a shift type (Schichtart) for one user and day and reports
 * the choice through a callback. ShowAsync stores the target user, date, AZE id and empty-day
 * flag, then loads the selectable entries from the Schichtplaner/GetSchichtarten endpoint through
 * LoadSchichtartenAsync. The modal window opens only when that load returned at least one entry;
 * otherwise an error message box appears. Ok_Clicked finds the selected id in the loaded list,
 * hides the window and raises OnConfirmed with the stored context. Each load is logged with its
 * duration and outcome, as a warning for failure outcomes and as info otherwise.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using System.Net.Http.Json;
using System.Diagnostics;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using System.Drawing;
using Sentry;
using Exception = System.Exception;

namespace PririDex.SharedComponents.SmSchichtplaner;

public partial class SmSchichtChangeDialog : SeltavanComponentBase
{
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;

    private SmModalWindow? _baseWindow;
    private TelerikComboBox<SchichtartItem, string>? _input;
    /// <summary>
    /// Cleared on every ShowAsync so a choice from an earlier opening does not carry over; while it
    /// matches no loaded item, Ok_Clicked does nothing.
    /// </summary>
    private string? _selectedSchichtartId;
    private int _userId;
    private DateTime _date;
    private string? _azeId;
    private bool _expectEmptyDay;

    /// <summary>
    /// Replaced only after a non-empty load, so a failed or empty load leaves the previous list in
    /// place.
    /// </summary>
    private List<SchichtartItem> _schichtarten = new List<SchichtartItem>();

    [Parameter]
    public EventCallback<SchichtChangeArgs> OnConfirmed { get; set; }

    public sealed record SchichtChangeArgs(
        int UserId,
        DateTime Date,
        string AzeId,
        string SchichtName,
        string SchichtartId,
        bool ExpectEmptyDay);

    /// <summary>
    /// Dropdown entry: Ok_Clicked matches on Id, Display is the visible text, and Bezeichnung
    /// becomes SchichtName in the confirmation.
    /// </summary>
    public sealed class SchichtartItem
    {
        public string Id { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty;
        public string Bezeichnung { get; set; } = string.Empty;
        /// <summary>CSS-Hexfarbe (z.B. "#dbeafe") für den Hintergrund im Dropdown.</summary>
        public string? BackColorHex { get; set; }
    }

    /// <summary>
    /// includeAll goes into the server request and also picks which empty-list message is shown;
    /// expectEmptyDay is passed unchanged to OnConfirmed.
    /// </summary>
    public async Task ShowAsync(int userId, DateTime date, string azeId, bool includeAll = false, bool expectEmptyDay = false)
    {
        _userId = userId;
        _date = date;
        _azeId = azeId;
        _expectEmptyDay = expectEmptyDay;
        _selectedSchichtartId = null;

        // Null means the request threw or returned no data; an empty list means no entry with a
        // usable id came back.
        var loaded = await LoadSchichtartenAsync(userId, date, includeAll);
        if (loaded == null)
        {
            await ShowErrorAsync("Die Dienste konnten nicht geladen werden. Bitte versuchen Sie es erneut.");
            return;
        }

        if (loaded.Count == 0)
        {
            await ShowErrorAsync(includeAll
                ? "Es sind keine Dienste vorhanden."
                : "Für diesen Tag sind keine Dienste zulässig.");
            return;
        }

        _schichtarten = loaded;
        // The window is made visible before the re-render, so the combo box is rendered when focus
        // is attempted below.
        if (_baseWindow != null)
            _baseWindow.IsVisible = true;
        await InvokeAsync(StateHasChanged);

        // Fokus auf das Schichtart-Feld setzen
        try
        {
            // The short delay gives the render time to finish before focusing; any failure here is
            // swallowed because focus is optional.
            await Task.Delay(50);
            if (_input is not null && _baseWindow is { IsVisible: true })
                await _input.FocusAsync();
        }
        catch { /* Fokus optional */ }
    }

    /// <summary>
    /// Lädt die für den User wählbaren Schichtarten.
    /// </summary>
    private async Task<List<SchichtartItem>?> LoadSchichtartenAsync(int userId, DateTime date, bool includeAll)
    {
        // These defaults are what the finally block logs if an exception occurs before
        // DescribeFetch runs, e.g. outcome "unknown" and http_status -1.
        string outcome = "unknown";
        string? errorMessage = null;
        string? wrapperStatus = null;
        int httpStatus = -1;
        int count = -1;
        List<SchichtartItem>? items = null;
        var watch = Stopwatch.StartNew();
        try
        {
            var request = new SchichtplanSchichtartRequest
            {
                Token = StateProvider.GetTokenId(),
                UserId = userId,
                Date = date,
                IncludeAll = includeAll
            };

            var dataFetcher = new PostData<PririDex.Common.Requests.SchichtplanSchichtartResponse>(this.StateProvider);
            var result = await dataFetcher.PostDataObject(
                "Schichtplaner/GetSchichtarten",
                StateProvider.GetHttpClient(),
                request,
                typeof(SchichtplanSchichtartRequest),
                StandardSerializerOptions.GetOptions());

            (outcome, errorMessage, wrapperStatus, httpStatus) =
                SchichtplanerTelemetry.DescribeFetch(dataFetcher, result != null);

            if (result?.Data != null)
            {
                // count records the raw server count, before entries with blank ids are skipped.
                count = result.Data.Count;
                outcome = result.Data.Count == 0 ? "empty_data" : "ok";
                items = new List<SchichtartItem>();
                foreach (var s in result.Data)
                {
                    // Entries without an id are dropped because selection is matched by Id.
                    if (string.IsNullOrWhiteSpace(s.SchichtartId)) continue;
                    // Example: Bezeichnung "Frühdienst" with Kuerzel "F" gives display "Frühdienst
                    // (F)"; with Bezeichnung null, label is "F" and display stays "F" because
                    // Kuerzel equals label.
                    var label = s.Bezeichnung ?? s.Kuerzel ?? s.SchichtartId;
                    var display = string.IsNullOrWhiteSpace(s.Kuerzel) || s.Kuerzel == label
                        ? label
                        : $"{label} ({s.Kuerzel})";
                    items.Add(new SchichtartItem
                    {
                        Id = s.SchichtartId,
                        Display = display,
                        Bezeichnung = label,
                        BackColorHex = Win32ColorToHex(s.BackColor),
                    });
                }
            }
            else if (result != null)
            {
                outcome = "null_data";
            }

            // Reached for every fetch that did not throw, success included; the outcome and the
            // fetcher's last exception are passed along with it.
            SchichtplanerTelemetry.CaptureFetchFailure(
                operation: "load_schichtarten",
                outcome: outcome,
                errorMessage: errorMessage,
                wrapperStatus: wrapperStatus,
                httpStatus: httpStatus,
                lastException: dataFetcher.GetLastException(),
                rangeFrom: date, rangeTo: date,
                userId: userId);
            return items;
        }
        catch (Exception ex)
        {
            // The exception path returns null, which ShowAsync reports as a load error.
            SchichtplanerTelemetry.Capture(ex, "load_schichtarten", userId);
            return null;
        }
        finally
        {
            // The lambda captures these snapshots taken in the finally block rather than the
            // method's mutable locals.
            var localOutcome = outcome;
            var localError = errorMessage;
            var localWrapper = wrapperStatus;
            var localHttp = httpStatus;
            var localCount = count;
            var localDuration = watch.ElapsedMilliseconds;
            Action<SentryLog> configure = log =>
            {
                log.SetAttribute("outcome", localOutcome);
                log.SetAttribute("user_id", userId);
                log.SetAttribute("date", date.ToString("yyyy-MM-dd"));
                log.SetAttribute("count", localCount);
                log.SetAttribute("http_status", localHttp);
                log.SetAttribute("wrapper_status", localWrapper ?? string.Empty);
                log.SetAttribute("error_message", localError ?? string.Empty);
                log.SetAttribute("duration_ms", localDuration);
            };
            // Only these failure outcomes log as warnings; "ok", "empty_data", "unknown" and any
            // other value log as info.
            if (localOutcome is "offline"            or
                                 "transport_error"    or
                                 "http_error"         or
                                 "server_error"       or
                                 "null_data")
            {
                SchichtplanerTelemetry.LogWarning(
                    "schichtplaner.schichtarten_loaded",
                    configure);
            }
            else
            {
                SchichtplanerTelemetry.LogInfo(
                    "schichtplaner.schichtarten_loaded",
                    configure);
            }
        }
    }

    /// <summary>
    /// Zeigt eine Fehlermeldung-MessageBox an, damit der Nutzer einen
    /// Vorfallausgang sieht.
    /// </summary>
    private async Task ShowErrorAsync(string message)
    {
        // The message can be shown only when the handler is an SmMessageBox; otherwise the user
        // sees nothing and GuardTripped records the missing handler.
        if (StateProvider.GetMessageBoxHandler() is SmMessageBox mbox)
        {
            await mbox.ShowMessageBoxAsync(
                message,
                MessageType.Error,
                MessageBoxButtons.Ok,
                null,
                _ => Task.CompletedTask);
            return;
        }

        SchichtplanerTelemetry.GuardTripped(
            "planer.change_shift",
            "message_box_handler_null");
    }

    /// <summary>
    /// Wandelt einen Win32-BGR-Integer (als String) in eine CSS-Hexfarbe um.
    /// Gibt null zurueck wenn der Input ungueltig ist.
    /// </summary>
    private static string? Win32ColorToHex(string? raw)
    {
        // Empty or non-numeric input yields null rather than a color.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!int.TryParse(raw, out var win32Color)) return null;
        // Win32 colors keep red in the low byte: "255" gives R=255 and "#FF0000", while "16711680"
        // (0xFF0000) gives "#0000FF"; alpha is not written out.
        var c = ColorTranslator.FromWin32(win32Color);
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private async Task Ok_Clicked(MouseEventArgs obj)
    {
        // With no selection, or an id missing from the loaded list, OK returns early and the
        // dialog stays open.
        var selected = _schichtarten.FirstOrDefault(s => s.Id == _selectedSchichtartId);
        if (selected == null) return;

        // The window closes before the callback runs, so the OnConfirmed handler sees the dialog
        // already hidden.
        Hide();
        await InvokeAsync(StateHasChanged);

        await OnConfirmed.InvokeAsync(new SchichtChangeArgs(
            _userId,
            _date,
            _azeId,
            selected.Bezeichnung,
            selected.Id,
            _expectEmptyDay));
    }

    /// <summary>
    /// Cancel raises no callback; the stored user, date and id stay until the next ShowAsync
    /// overwrites them.
    /// </summary>
    private async Task Cancel_Clicked(MouseEventArgs obj)
    {
        Hide();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hiding has no effect when the window reference was never set.
    /// </summary>
    private void Hide()
    {
        if (_baseWindow != null)
            _baseWindow.IsVisible = false;
    }
}
