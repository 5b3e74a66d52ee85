/*
 * Response listing askable classes, each as a class id with its display name.
 */
namespace PririDex.Common.Requests;

public class AskableClassesResponse
{
    public List<AskableClassItem> Items { get; set; } = [];
}

public class AskableClassItem
{
    public int ClassId { get; set; }
    public string DisplayName { get; set; } = null!;
}
