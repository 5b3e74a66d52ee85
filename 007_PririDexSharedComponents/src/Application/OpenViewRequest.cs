namespace PririDex.SharedComponents.Application;

/// <summary>
/// The "OpenView" message a view sends to the desktop client when its current object changes: the
/// view, its query and type, and the current object as "classId,objectId".
/// </summary>
public class OpenViewRequest
{
    public string ViewName { get; set; } = string.Empty;

    public string CurrentObject { get; set; } = string.Empty;

    public string ViewQuery { get; set; } = string.Empty;

    public int ViewType { get; set; }
}
