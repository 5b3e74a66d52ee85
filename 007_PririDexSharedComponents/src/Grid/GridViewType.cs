namespace PririDex.SharedComponents.Grid;

/// <summary>
/// How a view is shown, as the server's view settings number it (VIEW_TYPE; a link list shown as a
/// grid is stored as 1).
/// </summary>
public enum GridViewType
{
    Grid = 1
}
