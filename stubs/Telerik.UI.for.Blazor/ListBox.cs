// Stand-in for Telerik UI for Blazor: the list box, a <ul> of selectable, draggable items with a
// toolbar that reorders them or moves them to the connected list box.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

/// <summary>
/// Imitates the list box with a plain list. Its toolbar buttons and drag-and-drop only raise
/// OnReorder, OnTransfer and OnDrop, so items move only when a handler changes Data. List boxes
/// find each other through a static registry of weak references keyed by Id, which is filled in
/// OnParametersSet and cleared on Dispose. A drag is kept in a static field from dragstart until
/// the next drop. Toolbar tools reach their list box through a cascading IListBoxCommands value.
/// </summary>
public class ListBoxTransferEventArgs<TItem>
{
    public List<TItem> Items { get; set; } = new();
    public string DestinationListBoxId { get; set; }
    public int DestinationIndex { get; set; } = -1;
    public bool IsCancelled { get; set; }
}

public class ListBoxReorderEventArgs<TItem>
{
    public List<TItem> Items { get; set; } = new();
    public int FromIndex { get; set; }
    public int ToIndex { get; set; }
    public bool IsCancelled { get; set; }
}

public class ListBoxDropEventArgs<TItem>
{
    public List<TItem> Items { get; set; } = new();
    public string DestinationListBoxId { get; set; }
    public int? DestinationIndex { get; set; }
}

internal enum ListBoxToolCommand { MoveUp, MoveDown, TransferTo, TransferFrom, TransferAllTo, TransferAllFrom }

internal interface IListBoxCommands
{
    Task RunAsync(ListBoxToolCommand command);
}

public class TelerikListBox<TItem> : TelerikComponentBase, IListBoxCommands, IDisposable
{
    // Live list boxes by Id, so that transfers and drops reach the connected one.
    static readonly Dictionary<string, WeakReference<object>> Live = new();
    static (object Source, List<TItem> Items)? _dragged;

    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    [Parameter] public ListBoxSelectionMode SelectionMode { get; set; }
    [Parameter] public IEnumerable<TItem> SelectedItems { get; set; }
    [Parameter] public EventCallback<IEnumerable<TItem>> SelectedItemsChanged { get; set; }
    [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }
    [Parameter] public bool Draggable { get; set; }
    [Parameter] public List<string> DropSources { get; set; }
    [Parameter] public string ConnectedListBoxId { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public ListBoxToolBarPosition ToolBarPosition { get; set; } = ListBoxToolBarPosition.Right;
    [Parameter] public RenderFragment ListBoxToolBar { get; set; }
    [Parameter] public RenderFragment ListBoxToolBarSettings { get; set; }
    [Parameter] public EventCallback<ListBoxTransferEventArgs<TItem>> OnTransfer { get; set; }
    [Parameter] public EventCallback<ListBoxReorderEventArgs<TItem>> OnReorder { get; set; }
    [Parameter] public EventCallback<ListBoxDropEventArgs<TItem>> OnDrop { get; set; }

    List<TItem> Items => (Data ?? Enumerable.Empty<TItem>()).ToList();
    List<TItem> Selected => (SelectedItems ?? Enumerable.Empty<TItem>()).Where(Items.Contains).ToList();

    TelerikListBox<TItem> Connected =>
        ConnectedListBoxId != null && Live.TryGetValue(ConnectedListBoxId, out var r) && r.TryGetTarget(out object o) ? o as TelerikListBox<TItem> : null;

    protected override void OnParametersSet()
    {
        if (Id != null) Live[Id] = new WeakReference<object>(this);
    }

    public void Rebind() => StateHasChanged();

    async Task SelectAsync(TItem item, MouseEventArgs e)
    {
        if (!Enabled) return;
        List<TItem> selected = Selected;
        if (SelectionMode == ListBoxSelectionMode.Multiple && (e.CtrlKey || e.MetaKey))
        {
            if (!selected.Remove(item)) selected.Add(item);
        }
        else selected = new List<TItem> { item };
        SelectedItems = selected;
        await SelectedItemsChanged.InvokeAsync(selected);
    }

    async Task IListBoxCommands.RunAsync(ListBoxToolCommand command)
    {
        List<TItem> items = Items;
        switch (command)
        {
            case ListBoxToolCommand.MoveUp or ListBoxToolCommand.MoveDown:
                List<TItem> selected = Selected.OrderBy(items.IndexOf).ToList();
                if (selected.Count == 0) return;
                int from = items.IndexOf(selected[0]);
                int to = command == ListBoxToolCommand.MoveUp ? from - 1 : from + 1;
                if (to < 0 || to + selected.Count > items.Count) return;
                await OnReorder.InvokeAsync(new ListBoxReorderEventArgs<TItem> { Items = selected, FromIndex = from, ToIndex = to });
                break;
            case ListBoxToolCommand.TransferTo or ListBoxToolCommand.TransferAllTo:
                List<TItem> outgoing = command == ListBoxToolCommand.TransferTo ? Selected : items;
                if (outgoing.Count > 0)
                    await OnTransfer.InvokeAsync(new ListBoxTransferEventArgs<TItem> { Items = outgoing, DestinationListBoxId = ConnectedListBoxId });
                break;
            case ListBoxToolCommand.TransferFrom or ListBoxToolCommand.TransferAllFrom:
                TelerikListBox<TItem> other = Connected;
                if (other == null) return;
                List<TItem> incoming = command == ListBoxToolCommand.TransferFrom ? other.Selected : other.Items;
                if (incoming.Count > 0)
                    await OnTransfer.InvokeAsync(new ListBoxTransferEventArgs<TItem> { Items = incoming, DestinationListBoxId = Id });
                break;
        }
        StateHasChanged();
    }

    void DragStart(TItem item)
    {
        List<TItem> selected = Selected;
        _dragged = (this, selected.Contains(item) ? selected : new List<TItem> { item });
    }

    /// <summary>A drop is reported by the list box the items were dragged from, naming this one as destination.</summary>
    async Task DropAsync(int index)
    {
        if (_dragged is not { } drag || drag.Source is not TelerikListBox<TItem> source) return;
        _dragged = null;
        if (source != this && (source.Id == null || DropSources?.Contains(source.Id) != true)) return;
        await source.OnDrop.InvokeAsync(new ListBoxDropEventArgs<TItem> { Items = drag.Items, DestinationListBoxId = Id, DestinationIndex = index });
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        List<TItem> items = Items;
        List<TItem> selected = Selected;
        b.OpenElement(0, "div");
        AddCommon(b, "k-listbox", "display:flex;" + (ToolBarPosition == ListBoxToolBarPosition.Left ? "flex-direction:row-reverse;" : ""));
        b.OpenElement(1, "ul");
        b.AddAttribute(2, "class", "k-list-ul");
        b.AddAttribute(3, "role", "listbox");
        b.AddAttribute(4, "style", "flex:1 1 auto;");
        b.AddEventPreventDefaultAttribute(5, "ondragover", true);
        b.AddAttribute(6, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropAsync(items.Count)));
        for (int i = 0; i < items.Count; i++)
        {
            TItem item = items[i];
            int index = i;
            b.OpenElement(7, "li");
            b.AddAttribute(8, "class", "k-list-item" + (selected.Contains(item) ? " k-selected" : ""));
            b.AddAttribute(9, "role", "option");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => SelectAsync(item, e)));
            if (Draggable && Enabled)
            {
                b.AddAttribute(11, "draggable", "true");
                b.AddAttribute(12, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => DragStart(item)));
                b.AddAttribute(13, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropAsync(index)));
                b.AddEventStopPropagationAttribute(14, "ondrop", true);
            }
            if (ItemTemplate != null) b.AddContent(15, ItemTemplate(item));
            else b.AddContent(16, FieldReader.Text(item, TextField));
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenComponent<CascadingValue<IListBoxCommands>>(17);
        b.AddComponentParameter(18, "Value", this);
        b.AddComponentParameter(19, "IsFixed", true);
        b.AddComponentParameter(20, "ChildContent", (RenderFragment)(c => { c.AddContent(0, ListBoxToolBar); c.AddContent(1, ListBoxToolBarSettings); }));
        b.CloseComponent();
        b.CloseElement();
    }

    public void Dispose()
    {
        if (Id != null && Live.TryGetValue(Id, out var r) && r.TryGetTarget(out object o) && o == this) Live.Remove(Id);
    }
}

