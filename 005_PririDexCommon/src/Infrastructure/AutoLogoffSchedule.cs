using System;
using System.Collections.Generic;
using System.Globalization;

namespace PririDex.Common.Infrastructure;

/// <summary>
/// Pure, side-effect-free rules for the desktop automatic-logoff service: where a service's
/// wall-clock schedule is configured (notify mode) and how its clock times are parsed and turned
/// into the next occurrence.
/// </summary>
public static class AutoLogoffSchedule
{
    /// <summary>Config section holding <see cref="DecideTimeKey"/> / <see cref="SnoozeKey"/>.</summary>
    public const string Section = "Application";

    /// <summary>Config section with one named wall-clock time per shift (see <see cref="ShiftTimeKeys"/>).</summary>
    public const string ShiftSection = "Schichtbuch";

    /// <summary>Semicolon-separated wall-clock times ("HH:mm" or "H:mm"); empty/invalid → "no window ever".</summary>
    public const string DecideTimeKey = "AutoLogoffDecideTime";

    /// <summary>Minutes of postponement granted per "Später" click (positive integer).</summary>
    public const string SnoozeKey = "AutoLogoffSnooze";

    /// <summary>
    /// Fallbacks for ParsePositiveIntOrDefault when a config value is missing, zero or negative.
    /// </summary>
    public const int DefaultDecideSeconds = 30;
    public const int DefaultSnoozeMinutes = 10;

    /// <summary>Named shift times in <see cref="ShiftSection"/>.</summary>
    public static readonly IReadOnlyList<string> ShiftTimeKeys = ["Fruehschicht", "Spaetschicht", "Nachtschicht"];

    /// <summary>
    /// Parses "H:mm"/"HH:mm" tokens separated by ';'. Duplicates (e.g. "9:00" and "09:00") collapse to
    /// one occurrence. Empty input or no valid token at all → false ("the window never opens").
    /// </summary>
    public static bool TryParseTimes(string? raw, out IReadOnlyList<TimeOnly> times)
    {
        var parsed = new List<TimeOnly>();
        // The list is handed out before any early return, so callers get an empty list rather than
        // null even when parsing fails.
        times = parsed;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var seen = new HashSet<TimeOnly>();
        foreach (var token in raw.Split(';'))
        {
            var trimmed = token.Trim();
            if (trimmed.Length == 0)
                continue;
            // "H:mm" also takes two-digit hours, so the "HH:mm" attempt is only a second chance; a
            // token that fails both is skipped silently instead of failing the whole list.
            if ((TimeOnly.TryParseExact(trimmed, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ||
                 TimeOnly.TryParseExact(trimmed, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) &&
                seen.Add(time))
            {
                parsed.Add(time);
            }
        }

        // One valid token is enough; invalid neighbours such as "9:00;abc" still yield true with a
        // single time.
        return parsed.Count > 0;
    }

    /// <summary>
    /// The earliest instant after <paramref name="now"/> matching some schedule time. A time equal to
    /// <paramref name="now"/> counts as already passed. An empty schedule is a caller error — check
    /// <see cref="TryParseTimes"/> first.
    /// </summary>
    public static DateTime GetNextOccurrence(DateTime now, IReadOnlyList<TimeOnly> times)
    {
        ArgumentNullException.ThrowIfNull(times);
        if (times.Count == 0)
            throw new ArgumentException("At least one automatic-logoff time is required.", nameof(times));

        DateTime? next = null;
        foreach (var time in times)
        {
            var occurrence = now.Date.Add(time.ToTimeSpan());
            // Using <= keeps a time equal to now from firing twice; at 09:00 sharp a "9:00" entry
            // moves to 09:00 the next day.
            if (occurrence <= now)
                occurrence = occurrence.AddDays(1);
            if (next is null || occurrence < next.Value)
                next = occurrence;
        }

        // Unreachable for a non-empty list, since the first time always sets next; the throw only
        // satisfies the nullable type.
        return next ?? throw new InvalidOperationException("A non-empty schedule did not produce a next occurrence.");
    }

    /// <summary>Invariant-culture positive integer config value → fallback (null/garbage/zero/negative).</summary>
    public static int ParsePositiveIntOrDefault(string? raw, int fallback)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : fallback;
}
