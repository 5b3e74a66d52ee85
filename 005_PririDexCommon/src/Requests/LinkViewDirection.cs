namespace PririDex.Common.Requests;

/// <summary>
/// Selects the RelationView direction: the object's structural children (<see cref="Forward"/>)
/// or its attached parent objects (<see cref="Parent"/>).
/// </summary>
public enum LinkViewDirection
{
    /// <summary>
    /// Forward is 0 and therefore the default direction when none is set.
    /// </summary>
    Forward,
    Parent,

    // Names callers use for the same two directions.
    Default = Forward,
    None = Forward,
    Plain = Forward,
    Outgoing = Forward,
    Child = Forward,
    All = Forward,
    FromParent = Parent,
    Backward = Parent,
}
