using System.Collections.Generic;

namespace PririDex.SharedComponents.Tools;

/// <summary>
/// The answer to the host's GetSelectedObjects call (CurrentSelection sends it as JSON): the
/// selected objects' keys, the export-time row ids when a grid export asked, and the request id
/// the answer belongs to. Null lists mean nothing is selected.
/// </summary>
public class ObjectSelectionResponse
{
    public List<string>? SelectedObjects { get; set; }
    public List<string>? SelectedRows { get; set; }
    public string? RequestId { get; set; }
}
