// Stand-in for Telerik UI for Blazor: grid columns. They render nothing themselves; they tell the
// grid (which draws the table) what each column shows.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

internal interface IGridHost
{
    void AddColumn(GridColumnBase column);
    void RemoveColumn(GridColumnBase column);
    void ColumnChanged();
    Task CommandAsync(GridCommandButton button, object item);
}

/// <summary>The row a command button is drawn in.</summary>
internal sealed record GridRowContext(object Item, IGridHost Grid);

public abstract class GridColumnBase : ComponentBase, IDisposable
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal IGridHost Grid { get; set; }
    [Parameter] public string Id { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public string Width { get; set; }
    [Parameter] public string HeaderClass { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public bool Locked { get; set; }
    [Parameter] public bool Sortable { get; set; } = true;
    [Parameter] public bool Filterable { get; set; } = true;
    [Parameter] public bool Resizable { get; set; } = true;
    [Parameter] public RenderFragment HeaderTemplate { get; set; }

    string _signature;

    internal virtual string FieldName => null;
    internal string Key => Id ?? FieldName ?? GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);

    protected override void OnInitialized() => Grid?.AddColumn(this);

    protected override void OnParametersSet()
    {
        // The grid draws the table from the columns' parameters; it redraws only when one that it
        // shows has changed, since template parameters count as changed on every render.
        string signature = string.Join("|", Id, FieldName, Title, Width, Visible, Locked, Sortable, Filterable, HeaderClass);
        if (_signature != null && signature != _signature) Grid?.ColumnChanged();
        _signature = signature;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) { }

    public void Dispose() => Grid?.RemoveColumn(this);
}

public class GridColumn : GridColumnBase
{
    [Parameter] public string Field { get; set; }
    [Parameter] public Type FieldType { get; set; }
    [Parameter] public string DisplayFormat { get; set; }
    [Parameter] public bool Editable { get; set; } = true;
    [Parameter] public GridEditorType? EditorType { get; set; }
    [Parameter] public string Description { get; set; }
    [Parameter] public RenderFragment<object> Template { get; set; }
    [Parameter] public RenderFragment<object> EditorTemplate { get; set; }
    [Parameter] public RenderFragment<FilterCellTemplateContext> FilterCellTemplate { get; set; }
    [Parameter] public RenderFragment<GridGroupHeaderTemplateContext> GroupHeaderTemplate { get; set; }
    [Parameter] public RenderFragment<GridGroupTemplateContext> GroupFooterTemplate { get; set; }
    [Parameter] public Action<GridCellRenderEventArgs> OnCellRender { get; set; }

    internal override string FieldName => Field;

    internal object ValueOf(object item) => FieldReader.Read(item, Field) is var v && !ReferenceEquals(v, item) ? v : null;

    internal string TextOf(object item)
    {
        object value = ValueOf(item);
        if (value == null) return string.Empty;
        return string.IsNullOrEmpty(DisplayFormat)
            ? Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, DisplayFormat, value);
    }
}

/// <summary>A column of check boxes that select rows; its header box selects all rows shown.</summary>
public class GridCheckboxColumn : GridColumnBase
{
    [Parameter] public bool SelectAll { get; set; } = true;
}

/// <summary>A column whose cells hold the command buttons of ChildContent.</summary>
public class GridCommandColumn : GridColumnBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
}

/// <summary>A button in a command column. "Delete" raises the grid's OnDelete for the row; any
/// command raises OnClick.</summary>
public class GridCommandButton : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal GridRowContext Row { get; set; }
    [Parameter] public string Command { get; set; }
    [Parameter] public object Icon { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public bool ShowInEdit { get; set; }
    [Parameter] public bool ShowInAdd { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public EventCallback<GridCommandEventArgs> OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Row == null) return;
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", ("k-button k-grid-" + Command?.ToLowerInvariant() + " " + Class).Trim());
        b.AddAttribute(3, "title", Title);
        b.AddAttribute(4, "disabled", !Enabled);
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Row.Grid.CommandAsync(this, Row.Item)));
        b.AddEventStopPropagationAttribute(6, "onclick", true);
        b.OpenRegion(7);
        IconRenderer.Render(b, Icon);
        b.CloseRegion();
        b.AddContent(8, ChildContent);
        b.CloseElement();
    }
}

/// <summary>Validation settings of the grid; the plain grid validates nothing.</summary>
public class GridValidationSettings : ComponentBase
{
    [Parameter] public bool Enabled { get; set; } = true;
}

/// <summary>The base of a search box in a grid's tool bar: a text input with a Placeholder.
/// Components deriving from it draw their own box.</summary>
public class TableSearchBox : ComponentBase
{
    [Parameter] public string Placeholder { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "input");
        b.AddAttribute(1, "class", "k-input-inner k-searchbox");
        b.AddAttribute(2, "placeholder", Placeholder);
        b.CloseElement();
    }
}
