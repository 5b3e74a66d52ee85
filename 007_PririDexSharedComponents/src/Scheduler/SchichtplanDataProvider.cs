using System.Drawing;
using System.Globalization;
using Sentry;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Caches the daily shift assignments around a view date and serves them synchronously
/// to the calendar's <c>OnSlotRender</c> callback.
///
/// Indexed per user key and per day. Plan rows whose <c>SchichtColor</c> starts with
/// <c>aBW</c> are skipped; the other plan rows color their shift band with the
/// <c>BackColor</c> sent by the server. Absences come from the Abweichung rows.
///
/// Cache semantics:
/// - Three weeks back and five weeks forward of the anchor.
/// - Loaded ranges hit memory while covered.
/// - <see cref="Invalidate"/> drops the whole window so the next
///   <see cref="EnsureRangeAsync"/> call reloads — used after any user/time-frame change
///   and after planned-shift edits.
/// </summary>
internal sealed class SchichtplanDataProvider
{
    /// <summary>Lookback window: days loaded before the anchor.</summary>
    private const int DaysBefore = 21;

    /// <summary>Lookahead window: days loaded after the anchor.</summary>
    private const int DaysAfter = 35;

    /// <summary>
    /// Server shift time definition, used to expand shift codes into time bands.
    /// </summary>
    private sealed class SchichtZeit
    {
        public TimeSpan? Von { get; set; }
        public TimeSpan? Bis { get; set; }
        public string? Kuerzel { get; set; }
    }

    /// <summary>
    /// One time band of a plan row, expanded from its shift code/time range:
    /// <c>From</c> – <c>To</c> within the day. <c>IsAbweichung</c> bands carry a category
    /// color that wins over shift bands; shift bands fill only where no category band covers.
    /// </summary>
    private readonly struct Band
    {
        public Band(TimeSpan from, TimeSpan to, string color, bool isAbweichung, string? label)
        {
            From = from;
            To = to;
            Color = color;
            IsAbweichung = isAbweichung;
            Label = label;
        }

        public TimeSpan From { get; }
        public TimeSpan To { get; }
        public string Color { get; }
        public bool IsAbweichung { get; }

        /// <summary>Shift short code (or category title) shown at the start of the slot.</summary>
        public string? Label { get; }
    }

    /// <summary>
    /// Per-day coloring: whole-day category coloring and timed bands from shift codes
    /// and time-specific categories.
    /// </summary>
    private sealed class DayEntry
    {
        /// <summary>Category color of a whole-day absence; overrides the row color.</summary>
        public string? GanztagsAbwColor { get; set; }

        /// <summary>Category title of the whole-day absence; first slot only.</summary>
        public string? GanztagsAbwLabel { get; set; }

        public List<Band> Bands { get; } = new();
    }

    private static readonly TimeSpan FullDay = TimeSpan.FromHours(24);
    private static long _globalInvalidationVersion;

    private readonly IAccountManagement _stateProvider;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    private Dictionary<string, Dictionary<DateOnly, DayEntry>> _days = new();
    private Dictionary<string, SchichtZeit>? _zeitByKuerzel;
    private Dictionary<string, SchichtZeit>? _zeitByBezeichnung;
    private HashSet<string> _userKeys = new();
    private DateTime? _loadedFrom;
    private DateTime? _loadedTo;
    private long _observedInvalidationVersion;

    /// <summary>
    /// Creates a provider bound to the given account/transport abstraction.
    /// </summary>
    public SchichtplanDataProvider(IAccountManagement stateProvider)
    {
        _stateProvider = stateProvider;
        // A new instance starts at the current version, so an InvalidateAll from before it existed
        // does not force a reload.
        _observedInvalidationVersion = Volatile.Read(ref _globalInvalidationVersion);
    }

    /// <summary>True once at least one window has been loaded successfully (false = not yet loaded or load failed).</summary>
    public bool HasData { get; private set; }

    /// <summary>
    /// Valid <c>UserKey</c> values — those the backend actually returned as shift rows.
    /// </summary>
    public IReadOnlySet<string> UserKeys => _userKeys;

