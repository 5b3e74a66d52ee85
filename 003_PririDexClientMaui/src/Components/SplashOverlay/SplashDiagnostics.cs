/*
 * Write formats each message with a UTC timestamp, queues it and returns at once, so callers never
 * touch the disk. An interlocked flag lets at most one drain task be scheduled at a time. The
 * drain empties the queue into one batch, appends it to the existing file contents under a lock,
 * trims the result through SplashDiagnosticLogPolicy and rewrites the whole file. Every failure
 * along this path is swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Components.SplashOverlay;

/// <summary>
/// Persists splash lifecycle messages to a bounded log file in the app data directory.
/// Entries are queued and written on a background task.
/// </summary>
internal static class SplashDiagnostics
{
    private const string LogDirectoryName = "logs";
    private const string LogFileName = "splash.log";
    private static readonly object SyncRoot = new();
    private static readonly ConcurrentQueue<string> PendingEntries = new();
    /// <summary>
    /// 0 means no drain is pending or running and 1 means one is; only the caller that moves it
    /// from 0 to 1 starts a task.
    /// </summary>
    private static int _drainScheduled;

    internal static string LogPath
        => Path.Combine(FileSystem.AppDataDirectory, LogDirectoryName, LogFileName);

    internal static void Write(string message)
    {
        try
        {
            PendingEntries.Enqueue(SplashDiagnosticLogPolicy.FormatLine(DateTimeOffset.UtcNow, message));
            ScheduleDrain();
        }
        catch
        {
            // Diagnostics must never fail the visible loading path.
        }
    }

    private static void ScheduleDrain()
    {
        // A concurrent Write that loses this exchange relies on the running drain, or on its
        // re-check in the finally block, to pick up its entry.
        if (Interlocked.CompareExchange(ref _drainScheduled, 1, 0) != 0)
        {
            return;
        }

        try
        {
            Task.Run(DrainPendingEntries);
        }
        catch
        {
            // Resetting the flag when the task cannot be started lets a later Write try again
            // instead of leaving the queue stuck with no drain.
            Interlocked.Exchange(ref _drainScheduled, 0);
        }
    }

    private static void DrainPendingEntries()
    {
        try
        {
            var entries = new List<string>();
            while (PendingEntries.TryDequeue(out var entry))
            {
                entries.Add(entry);
            }

            if (entries.Count > 0)
            {
                PersistEntries(entries);
            }
        }
        catch
        {
            // Diagnostics must never disrupt native startup ownership.
        }
        finally
        {
            // The flag is cleared before the queue is re-checked. An entry enqueued after the
            // dequeue loop but while the flag was still 1 would otherwise stay queued until the
            // next Write.
            Interlocked.Exchange(ref _drainScheduled, 0);
            if (!PendingEntries.IsEmpty)
            {
                ScheduleDrain();
            }
        }
    }

    private static void PersistEntries(IReadOnlyCollection<string> entries)
    {
        lock (SyncRoot)
        {
            var path = LogPath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The whole file is read and rewritten for every batch, so its size, and with it the
            // cost, is kept in check only by TrimToBounds.
            var existingLines = File.Exists(path)
                ? File.ReadAllLines(path).ToList()
                : [];
            existingLines.AddRange(entries);
            var values = SplashDiagnosticLogPolicy.TrimToBounds(existingLines);
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllLines(path, values, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
    }
}
