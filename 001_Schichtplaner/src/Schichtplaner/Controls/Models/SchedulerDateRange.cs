/*
 * Pairs a start and end time as an immutable record with value equality.
 */
namespace Schichtplaner.Controls.Models;

public sealed record SchedulerDateRange(DateTime Start, DateTime End);
