namespace PririDex.SharedComponents.LinkList;

/// <summary>
/// How a link tab is shown, as the server's view information numbers it: for a link view it answers
/// 1 when SHOW_LINKLIST_AS_GRID is set and 16 otherwise (and stores 1 only for a request of 1).
/// FlatTreeList and Viewholder are never answered for link views; their numbers are not in the
/// repository.
/// </summary>
public enum ViewTypes
{
    FlatTreeList = 0,
    GridFlatList = 1,
    Viewholder = 2,
    GridTreeList = 16
}
