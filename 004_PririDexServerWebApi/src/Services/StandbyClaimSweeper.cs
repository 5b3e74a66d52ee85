using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using PririDex.Common.Infrastructure;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Removes standby artifacts a failed claim left behind: files named by a 32-hex claim id
/// with the submission, result, staging or seat suffix, once they are older than the minimum
/// age and no longer owned by an active claim.
/// </summary>
internal static class StandbyClaimSweeper
{
    /// <summary>
    /// Matches only lowercase hex ids and is case-sensitive, so names in other shapes are never
    /// touched.
    /// </summary>
    private static readonly Regex ArtifactName = new(
        @"^(?<id>[0-9a-f]{32})(?<kind>\.xml|_Result\.xml|_Result\.xml\.tmp|\.seat)$",
        RegexOptions.CultureInvariant);

    /// <summary>The age an artifact must exceed before it may be removed.</summary>
    internal static readonly TimeSpan MinAge = TimeSpan.FromMinutes(30);

    private static readonly ConcurrentDictionary<string, byte> WarnedClaims = new();

    /// <summary>Removes stale artifacts, returning how many files were deleted.</summary>
    internal static int Sweep(
        string workFolder,
        DateTime nowUtc,
        Func<string, bool> isActiveClaim,
        IStandbySeatReconciler? reconciler,
        Func<int, bool> isProcessRunning,
        log4net.ILog? log)
    {
        if (string.IsNullOrWhiteSpace(workFolder) || !Directory.Exists(workFolder))
        {
            return 0;
        }

        int deleted = 0;
        foreach (FileInfo file in new DirectoryInfo(workFolder)
                     .EnumerateFiles("*", SearchOption.TopDirectoryOnly))
        {
            Match match = ArtifactName.Match(file.Name);
            // Age is measured by last write time and must strictly exceed MinAge (30 min).
            if (!match.Success || nowUtc - file.LastWriteTimeUtc <= MinAge)
            {
                continue;
            }

            string claimId = match.Groups["id"].Value;
            // Files of a claim still retrying, dispatching or holding a reserved core are kept,
            // whatever their age.
            if (isActiveClaim(claimId))
            {
                continue;
            }

            // A seat file is consumed only once its seats are released: a client no longer
            // running has its seats reconciled, one still running keeps the file for a later pass.
            if (match.Groups["kind"].Value == ".seat"
                && !SeatFileMayGo(workFolder, claimId, reconciler, isProcessRunning, log))
            {
                continue;
            }

            try
            {
                file.Delete();
                deleted++;
                // Clearing the entry keeps WarnedClaims from growing with every deleted claim.
                WarnedClaims.TryRemove(claimId, out _);
            }
            catch (IOException)
            {
                // The file is gone already or still in use; the next pass retries.
            }
            catch (UnauthorizedAccessException)
            {
                // Read-only or protected; the next pass retries.
            }
        }

        return deleted;
    }

    private static bool SeatFileMayGo(
        string workFolder,
        string claimId,
        IStandbySeatReconciler? reconciler,
        Func<int, bool> isProcessRunning,
        log4net.ILog? log)
    {
        List<int> processIds;
        try
        {
            processIds = StandbySeatRecorder.ReadSeats(workFolder, claimId)
                .Select(seat => seat.Item2).Distinct().ToList();
        }
        catch (IOException)
        {
            // An unreadable seat file is kept and retried on a later pass.
            return false;
        }

        if (processIds.Count == 0)
        {
            // A seat file that lists no process ids has nothing to reconcile and may go.
            return true;
        }

        if (processIds.Any(isProcessRunning))
        {
            WarnOnce(claimId, "a process with a listed process id runs, so its seats are not"
                + " reconciled", log);
            return false;
        }

        // All stops at the first failed release, so remaining seats are retried with the whole
        // file on a later pass. With no reconciler the file may go.
        if (reconciler != null && !processIds.All(processId =>
                reconciler.TryReleaseSeat(claimId, processId)))
        {
            WarnOnce(claimId, "its seats could not be reconciled", log);
            return false;
        }

        return true;
    }

    private static void WarnOnce(string claimId, string reason, log4net.ILog? log)
    {
        // Warns at most once per claim until one of its files is deleted, since each sweep pass
        // would otherwise repeat the warning.
        if (WarnedClaims.TryAdd(claimId, 0) && log != null)
        {
            log.Warn("Standby claim " + claimId + ": a stale seat file is kept, " + reason + ".");
        }
    }

    internal static bool IsProcessRunning(int processId)
    {
        try
        {
            using System.Diagnostics.Process process =
                System.Diagnostics.Process.GetProcessById(processId);
            // GetProcessById throws ArgumentException when no process has this id, which counts as
            // not running.
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
