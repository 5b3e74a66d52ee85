// Stand-in for Telerik UI for Blazor: the shared base of the plain components below.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components;

/// <summary>Parameters most components take; rendered as id, class, style, title and aria-label.</summary>
public abstract class TelerikComponentBase : ComponentBase
{
    [Parameter] public string Id { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public string Width { get; set; }
    [Parameter] public string Height { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public string AriaLabel { get; set; }
    /// <summary>
    /// Size, Rounded, FillMode and ThemeColor are accepted but never rendered in this stub, whereas
    /// Telerik UI for Blazor turns them into the appearance classes of the element.
    /// </summary>
    [Parameter] public string Size { get; set; }
    [Parameter] public string Rounded { get; set; }
    [Parameter] public string FillMode { get; set; }
    [Parameter] public string ThemeColor { get; set; }
    [Parameter] public int? TabIndex { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }

    /// <summary>Adds the common attributes to the element just opened.</summary>
    protected void AddCommon(RenderTreeBuilder b, string cssClass = null, string extraStyle = null)
    {
        b.AddAttribute(900, "id", Id);
        b.AddAttribute(901, "class", string.Join(" ", new[] { cssClass, Class }.Where(s => !string.IsNullOrWhiteSpace(s))));
        string style = (Width != null ? "width:" + Width + ";" : "") + (Height != null ? "height:" + Height + ";" : "") + extraStyle;
        if (style.Length > 0) b.AddAttribute(902, "style", style);
        b.AddAttribute(903, "title", Title);
        b.AddAttribute(904, "aria-label", AriaLabel);
        if (TabIndex.HasValue) b.AddAttribute(905, "tabindex", TabIndex.Value);
        if (AdditionalAttributes != null)
            b.AddMultipleAttributes(906, AdditionalAttributes.Where(a => a.Value is string or bool or int or double or MulticastDelegate));
    }

    protected Task Rerender() => InvokeAsync(StateHasChanged);

    /// <summary>The element that takes the focus, captured by the components that draw one.</summary>
    protected ElementReference FocusElement { get; set; }

    public ValueTask FocusAsync() => FocusElement.FocusAsync();
}

/// <summary>Input components: a Value with ValueChanged/ValueExpression, Enabled, ReadOnly, OnChange, OnBlur.</summary>
public abstract class TelerikInputBase<TValue> : TelerikComponentBase
{
    [Parameter] public TValue Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public string Placeholder { get; set; }
    [Parameter] public EventCallback<object> OnChange { get; set; }
    [Parameter] public EventCallback OnBlur { get; set; }
    /// <summary>
    /// AdaptiveMode is accepted and ignored here, whereas Telerik UI for Blazor uses it to show the
    /// popup as an adaptive sheet on small screens.
    /// </summary>
    [Parameter] public AdaptiveMode AdaptiveMode { get; set; }

    protected async Task SetValueAsync(TValue value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value);
        await OnChange.InvokeAsync(value);
    }

    protected static TValue Parse(string text)
    {
        if (string.IsNullOrEmpty(text) && default(TValue) == null) return default;
        Type t = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        try { return (TValue)Convert.ChangeType(text, t, System.Globalization.CultureInfo.CurrentCulture); }
        catch (FormatException) { return default; }
        catch (OverflowException) { return default; }
    }
}
