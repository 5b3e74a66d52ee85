// Stand-in for Telerik UI for Blazor: the splitter, a flex row or column of panes.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components;

public class SplitterCollapseEventArgs { public int Index { get; set; } }
public class SplitterExpandEventArgs { public int Index { get; set; } }
public class SplitterResizeEventArgs { public int Index { get; set; } public string NewSize { get; set; } }

public class SplitterPaneState
{
    public string Size { get; set; }
    public bool Collapsed { get; set; }
}

public class SplitterState
{
    public List<SplitterPaneState> Panes { get; set; } = new();
}

public class TelerikSplitter : TelerikComponentBase
{
    [Parameter] public RenderFragment SplitterPanes { get; set; }
    [Parameter] public SplitterOrientation Orientation { get; set; }
    [Parameter] public EventCallback<SplitterCollapseEventArgs> OnCollapse { get; set; }
    [Parameter] public EventCallback<SplitterExpandEventArgs> OnExpand { get; set; }
    [Parameter] public EventCallback<SplitterResizeEventArgs> OnResize { get; set; }

    internal readonly List<SplitterPane> Panes = new();

    /// <summary>Size and collapse state of each pane, in order.</summary>
    public SplitterState GetState() => new() { Panes = Panes.Select(p => new SplitterPaneState { Size = p.Size, Collapsed = p.Collapsed }).ToList() };

    public void SetState(SplitterState state)
    {
        for (int i = 0; i < Panes.Count && i < (state?.Panes?.Count ?? 0); i++)
        {
            Panes[i].Size = state.Panes[i].Size;
            Panes[i].Collapsed = state.Panes[i].Collapsed;
            Panes[i].Refresh();
        }
        StateHasChanged();
    }

    internal async Task ToggleAsync(SplitterPane pane)
    {
        int index = Panes.IndexOf(pane);
        pane.Collapsed = !pane.Collapsed;
        await pane.CollapsedChanged.InvokeAsync(pane.Collapsed);
        if (pane.Collapsed) await OnCollapse.InvokeAsync(new SplitterCollapseEventArgs { Index = index });
        else await OnExpand.InvokeAsync(new SplitterExpandEventArgs { Index = index });
        pane.Refresh();
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-splitter", "display:flex;flex-direction:" + (Orientation == SplitterOrientation.Horizontal ? "row" : "column") + ";");
        b.OpenComponent<CascadingValue<TelerikSplitter>>(1);
        b.AddComponentParameter(2, "Value", this);
        b.AddComponentParameter(3, "IsFixed", true);
        b.AddComponentParameter(4, "ChildContent", SplitterPanes);
        b.CloseComponent();
        b.CloseElement();
    }
}

/// <summary>A pane of a splitter: fixed Size or the remaining space; a collapsible pane gets a toggle.</summary>
public class SplitterPane : ComponentBase, IDisposable
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal TelerikSplitter Splitter { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string Size { get; set; }
    [Parameter] public string Min { get; set; }
    [Parameter] public string Max { get; set; }
    [Parameter] public bool Collapsible { get; set; }
    [Parameter] public bool Collapsed { get; set; }
    [Parameter] public EventCallback<bool> CollapsedChanged { get; set; }
    /// <summary>
    /// Nothing reads Resizable. The stub draws no split bars between panes, so no pane can be
    /// dragged to a new size and OnResize is never raised. The library's splitter draws bars that
    /// users drag to resize neighbouring panes.
    /// </summary>
    [Parameter] public bool Resizable { get; set; } = true;
    [Parameter] public string Class { get; set; }

    protected override void OnInitialized() => Splitter?.Panes.Add(this);

    internal void Refresh() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        string flex = Collapsed ? "flex:0 0 auto;" : Size != null ? "flex:0 0 " + Size + ";" : "flex:1 1 auto;";
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", ("k-pane " + Class).Trim());
        // Min and Max always become min-width and max-width, even in a column (vertical) splitter.
        // The library applies them to the pane's size along the splitter's orientation, which is
        // the height there.
        b.AddAttribute(2, "style", flex + "overflow:auto;" + (Min != null ? "min-width:" + Min + ";" : "") + (Max != null ? "max-width:" + Max + ";" : ""));
        if (Collapsible && Splitter != null)
        {
            b.OpenElement(3, "button");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "class", "k-button k-collapse-pane");
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => Splitter.ToggleAsync(this)));
            b.AddContent(7, Collapsed ? "›" : "‹");
            b.CloseElement();
        }
        if (!Collapsed) b.AddContent(8, ChildContent);
        b.CloseElement();
    }

    public void Dispose() => Splitter?.Panes.Remove(this);
}
