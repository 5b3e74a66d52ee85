// Stand-in for Telerik UI for Blazor: the form, which edits the Model's fields named by its items.
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TelerikForm : TelerikComponentBase
{
    [Parameter] public object Model { get; set; }
    [Parameter] public FormOrientation Orientation { get; set; }
    [Parameter] public RenderFragment FormItems { get; set; }
    [Parameter] public RenderFragment FormButtons { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>
    /// Columns is ignored here, as it is in FormGroup, so items stack one per row. Telerik lays the
    /// items out in that many columns.
    /// </summary>
    [Parameter] public int Columns { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "form");
        AddCommon(b, "k-form k-form-" + Orientation.ToString().ToLowerInvariant());
        b.AddEventPreventDefaultAttribute(1, "onsubmit", true);
        b.OpenComponent<CascadingValue<TelerikForm>>(2);
        b.AddComponentParameter(3, "Value", this);
        b.AddComponentParameter(4, "IsFixed", true);
        b.AddComponentParameter(5, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, FormItems);
            c.AddContent(1, ChildContent);
        }));
        b.CloseComponent();
        if (FormButtons != null)
        {
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "k-form-buttons");
            b.AddContent(8, FormButtons);
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class FormGroup : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [Parameter] public string LabelText { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public int Columns { get; set; }
    [Parameter] public string Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "fieldset");
        b.AddAttribute(1, "class", ("k-form-fieldset " + Class).Trim());
        if (LabelText != null)
        {
            b.OpenElement(2, "legend");
            b.AddContent(3, LabelText);
            b.CloseElement();
        }
        b.AddContent(4, ChildContent);
        b.CloseElement();
    }
}

/// <summary>One field of the form: its Template, or a label and an input bound to Model.Field.</summary>
public class FormItem : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal TelerikForm Form { get; set; }
    [Parameter] public string Field { get; set; }
    [Parameter] public string LabelText { get; set; }
    [Parameter] public FormEditorType? EditorType { get; set; }
    [Parameter] public RenderFragment Template { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>
    /// Hint is not rendered in this stub. Telerik shows it as text under the editor.
    /// </summary>
    [Parameter] public string Hint { get; set; }

    PropertyInfo Property => Field == null ? null : Form?.Model?.GetType().GetProperty(Field);

    void Set(object raw)
    {
        PropertyInfo p = Property;
        if (p == null || !p.CanWrite) return;
        Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        string text = raw?.ToString();
        object value = t == typeof(bool) ? raw is true || "true".Equals(text, StringComparison.OrdinalIgnoreCase)
            : string.IsNullOrEmpty(text) && t != typeof(string) ? null
            : Convert.ChangeType(text, t, System.Globalization.CultureInfo.CurrentCulture);
        p.SetValue(Form.Model, value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", ("k-form-field " + Class).Trim());
        if (Template != null) b.AddContent(2, Template);
        else
        {
            PropertyInfo p = Property;
            object value = p?.GetValue(Form.Model);
            bool isBool = EditorType == FormEditorType.CheckBox || (Nullable.GetUnderlyingType(p?.PropertyType ?? typeof(string)) ?? p?.PropertyType) == typeof(bool);
            b.OpenElement(3, "label");
            b.AddAttribute(4, "class", "k-label k-form-label");
            b.AddContent(5, LabelText ?? Field);
            b.CloseElement();
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "k-form-field-wrap");
            // Only TextArea and CheckBox change the markup. DatePicker and NumericTextBox give a
            // plain text input whose text is converted with the current culture, whereas Telerik
            // renders its own date and numeric editors.
            b.OpenElement(8, EditorType == FormEditorType.TextArea ? "textarea" : "input");
            if (isBool)
            {
                b.AddAttribute(9, "type", "checkbox");
                b.AddAttribute(10, "checked", value is true);
            }
            else b.AddAttribute(11, "value", value?.ToString());
            b.AddAttribute(12, "disabled", !Enabled || p == null || !p.CanWrite);
            b.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(e.Value)));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }
}
