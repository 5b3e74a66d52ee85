namespace PririDex.SharedComponents.Application;

/// <summary>
/// Snapshot of the grid print context, taken when a print starts and compared
/// with the current one later.
/// </summary>
internal readonly record struct GridPrintContextStamp(
    string TabId,
    object? Model,
    int GridContextVersion);
