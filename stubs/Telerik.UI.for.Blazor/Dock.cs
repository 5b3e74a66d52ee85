// Stand-in for Telerik UI for Blazor: the dock manager, nested flex <div>s of split and content
// panes, with a state of pane sizes and pinning that can be read, stored and applied again.
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "paneType")]
[JsonDerivedType(typeof(DockManagerSplitPaneState), "split")]
[JsonDerivedType(typeof(DockManagerContentPaneState), "content")]
public abstract class DockManagerPaneBaseState
{
    public string Id { get; set; }
    public string Size { get; set; }
    public bool Visible { get; set; } = true;
}

public class DockManagerSplitPaneState : DockManagerPaneBaseState
{
    public DockManagerPaneOrientation Orientation { get; set; }
    public List<DockManagerPaneBaseState> Panes { get; set; } = new();
}

public class DockManagerContentPaneState : DockManagerPaneBaseState
{
    public string HeaderText { get; set; }
    public bool Unpinned { get; set; }
    public bool Closeable { get; set; }
}

public class DockManagerState
{
    public DockManagerSplitPaneState RootPaneState { get; set; } = new();
    public List<DockManagerPaneBaseState> FloatingPanesState { get; set; } = new();
}

public class DockManagerStateEventArgs { public DockManagerState DockManagerState { get; set; } }
public class DockManagerDockEventArgs { public string PaneId { get; set; } public string DestinationPaneId { get; set; } public bool IsCancelled { get; set; } }
public class DockManagerUndockEventArgs { public string PaneId { get; set; } public bool IsCancelled { get; set; } }

/// <summary>Something panes sit in: the dock manager itself or a split pane.</summary>
public interface IDockPaneHost
{
    List<DockManagerPaneBase> ChildPanes { get; }
}

public abstract class DockManagerPaneBase : ComponentBase, IDisposable
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal IDockPaneHost Host { get; set; }
    [CascadingParameter] internal TelerikDockManager DockManager { get; set; }
    [Parameter] public string Id { get; set; }
    [Parameter] public string Size { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public bool Visible { get; set; } = true;

    /// <summary>The size last applied through SetState, which wins over the Size parameter.</summary>
    internal string StateSize { get; set; }
    internal string EffectiveSize => StateSize ?? Size;

    protected override void OnInitialized() => Host?.ChildPanes.Add(this);

    internal abstract DockManagerPaneBaseState GetState();
    internal virtual void Apply(DockManagerPaneBaseState state) { StateSize = state.Size; StateHasChanged(); }
    internal virtual IEnumerable<DockManagerPaneBase> Descendants() => new[] { this };

    protected string FlexStyle => EffectiveSize != null ? "flex:0 1 " + EffectiveSize + ";min-width:0;min-height:0;" : "flex:1 1 0;min-width:0;min-height:0;";

    public void Dispose() => Host?.ChildPanes.Remove(this);
}

public class DockManagerSplitPane : DockManagerPaneBase, IDockPaneHost
{
    [Parameter] public DockManagerPaneOrientation Orientation { get; set; }
    [Parameter] public RenderFragment Panes { get; set; }

    public List<DockManagerPaneBase> ChildPanes { get; } = new();

    internal override DockManagerPaneBaseState GetState() => new DockManagerSplitPaneState
    {
        Id = Id, Size = EffectiveSize, Visible = Visible, Orientation = Orientation,
        Panes = ChildPanes.Select(p => p.GetState()).ToList(),
    };

    internal override IEnumerable<DockManagerPaneBase> Descendants() => new[] { this }.Concat(ChildPanes.SelectMany(p => p.Descendants()));

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", ("k-pane k-pane-flex " + Class).Trim());
        b.AddAttribute(2, "style", FlexStyle + "display:flex;flex-direction:" + (Orientation == DockManagerPaneOrientation.Horizontal ? "row" : "column") + ";");
        b.OpenComponent<CascadingValue<IDockPaneHost>>(3);
        b.AddComponentParameter(4, "Value", this);
        b.AddComponentParameter(5, "IsFixed", true);
        b.AddComponentParameter(6, "ChildContent", Panes);
        b.CloseComponent();
        b.CloseElement();
    }
}

/// <summary>A pane with a header and content; an unpinned pane shows only its header.</summary>
public class DockManagerContentPane : DockManagerPaneBase
{
    [Parameter] public string HeaderText { get; set; }
    [Parameter] public RenderFragment HeaderTemplate { get; set; }
    [Parameter] public RenderFragment Content { get; set; }
    [Parameter] public bool Closeable { get; set; } = true;
    [Parameter] public bool Unpinned { get; set; }
    [Parameter] public EventCallback<bool> UnpinnedChanged { get; set; }

    bool _unpinned, _lastUnpinnedParameter, _closed;

    protected override void OnParametersSet()
    {
        if (Unpinned != _lastUnpinnedParameter) _unpinned = Unpinned;
        _lastUnpinnedParameter = Unpinned;
    }

    internal override DockManagerPaneBaseState GetState() => new DockManagerContentPaneState
    {
        Id = Id, Size = EffectiveSize, Visible = Visible && !_closed, HeaderText = HeaderText, Unpinned = _unpinned, Closeable = Closeable,
    };

    internal override void Apply(DockManagerPaneBaseState state)
    {
        if (state is DockManagerContentPaneState c) { _unpinned = c.Unpinned; _closed = !c.Visible; }
        base.Apply(state);
    }

