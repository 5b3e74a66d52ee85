// Stand-in for Telerik UI for Blazor: the window, a plain <div> shown while Visible.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TelerikWindow : TelerikComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public bool Modal { get; set; }
    [Parameter] public bool CloseOnOverlayClick { get; set; }
    /// <summary>
    /// Draggable and Resizable are stored but never read by this stub, so the window can't be
    /// dragged or resized and TopChanged and LeftChanged never fire, unlike Telerik, where a user
    /// can move and resize the window.
    /// </summary>
    [Parameter] public bool Draggable { get; set; } = true;
    [Parameter] public bool Resizable { get; set; } = true;
    [Parameter] public bool PersistContent { get; set; }
    [Parameter] public EventCallback<string> HeightChanged { get; set; }
    [Parameter] public string Top { get; set; }
    [Parameter] public EventCallback<string> TopChanged { get; set; }
    [Parameter] public string Left { get; set; }
    [Parameter] public EventCallback<string> LeftChanged { get; set; }
    [Parameter] public string MaxWidth { get; set; }
    [Parameter] public string MaxHeight { get; set; }
    [Parameter] public WindowState State { get; set; }
    [Parameter] public EventCallback<WindowState> StateChanged { get; set; }
    [Parameter] public RenderFragment WindowTitle { get; set; }
    [Parameter] public RenderFragment WindowContent { get; set; }
    [Parameter] public RenderFragment WindowActions { get; set; }

    /// <summary>Hides the window and tells the owner through VisibleChanged.</summary>
    public async Task CloseAsync()
    {
        Visible = false;
        await VisibleChanged.InvokeAsync(false);
        await Rerender();
    }

    public void Refresh() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible && !PersistContent) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-window-container");
        if (!Visible) b.AddAttribute(2, "hidden", true);
        if (Modal)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "k-overlay");
            b.AddAttribute(22, "style", "position:fixed;inset:0;z-index:10000;");
            if (CloseOnOverlayClick) b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            b.CloseElement();
        }
        // The window lies over the page: at Top/Left when given, else centred.
        string position = "position:fixed;z-index:10001;display:flex;flex-direction:column;"
            + (Top != null ? "top:" + Top + ";" : "top:50%;") + (Left != null ? "left:" + Left + ";" : "left:50%;")
            + (Top == null || Left == null ? "transform:translate(" + (Left == null ? "-50%" : "0") + "," + (Top == null ? "-50%" : "0") + ");" : "")
            + (MaxWidth != null ? "max-width:" + MaxWidth + ";" : "") + (MaxHeight != null ? "max-height:" + MaxHeight + ";" : "")
            + (State == WindowState.Maximized ? "width:100%;height:100%;top:0;left:0;transform:none;" : "");
        b.OpenElement(6, "div");
        AddCommon(b, "k-window", position);
        b.AddAttribute(7, "role", "dialog");
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "k-window-titlebar");
        b.OpenElement(10, "span");
        b.AddAttribute(11, "class", "k-window-title");
        b.AddContent(12, WindowTitle);
        b.CloseElement();
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "k-window-actions");
        b.OpenComponent<CascadingValue<TelerikWindow>>(15);
        b.AddComponentParameter(16, "Value", this);
        b.AddComponentParameter(17, "IsFixed", true);
        b.AddComponentParameter(18, "ChildContent", WindowActions);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        if (State != WindowState.Minimized)
        {
            b.OpenElement(19, "div");
            b.AddAttribute(20, "class", "k-window-content");
            b.AddAttribute(23, "style", "flex:1 1 auto;overflow:auto;");
            b.AddContent(21, WindowContent);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>A title-bar button of a window. "Close" and a custom action without OnClick close it.</summary>
public class WindowAction : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal TelerikWindow Window { get; set; }
    [Parameter] public string Name { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public object Icon { get; set; }
    [Parameter] public bool Hidden { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>
    /// Only "Close" or an action with no Name and no OnClick does anything here, so Minimize and
    /// Maximize buttons without OnClick leave State unchanged and StateChanged never fires, unlike
    /// Telerik, where those built-in actions change the window's state.
    /// </summary>
    async Task ClickAsync(MouseEventArgs e)
    {
        if (OnClick.HasDelegate) await OnClick.InvokeAsync(e);
        else if (Window != null && (Name == null || Name == "Close")) await Window.CloseAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Hidden) return;
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "k-button k-window-action");
        b.AddAttribute(3, "title", Title ?? Name);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        b.OpenRegion(5);
        if (Icon != null) IconRenderer.Render(b, Icon);
        else b.AddContent(0, Name == "Close" ? "✕" : Name);
        b.CloseRegion();
        b.CloseElement();
    }
}
