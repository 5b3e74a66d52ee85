// Stand-in for Telerik UI for Blazor: menu, context menu and drawer as plain nested lists of items.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

/// <summary>Hierarchical items read through Text/Items/Icon/Disabled/Separator fields; a click on a leaf raises OnClick.</summary>
public abstract class MenuBase<TItem> : TelerikComponentBase
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public EventCallback<TItem> OnClick { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    [Parameter] public string ItemsField { get; set; } = "Items";
    [Parameter] public string IconField { get; set; } = "Icon";
    [Parameter] public string DisabledField { get; set; } = "Disabled";
    /// <summary>
    /// The separator field name is fixed to "Separator" in this stub, while Telerik lets
    /// SeparatorField set it.
    /// </summary>
    const string SeparatorField = "Separator";
    [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }

    protected readonly HashSet<object> OpenItems = new();

    protected virtual Task ItemClickedAsync(TItem item) => OnClick.InvokeAsync(item);

    async Task ClickAsync(TItem item, bool hasChildren)
    {
        if (hasChildren) { if (!OpenItems.Remove(item)) OpenItems.Add(item); return; }
        OpenItems.Clear();
        await ItemClickedAsync(item);
    }

    protected void RenderItems(RenderTreeBuilder b, IEnumerable<TItem> items, string cssClass)
    {
        b.OpenElement(0, "ul");
        b.AddAttribute(1, "class", cssClass);
        b.AddAttribute(2, "role", "menu");
        foreach (TItem item in items ?? Enumerable.Empty<TItem>())
        {
            if (FieldReader.Read(item, SeparatorField) is true)
            {
                b.OpenElement(3, "li");
                b.AddAttribute(4, "class", "k-separator");
                b.CloseElement();
                continue;
            }
            var children = (FieldReader.Read(item, ItemsField) as IEnumerable)?.OfType<TItem>().ToList();
            bool hasChildren = children?.Count > 0;
            bool disabled = FieldReader.Read(item, DisabledField) is true;
            b.OpenElement(5, "li");
            b.AddAttribute(6, "class", "k-item k-menu-item" + (disabled ? " k-disabled" : ""));
            b.AddAttribute(7, "role", "menuitem");
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "k-link k-menu-link");
            if (!disabled) b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickAsync(item, hasChildren)));
            b.OpenRegion(11);
            IconRenderer.Render(b, FieldReader.Read(item, IconField) is var icon && !ReferenceEquals(icon, item) ? icon : null);
            b.CloseRegion();
            if (ItemTemplate != null) b.AddContent(12, ItemTemplate(item));
            else b.AddContent(13, FieldReader.Text(item, TextField));
            if (hasChildren) b.AddContent(14, " ›");
            b.CloseElement();
            if (hasChildren && OpenItems.Contains(item))
            {
                b.OpenRegion(15);
                RenderItems(b, children, "k-menu-group");
                b.CloseRegion();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class TelerikMenu<TItem> : MenuBase<TItem>
{
    [Parameter] public MenuOrientation Orientation { get; set; }
    /// <summary>
    /// ShowOn and HideOn are not read here, so submenus open and close only on click, while Telerik
    /// opens them on mouse enter by default.
    /// </summary>
    [Parameter] public MenuShowEvent ShowOn { get; set; }
    [Parameter] public MenuHideEvent HideOn { get; set; }
    /// <summary>
    /// CloseOnClick is not read here, so a click on a leaf always closes the open submenus,
    /// whatever its value.
    /// </summary>
    [Parameter] public bool CloseOnClick { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "nav");
        AddCommon(b, "k-menu k-menu-" + Orientation.ToString().ToLowerInvariant());
        b.OpenRegion(1);
        RenderItems(b, Data, "k-menu-group");
        b.CloseRegion();
        b.CloseElement();
    }
}

internal interface IContextMenuHost
{
    string Selector { get; }
    Task ShowAsync(double x, double y);
}

/// <summary>The context menus on the page, found by the class their Selector names.</summary>
internal static class ContextMenus
{
    static readonly List<WeakReference<IContextMenuHost>> Menus = new();

    public static void Register(IContextMenuHost menu)
    {
        lock (Menus)
        {
            Menus.RemoveAll(r => !r.TryGetTarget(out var m) || m == menu);
            Menus.Add(new WeakReference<IContextMenuHost>(menu));
        }
    }

    public static void Unregister(IContextMenuHost menu)
    {
        lock (Menus) Menus.RemoveAll(r => !r.TryGetTarget(out var m) || m == menu);
    }

