// Stand-in for Telerik UI for Blazor: the tree view, nested <ul> lists of hierarchical data.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TreeViewExpandEventArgs
{
    public object Item { get; set; }
    public bool Expanded { get; set; }
}

public class TreeViewItemClickEventArgs
{
    public object Item { get; set; }
    public EventArgs EventArgs { get; set; }
}

public class TelerikTreeView : TelerikComponentBase
{
    [Parameter] public IEnumerable Data { get; set; }
    [Parameter] public RenderFragment TreeViewBindings { get; set; }
    [Parameter] public IEnumerable<object> ExpandedItems { get; set; }
    [Parameter] public EventCallback<IEnumerable<object>> ExpandedItemsChanged { get; set; }
    [Parameter] public IEnumerable<object> SelectedItems { get; set; }
    [Parameter] public EventCallback<IEnumerable<object>> SelectedItemsChanged { get; set; }
    [Parameter] public TreeViewSelectionMode SelectionMode { get; set; }
    [Parameter] public EventCallback<TreeViewExpandEventArgs> OnExpand { get; set; }
    [Parameter] public EventCallback<TreeViewItemClickEventArgs> OnItemClick { get; set; }

    internal readonly List<TreeViewBinding> Bindings = new();

    TreeViewBinding BindingFor(int level) =>
        Bindings.FirstOrDefault(b => b.Level == level) ?? Bindings.FirstOrDefault(b => b.Level == null) ?? TreeViewBinding.Default;

    public void Rebind() => InvokeAsync(StateHasChanged);

    async Task ToggleAsync(object item)
    {
        var expanded = (ExpandedItems ?? Enumerable.Empty<object>()).ToList();
        bool expand = !expanded.Contains(item);
        if (expand) expanded.Add(item); else expanded.Remove(item);
        ExpandedItems = expanded;
        await ExpandedItemsChanged.InvokeAsync(expanded);
        await OnExpand.InvokeAsync(new TreeViewExpandEventArgs { Item = item, Expanded = expand });
        StateHasChanged();
    }

    async Task ClickAsync(object item, MouseEventArgs e)
    {
        await OnItemClick.InvokeAsync(new TreeViewItemClickEventArgs { Item = item, EventArgs = e });
        if (SelectionMode == TreeViewSelectionMode.None) return;
        var selected = (SelectedItems ?? Enumerable.Empty<object>()).ToList();
        if (SelectionMode == TreeViewSelectionMode.Multiple && (e.CtrlKey || e.MetaKey))
        {
            if (!selected.Remove(item)) selected.Add(item);
        }
        else selected = new List<object> { item };
        SelectedItems = selected;
        await SelectedItemsChanged.InvokeAsync(selected);
        StateHasChanged();
    }

    void RenderLevel(RenderTreeBuilder b, IEnumerable items, int level)
    {
        TreeViewBinding binding = BindingFor(level);
        b.OpenElement(0, "ul");
        b.AddAttribute(1, "class", level == 0 ? "k-treeview-lines" : "k-treeview-group");
        b.AddAttribute(2, "role", level == 0 ? "tree" : "group");
        foreach (object item in items)
        {
            if (item == null) continue;
            // Children come only from the nested collection named by ItemsField. The library can
            // also build the tree from flat data linked by id and parent-id fields, which this
            // stub never does.
            var children = FieldReader.Read(item, binding.ItemsField) as IEnumerable;
            if (ReferenceEquals(children, item)) children = null;
            bool hasChildren = children?.Cast<object>().Any() == true || FieldReader.Read(item, TreeViewBinding.HasChildrenField) is true;
            bool expanded = ExpandedItems?.Contains(item) == true;
            bool selected = SelectedItems?.Contains(item) == true;
            b.OpenElement(3, "li");
            b.AddAttribute(4, "class", "k-treeview-item");
            b.AddAttribute(5, "role", "treeitem");
            b.AddAttribute(6, "aria-expanded", hasChildren ? expanded : null);
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "k-treeview-top");
            if (hasChildren)
            {
                b.OpenElement(9, "span");
                b.AddAttribute(10, "class", "k-treeview-toggle");
                b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(item)));
                b.AddContent(12, expanded ? "▾" : "▸");
                b.CloseElement();
            }
            b.OpenElement(13, "span");
            b.AddAttribute(14, "class", "k-treeview-leaf" + (selected ? " k-selected" : ""));
            b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ClickAsync(item, e)));
            if (binding.ItemTemplate != null) b.AddContent(16, binding.ItemTemplate(item));
            else b.AddContent(17, FieldReader.Text(item, binding.TextField));
            b.CloseElement();
            b.CloseElement();
            if (hasChildren && expanded && children != null)
            {
                b.OpenRegion(18);
                RenderLevel(b, children, level + 1);
                b.CloseRegion();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-treeview");
        ContextMenus.AddTrigger(this, b, 6, Class);
        b.OpenComponent<CascadingValue<TelerikTreeView>>(1);
        b.AddComponentParameter(2, "Value", this);
        b.AddComponentParameter(3, "IsFixed", true);
        b.AddComponentParameter(4, "ChildContent", TreeViewBindings);
        b.CloseComponent();
        b.OpenRegion(5);
        RenderLevel(b, Data ?? Array.Empty<object>(), 0);
        b.CloseRegion();
        b.CloseElement();
    }
}

/// <summary>Which fields of the items at a Level (all levels when unset) give text, children and template.</summary>
public class TreeViewBinding : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    internal static readonly TreeViewBinding Default = new();

    [CascadingParameter] internal TelerikTreeView TreeView { get; set; }
    [Parameter] public int? Level { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    [Parameter] public string ItemsField { get; set; } = "Items";
    /// <summary>
    /// The HasChildren flag is read from this fixed field name. The library's binding takes
    /// HasChildrenField as a settable parameter.
    /// </summary>
    internal const string HasChildrenField = "HasChildren";
    [Parameter] public RenderFragment<object> ItemTemplate { get; set; }

    protected override void OnInitialized()
    {
        if (TreeView == null) return;
        TreeView.Bindings.Add(this);
        TreeView.Rebind();
    }
}
