namespace Schichtplaner.Controls.Models;

/// <summary>
/// Received from JavaScript when a context-menu item on an empty schedule cell is chosen: the
/// row's resource and the day clicked.
/// </summary>
public sealed record SchedulerScheduleMenuInfo(
    string? ResourceId,
    DateTime Date);
