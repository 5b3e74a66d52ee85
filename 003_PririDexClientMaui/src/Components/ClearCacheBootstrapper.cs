/*
 * At startup, runs a cache cleanup that an earlier client run asked for by leaving a marker file;
 * when no marker exists it returns without publishing anything. It reads and deletes the marker,
 * waits for the recorded old process to exit, and resolves the WebView2 user-data root. It then
 * kills orphaned WebView2 browser processes for that profile, deletes the EBWebView profile
 * folder, deletes the selected SQLite database files and clears a credential fallback in any base
 * database that remains. Each step appends its outcome to a shared `targets` list, and the whole
 * list is published once through ClearCacheCleanupResultHolder. Exceptions are caught so that
 * startup continues.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Infrastructure.LocalStorage;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Performs a pending cache cleanup at startup. It does not use MAUI services.
/// </summary>
public static class ClearCacheBootstrapper
{
    /// <summary>
    /// Upper bound on how long startup blocks waiting for the previous client. It is polled every
    /// 250 ms, which gives about 48 checks.
    /// </summary>
    private const int OldProcessWaitMilliseconds = 12000;
    /// <summary>
    /// Number of retries after the first attempt in TryDeleteFile and TryDeleteDirectory. The loop
    /// runs attempts 0 to 4, so there are five tries with sleeps of 250, 500, 750 and 1000 ms
    /// between them, 2.5 s at worst.
    /// </summary>
    private const int CleanupRetryCount = 4;

    public static void Run()
    {
        try
        {
            if (!File.Exists(ClearCacheMarker.MarkerPath))
            {
                return;
            }

            List<ClearCacheCleanupTargetResult> targets = new();
            List<string> failedDatabasePaths = new();
            // The marker is deleted even when it cannot be parsed, so a bad marker produces one
            // failure report instead of a cleanup attempt on every start.
            ClearCacheMarker? marker = ClearCacheMarker.TryReadAndDelete();
            if (marker == null)
            {
                PublishFailure(targets, failedDatabasePaths, ClearCacheMarker.MarkerPath, "The cache-clearing marker was missing or malformed.");
                return;
            }

            // The old process is waited on first, and orphaned browser processes are killed before
            // the profile folder is deleted, since a running process may hold files inside it.
            WaitForOldProcess(marker);
            string userDataRoot = ResolveUserDataRoot(marker);
            KillOrphanedWebViewProcesses(userDataRoot, targets);
            DeleteWebViewProfile(userDataRoot, targets);
            DeleteClientDatabases(targets, failedDatabasePaths);

            // failedDatabasePaths collects the base databases whose credential fallback could not
            // be cleared, plus the wildcard path when the directory listing failed.
            ClearCacheCleanupResultHolder.Publish(new ClearCacheCleanupResult(targets, failedDatabasePaths));
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(ClearCacheBootstrapper), "[ClearCache] Bootstrapper failed without blocking startup", ex);
            // For an unexpected failure, the published result names the marker path as the failed
            // target and carries the exception message.
            ClearCacheCleanupResultHolder.Publish(new ClearCacheCleanupResult(new[]
            {
                new ClearCacheCleanupTargetResult(ClearCacheMarker.MarkerPath, false, ex.Message)
            }, Array.Empty<string>()));
        }
    }

    private static void WaitForOldProcess(ClearCacheMarker marker)
    {
        // A PID of zero or less means none was recorded, so there is nothing to wait for.
        if (marker.OldPid <= 0)
        {
            return;
        }

        // The identity check compares against this executable's own name and falls back to the
        // default file name when ProcessPath is null.
        string oldProcessName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "PririDex.ClientMaui.exe");

        try
        {
            using Process oldProcess = Process.GetProcessById(marker.OldPid);

            // A PID may have been reused by another program or a later instance. Checking the name
            // and start time rejects those, so startup never waits on an unrelated process.
            if (!string.Equals(oldProcess.ProcessName, oldProcessName, StringComparison.OrdinalIgnoreCase)
                || !IsSameProcessStartTime(oldProcess, marker.OldProcessStartTime))
            {
                Log4NetLogger.Info(typeof(ClearCacheBootstrapper), $"[ClearCache] PID {marker.OldPid} did not match the recorded process identity; continuing.");
                return;
            }

            // The deadline is in Stopwatch ticks: 12000 / 1000 = 12 s times Frequency. At
            // 10,000,000 ticks per second that adds 120,000,000 ticks.
            long deadline = Stopwatch.GetTimestamp() + (long)(OldProcessWaitMilliseconds / 1000.0 * Stopwatch.Frequency);

            while (!oldProcess.HasExited && Stopwatch.GetTimestamp() < deadline)
            {
                Thread.Sleep(250);
            }

            // Cleanup continues even if the old process is still running. The deletions below then
            // rely on their retries or report failure.
            if (!oldProcess.HasExited)
            {
                Log4NetLogger.Info(typeof(ClearCacheBootstrapper), $"[ClearCache] Old client PID {marker.OldPid} remained after {OldProcessWaitMilliseconds}ms; continuing cleanup.");
            }
        }
        catch (ArgumentException)
        {
            // Expected after the old client process has exited.
        }
        catch (InvalidOperationException)
        {
            // Expected when the old process id has disappeared.
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(ClearCacheBootstrapper), "[ClearCache] Could not inspect the old client process; continuing", ex);
        }
    }

    private static bool IsSameProcessStartTime(Process process, DateTime recordedStartTime)
    {
        // Both times are converted to UTC so that a Local/UTC kind difference does not appear as
        // an hour offset. With the 2 s tolerance, a recorded 10:00:00.4 against an actual
        // 10:00:01.9 (1.5 s apart) still matches.
        DateTime currentStartTime = process.StartTime.ToUniversalTime();
        DateTime recordedUniversalTime = recordedStartTime.ToUniversalTime();

        // Allow a small tolerance between the recorded and the current start time.
        return Math.Abs((currentStartTime - recordedUniversalTime).TotalSeconds) <= 2;
    }

    private static string ResolveUserDataRoot(ClearCacheMarker marker)
    {
        // The folder is taken from the marker first, then from WEBVIEW2_USER_DATA_FOLDER, then
        // from a default beside the executable. For example, C:\App\PririDex.ClientMaui.exe gives
        // C:\App\PririDex.ClientMaui.exe.WebView2.
        string? folder = marker.WebViewUserDataFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            folder = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
        }

        if (string.IsNullOrWhiteSpace(folder))
        {
            string exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PririDex.ClientMaui.exe");
            string executableName = Path.GetFileName(exePath);
            folder = Path.Combine(Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory, executableName + ".WebView2");
        }

        // Environment variables are expanded before normalizing, so a value such as
        // %LOCALAPPDATA%\X resolves to a full path.
        string fullFolder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
        string folderName = Path.GetFileName(fullFolder);

        // A folder that already ends in EBWebView is replaced by its parent, so callers that
        // append EBWebView do not double it: ...\Foo\EBWebView becomes ...\Foo.
        return string.Equals(folderName, "EBWebView", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(fullFolder)?.FullName ?? fullFolder
            : fullFolder;
    }

    private static void DeleteWebViewProfile(string userDataRoot, List<ClearCacheCleanupTargetResult> targets)
    {
        // Only the EBWebView subfolder is removed; anything else in the user-data root stays. A
        // missing folder counts as success.
        string profilePath = Path.Combine(userDataRoot, "EBWebView");
        bool succeeded = TryDeleteDirectory(profilePath, out string? errorMessage);

        targets.Add(new ClearCacheCleanupTargetResult(profilePath, succeeded, errorMessage));
        LogTarget(profilePath, succeeded, errorMessage);
    }

    private static void DeleteClientDatabases(List<ClearCacheCleanupTargetResult> targets, List<string> failedDatabasePaths)
    {
        // The databases are searched in the configuration directory, the same directory that holds
        // the marker.
        string dataDirectory = ConfigurationHelper.ConfigurationPath;

        // The resources.db files are excluded from the cache-clearing operation.
        string[] protectedPreferencesPaths =
        {
            Path.Combine(dataDirectory, "resources.db"),
            Path.Combine(dataDirectory, "resources.db-wal"),
            Path.Combine(dataDirectory, "resources.db-shm"),
            Path.Combine(dataDirectory, "resources.db-journal")
        };

        // These paths are only logged here. The SQLiteDB*.db* search pattern below cannot match
        // any resources.db name.
        foreach (string protectedPath in protectedPreferencesPaths)
        {
            Log4NetLogger.Info(
                typeof(ClearCacheBootstrapper),
                $"[ClearCache] Excluding protected database target '{protectedPath}'.");
        }

        string[] databasePaths;
        try
        {
            // The pattern also matches sidecar files such as SQLiteDB.db-wal;
            // ClearCacheDatabaseFileSelection decides which files are deleted and which count as
            // base databases.
            databasePaths = Directory.GetFiles(dataDirectory, "SQLiteDB*.db*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            // If the listing fails, the wildcard path is recorded as both a failed target and a
            // failed database, and no deletion or credential clearing happens.
            string fallbackPath = Path.Combine(dataDirectory, "SQLiteDB*.db");
            targets.Add(new ClearCacheCleanupTargetResult(fallbackPath, false, ex.Message));
            failedDatabasePaths.Add(fallbackPath);
            LogTarget(fallbackPath, false, ex.Message);
            return;
        }

        IReadOnlyList<string> databaseFileTargets = ClearCacheDatabaseFileSelection.SelectTargets(databasePaths);
        IReadOnlyList<string> baseDatabasePaths = ClearCacheDatabaseFileSelection.SelectBaseDatabasePaths(databasePaths);

        foreach (string databasePath in databaseFileTargets)
        {
            bool succeeded = TryDeleteFile(databasePath, out string? errorMessage);

            targets.Add(new ClearCacheCleanupTargetResult(databasePath, succeeded, errorMessage));
            LogTarget(databasePath, succeeded, errorMessage);
        }

        string? credentialErrorMessage = null;
        foreach (string databasePath in baseDatabasePaths)
        {
            // Base databases that were deleted above are skipped, so only files that survived
            // deletion have their credential fallback cleared.
            if (!File.Exists(databasePath))
            {
                continue;
            }

            // credentialErrorMessage is overwritten on each iteration, so every result line
            // carries only its own database's message.
            bool credentialFallbackCleared = ClearCacheCredentialStoreFallback.TryClear(databasePath, out credentialErrorMessage);

            targets.Add(new ClearCacheCleanupTargetResult(databasePath + " [credential fallback]", credentialFallbackCleared, credentialErrorMessage));
            LogTarget(databasePath + " [credential fallback]", credentialFallbackCleared, credentialErrorMessage);

            if (!credentialFallbackCleared)
            {
                failedDatabasePaths.Add(databasePath);
            }
        }
    }

    private static void KillOrphanedWebViewProcesses(string userDataRoot, List<ClearCacheCleanupTargetResult> targets)
    {
        // A process counts as belonging to this profile when its command line contains this path
        // as a case-insensitive substring.
        string profilePath = Path.Combine(userDataRoot, "EBWebView");
        (string[]? processes, string? queryError) = QueryWebViewProcesses();
        // A failed query is logged against the profile path but is not added to targets, so it
        // does not appear in the published result.
        if (processes is null)
        {
            LogTarget(profilePath, false, queryError);
            return;
        }

        foreach (string process in processes)
        {
            // Splitting with a count of 3 keeps any '|' inside the command line in the third
            // field: "12|5|x --a=b|c" gives ["12", "5", "x --a=b|c"].
            string[] fields = process.Split('|', 3);
            if (fields.Length < 3 ||
                !int.TryParse(fields[0], out int processId) ||
                !int.TryParse(fields[1], out int parentProcessId))
            {
                continue;
            }

            string commandLine = fields[2];
            if (commandLine.Contains("--type=", StringComparison.OrdinalIgnoreCase))
            {
                // Helper subprocesses are skipped; only browser processes are considered.
                continue;
            }

            if (!commandLine.Contains(profilePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A process is killed only when its parent is known to be dead. A parent id of zero or
            // less, or any uncertainty about the parent, leaves it running.
            if (parentProcessId <= 0 || IsProcessAlive(parentProcessId))
            {
                continue;
            }

            try
            {
                using Process webViewProcess = Process.GetProcessById(processId);
                // The success entry is added once Kill returns. The five-second WaitForExit result
                // is not checked.
                webViewProcess.Kill(entireProcessTree: true);
                webViewProcess.WaitForExit(5000);

                targets.Add(new ClearCacheCleanupTargetResult(
                    $"msedgewebview2.exe:{processId}",
                    true,
                    "Killed orphaned browser process."));
                LogTarget($"msedgewebview2.exe:{processId}", true, "Killed orphaned browser process.");
            }
            catch (Exception ex)
            {
                // Kill failures are only logged and are not added to targets.
                LogTarget($"msedgewebview2.exe:{processId}", false, ex.Message);
            }
        }
    }

    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // ArgumentException means no process with this id exists, so the parent is treated as
            // gone.
            return false;
        }
        catch
        {
            // Access to protected process data or transient enumeration races
            // must fail closed. Killing a live browser parent can terminate
            // unrelated WebView2 content in another application.
            return true;
        }
    }

    /// <summary>
    /// Returns one "pid|parentPid|commandLine" string per msedgewebview2.exe process, or null plus
    /// a reason. An empty array means the query worked and found no such processes.
    /// </summary>
    private static (string[]? Processes, string? Error) QueryWebViewProcesses()
    {
        try
        {
            ProcessStartInfo startInfo = new("powershell.exe")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-Command");
            startInfo.ArgumentList.Add("try { $p = @(Get-CimInstance Win32_Process -Filter \"Name='msedgewebview2.exe'\" -ErrorAction Stop); 'CIMQUERY-OK'; $p | ForEach-Object { \"$($_.ProcessId)|$($_.ParentProcessId)|$($_.CommandLine)\" } } catch { 'CIMQUERY-FAILED: ' + $_.Exception.Message }");

            using Process query = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start powershell.exe.");
            // Output is read asynchronously before waiting, so a full stdout pipe cannot stall
            // PowerShell while WaitForExit blocks.
            Task<string> outputTask = query.StandardOutput.ReadToEndAsync();

            // The query gets 15 s to exit and then 5 s for the output to drain. On timeout the
            // process tree is killed.
            if (!query.WaitForExit(15000) || !outputTask.Wait(5000))
            {
                try { query.Kill(entireProcessTree: true); } catch { }
                return (null, "PowerShell/CIM query timed out.");
            }

            // TrimEntries strips the trailing '\r' from Windows line endings so that the sentinel
            // comparison below is exact.
            string[] lines = outputTask.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The CIMQUERY-OK first line separates "no processes found" from a failed query. The
            // script's own catch prints CIMQUERY-FAILED and can still exit 0.
            if (query.ExitCode != 0 || lines.Length == 0 || lines[0] != "CIMQUERY-OK")
            {
                string? error = Array.Find(lines, line => line.StartsWith("CIMQUERY-FAILED", StringComparison.Ordinal));
                return (null, error ?? $"PowerShell/CIM exited with code {query.ExitCode}.");
            }

            return (lines.Skip(1).ToArray(), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Returns true when the file is absent or deleted. IOException and UnauthorizedAccessException
    /// are retried with a growing sleep; on the last attempt, or for any other exception, it
    /// returns false with that exception's message.
    /// </summary>
    private static bool TryDeleteFile(string path, out string? errorMessage)
    {
        errorMessage = null;

        for (int attempt = 0; attempt <= CleanupRetryCount; attempt++)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                errorMessage = null;
                return true;
            }
            catch (IOException exception) when (attempt < CleanupRetryCount)
            {
                // The backoff grows linearly with the attempt number: 250, 500, 750 then 1000 ms.
                Thread.Sleep(250 * (attempt + 1));
                errorMessage = exception.Message;
                continue;
            }
            catch (UnauthorizedAccessException exception) when (attempt < CleanupRetryCount)
            {
                Thread.Sleep(250 * (attempt + 1));
                errorMessage = exception.Message;
                continue;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                return false;
            }
        }

        errorMessage ??= "The file could not be deleted after retries.";
        return false;
    }

    /// <summary>
    /// Uses the same retry scheme as TryDeleteFile for a recursive directory delete; a missing
    /// directory counts as success.
    /// </summary>
    private static bool TryDeleteDirectory(string path, out string? errorMessage)
    {
        errorMessage = null;

        for (int attempt = 0; attempt <= CleanupRetryCount; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }

                errorMessage = null;
                return true;
            }
            catch (IOException exception) when (attempt < CleanupRetryCount)
            {
                Thread.Sleep(250 * (attempt + 1));
                errorMessage = exception.Message;
                continue;
            }
            catch (UnauthorizedAccessException exception) when (attempt < CleanupRetryCount)
            {
                Thread.Sleep(250 * (attempt + 1));
                errorMessage = exception.Message;
                continue;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                return false;
            }
        }

        errorMessage ??= "The directory could not be deleted after retries.";
        return false;
    }

    /// <summary>
    /// Used when the marker cannot be read; the published result then holds only this failure.
    /// </summary>
    private static void PublishFailure(List<ClearCacheCleanupTargetResult> targets, List<string> failedDatabasePaths, string path, string errorMessage)
    {
        targets.Add(new ClearCacheCleanupTargetResult(path, false, errorMessage));
        LogTarget(path, false, errorMessage);
        ClearCacheCleanupResultHolder.Publish(new ClearCacheCleanupResult(targets, failedDatabasePaths));
    }

    private static void LogTarget(string path, bool succeeded, string? errorMessage)
    {
        // A null detail is logged as an empty string.
        Log4NetLogger.Info(typeof(ClearCacheBootstrapper), $"[ClearCache] target='{path}' succeeded={succeeded} detail='{errorMessage ?? string.Empty}'");
    }
}