    /// <summary>
    /// Ensures a week window containing <paramref name="anchor"/> has been loaded.
    /// Safe to call concurrently and on every navigation — requests are
    /// collapsed by an internal lock; covered ranges are served from memory.
    ///
    /// The window is <see cref="DaysBefore"/> + <see cref="DaysAfter"/> days: three weeks back and
    /// five weeks forward of the anchor.
    /// </summary>
    public async Task EnsureRangeAsync(DateTime anchor, bool forceRefresh = false)
    {
        var from = anchor.Date.AddDays(-DaysBefore);
        var to = anchor.Date.AddDays(DaysAfter);

        // This is checked before the covered test, so a global invalidation is never hidden by a
        // cached window.
        ApplyGlobalInvalidation();

        if (!forceRefresh && IsCovered(from, to))
        {
            return;
        }

        await _loadLock.WaitAsync();
        try
        {
            // Re-check under the lock: another caller may already have covered it
            // (or, after invalidation, we must reload deliberately).
            ApplyGlobalInvalidation();

            // Invalidate runs under the lock, so a forced reload cannot clear data that a
            // concurrent load is still writing.
            if (forceRefresh)
            {
                // This also resets the shift time definitions, so a forced refresh reloads them as
                // well.
                Invalidate();
            }
            else if (IsCovered(from, to))
            {
                return;
            }

            await LoadRangeAsync(from, to);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Drops all cached data and the loaded window, so the next
    /// <see cref="EnsureRangeAsync"/> reloads. Call this after any plan edit or
    /// user / timeframe change.
    /// </summary>
    public void Invalidate()
    {
        HasData = false;
        _loadedFrom = null;
        _loadedTo = null;
        _days = new Dictionary<string, Dictionary<DateOnly, DayEntry>>();
        _userKeys = new HashSet<string>();
        _zeitByKuerzel = null;
        _zeitByBezeichnung = null;
    }

    /// <summary>
    /// Invalidates every scheduler data provider instance after a shift configuration change.
    /// </summary>
    public static void InvalidateAll() => Interlocked.Increment(ref _globalInvalidationVersion);

    private void ApplyGlobalInvalidation()
    {
        // Each InvalidateAll bumps a shared counter, and every instance compares it with the last
        // version it applied. Missed bumps fold into a single reload, because only inequality is
        // checked.
        var currentVersion = Volatile.Read(ref _globalInvalidationVersion);
        if (currentVersion == _observedInvalidationVersion)
        {
            return;
        }

        Invalidate();
        _observedInvalidationVersion = currentVersion;
    }

    /// <summary>
    /// Synchronous per-slot lookup used from the calendar's <c>OnSlotRender</c>.
    /// Returns the color and label for a slot, or an empty slot info when nothing is cached.
    /// </summary>
    /// <param name="userKey">The slot's <c>UserKey</c> (CalendarUser.Id string, the backend user id).</param>
    /// <param name="slotStart">The slot's local start time.</param>
    /// <param name="slotEnd">The slot's local end time.</param>
    public SlotInfo GetSlotInfo(string userKey, DateTime slotStart, DateTime slotEnd)
    {
        // Until a load succeeds, every slot stays uncolored, even if an older cache is still in
        // memory.
        if (!HasData || !_days.TryGetValue(userKey, out var byDay))
        {
            return default;
        }

        if (!byDay.TryGetValue(DateOnly.FromDateTime(slotStart), out var day))
        {
            return default;
        }

        var slotTimeOfDay = slotStart.TimeOfDay;
        // The end is built from the start's time of day plus the slot length, not from
        // slotEnd.TimeOfDay. That way a slot ending at midnight compares as 24:00 and not 00:00. A
        // 23:30 slot of 30 minutes gives 23:30–24:00.
        var slotEndTimeOfDay = slotTimeOfDay + (slotEnd - slotStart);

        // Whole-day category coloring colors the whole day at the category color.
        if (day.GanztagsAbwColor != null)
        {
            return new SlotInfo(
                day.GanztagsAbwColor,
                slotTimeOfDay == TimeSpan.Zero ? day.GanztagsAbwLabel : null);
        }

        // Any category band overlapping the slot colors it at the category color;
        // otherwise the first shift band overlapping the slot colors it.
        string? schichtColor = null;
        string? schichtLabel = null;
        foreach (var band in day.Bands)
        {
            // Half-open overlap test: a band ending exactly at the slot start, or starting exactly
            // at the slot end, does not touch the slot. Bands 08:00–12:00 and 12:00–16:00 each
            // fill their own slots without sharing one.
            if (band.From >= slotEndTimeOfDay || band.To <= slotTimeOfDay)
            {
                continue;
            }

            // The label goes only on the slot where the band begins, so a band spanning many slots
            // shows its code once. A band that began before this slot colors it but adds no text.
            var isStart = band.From >= slotTimeOfDay && band.From < slotEndTimeOfDay;

            // A category band wins at once, whatever order the bands were added in. That is why
            // shift bands are only remembered and not returned.
            if (band.IsAbweichung)
            {
                return new SlotInfo(band.Color, isStart ? band.Label : null);
            }

            // Of several overlapping shift bands, the first one added keeps the slot. This happens
            // when an overnight tail from the previous day meets a shift of the current day.
            if (schichtColor == null)
            {
                schichtColor = band.Color;
                schichtLabel = isStart ? band.Label : null;
            }
        }

        return new SlotInfo(schichtColor, schichtLabel);
    }

    /// <summary>
    /// Coverage needs the whole requested window inside the loaded one. Moving the anchor by one
    /// day forward or back loads all 56 days again.
    /// </summary>
    private bool IsCovered(DateTime from, DateTime to)
        => HasData && _loadedFrom.HasValue && _loadedTo.HasValue
           && _loadedFrom.Value <= from && _loadedTo.Value >= to;

    /// <summary>
    /// Loads ranges and rebuilds the per user per day cache. When the response has no
    /// data HasData goes false, so every later range reloads. A transport error is a
    /// soft fail: it stays false but is logged to Sentry and the scheduler keeps working.
    /// </summary>
    private async Task LoadRangeAsync(DateTime from, DateTime to)
    {
        try
        {
            var serializerOptions = StandardSerializerOptions.GetOptions();

            var request = new PostData<SchichtplanDataResponse>(_stateProvider);

            var planResponse = await request.PostDataObject(
                url: "Schichtplaner/GetPlanData",
                client: _stateProvider.GetHttpClient(),
                new SchichtplanDataRequest
                {
                    Token = _stateProvider.GetTokenId(),
                    StartDate = from,
                    EndDate = to
                },
                typeof(SchichtplanDataRequest),
                serializerOptions: serializerOptions);

            if (planResponse?.Data == null)
            {
                Log4NetLogger.Info(typeof(SchichtplanDataProvider),
                    $"Schichtplan GetPlanData returned no data for {from:yyyy-MM-dd}..{to:yyyy-MM-dd}.");
                // Cleared state is kept apart from the loaded window. _loadedFrom stays as it was,
                // but IsCovered also requires HasData, so the next call retries.
                HasData = false;
                return;
            }

            // Shift time definitions for band expansion (once per load cycle; reset by Invalidate).
            if (_zeitByKuerzel == null)
            {
                await LoadSchichtZeitenAsync(serializerOptions);
            }

            // A failure here is absorbed inside the call, giving an empty list. The plan still
            // loads and only absence coloring is lost.
            var abwRows = await LoadAbweichungenAsync(from, to, serializerOptions);

            RebuildCache(planResponse.Data, abwRows, from, to);

            _loadedFrom = from;
            _loadedTo = to;
            HasData = true;
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(SchichtplanDataProvider),
                $"Schichtplan GetPlanData failed for {from:yyyy-MM-dd}..{to:yyyy-MM-dd}.", exception);
            SentrySdk.CaptureException(exception);
            // Any exception, including one from LoadSchichtZeitenAsync or RebuildCache, leaves the
            // old _days in place but hidden, because HasData is false.
            HasData = false;
        }
    }

    /// <summary>
    /// Loads the shift time definitions (<c>von</c>/<c>bis</c>) used to expand
    /// shift bands. Without them the scheduler falls back to whole-day shift paint.
    /// </summary>
    private async Task LoadSchichtZeitenAsync(System.Text.Json.JsonSerializerOptions serializerOptions)
    {
        var request = new PostData<SchichtplanSchichtartResponse>(_stateProvider);
        var response = await request.PostDataObject(
            url: "Schichtplaner/GetSchichtarten",
            client: _stateProvider.GetHttpClient(),
            new SchichtplanSchichtartRequest
            {
                Token = _stateProvider.GetTokenId(),
                UserId = 0,
                Date = DateTime.Today,
                IncludeAll = true
            },
            typeof(SchichtplanSchichtartRequest),
            serializerOptions: serializerOptions);

        if (response?.Data == null)
        {
            return;
        }

        var byKuerzel = new Dictionary<string, SchichtZeit>(StringComparer.OrdinalIgnoreCase);
        var byBezeichnung = new Dictionary<string, SchichtZeit>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in response.Data)
        {
            var zeit = new SchichtZeit
            {
                Von = ParseClockTime(s.Von),
                Bis = ParseClockTime(s.Bis),
                Kuerzel = s.Kuerzel,
            };
            // The first definition for a code or title wins, and later duplicates are ignored. The
            // lookup ignores case.
            if (!string.IsNullOrWhiteSpace(s.Kuerzel) && !byKuerzel.ContainsKey(s.Kuerzel))
            {
                byKuerzel.Add(s.Kuerzel, zeit);
            }

            if (!string.IsNullOrWhiteSpace(s.Bezeichnung) && !byBezeichnung.ContainsKey(s.Bezeichnung))
            {
                byBezeichnung.Add(s.Bezeichnung, zeit);
            }
        }

        _zeitByKuerzel = byKuerzel;
        _zeitByBezeichnung = byBezeichnung;
    }

