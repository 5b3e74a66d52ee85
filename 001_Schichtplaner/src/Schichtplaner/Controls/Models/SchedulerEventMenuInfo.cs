namespace Schichtplaner.Controls.Models;

/// <summary>
/// Received from JavaScript when a context-menu item on an event is chosen: the event's id, its
/// resource and its time span.
/// </summary>
public sealed record SchedulerEventMenuInfo(
    string Id,
    string? ResourceId,
    DateTime StartDate,
    DateTime EndDate);
