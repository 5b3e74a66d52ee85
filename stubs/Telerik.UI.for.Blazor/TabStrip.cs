// Stand-in for Telerik UI for Blazor: the tab strip, its tab headers and the active tab's content.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components;

public class TelerikTabStrip : TelerikComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string ActiveTabId { get; set; }
    [Parameter] public EventCallback<string> ActiveTabIdChanged { get; set; }
    [Parameter] public bool PersistTabContent { get; set; }
    [Parameter] public TabPosition TabPosition { get; set; }
    /// <summary>
    /// Nothing reads OverflowMode. Whatever mode is set, tabs that do not fit are neither scrolled
    /// nor moved into a menu, unlike the library.
    /// </summary>
    [Parameter] public TabStripOverflowMode OverflowMode { get; set; }
    [Parameter] public RenderFragment TabStripSuffixTemplate { get; set; }

    readonly List<TabStripTab> _tabs = new();

    internal void Add(TabStripTab tab) { _tabs.Add(tab); StateHasChanged(); }
    internal void Remove(TabStripTab tab) { if (_tabs.Remove(tab)) InvokeAsync(StateHasChanged); }
    internal string IdOf(TabStripTab tab) => tab.Id ?? "tab-" + _tabs.IndexOf(tab);

    /// <summary>The tab named by ActiveTabId, else the first visible tab that is enabled.</summary>
    internal TabStripTab ActiveTab =>
        _tabs.FirstOrDefault(t => t.Visible && IdOf(t) == ActiveTabId) ?? _tabs.FirstOrDefault(t => t.Visible && !t.Disabled);

    internal IEnumerable<TabStripTab> VisibleTabs => _tabs.Where(t => t.Visible);

    internal async Task ActivateAsync(TabStripTab tab)
    {
        ActiveTabId = IdOf(tab);
        await ActiveTabIdChanged.InvokeAsync(ActiveTabId);
        StateHasChanged();
    }

    public void Refresh() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        // Only Bottom changes the layout, by reversing the flex column. Left and Right add just a
        // class name here, with no style of their own that places the tabs beside the content as
        // the library does.
        AddCommon(b, "k-tabstrip k-tabstrip-" + TabPosition.ToString().ToLowerInvariant(),
            TabPosition == TabPosition.Bottom ? "display:flex;flex-direction:column-reverse;" : null);
        b.OpenComponent<CascadingValue<TelerikTabStrip>>(1);
        b.AddComponentParameter(2, "Value", this);
        b.AddComponentParameter(3, "IsFixed", true);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildInner);
        b.CloseComponent();
        b.CloseElement();
    }

    void BuildInner(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-tabstrip-items-wrapper");
        b.OpenElement(2, "ul");
        b.AddAttribute(3, "class", "k-tabstrip-items");
        b.AddAttribute(4, "role", "tablist");
        TabStripTab active = ActiveTab;
        foreach (TabStripTab tab in VisibleTabs)
        {
            b.OpenElement(5, "li");
            b.SetKey(tab);
            b.AddAttribute(6, "class", "k-item" + (tab == active ? " k-active" : "") + (tab.Disabled ? " k-disabled" : "") + (tab.Class != null ? " " + tab.Class : ""));
            b.AddAttribute(7, "role", "tab");
            b.AddAttribute(8, "aria-selected", tab == active);
            if (!tab.Disabled) b.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, () => ActivateAsync(tab)));
            if (tab.HeaderTemplate != null) b.AddContent(10, tab.HeaderTemplate);
            else b.AddContent(11, tab.Title);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddContent(12, TabStripSuffixTemplate);
        b.CloseElement();
        b.AddContent(13, ChildContent);
    }
}

/// <summary>A drop-down button listing the strip's tabs; a click activates the tab. The plain strip
/// does not measure which tabs overflow, so it lists all visible ones.</summary>
public class TabStripOverflowMenu : TelerikComponentBase
{
    [CascadingParameter] internal TelerikTabStrip TabStrip { get; set; }
    [Parameter] public object Icon { get; set; } = Telerik.SvgIcons.SvgIcon.MoreHorizontal;

    IEnumerable<TabStripTab> OverflowTabs => TabStrip?.VisibleTabs ?? Enumerable.Empty<TabStripTab>();

    Task ActivateTabAsync(TabStripTab tab) => TabStrip?.ActivateAsync(tab) ?? Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        List<TabStripTab> tabs = OverflowTabs.ToList();
        b.OpenComponent<TelerikDropDownButton>(0);
        b.AddComponentParameter(1, "Class", Class + " k-tabstrip-overflow-button");
        b.AddComponentParameter(2, "Icon", Icon);
        b.AddComponentParameter(3, "Title", Title);
        b.AddComponentParameter(4, "Enabled", tabs.Count > 0);
        b.AddComponentParameter(5, "ShowArrowButton", false);
        b.AddComponentParameter(6, "DropDownButtonItems", (RenderFragment)(items =>
        {
            foreach (TabStripTab tab in tabs)
            {
                items.OpenComponent<DropDownButtonItem>(0);
                items.AddComponentParameter(1, "Enabled", !tab.Disabled);
                items.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ActivateTabAsync(tab)));
                items.AddComponentParameter(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, tab.Title)));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();
    }
}

/// <summary>A tab: its header is drawn by the strip, its content here while it is the active tab.</summary>
public class TabStripTab : ComponentBase, IDisposable
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal TelerikTabStrip TabStrip { get; set; }
    [Parameter] public string Id { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public RenderFragment HeaderTemplate { get; set; }
    [Parameter] public RenderFragment Content { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void OnInitialized() => TabStrip?.Add(this);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        bool active = TabStrip?.ActiveTab == this;
        if (!active && !(TabStrip?.PersistTabContent ?? false)) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-tabstrip-content" + (active ? " k-active" : ""));
        b.AddAttribute(2, "role", "tabpanel");
        if (!active) b.AddAttribute(3, "hidden", true);
        b.AddContent(4, Content ?? ChildContent);
        b.CloseElement();
    }

    public void Dispose() => TabStrip?.Remove(this);
}
