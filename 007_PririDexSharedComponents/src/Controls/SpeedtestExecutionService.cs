/*
 * Runs a network speed measurement, one at a time, and writes the outcome into the task history.
 * RunAsync takes a running flag atomically, timestamps the run and awaits the measurement. Unless
 * the run was cancelled, it passes the result to the completion reporter; reporter failures are
 * logged and swallowed. The public constructor binds the measurement to SpeedtestRunner and the
 * reporter to history rows. The internal one accepts replacement functions, including the clock.
 */
using System.Diagnostics;
using System.Globalization;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls;

public sealed record SpeedtestStep(
    SpeedtestStepKind Kind,
    long Bytes,
    double Seconds,
    DateTime Start,
    DateTime End);

public sealed record SpeedtestResult(
    bool Success,
    string ErrorMessage,
    double DownloadMbps,
    double UploadMbps,
    long DownloadBytes,
    long UploadBytes,
    double DownloadSeconds,
    double UploadSeconds,
    string HttpVersion)
{
    /// <summary>
    /// Defaults to empty, so only the summary row is written when the measurement supplies no
    /// steps.
    /// </summary>
    public IReadOnlyList<SpeedtestStep> Steps { get; init; } = [];
}

public sealed class SpeedtestExecutionService
{
    private const string AlreadyRunningMessage = "Ein Speedtest läuft bereits.";
    private readonly Func<IProgress<SpeedtestPhase>?, CancellationToken, Task<SpeedtestResult>> _runMeasurement;
    private readonly Action<SpeedtestResult, DateTime, DateTime> _reportCompletion;
    private readonly Func<DateTime> _getCurrentTime;
    /// <summary>
    /// 0 means idle and 1 means running. It is set by CompareExchange and cleared in the finally
    /// block.
    /// </summary>
    private int _isRunning;

    public SpeedtestExecutionService(IAccountManagement stateProvider)
        : this(
            (progress, cancellationToken) => SpeedtestRunner.RunAsync(
                stateProvider,
                cancellationToken,
                progress),
            (result, start, end) => AddSpeedtestLogRow(stateProvider, result, start, end),
            () => DateTime.Now)
    {
    }

    internal SpeedtestExecutionService(
        Func<IProgress<SpeedtestPhase>?, CancellationToken, Task<SpeedtestResult>> runMeasurement,
        Action<SpeedtestResult, DateTime, DateTime> reportCompletion,
        Func<DateTime> getCurrentTime)
    {
        _runMeasurement = runMeasurement;
        _reportCompletion = reportCompletion;
        _getCurrentTime = getCurrentTime;
    }

    public async Task<SpeedtestResult> RunAsync(
        CancellationToken cancellationToken,
        IProgress<SpeedtestPhase>? progress = null)
    {
        // A second concurrent call returns a failed "already running" result at once, without
        // measuring or reporting.
        if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
        {
            return CreateBusyResult();
        }

        var start = _getCurrentTime();

        try
        {
            var result = await _runMeasurement(progress, cancellationToken);
            var end = _getCurrentTime();

            // A cancelled run still returns its result to the caller but leaves no history rows.
            if (!cancellationToken.IsCancellationRequested)
            {
                ReportCompletionSafely(result, start, end);
            }

            return result;
        }
        finally
        {
            // Clearing in finally frees the service even when the measurement throws; the
            // exception still reaches the caller.
            Volatile.Write(ref _isRunning, 0);
        }
    }

    /// <summary>
    /// Keeps a history-writing error from replacing the measured result that RunAsync returns.
    /// </summary>
    private void ReportCompletionSafely(SpeedtestResult result, DateTime start, DateTime end)
    {
        try
        {
            _reportCompletion(result, start, end);
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(SpeedtestExecutionService), "Speedtest completion reporting failed", ex);
        }
    }

    private static SpeedtestResult CreateBusyResult()
    {
        return new SpeedtestResult(
            Success: false,
            ErrorMessage: AlreadyRunningMessage,
            DownloadMbps: 0,
            UploadMbps: 0,
            DownloadBytes: 0,
            UploadBytes: 0,
            DownloadSeconds: 0,
            UploadSeconds: 0,
            HttpVersion: string.Empty);
    }

    /// <summary>
    /// Writes one row per step in order, then a summary row spanning the whole run's start and end
    /// from RunAsync.
    /// </summary>
    private static void AddSpeedtestLogRow(
        IAccountManagement stateProvider,
        SpeedtestResult result,
        DateTime start,
        DateTime end)
    {
        foreach (var step in result.Steps)
        {
            AddHistoryRow(stateProvider, FormatStepText(step), step.Start, step.End);
        }

        var resultText = result.Success
            ? string.Format(CultureInfo.CurrentCulture,
                "Speedtest: Download: {0:F1} Mbit/s / Upload: {1:F1} Mbit/s ({2})",
                result.DownloadMbps,
                result.UploadMbps,
                result.HttpVersion)
            : string.Format(CultureInfo.CurrentCulture,
                "Speedtest fehlgeschlagen: {0}",
                result.ErrorMessage);

        AddHistoryRow(stateProvider, resultText, start, end);
    }

    private static void AddHistoryRow(
        IAccountManagement stateProvider,
        string text,
        DateTime start,
        DateTime end)
    {
        var connector = new SeltavanClientHeader
        {
            Method = text,
            Recipient = "Speedtest",
        };
        // The row's times come from the explicit start and completion calls, not from construction
        // time.
        var task = new BaCopTask(stateProvider, null!, connector, string.Empty, "X");
        task.SetStartTime(start);
        task.Complete(end);
        BacopHelper.AddTaskToHistory(task);
    }

    internal static string FormatStepText(SpeedtestStep step)
    {
        var culture = CultureInfo.CurrentCulture;
        // Rate is bits per second in millions. For example, 12,500,000 bytes in 2 s gives
        // 12,500,000 × 8 / 1,000,000 / 2 = 50.0 Mbit/s, shown with "11.9 MiB". Zero seconds yields
        // an infinite rate, or NaN when bytes are also zero.
        return string.Format(
            culture,
            "Speedtest {0}: {1:F1} Mbit/s ({2} in {3:F2} s)",
            GetStepLabel(step.Kind),
            step.Bytes * 8d / 1_000_000d / step.Seconds,
            FormatBytes(step.Bytes),
            step.Seconds);
    }

    /// <summary>
    /// Kinds without a German label fall back to the enum name.
    /// </summary>
    private static string GetStepLabel(SpeedtestStepKind kind) => kind switch
    {
        SpeedtestStepKind.Warmup => "Aufwärmen",
        SpeedtestStepKind.DownloadProbe => "Download-Probe",
        SpeedtestStepKind.Download => "Download",
        SpeedtestStepKind.UploadProbe => "Upload-Probe",
        SpeedtestStepKind.Upload => "Upload",
        _ => kind.ToString(),
    };

    private static string FormatBytes(long bytes)
    {
        // Values under 1 MiB are shown in KiB; for example, 512,000 bytes gives 500.0 KiB.
        return bytes < 1_048_576
            ? string.Format(CultureInfo.CurrentCulture, "{0:F1} KiB", bytes / 1024d)
            : string.Format(CultureInfo.CurrentCulture, "{0:F1} MiB", bytes / 1_048_576d);
    }
}
