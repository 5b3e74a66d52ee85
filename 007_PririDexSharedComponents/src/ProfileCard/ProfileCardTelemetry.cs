using Sentry;

namespace PririDex.SharedComponents.ProfileCard;

/// <summary>
/// Central telemetry facade for the ProfileCard subsystem.
///
/// Design notes
/// - Every method is exception-safe: instrumentation must never break the component.
/// </summary>
internal static class ProfileCardTelemetry
{
    // Canonical category names used on spans, operations and breadcrumbs.
    public const string CatBuild = "profilecard.build";
    /// <summary>
    /// These strings appear as span operations and breadcrumb categories in Sentry; renaming them
    /// splits existing filters and dashboards.
    /// </summary>
    public const string CatData = "profilecard.data";
    public const string CatSave = "profilecard.save";
    public const string CatLifecycle = "profilecard.lifecycle";
    public const string CatError = "profilecard.error";

    // Log levels.
    private const int LevelInfo = 0;
    /// <summary>
    /// Private codes only used to choose the logger method in EmitLog; any unknown value falls back
    /// to info.
    /// </summary>
    private const int LevelWarning = 1;
    private const int LevelError = 2;

    // Units.
    public static readonly MeasurementUnit Millis = MeasurementUnit.Duration.Millisecond;
    public static readonly MeasurementUnit CountUnit = MeasurementUnit.Custom("item");
    public static readonly MeasurementUnit ByteUnit = MeasurementUnit.Information.Byte;

    /// <summary>
    /// Starts an operation span. When no transaction is bound to the current scope yet,
    /// a transaction is created and bound to the scope. Otherwise a child span is returned.
    /// </summary>
    public static ISpan? StartOperation(string name, string operation, string? description = null)
    {
        // If a span is already active, the call nests under it instead of starting a new
        // transaction, so the name argument is then ignored.
        try
        {
            var current = SentrySdk.GetSpan();
            if (current is not null)
            {
                return description is null
                    ? current.StartChild(operation)
                    : current.StartChild(operation, description);
            }

            var tx = description is null
                ? SentrySdk.StartTransaction(name, operation)
                : SentrySdk.StartTransaction(name, operation, description);

            // Binding the new transaction to the scope lets later StartChild calls and
            // SentrySdk.GetSpan find it.
            SentrySdk.ConfigureScope(scope => scope.Transaction = tx);
            return tx;
        }
        catch
        {
            // Null is returned on any SDK failure; every helper here accepts a null span, so
            // callers need no checks.
            return null;
        }
    }

    /// <summary>Starts a child span under the currently active scope transaction, if any.</summary>
    public static ISpan? StartChild(string operation, string? description = null)
    {
        try
        {
            var current = SentrySdk.GetSpan();
            // Unlike StartOperation, this never creates a transaction; with nothing active it
            // returns null.
            if (current is null)
                return null;

            return description is null
                ? current.StartChild(operation)
                : current.StartChild(operation, description);
        }
        catch
        {
            return null;
        }
    }

    public static void Finish(ISpan? span, SpanStatus status = SpanStatus.Ok)
    {
        try
        {
            // The IsFinished check makes repeated Finish calls harmless, for example from both a
            // catch and a finally.
            if (span is not null && !span.IsFinished)
                span.Finish(status);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Finishing with the exception lets Sentry derive the span status from it.
    /// </summary>
    public static void Finish(ISpan? span, Exception exception)
    {
        try
        {
            if (span is not null && !span.IsFinished)
                span.Finish(exception);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Attaches a numeric measurement to a span (performance data).</summary>
    public static void Measure(ISpan? span, string name, double value, MeasurementUnit unit = default)
    {
        try
        {
            span?.SetMeasurement(name, value, unit);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Attaches a string tag to a span for filtering and grouping.</summary>
    public static void Tag(ISpan? span, string key, string? value)
    {
        try
        {
            // Null values are skipped because a tag needs a value.
            if (span is not null && value is not null)
                span.SetTag(key, value);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Adds a breadcrumb to the current scope.</summary>
    public static void Breadcrumb(
        string message,
        string category,
        IDictionary<string, string>? data = null,
        BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        try
        {
            SentrySdk.AddBreadcrumb(message, category, data: data, level: level);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Captures a handled exception with the operation context attached.</summary>
    public static void Capture(
        Exception exception,
        string operation,
        int? classId = null,
        int? objectId = null)
    {
        try
        {
            // The breadcrumb is added before capture so it is included in the captured event's
            // trail.
            Breadcrumb(
                $"Exception in {operation}: {exception.Message}",
                CatError,
                level: BreadcrumbLevel.Error);

            // Tags are set on the scope passed to this capture only, so they do not stick to later
            // events.
            SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag("pc.operation", operation);
                if (classId.HasValue) scope.SetTag("pc.class_id", classId.Value.ToString());
                if (objectId.HasValue) scope.SetTag("pc.object_id", objectId.Value.ToString());
            });
        }
        catch
        {
            // ignore
        }
    }

    // -------- Structured logs (Sentry.Logger with typed attributes) --------

    public static void LogInfo(string message, Action<SentryLog>? attributes = null)
        => EmitLog(LevelInfo, message, attributes);

    public static void LogWarning(string message, Action<SentryLog>? attributes = null)
        => EmitLog(LevelWarning, message, attributes);

    public static void LogError(string message, Action<SentryLog>? attributes = null)
        => EmitLog(LevelError, message, attributes);

    /// <summary>
    /// The attribute overloads are called only when attributes are given, so no empty callback is
    /// passed.
    /// </summary>
    private static void EmitLog(int level, string message, Action<SentryLog>? attributes)
    {
        try
        {
            if (attributes is null)
            {
                switch (level)
                {
                    case LevelWarning: SentrySdk.Logger.LogWarning(message); break;
                    case LevelError: SentrySdk.Logger.LogError(message); break;
                    default: SentrySdk.Logger.LogInfo(message); break;
                }
            }
            else
            {
                switch (level)
                {
                    case LevelWarning: SentrySdk.Logger.LogWarning(attributes, message); break;
                    case LevelError: SentrySdk.Logger.LogError(attributes, message); break;
                    default: SentrySdk.Logger.LogInfo(attributes, message); break;
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Attaches the card model shape as searchable tags and a context so that
    /// events can be filtered by class id / screen.
    /// </summary>
    public static void SetCardContext(
        int classId,
        string? screen,
        int tabCount,
        int controlCount,
        int valueControlCount)
    {
        try
        {
            // Unlike Capture, these tags are set on the shared scope and persist on all later
            // events until overwritten.
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("pc.class_id", classId.ToString());
                // The screen tag is only set when present, so a tag left from an earlier card can
                // remain.
                if (!string.IsNullOrEmpty(screen)) scope.SetTag("pc.screen", screen!);

                // The context entry is replaced whole on each call, so values from an earlier card
                // do not mix in.
                scope.Contexts["profilecard"] = new Dictionary<string, object?>
                {
                    ["class_id"] = classId,
                    ["screen"] = screen,
                    ["tab_count"] = tabCount,
                    ["control_count"] = controlCount,
                    ["value_control_count"] = valueControlCount,
                };
            });
        }
        catch
        {
            // ignore
        }
    }
}
