namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Life cycle of a <see cref="GridExportOperation"/>: Collecting → Ready → Sent while active, then one
/// terminal state (Completed, Failed, Cancelled). The data responder names two of them by their role:
/// Created (not yet prepared) is Collecting, Running (serving chunks and the selection) is Sent.
/// </summary>
public enum GridExportState
{
    Collecting,
    Created = Collecting,
    Ready,
    Sent,
    Running = Sent,
    Completed,
    Failed,
    Cancelled
}