    /// <summary>
    /// Loads the Abweichung rows of the range. Failures are soft:
    /// without them only Schicht coloring is available.
    /// </summary>
    private async Task<List<SchichtplanAbweichung>> LoadAbweichungenAsync(
        DateTime from,
        DateTime to,
        System.Text.Json.JsonSerializerOptions serializerOptions)
    {
        try
        {
            var request = new PostData<SchichtplanAbwResponse>(_stateProvider);
            var response = await request.PostDataObject(
                url: "Schichtplaner/GetAbweichungenRange",
                client: _stateProvider.GetHttpClient(),
                new SchichtplanAbwRangeRequest
                {
                    Token = _stateProvider.GetTokenId(),
                    StartDate = from,
                    EndDate = to
                },
                typeof(SchichtplanAbwRangeRequest),
                serializerOptions: serializerOptions);

            return response?.Data ?? new List<SchichtplanAbweichung>();
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(SchichtplanDataProvider),
                $"Schichtplan GetAbweichungenRange failed for {from:yyyy-MM-dd}..{to:yyyy-MM-dd}; Dienst coloring remains available.",
                exception);
            SentrySdk.CaptureException(exception);
            return new List<SchichtplanAbweichung>();
        }
    }

    private void RebuildCache(
        List<SchichtplanData> planRows,
        List<SchichtplanAbweichung> abwRows,
        DateTime from,
        DateTime to)
    {
        var days = new Dictionary<string, Dictionary<DateOnly, DayEntry>>();
        var userKeys = new HashSet<string>();

        // Shift bands built from the row's shift code + time range, colored by its BackColor.
        // Absence rows (SchichtColor aBW*) get no shift band.
        foreach (var row in planRows)
        {
            if (string.IsNullOrWhiteSpace(row.Key))
            {
                continue;
            }

            // Keep the valid key set un-gated: even filtered-out rows prove the key exists.
            userKeys.Add(row.Key);

            if (!row.StarTime.HasValue)
            {
                continue;
            }

            // An aBW* row is an absence. Its coloring comes from the Abweichung rows, so drawing a
            // shift band here would only be hidden or would duplicate it.
            if (row.SchichtColor?.StartsWith("aBW", StringComparison.OrdinalIgnoreCase) == true)
            {
                continue;
            }

            var schichtColor = Win32ColorToHex(row.BackColor);
            if (schichtColor == null)
            {
                continue;
            }

            var day = DateOnly.FromDateTime(row.StarTime.Value);
            var zeit = FindSchichtZeit(row.SchichtKuerzel, row.Kuerzel, row.Schicht);
            // The display code comes from the definition first. If the definition has none, it
            // falls back to the row's SchichtKuerzel, then its Kuerzel.
            var schichtKuerzel = zeit?.Kuerzel;
            if (string.IsNullOrWhiteSpace(schichtKuerzel))
            {
                schichtKuerzel = string.IsNullOrWhiteSpace(row.SchichtKuerzel)
                    ? row.Kuerzel
                    : row.SchichtKuerzel;
            }

            // Von and Bis define the band. Equal times are 24h; Bis below Von is overnight.
            if (zeit?.Von is { } von && zeit.Bis is { } bis)
            {
                // Same-day shift: Von 06:00, Bis 14:00 gives a single band 06:00–14:00.
                if (bis > von)
                {
                    AddBand(days, row.Key, day, new Band(von, bis, schichtColor, false, schichtKuerzel));
                    continue;
                }

                // Bis at or before Von splits into two bands: tonight's part up to 24:00 and
                // tomorrow's part from 00:00. For example, 22:00–06:00 gives 22:00–24:00 on the
                // day and 00:00–06:00 on the next day. When Bis equals Von, as in 00:00–00:00, the
                // first part covers the whole day and the tail is empty.
                AddBand(days, row.Key, day, new Band(von, FullDay, schichtColor, false, schichtKuerzel));
                // The tail can fall on the day after the loaded window. It is cached anyway but
                // never looked up until a window covers it.
                AddBand(days, row.Key, day.AddDays(1), new Band(TimeSpan.Zero, bis, schichtColor, false, schichtKuerzel));
                continue;
            }

            // Without a definition the row cannot be narrowed: paint the whole shift day.
            AddBand(days, row.Key, day, new Band(TimeSpan.Zero, FullDay, schichtColor, false, schichtKuerzel));
        }

        // Category coloring from the Abweichung rows.
        foreach (var row in abwRows)
        {
            if (row.UserId is not { } userId || string.IsNullOrWhiteSpace(row.BackColor))
            {
                continue;
            }

            var beginn = row.Begin ?? row.StartDate;
            if (beginn is not { } begin)
            {
                continue;
            }

            // The key is the backend user id in its default ToString form, so it lines up with the
            // plan rows' Key. Absences of users without plan rows are still cached, but these
            // users do not join UserKeys.
            var key = userId.ToString();
            var start = begin.Date;
            var end = (row.End ?? start).Date;

            // Defensive clip to the loaded window.
            if (start < from) start = from;
            if (end > to) end = to;

            // Rows without both Von and Bis are treated as whole-day, even when Ganztags is false.
            var ganzerTag = row.Ganztags == true || row.Von == null || row.Bis == null;
            var kuerzel = string.IsNullOrWhiteSpace(row.Kuerzel) ? row.Bezeichnung : row.Kuerzel;

            // Clipping can push start past end, and then the loop adds nothing. A row with no End
            // covers only its begin day.
            for (var day = start; day <= end; day = day.AddDays(1))
            {
                var date = DateOnly.FromDateTime(day);
                if (ganzerTag)
                {
                    // Whole-day category coloring, overriding the row color.
                    var entry = GetEntry(days, key, date);
                    // Several whole-day rows on the same day overwrite each other, so the last row
                    // in the response wins.
                    entry.GanztagsAbwColor = row.BackColor;
                    entry.GanztagsAbwLabel = kuerzel;
                    continue;
                }

                // Time-specific category coloring.
                var von = row.Von!.Value.TimeOfDay;
                var bis = row.Bis!.Value.TimeOfDay;
                // A timed category whose Bis is at or before Von is stretched to midnight on each
                // day it covers. It does not wrap into the next day the way shifts do.
                if (bis <= von)
                {
                    bis = FullDay;
                }

                AddBand(days, key, date, new Band(von, bis, row.BackColor!, true, kuerzel));
            }
        }

        // The cache and the key set are swapped in whole only after the rebuild finishes. A slot
        // lookup therefore never sees a half-built dictionary.
        _days = days;
        _userKeys = userKeys;
    }

    /// <summary>
    /// Shift time definition for a shift code: primary by the row's <c>SchichtKuerzel</c>,
    /// then the <c>Kuerzel</c>, then the shift title as last fallback.
    /// </summary>
    private SchichtZeit? FindSchichtZeit(string? schichtKuerzel, string? kuerzel, string? bezeichnung)
    {
        if (_zeitByKuerzel != null)
        {
            // The code keys come before the title, because titles are the weakest match. A row
            // whose codes are unknown can still find its time by its Schicht title.
            if (!string.IsNullOrWhiteSpace(schichtKuerzel) && _zeitByKuerzel.TryGetValue(schichtKuerzel, out var byShift))
            {
                return byShift;
            }

            if (!string.IsNullOrWhiteSpace(kuerzel) && _zeitByKuerzel.TryGetValue(kuerzel, out var byKuerzel))
            {
                return byKuerzel;
            }
        }

        if (_zeitByBezeichnung != null
            && !string.IsNullOrWhiteSpace(bezeichnung)
            && _zeitByBezeichnung.TryGetValue(bezeichnung, out var byTitle))
        {
            return byTitle;
        }

        return null;
    }

    private static void AddBand(
        Dictionary<string, Dictionary<DateOnly, DayEntry>> days,
        string userKey,
        DateOnly day,
        Band band)
        => GetEntry(days, userKey, day).Bands.Add(band);

    private static DayEntry GetEntry(
        Dictionary<string, Dictionary<DateOnly, DayEntry>> days,
        string userKey,
        DateOnly day)
    {
        if (!days.TryGetValue(userKey, out var byDay))
        {
            byDay = new Dictionary<DateOnly, DayEntry>();
            days.Add(userKey, byDay);
        }

        if (!byDay.TryGetValue(day, out var entry))
        {
            entry = new DayEntry();
            byDay.Add(day, entry);
        }

        return entry;
    }

    /// <summary>Parses an <c>HH:mm</c> server time string. Null/empty/unparseable yields null.</summary>
    private static TimeSpan? ParseClockTime(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && TimeSpan.TryParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Converts a Win32 color stored as a decimal value to the CSS <c>#RRGGBB</c> string
    /// the renderer expects. Returns null when the raw value is missing or not a valid decimal.
    /// </summary>
    private static string? Win32ColorToHex(string? raw)
    {
        // int.TryParse uses the current culture and rejects hexadecimal text. An unparseable color
        // drops the shift band entirely.
        if (string.IsNullOrWhiteSpace(raw) || !int.TryParse(raw, out var argb))
        {
            return null;
        }

        // A Win32 color is stored as 0x00BBGGRR. FromWin32 swaps it into R, G and B, and alpha is
        // left out. For example, 255 becomes #FF0000.
        var color = ColorTranslator.FromWin32(argb);
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// The backcolor of one cached slot: <c>Color</c> null means no coloring
    /// (no data, no row for that user/day, or no band covering the slot).
    /// <c>Label</c> (shift code / category title) is set once per band, on its first slot.
    /// </summary>
    internal readonly struct SlotInfo
    {
        /// <summary>Creates a slot info with the given color and optional first-slot label.</summary>
        public SlotInfo(string? color, string? label)
        {
            Color = color;
            Label = label;
        }

        /// <summary>The slot highlight color, or null when the slot is not colored.</summary>
        public string? Color { get; }

        /// <summary>The display text shown at the start of a band, or null for secondary slots.</summary>
        public string? Label { get; }
    }
}
