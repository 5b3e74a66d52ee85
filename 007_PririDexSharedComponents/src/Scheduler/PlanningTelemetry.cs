namespace PririDex.SharedComponents.Scheduler;

using Sentry;

/// <summary>
/// Helpers for capturing detached-planning lifecycle, drop, and placement diagnostics
/// in Sentry. Every method is wrapped so that telemetry NEVER breaks the planning UX:
/// if Sentry isn't initialized or any SDK call throws, the exception is swallowed
/// and the caller proceeds.
/// </summary>
public static class PlanningTelemetry
{
    // Categories (queryable as a Sentry breadcrumb/log "category" facet).
    public const string CatLifecycle = "planning.lifecycle";
    public const string CatPlacement = "planning.placement";
    public const string CatState = "planning.state";
    public const string CatDrag = "planning.drag";
    public const string CatError = "planning.error";

    // Outcomes.
    public const string OutcomeCompleted = "completed";
    public const string OutcomeAlreadyCompleted = "already_completed";
    public const string OutcomeNotAllowed = "not_allowed";
    public const string OutcomeApplied = "applied";
    public const string OutcomeDefaulted = "defaulted";
    public const string OutcomeInvalid = "invalid";
    public const string OutcomeOk = "ok";
    public const string OutcomeError = "error";
    public const string OutcomeLocal = "local";
    public const string OutcomeServer = "server";
    public const string OutcomeNone = "none";
    public const string OutcomeInvalidToken = "invalid_token";

    public static void Breadcrumb(string message, string category,
        IDictionary<string, string>? data = null, BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        // Swallows every exception, including one thrown when Sentry is not initialized.
        try { SentrySdk.AddBreadcrumb(message, category, data: data, level: level); }
        catch { /* diagnostics must never break the UX */ }
    }

    public static void Capture(Exception exception, string operation, string? viewName = null)
    {
        try
        {
            // The breadcrumb goes in first so it is already on the scope when the exception event
            // is captured.
            Breadcrumb($"Exception in {operation}: {exception.Message}", CatError,
                level: BreadcrumbLevel.Error);
            SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag("pl.operation", operation);
                // The view tag is added only when a name is known, so unnamed views do not get an
                // empty tag.
                if (!string.IsNullOrEmpty(viewName)) scope.SetTag("pl.view", viewName);
            });
        }
        catch { }
    }

    public static void DockCompleted(string direction, string outcome, string? viewName, double? durationMs = null)
    {
        Breadcrumb($"Dock {direction}: {outcome}", CatLifecycle,
            level: outcome == OutcomeError ? BreadcrumbLevel.Warning : BreadcrumbLevel.Info);
        // cmd exception-swallow: scoped to the Emit call in PlanningTelemetry — intentional non-rethrowing swallow.
        Emit(outcome == OutcomeError ? 1 : 0, "planning.dock_completed", log =>
        {
            log.SetAttribute("direction", direction);
            log.SetAttribute("outcome", outcome);
            if (viewName != null) log.SetAttribute("view", viewName);
            if (durationMs.HasValue) log.SetAttribute("duration_ms", durationMs.Value);
        });
    }

    public static void WindowClosed(string reason, string? viewName)
    {
        Breadcrumb($"Planning window closed: {reason}", CatLifecycle);
        // cmd exception-swallow: scoped to the Emit call in PlanningTelemetry — intentional non-rethrowing swallow.
        Emit(0, "planning.window_closed", log =>
        {
            log.SetAttribute("reason", reason);
            if (viewName != null) log.SetAttribute("view", viewName);
        });
    }

    public static void PlacementCompleted(string op, string outcome, string? viewName,
        int? slot = null, string? detail = null)
    {
        Breadcrumb($"Placement {op}: {outcome}", CatPlacement,
            level: outcome == OutcomeError ? BreadcrumbLevel.Warning : BreadcrumbLevel.Info);
        // cmd exception-swallow: scoped to the Emit call in PlanningTelemetry — intentional non-rethrowing swallow.
        Emit(outcome is OutcomeError or OutcomeInvalid ? 1 : 0, "planning.placement_completed", log =>
        {
            log.SetAttribute("op", op);
            log.SetAttribute("outcome", outcome);
            if (viewName != null) log.SetAttribute("view", viewName);
            if (slot.HasValue) log.SetAttribute("slot", slot.Value);
            if (detail != null) log.SetAttribute("detail", detail);
        });
    }

    public static void StateCompleted(string op, string outcome, string? viewName, string? detail = null)
    {
        Breadcrumb($"Planning state {op}: {outcome}", CatState,
            level: outcome == OutcomeError ? BreadcrumbLevel.Warning : BreadcrumbLevel.Info);
        // cmd exception-swallow: scoped to the Emit call in PlanningTelemetry — intentional non-rethrowing swallow.
        Emit(outcome == OutcomeError ? 1 : 0, "planning.state_completed", log =>
        {
            log.SetAttribute("op", op);
            log.SetAttribute("outcome", outcome);
            if (viewName != null) log.SetAttribute("view", viewName);
            if (detail != null) log.SetAttribute("detail", detail);
        });
    }

    public static void AutoRestore(string outcome, string? viewName)
    {
        Breadcrumb($"Auto restore: {outcome}", CatLifecycle);
        // cmd exception-swallow: scoped to the Emit call in PlanningTelemetry — intentional non-rethrowing swallow.
        Emit(0, "planning.auto_restore", log =>
        {
            log.SetAttribute("outcome", outcome);
            if (viewName != null) log.SetAttribute("view", viewName);
        });
    }

    public static void DropCompleted(string outcome, string? viewName, string? detail = null)
    {
        // Unlike the other helpers, any drop outcome other than ok is treated as a warning,
        // including none and invalid_token.
        Breadcrumb($"Planning drop: {outcome}", CatDrag,
            level: outcome == OutcomeOk ? BreadcrumbLevel.Info : BreadcrumbLevel.Warning);
        // cmd exception-swallow: scoped to the Emit call in PlanningTelemetry — intentional non-rethrowing swallow.
        Emit(outcome == OutcomeOk ? 0 : 1, "planning.drop_completed", log =>
        {
            log.SetAttribute("outcome", outcome);
            if (viewName != null) log.SetAttribute("view", viewName);
            if (detail != null) log.SetAttribute("detail", detail);
        });
    }

    // level: 0 Info, 1 Warning, 2 Error.
    private static void Emit(int level, string message, Action<SentryLog>? attributes)
    {
        try
        {
            switch (level)
            {
                // Level 2 (Error) is never passed by the helpers in this class; they only use 0
                // and 1.
                case 1: SentrySdk.Logger.LogWarning(attributes, message); break;
                case 2: SentrySdk.Logger.LogError(attributes, message); break;
                // Any level not handled above, including a negative value, falls back to Info.
                default: SentrySdk.Logger.LogInfo(attributes, message); break;
            }
        }
        catch { /* diagnostics must never break the UX */ }
    }
}
