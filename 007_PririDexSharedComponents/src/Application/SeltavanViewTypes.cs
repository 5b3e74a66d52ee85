namespace PririDex.SharedComponents.Application;

/// <summary>
/// How a view is shown, as the server's view settings store it (VIEW_TYPE): SeltavanView's markup
/// shows 1 in the grid and 8 or 16 in the tree; the server stores a link list shown as a tree as 16.
/// The names are those SeltavanView's slices use.
/// </summary>
internal static class ViewType
{
    public const int VIEWTYPE_GRID = 1;
    public const int VIEWTYPE_TREE = 8;
    public const int Grid = VIEWTYPE_GRID;
    public const int Tree = VIEWTYPE_TREE;
    public const int Matrix = 16;
}

/// <summary>
/// The view types ShowViewAsync decides on; 0 and below mean "not determined yet" (CheckViewType asks
/// the server then).
/// </summary>
internal static class SeltavanViewTypes
{
    public const int Default = 0;
    public const int Grid = ViewType.Grid;
    public const int TreeView = ViewType.Tree;
    public const int LinkTreeView = ViewType.Matrix;
}
