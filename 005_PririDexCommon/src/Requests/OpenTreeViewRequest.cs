namespace PririDex.Common.Requests;

/// <summary>Opens a tree view: its name and query, and for a link tree the parent/child classes and parent object.</summary>
public class OpenTreeViewRequest : SeltavanApiRequest
{
    public string? Id { get; set; }
    public string? ViewName { get; set; }
    public string? ViewQuery { get; set; }
    public int? ParentClassId { get; set; }
    public int? ChildClassId { get; set; }
    public int? ParentObjectId { get; set; }
}

/// <summary>The request as answered, the id of the tree control made for it, and whether class icons show.</summary>
public class OpenTreeViewResponse
{
    public OpenTreeViewRequest? Request { get; set; }
    public string? TreeViewControlId { get; set; }
    public bool? ShowClassIcons { get; set; }
}