    async Task TogglePinAsync()
    {
        _unpinned = !_unpinned;
        await UnpinnedChanged.InvokeAsync(_unpinned);
        if (DockManager != null) await DockManager.StateChangedAsync();
    }

    async Task CloseAsync()
    {
        _closed = true;
        if (DockManager != null) await DockManager.StateChangedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible || _closed) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", ("k-pane k-pane-content " + Class).Trim());
        b.AddAttribute(2, "style", (_unpinned ? "flex:0 0 auto;" : FlexStyle) + "display:flex;flex-direction:column;overflow:hidden;");
        b.AddAttribute(3, "id", Id);
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "k-pane-header");
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "k-pane-title");
        if (HeaderTemplate != null) b.AddContent(8, HeaderTemplate); else b.AddContent(9, HeaderText);
        b.CloseElement();
        {
            b.OpenElement(10, "button");
            b.AddAttribute(11, "type", "button");
            b.AddAttribute(12, "class", "k-button k-pane-pin");
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, TogglePinAsync));
            b.OpenRegion(14);
            IconRenderer.Render(b, _unpinned ? Telerik.SvgIcons.SvgIcon.Pin : Telerik.SvgIcons.SvgIcon.Unpin);
            b.CloseRegion();
            b.CloseElement();
        }
        if (Closeable)
        {
            b.OpenElement(15, "button");
            b.AddAttribute(16, "type", "button");
            b.AddAttribute(17, "class", "k-button k-pane-close");
            b.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, CloseAsync));
            b.AddContent(19, "✕");
            b.CloseElement();
        }
        b.CloseElement();
        if (!_unpinned)
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "k-pane-content-body");
            b.AddAttribute(22, "style", "flex:1 1 auto;overflow:auto;");
            b.AddContent(23, Content);
            b.CloseElement();
        }
        b.CloseElement();
    }
}

/// <summary>Lays out its panes in a row. OnStateInit may hand a stored state that is applied once the
/// panes exist; pinning and closing raise OnStateChanged. Panes are not dragged, so OnDock/OnUndock stay silent.</summary>
public class TelerikDockManager : TelerikComponentBase, IDockPaneHost
{
    [Parameter] public RenderFragment DockManagerPanes { get; set; }
    [Parameter] public DockManagerPaneOrientation Orientation { get; set; }
    [Parameter] public EventCallback<DockManagerDockEventArgs> OnDock { get; set; }
    [Parameter] public EventCallback<DockManagerUndockEventArgs> OnUndock { get; set; }
    [Parameter] public EventCallback<DockManagerStateEventArgs> OnStateChanged { get; set; }
    [Parameter] public EventCallback<DockManagerStateEventArgs> OnStateInit { get; set; }

    public List<DockManagerPaneBase> ChildPanes { get; } = new();
    DockManagerState _pending;

    protected override async Task OnInitializedAsync()
    {
        var args = new DockManagerStateEventArgs();
        await OnStateInit.InvokeAsync(args);
        _pending = args.DockManagerState;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (_pending == null || ChildPanes.Count == 0) return;
        DockManagerState state = _pending;
        _pending = null;
        SetState(state);
    }

    /// <summary>
    /// FloatingPanesState always stays empty here, and the root lists the panes in their markup
    /// order, whereas Telerik's state also records panes that the user has floated or moved to
    /// other places.
    /// </summary>
    public DockManagerState GetState() => new()
    {
        RootPaneState = new DockManagerSplitPaneState { Orientation = Orientation, Panes = ChildPanes.Select(p => p.GetState()).ToList() },
    };

    /// <summary>Applies sizes, pinning and visibility of the state's panes to the panes with the same Id.</summary>
    public void SetState(DockManagerState state)
    {
        if (state?.RootPaneState == null) return;
        // Panes are matched by Id only, so the stored nesting, order and floating panes are not
        // restored and the layout stays as the markup gives it, whereas Telerik's SetState
        // rebuilds the stored layout.
        var byId = ChildPanes.SelectMany(p => p.Descendants()).Where(p => p.Id != null).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        void Walk(IEnumerable<DockManagerPaneBaseState> panes)
        {
            foreach (DockManagerPaneBaseState pane in panes ?? Enumerable.Empty<DockManagerPaneBaseState>())
            {
                if (pane.Id != null && byId.TryGetValue(pane.Id, out DockManagerPaneBase target)) target.Apply(pane);
                if (pane is DockManagerSplitPaneState split) Walk(split.Panes);
            }
        }
        Walk(state.RootPaneState.Panes);
        StateHasChanged();
    }

    internal async Task StateChangedAsync()
    {
        await OnStateChanged.InvokeAsync(new DockManagerStateEventArgs { DockManagerState = GetState() });
        StateHasChanged();
    }

    public void Refresh() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-dockmanager", "display:flex;flex-direction:" + (Orientation == DockManagerPaneOrientation.Horizontal ? "row" : "column") + ";");
        b.OpenComponent<CascadingValue<TelerikDockManager>>(1);
        b.AddComponentParameter(2, "Value", this);
        b.AddComponentParameter(3, "IsFixed", true);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<CascadingValue<IDockPaneHost>>(0);
            c.AddComponentParameter(1, "Value", this);
            c.AddComponentParameter(2, "IsFixed", true);
            c.AddComponentParameter(3, "ChildContent", DockManagerPanes);
            c.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();
    }
}
