/*
 * Pairs an event Id with start, end and resource values, without JSON name attributes.
 */
namespace Schichtplaner.Controls.Models;

public sealed record SchedulerEventChange(
    string Id,
    DateTime StartDate,
    DateTime EndDate,
    string ResourceId);
