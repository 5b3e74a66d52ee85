using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Keeps one failing Telerik scheduler window from dropping every other
/// window rendered by the shared root component. The boundary records its own
/// failure and clears itself after a short delay, at most a few times.
/// </summary>
public sealed class SchedulerErrorBoundary : ErrorBoundary
{
    private static readonly TimeSpan RecoveryDelay = TimeSpan.FromMilliseconds(500);
    private const int MaxRecoveries = 3;

    private int _recoveries;

    [Parameter]
    public string? ViewName { get; set; }

    protected override async Task OnErrorAsync(Exception exception)
    {
        PlanningTelemetry.Capture(
            exception,
            "scheduler_render_boundary",
            ViewName);

        // The base call records the error state, and the recovery is only scheduled after that.
        await base.OnErrorAsync(exception);

        // After three recoveries the boundary keeps showing its error content and does not recover
        // again.
        if (_recoveries >= MaxRecoveries)
        {
            return;
        }

        _recoveries++;
        // Not awaited, so the error handler returns right away. Failures are reported inside
        // RecoverAfterDelayAsync.
        _ = RecoverAfterDelayAsync();
    }

    private async Task RecoverAfterDelayAsync()
    {
        try
        {
            await Task.Delay(RecoveryDelay);
            // Recover re-renders the child content, so it is dispatched to the component's
            // renderer.
            await InvokeAsync(Recover);
        }
        catch (Exception exception)
        {
            PlanningTelemetry.Capture(
                exception,
                "scheduler_render_recovery",
                ViewName);
        }
    }
}
