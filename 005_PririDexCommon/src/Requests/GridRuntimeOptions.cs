/*
 * Request identifying a grid view by token, view identity and runtime key. The response reports
 * whether the view is registered and natural sort is on.
 */
using PririDex.Common.DisplaySettings;

namespace PririDex.Common.Requests;

public sealed class GridRuntimeOptionsRequest
{
    public string? Token { get; set; }
    public ViewDialogViewIdentity? View { get; set; }
    public string? RuntimeGridViewKey { get; set; }
}

public sealed class GridRuntimeOptionsResponse
{
    public bool IsRegisteredView { get; set; }
    public bool NaturalSortEnabled { get; set; }
}
