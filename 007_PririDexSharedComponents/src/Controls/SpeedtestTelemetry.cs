/*
 * Wraps the Sentry calls for one speed-test run: StartRun opens a transaction and binds it to the
 * scope, and exactly one of the Report methods then finishes it. Success, failure and cancellation
 * map to the Ok, UnknownError and Cancelled span statuses. Every method accepts a null transaction
 * and swallows Sentry exceptions.
 */
using Sentry;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Sentry-Performance-Tracing + Logging fuer den Speedtest. Fehlerisolierung: Exceptions
/// werden verschluckt -- Sentry darf den Messlauf nie stoeren.
/// </summary>
internal static class SpeedtestTelemetry
{
    public static ITransactionTracer? StartRun()
    {
        try
        {
            var transaction = SentrySdk.StartTransaction("speedtest", "speedtest.run");
            // Binding the transaction to the scope attaches events captured during the run to it.
            SentrySdk.ConfigureScope(scope => scope.Transaction = transaction);
            return transaction;
        }
        catch
        {
            // A null transaction is the agreed "no tracing" value; all later calls handle it.
            return null;
        }
    }

    public static void ReportSuccess(SpeedtestResult result, ITransactionTracer? transaction)
    {
        try
        {
            // Measurements go on the transaction, while the structured log below carries the full
            // set of values.
            transaction?.SetMeasurement("download_mbps", result.DownloadMbps);
            transaction?.SetMeasurement("upload_mbps", result.UploadMbps);
            SentrySdk.Logger.LogInfo(log =>
            {
                log.SetAttribute("download_mbps", result.DownloadMbps);
                log.SetAttribute("upload_mbps", result.UploadMbps);
                log.SetAttribute("http_version", result.HttpVersion);
                log.SetAttribute("download_bytes", result.DownloadBytes);
                log.SetAttribute("upload_bytes", result.UploadBytes);
                log.SetAttribute("download_seconds", result.DownloadSeconds);
                log.SetAttribute("upload_seconds", result.UploadSeconds);
            }, "speedtest.completed");
        }
        catch
        {
            // Telemetriefehler verschlucken.
        }
        finally
        {
            // Runs in finally, so the transaction ends as Ok even when logging threw.
            FinishTransaction(transaction, SpanStatus.Ok);
        }
    }

    public static void ReportFailure(string errorMessage, ITransactionTracer? transaction)
    {
        try
        {
            // A failure produces both a captured warning event and a log entry, each with the
            // error text.
            SentrySdk.CaptureMessage("speedtest.failed", scope => scope.SetExtra("error_message", errorMessage), SentryLevel.Warning);
            SentrySdk.Logger.LogWarning(log => log.SetAttribute("error_message", errorMessage), "speedtest.failed");
        }
        catch
        {
            // Telemetriefehler verschlucken.
        }
        finally
        {
            FinishTransaction(transaction, SpanStatus.UnknownError);
        }
    }

    public static void ReportCancellation(ITransactionTracer? transaction)
    {
        FinishTransaction(transaction, SpanStatus.Cancelled);
    }

    /// <summary>Finaler Transaktionszustand (Erfolg/Fehler/Abbruch). Verschluckend, analog zu den anderen Methoden.</summary>
    private static void FinishTransaction(ITransactionTracer? transaction, SpanStatus status)
    {
        try
        {
            // The IsFinished check keeps a transaction from being finished twice.
            if (transaction is not null && !transaction.IsFinished)
                transaction.Finish(status);
        }
        catch
        {
        }
    }
}
