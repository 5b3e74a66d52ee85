/*
 * Builds plain-text log blocks: a full exception report with its chain of inner exceptions, or a
 * fixed-width table of BaCopTask rows. Both writers assemble their whole block in a StringBuilder
 * first, then hand it to Log4NetLogger as one call while holding a shared semaphore, so concurrent
 * callers never interleave their lines. The snapshot writer sizes each column from its content and
 * pads or truncates every cell with cnn. GetLogPath derives the reported file path from the
 * configured work path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using PririDex.Common.BaCop;

namespace PririDex.SharedComponents.Logging;

/// <summary>
/// Simple, thread-safe logger that writes BaCopTask rows as a human readable table into the application log.
/// </summary>
public static class BaCopTaskTableLogger
{
    /// <summary>
    /// Shared by both writers; a count of one lets only one block through to the logger at a time,
    /// and WaitAsync waits without blocking a thread.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    public static async Task<string> LogExceptionAsync(
        Exception ex,
        string message = null,
        [CallerMemberName] string member = null,
        string fileName = "BaCopTasks.log",
        bool append = true,
        CancellationToken ct = default)
    {
        // A null exception logs nothing and yields an empty string.
        if (ex is null)
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();

        sb.AppendLine("===== EXCEPTION =====");
        sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");

        if (!string.IsNullOrWhiteSpace(message))
        {
            sb.AppendLine($"Message: {message}");
        }

        sb.AppendLine($"Exception Type: {ex.GetType().FullName}");
        sb.AppendLine($"Exception Message: {ex.Message}");

        if (!string.IsNullOrWhiteSpace(member))
        {
            sb.AppendLine($"Caller: {member}");
        }

        sb.AppendLine();

        // Level 0 is the outer exception itself, so an exception wrapping one inner exception
        // produces levels 0 and 1.
        int depth = 0;
        Exception current = ex;

        while (current != null)
        {
            sb.AppendLine($"--- Inner Exception Level {depth} ---");
            sb.AppendLine($"Type: {current.GetType().FullName}");
            sb.AppendLine($"Message: {current.Message}");
            sb.AppendLine("StackTrace:");
            sb.AppendLine(current.StackTrace ?? "(no stack trace)");
            sb.AppendLine();

            current = current.InnerException;
            depth++;
        }

        sb.AppendLine("=====================");
        sb.AppendLine(); // Leerzeile nach jedem Eintrag

        GetLogPath(fileName);

        // The block is already built here; if ct cancels during the wait, an
        // OperationCanceledException is thrown and nothing is logged.
        await _lock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            // The leading newline starts the block on its own line after the logger's line prefix.
            Common.Logging.Log4NetLogger.Fatal(typeof(BaCopTaskTableLogger), Environment.NewLine + sb.ToString());
        }
        finally
        {
            // Releasing in finally keeps a throwing logger from holding the semaphore and stalling
            // every later call.
            _lock.Release();
        }

        return string.Empty;
    }

    /// <summary>
    /// Schreibt einen Snapshot der gegebenen Tasks ins Log und liefert den Log-Pfad.
    /// Die Spaltenbreite richtet sich nach dem längsten Wert; Werte werden ggf. auf 60 Zeichen abgeschnitten.
    /// </summary>
    public static async Task<string> WriteSnapshotAsync(
        IEnumerable<BaCopTask> tasks,
        string? search = null,
        string? sortBy = null,
        bool? ascending = null,
        string fileName = "BaCopTasks.log",
        bool append = true,
        CancellationToken ct = default)
    {
        // Null input throws, while an empty sequence returns the path without writing anything.
        if (tasks == null)
        {
            throw new ArgumentNullException(nameof(tasks));
        }

        List<BaCopTask> list = tasks.ToList();

        if (list.Count == 0)
        {
            return GetLogPath(fileName);
        }

        StringBuilder sb = new();

        // Titel / Meta
        sb.AppendLine($"===== BaCopTasks Snapshot {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} =====");

        // The Meta line appears only when at least one of search, sortBy or ascending was
        // supplied.
        if (!string.IsNullOrWhiteSpace(search) || !string.IsNullOrWhiteSpace(sortBy) || ascending.HasValue)
        {
            sb.Append("Meta: ");
            if (!string.IsNullOrWhiteSpace(search))
            {
                sb.Append($"Search=\"{search}\" ");
            }

            if (!string.IsNullOrWhiteSpace(sortBy))
            {
                sb.Append($"SortBy={sortBy} ");
            }

            if (ascending.HasValue)
            {
                sb.Append($"Asc={ascending.Value} ");
            }

            sb.AppendLine();
        }

        sb.AppendLine($"Count={list.Count}");
        sb.AppendLine();

        // Überschriften
        string[] headers = { "Aktion", "Benutzer", "Status", "Start", "Ende", "Dauer", "CTT", "PST", "STT", "TTT" };

        // Zeilen erzeugen (alle Werte als Strings)
        List<string[]> table = list.Select(t => new[]
        {
                t.Action ?? "(Leer)",
                t.UserName ?? "",
                t.Status ?? "",
                FormatTime(t.StartTime, "dd.MM.yy HH:mm:ss"),
                FormatEnd(t.EndTime),
                FormatDuration(t.Duration),
                FormatDuration(t.CTT),
                FormatDuration(t.PST),
                FormatDuration(t.STT),
                FormatDuration(t.TTT)
            }).ToList();

        // Spaltenbreiten bestimmen: max(Header, max(Zeile)) und cap auf 60
        int[] widths = Enumerable.Range(0, headers.Length)
            .Select(col =>
            {
                // A column is as wide as its header or its longest cell, capped at 60; for
                // example, "Status" (6) with cells "OK" and "Running" gives 7, and a 75-character
                // action gives 60.
                int max = headers[col].Length;
                foreach (string[] row in table)
                {
                    max = Math.Max(max, row[col]?.Length ?? 0);
                }
                return Math.Min(max, 60);
            })
            .ToArray();

        // Header-Zeile
        sb.AppendLine(string.Join(" | ", headers.Select((h, i) => cnn(h, widths[i]))));
        // Each "-+-" joint is three characters, the same as the " | " separator, so the dashes
        // line up under the header columns.
        sb.AppendLine(string.Join("-+-", widths.Select(w => new string('-', w))));

        // Datenzeilen
        foreach (string[] row in table)
        {
            // Each cell goes through cnn, which pads or truncates it to exactly its column width.
            sb.AppendLine(string.Join(" | ", row.Select((c, i) => cnn(c, widths[i]))));
        }

        sb.AppendLine();

        string path = GetLogPath(fileName);

        await _lock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            Common.Logging.Log4NetLogger.Info(typeof(BaCopTaskTableLogger), Environment.NewLine + sb.ToString());
        }
        finally
        {
            _lock.Release();
        }

        return path;
    }

    /// <summary>
    /// Liefert den Dateipfad zur Log-Datei im Arbeitsverzeichnis (Default-Dateiname: BaCopTasks.log).
    /// </summary>
    public static string GetLogPath(string fileName = "BaCopTasks.log")
    {
        // A blank name falls back to the default file name; any other name is trimmed.
        fileName = string.IsNullOrWhiteSpace(fileName) ? "BaCopTasks.log" : fileName.Trim();
        return Path.Combine(PririDex.Common.Models.Identity.ConfigurationHelper.WorkPath, fileName);
    }

    // ------------------- Helpers -------------------

    /// <summary>Zeitformatierung für dt (Kultur-sicher).</summary>
    private static string FormatTime(DateTime dt, string format = "HH:mm:ss")
    {
        return dt.ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>Endzeit formatieren: bei MinValue => "—".</summary>
    private static string FormatEnd(DateTime dt)
    {
        // DateTime.MinValue stands for no end time; end times use the default time-only format,
        // while start times include the date.
        return (dt == DateTime.MinValue) ? "—" : FormatTime(dt);
    }

    /// <summary>Dauer als Sekunden mit 3 Nachkommastellen.</summary>
    private static string FormatDuration(TimeSpan ts)
    {
        // Formatted with the current culture, so 1.5 seconds renders as "1.500s", or as "1,500s"
        // under a German culture.
        return $"{ts.TotalSeconds:0.000}s";
    }

    /// <summary>
    /// Sorgt für exakt 'width' Zeichen: kürzt auf 'width' (mit … am Ende) oder padded rechts.
    /// </summary>
    internal static string cnn(string s, int width)
    {
        // A null cell is treated as empty and padded like any other.
        if (s is null)
        {
            s = "";
        }

        if (s.Length > width)
        {
            // With width 5, "Benutzername" becomes "Benu…"; Math.Max keeps the Substring length
            // non-negative when width is 0.
            return s.Substring(0, Math.Max(0, width - 1)) + "…";
        }
        else
        {
            return s.PadRight(width);
        }
    }
}
