// Stand-in for Telerik UI for Blazor: loaders, progress bar, notification, tooltip, media query, root.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Telerik.SvgIcons;

namespace Telerik.Blazor.Components;

public class TelerikLoader : TelerikComponentBase
{
    [Parameter] public bool Visible { get; set; } = true;
    /// <summary>
    /// Type is never read: every loader renders the same status span holding an ellipsis, whereas
    /// the Telerik loader draws a different animation for each type.
    /// </summary>
    [Parameter] public LoaderType Type { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "span");
        AddCommon(b, "k-loader");
        b.AddAttribute(1, "role", "status");
        b.AddContent(2, "…");
        b.CloseElement();
    }
}

public class TelerikLoaderContainer : TelerikComponentBase
{
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string Text { get; set; } = "Loading...";
    [Parameter] public RenderFragment Template { get; set; }
    /// <summary>
    /// LoaderPosition, LoaderType and OverlayThemeColor are not read: the container shows only its
    /// Template or Text, with no loader indicator. Telerik draws a loader, placed by
    /// LoaderPosition, over an overlay.
    /// </summary>
    [Parameter] public LoaderPosition LoaderPosition { get; set; }
    [Parameter] public LoaderType LoaderType { get; set; }
    [Parameter] public bool OverlayThemeColor { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "div");
        AddCommon(b, "k-loader-container");
        b.AddAttribute(1, "role", "status");
        if (Template != null) b.AddContent(2, Template);
        else
        {
            b.OpenElement(3, "span");
            b.AddAttribute(4, "class", "k-loader-container-label");
            b.AddContent(5, Text);
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class ProgressBarLabelTemplateContext { public double Value { get; set; } }

public class TelerikProgressBar : TelerikComponentBase
{
    [Parameter] public double Value { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public bool Indeterminate { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    internal ProgressBarLabel Label { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-progressbar");
        b.OpenElement(1, "progress");
        b.AddAttribute(2, "max", Max);
        if (!Indeterminate) b.AddAttribute(3, "value", Value);
        b.CloseElement();
        b.OpenComponent<CascadingValue<TelerikProgressBar>>(4);
        b.AddComponentParameter(5, "Value", this);
        b.AddComponentParameter(6, "IsFixed", true);
        b.AddComponentParameter(7, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
    }
}

/// <summary>The label of a progress bar: the value in percent, or its Template.</summary>
public class ProgressBarLabel : ComponentBase
{
    [CascadingParameter] internal TelerikProgressBar ProgressBar { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    /// <summary>
    /// Position is not read: the label span always renders after the bar element, whereas Telerik
    /// places the label at the start, center or end.
    /// </summary>
    [Parameter] public ProgressBarLabelPosition Position { get; set; }
    [Parameter] public RenderFragment<ProgressBarLabelTemplateContext> Template { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible || ProgressBar == null) return;
        var context = new ProgressBarLabelTemplateContext { Value = ProgressBar.Value };
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "k-progress-status");
        if (Template != null) b.AddContent(2, Template(context));
        else b.AddContent(3, context.Value + " %");
        b.CloseElement();
    }
}

public class NotificationModel
{
    public string Text { get; set; }
    public string ThemeColor { get; set; }
    public ISvgIcon Icon { get; set; }
    public bool ShowIcon { get; set; } = true;
    public bool Closable { get; set; } = true;
    public int CloseAfter { get; set; } = 5000;
}

/// <summary>Shows messages in a stack; each closes after CloseAfter milliseconds (0 keeps it) or by its close button.</summary>
public class TelerikNotification : TelerikComponentBase
{
    [Parameter] public NotificationHorizontalPosition HorizontalPosition { get; set; } = NotificationHorizontalPosition.Right;
    [Parameter] public NotificationVerticalPosition VerticalPosition { get; set; } = NotificationVerticalPosition.Bottom;
    /// <summary>
    /// AnimationType and AnimationDuration are ignored here, so notifications appear and vanish at
    /// once. Telerik animates them.
    /// </summary>
    [Parameter] public AnimationType AnimationType { get; set; }
    [Parameter] public int AnimationDuration { get; set; }
    [Parameter] public RenderFragment<NotificationModel> Template { get; set; }

    readonly List<NotificationModel> _shown = new();

    public void Show(NotificationModel model)
    {
        _shown.Add(model);
        InvokeAsync(StateHasChanged);
        if (model.CloseAfter > 0)
            _ = Task.Delay(model.CloseAfter).ContinueWith(_ => Hide(model), TaskScheduler.Default);
    }

    public void Hide(NotificationModel model)
    {
        if (_shown.Remove(model)) InvokeAsync(StateHasChanged);
    }

    public void HideAll()
    {
        _shown.Clear();
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (_shown.Count == 0) return;
        b.OpenElement(0, "div");
        AddCommon(b, "k-notification-group", "position:fixed;z-index:20000;"
            + (VerticalPosition == NotificationVerticalPosition.Top ? "top:1em;" : "bottom:1em;")
            + (HorizontalPosition == NotificationHorizontalPosition.Left ? "left:1em;" : HorizontalPosition == NotificationHorizontalPosition.Right ? "right:1em;" : "left:50%;transform:translateX(-50%);"));
        foreach (NotificationModel model in _shown.ToList())
        {
            b.OpenElement(1, "div");
            b.SetKey(model);
            b.AddAttribute(2, "class", "k-notification k-notification-" + model.ThemeColor);
            b.AddAttribute(3, "role", "alert");
            if (model.ShowIcon && model.Icon != null)
            {
                b.OpenRegion(4);
                IconRenderer.Render(b, model.Icon);
                b.CloseRegion();
            }
            if (Template != null) b.AddContent(5, Template(model));
            else b.AddContent(6, model.Text);
            if (model.Closable)
            {
                b.OpenElement(7, "button");
                b.AddAttribute(8, "type", "button");
                b.AddAttribute(9, "class", "k-button k-notification-actions");
                b.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, () => Hide(model)));
                b.AddContent(11, "✕");
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class TooltipTemplateContext
{
    public string Title { get; set; }
}

/// <summary>Hover tooltips over TargetSelector need the browser's pointer events; the plain stand-in
/// leaves the targets' own title attributes to the browser and renders nothing.</summary>
public class TelerikTooltip : ComponentBase
{
    [Parameter] public string TargetSelector { get; set; }
    [Parameter] public RenderFragment<TooltipTemplateContext> Template { get; set; }
    [Parameter] public int ShowDelay { get; set; }
    [Parameter] public TooltipPosition Position { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public string Id { get; set; }
    [Parameter] public string Width { get; set; }
    [Parameter] public string Height { get; set; }
}

/// <summary>Reports whether the browser window matches Media after the first render and whenever that
/// changes. The few lines of script it needs are handed to the browser through eval.</summary>
public class TelerikMediaQuery : ComponentBase, IDisposable
{
    const string Watch =
        "window.telerikStandInMediaQuery = window.telerikStandInMediaQuery || function (owner, media) {" +
        " const list = window.matchMedia(media);" +
        " list.addEventListener('change', e => owner.invokeMethodAsync('MediaChanged', e.matches));" +
        " return list.matches; }";

    [Inject] IJSRuntime JS { get; set; }
    [Parameter] public string Media { get; set; }
    [Parameter] public EventCallback<bool> OnChange { get; set; }

    DotNetObjectReference<TelerikMediaQuery> _self;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || string.IsNullOrEmpty(Media)) return;
        _self = DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("eval", Watch);
        bool matches = await JS.InvokeAsync<bool>("telerikStandInMediaQuery", _self, Media);
        await OnChange.InvokeAsync(matches);
    }

    [JSInvokable]
    public Task MediaChanged(bool matches) => InvokeAsync(() => OnChange.InvokeAsync(matches));

    public void Dispose() => _self?.Dispose();
}

/// <summary>The outer element that the components sit in.</summary>
public class TelerikRootComponent : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", ("telerik-blazor " + Class).Trim());
        b.AddContent(2, ChildContent);
        b.CloseElement();
    }
}
