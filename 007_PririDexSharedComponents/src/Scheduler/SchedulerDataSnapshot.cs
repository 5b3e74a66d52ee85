using PririDex.Common.Objects;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Immutable set of values produced by one scheduler data load. A slower, older
/// load can finish after a newer one; callers must confirm this snapshot is still
/// the latest loaded data before sending its items to a change handler.
/// </summary>
internal sealed class SchedulerDataSnapshot
{
    internal SchedulerDataSnapshot(
        List<AppointmentDto> appointments,
        List<SeltavanItem> items)
    {
        // The lists are stored by reference. The snapshot owns neither list and does not copy
        // either one.
        Appointments = appointments
            ?? throw new ArgumentNullException(nameof(appointments));
        Items = items ?? throw new ArgumentNullException(nameof(items));
    }

    internal List<AppointmentDto> Appointments { get; }

    internal List<SeltavanItem> Items { get; }

    internal List<SeltavanItem> FindItems(AppointmentDto appointment)
    {
        ArgumentNullException.ThrowIfNull(appointment);
        // Several items can share the same class and object id, so every match is returned.
        return Items.FindAll(item =>
            item.GetClassId() == appointment.ClassId
            && item.GetObjectId() == appointment.Id);
    }

    /// <summary>
    /// Throws OperationCanceledException if the operation is cancelled or has been replaced. Call
    /// this right before passing Items on.
    /// </summary>
    internal SchedulerDataSnapshot RequireCurrent(LatestSchedulerOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        operation.ThrowIfStale();
        return this;
    }
}
