using Telerik.Blazor;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Decides how the shared Telerik scheduler is laid out, separately from the
/// visibility/filter decisions made by <see cref="SchedulerResourceFilterPolicy"/>.
/// </summary>
public static class SchedulerLayoutPolicy
{
    /// <summary>
    /// Minimum width, in pixels, reserved for each resource column before the
    /// scheduler falls back to responsive stub-day headers. Wide enough for an
    /// operator name plus its department subtitle in one line.
    /// </summary>
    public const int MinimumResourceWidth = 200;

    /// <summary>
    /// Approximate width, in pixels, of the Telerik time axis. Used to compute
    /// a usable width that already excludes the time axis.
    /// </summary>
    public const int TimeAxisWidth = 72;

    /// <summary>
    /// The Day view groups its resources horizontally; all other views group
    /// them vertically.
    /// </summary>
    public static SchedulerGroupOrientation GetGroupingOrientation(SchedulerView view)
        => view switch
        {
            SchedulerView.Day => SchedulerGroupOrientation.Horizontal,
            _ => SchedulerGroupOrientation.Vertical
        };

    /// <summary>
    /// Normalizes a resource count so it can be used as a divisor for the
    /// per-resource column width calculations.
    /// </summary>
    public static int NormalizeResourceCount(int resourceCount)
        => Math.Max(1, resourceCount);

    /// <summary>
    /// Minimum horizontal canvas width, in pixels, required to render
    /// <paramref name="resourceCount"/> resources at
    /// <see cref="MinimumResourceWidth"/> each plus the time axis.
    /// </summary>
    public static int GetMinimumCanvasWidth(int resourceCount)
    {
        // Overflow throws instead of producing a wrapped negative width. For example, 3 resources
        // need 3*200+72 = 672 pixels.
        checked
        {
            // A count of zero or below is treated as one column, so an empty schedule still gets
            // 272 pixels.
            return NormalizeResourceCount(resourceCount) * MinimumResourceWidth
                + TimeAxisWidth;
        }
    }
}
