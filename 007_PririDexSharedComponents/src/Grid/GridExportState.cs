namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Life cycle of a <see cref="GridExportOperation"/>: Collecting → Ready → Sent while active, then one
/// terminal state (Completed, Failed, Cancelled). Created and Running are the states the data responder
/// also checks for (not yet prepared / serving chunks).
/// </summary>
public enum GridExportState
{
    Created,
    Collecting,
    Ready,
    Sent,
    Running,
    Completed,
    Failed,
    Cancelled
}
