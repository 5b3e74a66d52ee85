// Stand-in for Telerik UI for Blazor: drop-down list, combo box, multi-select and list box as plain
// <select>, <input list> and <ul> elements.
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

/// <summary>
/// Renders the list inputs as native controls: the drop-down list as a select, the combo box as a
/// text input with a datalist, and the multi-select as a multiple select. Options carry the item's
/// index as their value. FieldReader turns the chosen item's ValueField into the bound value and
/// its TextField into the shown text. Data comes from ReadData when an OnRead handler has filled
/// it, else from Data.
/// </summary>
internal static class FieldReader
{
    /// <summary>The value of a (dotted) field of an item; the item itself when no field is named.</summary>
    public static object Read(object item, string field)
    {
        if (item == null || string.IsNullOrEmpty(field)) return item;
        object current = item;
        foreach (string part in field.Split('.'))
        {
            if (current == null) return null;
            if (current is IDictionary<string, object> d) { d.TryGetValue(part, out current); continue; }
            var p = current.GetType().GetProperty(part);
            if (p == null) return current == item && !field.Contains('.') ? item : null;
            current = p.GetValue(current);
        }
        return current;
    }

    public static string Text(object item, string field) => Convert.ToString(Read(item, field), CultureInfo.CurrentCulture);

    public static T As<T>(object value)
    {
        if (value is T t) return t;
        if (value == null) return default;
        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}

public class ComboBoxOpenEventArgs { public bool IsCancelled { get; set; } }
public class DropDownListOpenEventArgs { public bool IsCancelled { get; set; } }

/// <summary>Data with TextField/ValueField and a Value of the items' value type.</summary>
public abstract class ListInputBase<TItem, TValue> : TelerikInputBase<TValue>
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    [Parameter] public string ValueField { get; set; } = "Value";
    [Parameter] public bool Filterable { get; set; }
    [Parameter] public StringFilterOperator FilterOperator { get; set; }
    /// <summary>
    /// RenderSelect never renders ItemTemplate, HeaderTemplate, FooterTemplate or Label, and
    /// Filterable adds no filter box, whereas the library draws these in its popup.
    /// </summary>
    [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }
    [Parameter] public RenderFragment HeaderTemplate { get; set; }
    [Parameter] public RenderFragment FooterTemplate { get; set; }
    [Parameter] public RenderFragment NoDataTemplate { get; set; }
    [Parameter] public string Label { get; set; }

    /// <summary>Rows handed over by an OnRead handler; they take the place of Data.</summary>
    protected IEnumerable<TItem> ReadData { get; set; }
    protected List<TItem> Items => (ReadData ?? Data ?? Enumerable.Empty<TItem>()).ToList();
    protected string TextOf(TItem item) => FieldReader.Text(item, TextField);
    protected TValue ValueOf(TItem item) => FieldReader.As<TValue>(FieldReader.Read(item, ValueField));

    /// <summary>
    /// Rebind only re-renders here; the library's Rebind calls an OnRead handler again for fresh
    /// data.
    /// </summary>
    public void Rebind() => StateHasChanged();
    public void Refresh() => StateHasChanged();
    /// <summary>
    /// Open and Close do nothing here, and the drop-down list never raises OnOpen; the library's
    /// methods open and close its popup.
    /// </summary>
    public void Open() { }
    public void Close() { }

    protected async Task SelectIndexAsync(string index)
    {
        List<TItem> items = Items;
        int i = int.TryParse(index, out int n) ? n : -1;
        Value = i >= 0 && i < items.Count ? ValueOf(items[i]) : default;
        await ValueChanged.InvokeAsync(Value);
        await OnChange.InvokeAsync(Value);
    }

