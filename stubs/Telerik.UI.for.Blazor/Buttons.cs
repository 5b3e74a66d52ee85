// Stand-in for Telerik UI for Blazor: buttons and icons, rendered as plain <button> and <svg>.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.SvgIcons;

namespace Telerik.Blazor.Components;

internal static class IconRenderer
{
    /// <summary>Renders an ISvgIcon as inline svg, a string as a span carrying the icon's css class.</summary>
    public static void Render(RenderTreeBuilder b, object icon, string cssClass = null)
    {
        if (icon is ISvgIcon svg)
        {
            b.OpenElement(0, "svg");
            b.AddAttribute(1, "class", ("k-svg-icon k-svg-i-" + svg.Name + " " + cssClass).Trim());
            b.AddAttribute(2, "viewBox", svg.ViewBox ?? "0 0 16 16");
            b.AddAttribute(3, "width", "1em");
            b.AddAttribute(4, "height", "1em");
            b.AddMarkupContent(5, svg.Content);
            b.CloseElement();
        }
        else if (icon is string name && name.Length > 0)
        {
            b.OpenElement(6, "span");
            b.AddAttribute(7, "class", ("k-icon " + name + " " + cssClass).Trim());
            b.CloseElement();
        }
    }
}

public class TelerikSvgIcon : TelerikComponentBase
{
    [Parameter] public ISvgIcon Icon { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        AddCommon(b, "k-icon-wrapper");
        b.OpenRegion(1);
        IconRenderer.Render(b, Icon);
        b.CloseRegion();
        b.CloseElement();
    }
}

public class TelerikIcon : TelerikComponentBase
{
    [Parameter] public object Icon { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        AddCommon(b, "k-icon-wrapper");
        b.OpenRegion(1);
        IconRenderer.Render(b, Icon);
        b.CloseRegion();
        b.CloseElement();
    }
}

public class TelerikButton : TelerikComponentBase
{
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public object Icon { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public ButtonType ButtonType { get; set; } = ButtonType.Submit;

    protected virtual string CssClass => "k-button";
    protected virtual Task ClickedAsync(MouseEventArgs e) => OnClick.InvokeAsync(e);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "button");
        AddCommon(b, CssClass);
        b.AddAttribute(1, "type", ButtonType.ToString().ToLowerInvariant());
        b.AddAttribute(2, "disabled", !Enabled);
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickedAsync));
        b.AddElementReferenceCapture(6, r => FocusElement = r);
        b.OpenRegion(4);
        IconRenderer.Render(b, Icon);
        b.CloseRegion();
        b.AddContent(5, ChildContent);
        b.CloseElement();
    }
}

public class TelerikToggleButton : TelerikButton
{
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<bool> SelectedChanged { get; set; }

    protected override string CssClass => Selected ? "k-button k-toggle-button k-selected" : "k-button k-toggle-button";

    protected override async Task ClickedAsync(MouseEventArgs e)
    {
        Selected = !Selected;
        await SelectedChanged.InvokeAsync(Selected);
        await OnClick.InvokeAsync(e);
    }
}

public class TelerikButtonGroup : TelerikComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public ButtonGroupSelectionMode SelectionMode { get; set; }

    internal List<ButtonGroupToggleButton> Buttons { get; } = new();

    /// <summary>In single selection mode the selected button deselects the others.</summary>
    internal async Task SelectAsync(ButtonGroupToggleButton selected)
    {
        if (SelectionMode != ButtonGroupSelectionMode.Single) return;
        foreach (var button in Buttons.Where(x => x != selected && x.Selected))
            await button.SetSelectedAsync(false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-button-group");
        b.AddAttribute(1, "role", "group");
        b.OpenElement(2, "fieldset");
        b.AddAttribute(3, "disabled", !Enabled);
        b.AddAttribute(4, "style", "display:contents");
        b.OpenComponent<CascadingValue<TelerikButtonGroup>>(5);
        b.AddComponentParameter(6, "Value", this);
        b.AddComponentParameter(7, "IsFixed", true);
        b.AddComponentParameter(8, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }
}

public class ButtonGroupToggleButton : TelerikToggleButton
{
    [CascadingParameter] internal TelerikButtonGroup Group { get; set; }

    protected override void OnInitialized() => Group?.Buttons.Add(this);

    internal async Task SetSelectedAsync(bool value)
    {
        Selected = value;
        await SelectedChanged.InvokeAsync(value);
        await Rerender();
    }

    protected override async Task ClickedAsync(MouseEventArgs e)
    {
        if (Selected && Group?.SelectionMode == ButtonGroupSelectionMode.Single) return;
        await base.ClickedAsync(e);
        if (Selected && Group != null) await Group.SelectAsync(this);
    }
}

public class TelerikDropDownButton : TelerikComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public RenderFragment DropDownButtonItems { get; set; }
    [Parameter] public RenderFragment DropDownButtonSettings { get; set; }
    [Parameter] public object Icon { get; set; }
    [Parameter] public bool ShowArrowButton { get; set; } = true;
    [Parameter] public bool Enabled { get; set; } = true;

    bool _open;

    internal async Task CloseAsync() { _open = false; await Rerender(); }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        AddCommon(b, "k-dropdown-button");
        b.OpenElement(1, "button");
        b.AddAttribute(2, "type", "button");
        b.AddAttribute(3, "class", "k-button");
        b.AddAttribute(4, "disabled", !Enabled);
        // The list opens and closes only through this button or a click on one of its items,
        // whereas the Telerik popup also closes when the user clicks outside it.
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => _open = !_open));
        b.OpenRegion(6);
        IconRenderer.Render(b, Icon);
        b.CloseRegion();
        b.AddContent(7, ChildContent);
        if (ShowArrowButton) b.AddContent(8, " ▾");
        b.CloseElement();
        if (_open)
        {
            b.OpenElement(9, "ul");
            b.AddAttribute(10, "class", "k-menu-group");
            b.OpenComponent<CascadingValue<TelerikDropDownButton>>(11);
            b.AddComponentParameter(12, "Value", this);
            b.AddComponentParameter(13, "IsFixed", true);
            b.AddComponentParameter(14, "ChildContent", DropDownButtonItems);
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class DropDownButtonItem : TelerikComponentBase
{
    [CascadingParameter] internal TelerikDropDownButton Owner { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public object Icon { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;

    async Task ClickAsync(MouseEventArgs e)
    {
        if (Owner != null) await Owner.CloseAsync();
        await OnClick.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "li");
        AddCommon(b, "k-item");
        b.OpenElement(1, "button");
        b.AddAttribute(2, "type", "button");
        b.AddAttribute(3, "disabled", !Enabled);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        b.OpenRegion(5);
        IconRenderer.Render(b, Icon);
        b.CloseRegion();
        b.AddContent(6, ChildContent);
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>Popup settings of a drop-down button; the plain popup takes no settings.</summary>
public class DropDownButtonPopupSettings : ComponentBase
{
    [Parameter] public string Class { get; set; }
    [Parameter] public string Width { get; set; }
    [Parameter] public string Height { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
}
