using Sentry;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Spans the server side of the clientcore path (spawn, standby claim, result wait).
/// </summary>
internal static class ClientCoreServerTelemetry
{
    internal const string SpawnOperation = "clientcore.spawn";
    internal const string ResultWaitOperation = "clientcore.result_wait";
    internal const string StandbyClaimOperation = "clientcore.standby_claim";

    /// <summary>Tag key for the clientcore mode, written to spans and the parent transaction.</summary>
    internal const string TagMode = "seltavan.clientcore.mode";
    internal const string ModeXml = "xml";
    internal const string ModeStandby = "standby";
    internal const string ModeReused = "reused";

    /// <summary>
    /// Returns the transaction on the current Sentry scope, or null.
    /// </summary>
    private static ITransactionTracer? CurrentTransaction()
    {
        try
        {
            ITransactionTracer? tx = null;
            // ConfigureScope only exposes the scope through a callback, so the transaction is
            // captured into a local.
            SentrySdk.ConfigureScope(scope => tx = scope.Transaction);
            return tx;
        }
        catch { return null; }
    }

    internal static ISpan? StartSpan(string operation, string mode)
        => StartSpan(CurrentTransaction(), operation, mode);
    /// <summary>
    /// Telemetry failures are swallowed and give null, so tracing never breaks the request path.
    /// </summary>
    internal static ISpan? StartSpan(ISpan? parent, string operation, string mode)
    {
        try
        {
            // With no parent, no span is started and null comes back; callers pass null spans on
            // to Finish and TraceHeader, which accept it.
            var span = parent?.StartChild(operation);
            span?.SetTag(TagMode, mode);
            (parent as ITransactionTracer)?.SetTag(TagMode, mode);
            return span;
        }
        catch { return null; }
    }

    internal static void Finish(ISpan? span)
    {
        try { span?.Finish(); } catch { }
    }

    /// <summary>sentry-trace header value for the given span (or null if there's no span).</summary>
    internal static string? TraceHeader(ISpan? span)
    {
        try { return span?.GetTraceHeader()?.ToString(); } catch { return null; }
    }

    /// <summary>Stamp the current transaction as "reused".</summary>
    internal static void MarkReused() => MarkReused(CurrentTransaction());
    /// <summary>
    /// A span or transaction that already carries a mode tag has it overwritten with "reused".
    /// </summary>
    internal static void MarkReused(ISpan? span)
    {
        try
        {
            if (span is not null) span.SetTag(TagMode, ModeReused);
        }
        catch { }
    }
}