    protected void RenderSelect(RenderTreeBuilder b, string cssClass)
    {
        List<TItem> items = Items;
        int selected = items.FindIndex(i => EqualityComparer<TValue>.Default.Equals(ValueOf(i), Value));
        b.OpenElement(0, "select");
        AddCommon(b, cssClass);
        b.AddAttribute(1, "disabled", !Enabled || ReadOnly);
        b.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SelectIndexAsync(e.Value?.ToString())));
        b.AddElementReferenceCapture(11, r => FocusElement = r);
        b.OpenElement(3, "option");
        b.AddAttribute(4, "value", "-1");
        b.AddAttribute(5, "selected", selected < 0);
        b.AddContent(6, Placeholder ?? "");
        b.CloseElement();
        for (int i = 0; i < items.Count; i++)
        {
            b.OpenElement(7, "option");
            b.AddAttribute(8, "value", i.ToString(CultureInfo.InvariantCulture));
            b.AddAttribute(9, "selected", i == selected);
            b.AddContent(10, TextOf(items[i]));
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class TelerikDropDownList<TItem, TValue> : ListInputBase<TItem, TValue>
{
    [Parameter] public EventCallback<DropDownListOpenEventArgs> OnOpen { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b) => RenderSelect(b, "k-dropdownlist");
}

/// <summary>A text input offering the items' texts; with AllowCustom a text that matches no item becomes the value.</summary>
public partial class TelerikComboBox<TItem, TValue> : ListInputBase<TItem, TValue>
{
    [Parameter] public bool AllowCustom { get; set; }
    [Parameter] public EventCallback<ComboBoxOpenEventArgs> OnOpen { get; set; }

    async Task TextChangedAsync(string text)
    {
        TItem match = Items.FirstOrDefault(i => string.Equals(TextOf(i), text, StringComparison.CurrentCultureIgnoreCase));
        if (match != null) Value = ValueOf(match);
        else if (AllowCustom || string.IsNullOrEmpty(text)) Value = string.IsNullOrEmpty(text) ? default : FieldReader.As<TValue>(text);
        else { StateHasChanged(); return; }
        await ValueChanged.InvokeAsync(Value);
        await OnChange.InvokeAsync(Value);
    }

    async Task OpeningAsync()
    {
        var args = new ComboBoxOpenEventArgs();
        await OnOpen.InvokeAsync(args);
        await ReadAsync(null);
    }


    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        List<TItem> items = Items;
        TItem current = items.FirstOrDefault(i => EqualityComparer<TValue>.Default.Equals(ValueOf(i), Value));
        string listId = (Id ?? "combo") + "-list-" + GetHashCode().ToString(CultureInfo.InvariantCulture);
        b.OpenElement(0, "span");
        AddCommon(b, "k-combobox k-input");
        b.OpenElement(1, "input");
        b.AddAttribute(2, "class", "k-input-inner");
        b.AddAttribute(3, "list", listId);
        b.AddAttribute(4, "value", current != null ? TextOf(current) : Value?.ToString());
        b.AddAttribute(5, "placeholder", Placeholder);
        b.AddAttribute(6, "disabled", !Enabled);
        b.AddAttribute(7, "readonly", ReadOnly);
        b.AddAttribute(8, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpeningAsync));
        b.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => TextChangedAsync(e.Value?.ToString())));
        if (Filterable && OnRead.HasDelegate) b.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ReadAsync(e.Value?.ToString())));
        b.AddAttribute(10, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, _ => OnBlur.InvokeAsync()));
        b.AddElementReferenceCapture(17, r => FocusElement = r);
        b.CloseElement();
        b.OpenElement(11, "datalist");
        b.AddAttribute(12, "id", listId);
        foreach (TItem item in items)
        {
            b.OpenElement(13, "option");
            b.AddAttribute(14, "value", TextOf(item));
            b.CloseElement();
        }
        b.CloseElement();
        if (items.Count == 0 && NoDataTemplate != null) b.AddContent(15, NoDataTemplate);
        b.CloseElement();
    }
}

public class TelerikMultiSelect<TItem, TValue> : TelerikInputBase<List<TValue>>
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    [Parameter] public string ValueField { get; set; } = "Value";
    [Parameter] public bool AutoClose { get; set; } = true;
    [Parameter] public int? MaxAllowedTags { get; set; }
    [Parameter] public MultiSelectTagMode TagMode { get; set; }
    [Parameter] public bool Filterable { get; set; }

    async Task ChangedAsync(ChangeEventArgs e)
    {
        List<TItem> items = (Data ?? Enumerable.Empty<TItem>()).ToList();
        // A multiple select reports the values of all chosen options.
        var chosen = e.Value is IEnumerable many and not string ? many.Cast<object>().Select(o => o?.ToString()) : new[] { e.Value?.ToString() };
        Value = chosen.Select(x => int.TryParse(x, out int i) ? i : -1).Where(i => i >= 0 && i < items.Count)
            .Select(i => FieldReader.As<TValue>(FieldReader.Read(items[i], ValueField))).ToList();
        await ValueChanged.InvokeAsync(Value);
        await OnChange.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        List<TItem> items = (Data ?? Enumerable.Empty<TItem>()).ToList();
        b.OpenElement(0, "select");
        AddCommon(b, "k-multiselect");
        b.AddAttribute(1, "multiple", true);
        b.AddAttribute(2, "disabled", !Enabled || ReadOnly);
        b.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
        for (int i = 0; i < items.Count; i++)
        {
            TValue v = FieldReader.As<TValue>(FieldReader.Read(items[i], ValueField));
            b.OpenElement(4, "option");
            b.AddAttribute(5, "value", i.ToString(CultureInfo.InvariantCulture));
            b.AddAttribute(6, "selected", Value?.Contains(v) == true);
            b.AddContent(7, FieldReader.Text(items[i], TextField));
            b.CloseElement();
        }
        b.CloseElement();
    }
}
