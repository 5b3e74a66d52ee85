/*
 * Runs a network speed test on the client against the WebApi's Speedtest endpoints and always
 * returns a SpeedtestResult instead of throwing. RunAsync runs a fixed sequence through
 * RunStepAsync: a warm-up, a download probe, an optional larger download, an upload probe and an
 * optional larger upload. Each finished transfer is added to a shared step list, which also goes
 * into failure results. All transfers share one linked token that fires on caller cancellation or
 * after the overall timeout. The Sentry transaction from SpeedtestTelemetry is started first and
 * finished on the success, timeout, cancellation and error paths.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using Sentry;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls;

/// <summary>Führt den Speed-Test vollständig auf dem Client aus und kommuniziert mit dem WebApi.</summary>
internal static class SpeedtestRunner
{
    /// <summary>
    /// A probe that takes at least this many seconds becomes the final measurement, so the larger
    /// transfer is skipped on slow links.
    /// </summary>
    private const double SlowProbeSeconds = 3.0;
    /// <summary>
    /// Covers the whole run, not each request; reaching it yields the "Zeitüberschreitung" failure
    /// result.
    /// </summary>
    private static readonly TimeSpan OverallTimeout = TimeSpan.FromSeconds(60);

    public static async Task<SpeedtestResult> RunAsync(
        IAccountManagement stateProvider,
        CancellationToken cancellationToken,
        IProgress<SpeedtestPhase>? progress = null)
    {
        var transaction = SpeedtestTelemetry.StartRun();
        // Both the caller's token and the overall timer cancel transfers through this source; the
        // catch filters below tell them apart by checking which token was cancelled.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(OverallTimeout);
        // Only measurements that completed are appended, so a failure result shows how far the run
        // got.
        var steps = new List<SpeedtestStep>();
        try
        {
            var httpClient = stateProvider.GetHttpClient();
            var token = stateProvider.GetTokenId();

            ReportProgress(progress, SpeedtestPhase.Preparing);
            // The 64 KiB warm-up result is discarded; it appears only as a step entry and plays no
            // part in the reported rates.
            await RunStepAsync(steps, SpeedtestStepKind.Warmup, () => MeasureDownloadAsync(httpClient, token, 65_536, timeoutSource.Token));

            ReportProgress(progress, SpeedtestPhase.Download);
            var downloadProbe = await RunStepAsync(steps, SpeedtestStepKind.DownloadProbe, () => MeasureDownloadAsync(httpClient, token, 2_097_152, timeoutSource.Token));
            // Sizing example: a 2,097,152-byte probe taking 0.5 s gives 4,194,304 B/s, and times
            // four that is 16,777,216 bytes, which lies inside the 2 MiB to 256 MiB clamp.
            var download = downloadProbe.Seconds >= SlowProbeSeconds
                ? downloadProbe
                : await RunStepAsync(steps, SpeedtestStepKind.Download, () => MeasureDownloadAsync(httpClient, token, CalculateAdaptiveBytes(downloadProbe, 2_097_152, 268_435_456), timeoutSource.Token));

            ReportProgress(progress, SpeedtestPhase.Upload);
            var uploadProbe = await RunStepAsync(steps, SpeedtestStepKind.UploadProbe, () => MeasureUploadAsync(httpClient, token, 1_048_576, timeoutSource.Token));
            // Same rule for upload, clamped to 1 MiB through 25 MiB.
            var upload = uploadProbe.Seconds >= SlowProbeSeconds
                ? uploadProbe
                : await RunStepAsync(steps, SpeedtestStepKind.Upload, () => MeasureUploadAsync(httpClient, token, CalculateAdaptiveBytes(uploadProbe, 1_048_576, 26_214_400), timeoutSource.Token));

            // The reported HTTP version comes from the download response only.
            var result = new SpeedtestResult(
                true,
                null,
                CalculateMbps(download),
                CalculateMbps(upload),
                download.Bytes,
                upload.Bytes,
                download.Seconds,
                upload.Seconds,
                FormatHttpVersion(download.HttpVersion))
            {
                Steps = steps
            };
            ReportCompletion(result, transaction);
            return result;
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only the overall timer can have fired here, because the linked token is cancelled
            // while the caller's token is not.
            var result = CreateFailure("Zeitüberschreitung", steps);
            ReportCompletion(result, transaction);
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller skips ReportCompletion. No log line or failure event is
            // written, and the transaction is only marked cancelled.
            var result = CreateFailure("Abgebrochen", steps);
            SpeedtestTelemetry.ReportCancellation(transaction);
            return result;
        }
        catch (Exception ex)
        {
            // Any other error becomes a failure result carrying its message, including the
            // HttpRequestException from EnsureSuccess.
            var result = CreateFailure(ex.Message, steps);
            ReportCompletion(result, transaction);
            return result;
        }
    }

    private static void ReportProgress(IProgress<SpeedtestPhase>? progress, SpeedtestPhase phase)
    {
        // Exceptions from the progress handler are swallowed so that UI code cannot abort a
        // measurement.
        try { progress?.Report(phase); } catch { /* Fortschrittsmeldung darf den Test nie stoeren */ }
    }

    private static async Task<TransferMeasurement> RunStepAsync(
        List<SpeedtestStep> steps,
        SpeedtestStepKind kind,
        Func<Task<TransferMeasurement>> measure)
    {
        // Wall-clock start and end times are kept for the step record, apart from the Stopwatch
        // duration. If measure throws, no step is added.
        var startedAt = DateTime.Now;
        var measurement = await measure();
        steps.Add(new SpeedtestStep(kind, measurement.Bytes, measurement.Seconds, startedAt, DateTime.Now));
        return measurement;
    }

    private static async Task<TransferMeasurement> MeasureDownloadAsync(
        HttpClient httpClient,
        string token,
        int bytes,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "Speedtest/Download?bytes=" + bytes.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Seltavan-Token", token);
        var stopwatch = Stopwatch.StartNew();
        // ResponseHeadersRead returns at the headers, so the body transfer happens in the read
        // loop below and stays inside the timed span.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        EnsureSuccess(response);

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The rented array may be larger than requested, so each read uses only the first 64 KiB
        // slice. The finally block always gives the array back to the pool.
        var buffer = ArrayPool<byte>.Shared.Rent(65_536);
        long total = 0;
        try
        {
            int read;
            // Counts the bytes actually received, which the result reports even if they differ
            // from the requested size.
            while ((read = await responseStream.ReadAsync(buffer.AsMemory(0, 65_536), cancellationToken)) > 0)
                total += read;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        stopwatch.Stop();
        return new TransferMeasurement(total, EnsurePositiveSeconds(stopwatch.Elapsed.TotalSeconds), response.Version);
    }

    private static async Task<TransferMeasurement> MeasureUploadAsync(
        HttpClient httpClient,
        string token,
        int bytes,
        CancellationToken cancellationToken)
    {
        var payload = new byte[bytes];
        Random.Shared.NextBytes(payload);
        using var content = new ByteArrayContent(payload, 0, bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var request = new HttpRequestMessage(HttpMethod.Post, "Speedtest/Upload") { Content = content };
        request.Headers.Add("X-Seltavan-Token", token);
        var stopwatch = Stopwatch.StartNew();
        // Timed from sending until the response headers arrive. The reported byte count is the
        // payload size, not a figure the server confirms.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        EnsureSuccess(response);
        stopwatch.Stop();
        return new TransferMeasurement(bytes, EnsurePositiveSeconds(stopwatch.Elapsed.TotalSeconds), response.Version);
    }

    /// <summary>
    /// Throughput times four, clamped, targets roughly four seconds of transfer. The cast happens
    /// after clamping, so the value always fits in an int.
    /// </summary>
    private static int CalculateAdaptiveBytes(TransferMeasurement probe, int minimumBytes, int maximumBytes)
        => (int)Math.Clamp(probe.Bytes / probe.Seconds * 4d, minimumBytes, maximumBytes);

    /// <summary>
    /// Example: 16,777,216 bytes in 2 s is 134,217,728 bits, which is about 134.2 megabits and so
    /// 67.1 Mbit/s.
    /// </summary>
    private static double CalculateMbps(TransferMeasurement measurement)
        => measurement.Bytes * 8d / 1_000_000d / measurement.Seconds;

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("HTTP " + (int)response.StatusCode + " (" + response.ReasonPhrase + ")", null, response.StatusCode);
    }

    private static double EnsurePositiveSeconds(double seconds)
        => Math.Max(seconds, 1d / Stopwatch.Frequency);

    private static string FormatHttpVersion(Version version)
        => version.Minor == 0 ? "HTTP/" + version.Major : "HTTP/" + version.Major + "." + version.Minor;

    private static SpeedtestResult CreateFailure(string errorMessage, IReadOnlyList<SpeedtestStep>? steps = null)
        => new(false, errorMessage, 0, 0, 0, 0, 0, 0, string.Empty) { Steps = steps ?? Array.Empty<SpeedtestStep>() };

    /// <summary>
    /// Erfolgs- und Fehlschlag-Report am Testende: Log4Net-Zeile mit den Messwerten,
    /// Sentry fuer Erfolg und Misserfolg (Zeitueberschreitung/Exception).
    /// </summary>
    private static void ReportCompletion(SpeedtestResult result, ITransactionTracer? transaction)
    {
        // Eigene Log4Net-Zeile; darf den (bereits berechneten) Test nie kippen.
        try
        {
            // Invariant culture keeps a decimal point in the F1 rates whatever the user's locale.
            var logLine = string.Format(CultureInfo.InvariantCulture,
                "Speedtest: download={0:F1} Mbit/s upload={1:F1} Mbit/s downloadBytes={2} uploadBytes={3} http={4}",
                result.DownloadMbps, result.UploadMbps, result.DownloadBytes, result.UploadBytes, result.HttpVersion);
            Log4NetLogger.Info(typeof(SpeedtestRunner), logLine);
        }
        catch { }

        try
        {
            // A failure result with a null message is reported as "Unbekannter Fehler".
            if (result.Success)
                SpeedtestTelemetry.ReportSuccess(result, transaction);
            else
                SpeedtestTelemetry.ReportFailure(result.ErrorMessage ?? "Unbekannter Fehler", transaction);
        }
        catch
        {
            // Telemetriefehler duerfen den (bereits berechneten) Testlauf nie
            // nachtraeglich zum Fehlschlag machen.
        }
    }

    /// <summary>
    /// Bytes and Seconds feed CalculateMbps and CalculateAdaptiveBytes, and Seconds is always
    /// positive through EnsurePositiveSeconds.
    /// </summary>
    private readonly record struct TransferMeasurement(long Bytes, double Seconds, Version HttpVersion);
}