    /// <summary>The menu whose Selector is ".name" for one of the class names given.</summary>
    public static IContextMenuHost Find(string cssClass)
    {
        if (string.IsNullOrWhiteSpace(cssClass)) return null;
        var names = cssClass.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => "." + n).ToList();
        lock (Menus)
            foreach (var r in Menus)
                if (r.TryGetTarget(out var m) && names.Contains(m.Selector?.Trim())) return m;
        return null;
    }

    /// <summary>On the element just opened: a right-click opens the context menu meant for its classes.</summary>
    public static void AddTrigger(ComponentBase owner, RenderTreeBuilder b, int sequence, string cssClass)
    {
        IContextMenuHost menu = Find(cssClass);
        if (menu == null) return;
        b.AddAttribute(sequence, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(owner, e => menu.ShowAsync(e.ClientX, e.ClientY)));
        b.AddEventPreventDefaultAttribute(sequence + 1, "oncontextmenu", true);
    }
}

/// <summary>A context menu: a right-click on a tree view or grid whose Class holds the class that
/// Selector names opens it at the pointer (ShowAsync opens it anywhere); a click outside closes it.</summary>
public class TelerikContextMenu<TItem> : MenuBase<TItem>, IContextMenuHost, IDisposable
{
    [Parameter] public string Selector { get; set; }

    protected override void OnParametersSet() => ContextMenus.Register(this);

    public void Dispose() => ContextMenus.Unregister(this);

    bool _shown;
    double _x, _y;

    public async Task ShowAsync(double x, double y)
    {
        (_x, _y, _shown) = (x, y, true);
        await Rerender();
    }

    public async Task HideAsync()
    {
        _shown = false;
        await Rerender();
    }

    public void Refresh() => StateHasChanged();

    protected override async Task ItemClickedAsync(TItem item)
    {
        _shown = false;
        await OnClick.InvokeAsync(item);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!_shown) return;
        b.OpenElement(2, "div");
        b.AddAttribute(3, "style", "position:fixed;inset:0;z-index:19999;");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
        b.AddAttribute(5, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
        b.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);
        b.CloseElement();
        b.OpenElement(0, "div");
        AddCommon(b, "k-context-menu", FormattableString.Invariant($"position:fixed;left:{_x}px;top:{_y}px;z-index:20000;"));
        b.OpenRegion(1);
        RenderItems(b, Data, "k-menu-group");
        b.CloseRegion();
        b.CloseElement();
    }
}

public enum DrawerExpandMode { Single, Multiple }

/// <summary>A navigation list: wide while Expanded; a click selects the item.</summary>
public class TelerikDrawer<TItem> : MenuBase<TItem>
{
    [Parameter] public bool Expanded { get; set; }
    [Parameter] public EventCallback<bool> ExpandedChanged { get; set; }
    /// <summary>
    /// Mode and Position are not read here, so the drawer always sits on the left and pushes the
    /// content aside, while in Telerik they choose push or overlay and the side.
    /// </summary>
    [Parameter] public DrawerMode Mode { get; set; }
    [Parameter] public DrawerPosition Position { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string Icon { get; set; }
    [Parameter] public TItem SelectedItem { get; set; }
    [Parameter] public EventCallback<TItem> SelectedItemChanged { get; set; }
    [Parameter] public EventCallback<TItem> SelectionChanged { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    public DrawerExpandMode ExpandMode { get; set; }

    public async Task ToggleAsync() { if (Expanded) await CollapseAsync(); else await ExpandAsync(); }

    public async Task ExpandAsync()
    {
        Expanded = true;
        await ExpandedChanged.InvokeAsync(true);
        await Rerender();
    }

    public async Task CollapseAsync()
    {
        Expanded = false;
        await ExpandedChanged.InvokeAsync(false);
        await Rerender();
    }

    /// <summary>Opens or closes the child items of an item.</summary>
    public async Task ExpandItemAsync(TItem item, bool expand)
    {
        if (ExpandMode == DrawerExpandMode.Single) OpenItems.Clear();
        if (expand) OpenItems.Add(item); else OpenItems.Remove(item);
        await Rerender();
    }

    protected override async Task ItemClickedAsync(TItem item)
    {
        SelectedItem = item;
        await SelectedItemChanged.InvokeAsync(item);
        await SelectionChanged.InvokeAsync(item);
        await OnClick.InvokeAsync(item);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-drawer-container", "display:flex;");
        if (Visible || Expanded)
        {
            b.OpenElement(1, "nav");
            b.AddAttribute(2, "class", "k-drawer" + (Expanded ? " k-drawer-expanded" : ""));
            b.AddAttribute(3, "style", Expanded ? "width:" + (Width ?? "240px") : "width:auto");
            b.OpenRegion(4);
            RenderItems(b, Data, "k-drawer-items");
            b.CloseRegion();
            b.CloseElement();
        }
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "k-drawer-content");
        b.AddContent(7, ChildContent);
        b.CloseElement();
        b.CloseElement();
    }
}
