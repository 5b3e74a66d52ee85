namespace PririDex.SharedComponents.Application;

/// <summary>
/// Identifies which grid or tree receives a header column drop.
/// </summary>
public enum ColumnDropTarget
{
    None,
    MainGrid,
    LinkListGrid,
    MainTree
}

/// <summary>
/// Resolves which drop handler should run for a column drag from the header.
/// </summary>
public static class ColumnDropRouting
{
    /// <summary>
    /// Chooses the target for a column drag from the header.
    /// </summary>
    public static ColumnDropTarget Resolve(
        bool isTableData,
        bool linkGridShowsCard,
        bool mainGridMatches,
        bool hasMainGrid,
        bool hasMainTree)
    {
        // The tree is used only when there is a tree, no main grid, and the link grid is not
        // showing a card.
        bool fallbackToMainTree = hasMainTree && !hasMainGrid && !linkGridShowsCard;
        if (isTableData)
        {
            // For table data, a link grid showing a card blocks the main grid even when the main
            // grid matches, and the link grid is never chosen.
            if (mainGridMatches && !linkGridShowsCard)
            {
                return ColumnDropTarget.MainGrid;
            }
            return fallbackToMainTree ? ColumnDropTarget.MainTree : ColumnDropTarget.None;
        }
        if (linkGridShowsCard)
        {
            // For other data, a link grid showing a card wins when the main grid matches or when
            // there is no main grid at all. It therefore takes priority over the MainGrid check
            // below.
            if (mainGridMatches || !hasMainGrid)
            {
                return ColumnDropTarget.LinkListGrid;
            }
        }
        if (mainGridMatches)
        {
            return ColumnDropTarget.MainGrid;
        }
        return fallbackToMainTree ? ColumnDropTarget.MainTree : ColumnDropTarget.None;
    }
}