public class ListBoxToolBar : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public bool Visible { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-listbox-actions");
        b.AddAttribute(2, "style", "display:flex;flex-direction:column;");
        b.AddContent(3, ChildContent);
        b.CloseElement();
    }
}

public abstract class ListBoxToolBase : ComponentBase
{
    [CascadingParameter] internal IListBoxCommands ListBox { get; set; }
    internal abstract ListBoxToolCommand Command { get; }
    protected abstract string Glyph { get; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "k-button");
        b.AddAttribute(3, "title", Command.ToString());
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => ListBox?.RunAsync(Command) ?? Task.CompletedTask));
        b.AddContent(5, Glyph);
        b.CloseElement();
    }
}

public class ListBoxToolBarMoveUpTool : ListBoxToolBase { internal override ListBoxToolCommand Command => ListBoxToolCommand.MoveUp; protected override string Glyph => "↑"; }
public class ListBoxToolBarMoveDownTool : ListBoxToolBase { internal override ListBoxToolCommand Command => ListBoxToolCommand.MoveDown; protected override string Glyph => "↓"; }
public class ListBoxToolBarTransferToTool : ListBoxToolBase { internal override ListBoxToolCommand Command => ListBoxToolCommand.TransferTo; protected override string Glyph => "›"; }
public class ListBoxToolBarTransferFromTool : ListBoxToolBase { internal override ListBoxToolCommand Command => ListBoxToolCommand.TransferFrom; protected override string Glyph => "‹"; }
public class ListBoxToolBarTransferAllToTool : ListBoxToolBase { internal override ListBoxToolCommand Command => ListBoxToolCommand.TransferAllTo; protected override string Glyph => "»"; }
public class ListBoxToolBarTransferAllFromTool : ListBoxToolBase { internal override ListBoxToolCommand Command => ListBoxToolCommand.TransferAllFrom; protected override string Glyph => "«"; }
