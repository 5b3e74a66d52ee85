namespace PririDex.SharedComponents.Application;

using Microsoft.AspNetCore.Components;

/// <summary>
/// Maps dock-pane ids to Blazor render fragments.
/// </summary>
public class DockViewRegistry
{
    /// <summary>
    /// Stores the render fragment factory for a registered pane id.
    /// </summary>
    private readonly Dictionary<string, Func<RenderFragment>> _views = new();

    /// <summary>
    /// Registers a pane fragment factory under its dock id.
    /// </summary>
    public void Register(string paneId, Func<RenderFragment> factory)
    {
        // Registering a pane id again replaces the earlier factory instead of throwing.
        _views[paneId] = factory;
    }

    /// <summary>
    /// Attempts to resolve a registered fragment by pane id.
    /// </summary>
    public bool TryGet(string paneId, out RenderFragment fragment)
    {
        if (_views.TryGetValue(paneId, out var factory))
        {
            // The factory runs on every lookup, so each call can return a new fragment.
            fragment = factory();
            return true;
        }
        fragment = null;
        return false;
    }
}
