// Stand-in for Telerik UI for Blazor: input components, rendered as plain <input>/<textarea> elements.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

/// <summary>
/// Renders the input components as native browser inputs. Each value is written as
/// invariant-culture text through ValueText.From and read back through ValueText.To, so numbers,
/// dates and colors use the browser's own editors instead of the library's widgets and popups.
/// PlainInputBase builds the shared markup and binds Value on each input event, and its subclasses
/// choose only the input type, date format, CSS class and extra attributes. Text that does not
/// parse becomes default.
/// </summary>
internal static class ValueText
{
    /// <summary>Converts an input's text to the value type; empty text gives null/default.</summary>
    public static T To<T>(string text)
    {
        Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (string.IsNullOrEmpty(text)) return default;
        try
        {
            object v = t == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                : t == typeof(bool) ? bool.Parse(text)
                : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            return (T)v;
        }
        catch (FormatException) { return default; }
        catch (OverflowException) { return default; }
    }

    public static string From(object value, string dateFormat = "yyyy-MM-dd") => value switch
    {
        null => "",
        DateTime d => d.ToString(dateFormat, CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}

/// <summary>An &lt;input&gt; whose text is bound to Value through ValueChanged; change raises OnChange, blur OnBlur.</summary>
public abstract class PlainInputBase<TValue> : TelerikInputBase<TValue>
{
    /// <summary>
    /// DebounceDelay is never read here, so ValueChanged fires on every keystroke; the library's
    /// inputs wait this many milliseconds after typing stops.
    /// </summary>
    [Parameter] public int DebounceDelay { get; set; }
    /// <summary>
    /// Format is never read either: the shown text always follows DateFormat or invariant number
    /// formatting, whereas the library displays the value in this format.
    /// </summary>
    [Parameter] public string Format { get; set; }
    [Parameter] public bool ShowClearButton { get; set; }

    protected virtual string InputType => "text";
    protected virtual string DateFormat => "yyyy-MM-dd";
    protected virtual string CssClass => "k-input";
    protected virtual void AddInputAttributes(RenderTreeBuilder b) { }

    protected virtual async Task OnInputAsync(ChangeEventArgs e)
    {
        Value = ValueText.To<TValue>(e.Value?.ToString());
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        AddCommon(b, CssClass);
        b.OpenElement(1, "input");
        b.AddAttribute(2, "type", InputType);
        b.AddAttribute(3, "class", "k-input-inner");
        b.AddAttribute(4, "value", ValueText.From(Value, DateFormat));
        b.AddAttribute(5, "placeholder", Placeholder);
        b.AddAttribute(6, "disabled", !Enabled);
        b.AddAttribute(7, "readonly", ReadOnly);
        if (TabIndex.HasValue) b.AddAttribute(8, "tabindex", TabIndex.Value);
        b.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        b.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => OnChange.InvokeAsync(Value)));
        b.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, _ => OnBlur.InvokeAsync()));
        // Attributes of the derived inputs follow directly (a region may hold no attributes).
        AddInputAttributes(b);
        b.AddElementReferenceCapture(18, r => FocusElement = r);
        b.CloseElement();
        if (ShowClearButton && !ReadOnly && Enabled)
        {
            b.OpenElement(13, "button");
            b.AddAttribute(14, "type", "button");
            b.AddAttribute(15, "class", "k-clear-value");
            b.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, async () => { Value = default; await ValueChanged.InvokeAsync(Value); await OnChange.InvokeAsync(Value); }));
            b.AddContent(17, "✕");
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class TelerikTextBox : PlainInputBase<string>
{
    [Parameter] public bool Password { get; set; }
    [Parameter] public int? MaxLength { get; set; }
    [Parameter] public string InputMode { get; set; }

    protected override string InputType => Password ? "password" : "text";
    protected override string CssClass => "k-textbox k-input";

    protected override void AddInputAttributes(RenderTreeBuilder b)
    {
        if (MaxLength.HasValue) b.AddAttribute(30, "maxlength", MaxLength.Value);
        b.AddAttribute(31, "inputmode", InputMode);
    }
}

public class TelerikTextArea : TelerikInputBase<string>
{
    [Parameter] public int DebounceDelay { get; set; }
    [Parameter] public int? MaxLength { get; set; }
    [Parameter] public int? Rows { get; set; }
    [Parameter] public TextAreaResizeMode? ResizeMode { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "textarea");
        AddCommon(b, "k-textarea k-input", ResizeMode == TextAreaResizeMode.None ? "resize:none;" : null);
        b.AddAttribute(1, "value", Value);
        b.AddAttribute(2, "placeholder", Placeholder);
        b.AddAttribute(3, "disabled", !Enabled);
        b.AddAttribute(4, "readonly", ReadOnly);
        if (Rows.HasValue) b.AddAttribute(5, "rows", Rows.Value);
        if (MaxLength.HasValue) b.AddAttribute(6, "maxlength", MaxLength.Value);
        b.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Value = e.Value?.ToString(); return ValueChanged.InvokeAsync(Value); }));
        b.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => OnChange.InvokeAsync(Value)));
        b.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, _ => OnBlur.InvokeAsync()));
        b.AddElementReferenceCapture(10, r => FocusElement = r);
        b.CloseElement();
    }
}

public class TelerikNumericTextBox<T> : PlainInputBase<T>
{
    /// <summary>
    /// Decimals only picks the step here, where 0 gives "1" and anything else "any"; the library
    /// also limits and rounds the value to this many decimals.
    /// </summary>
    [Parameter] public int Decimals { get; set; } = 2;
    [Parameter] public T Min { get; set; }
    [Parameter] public T Max { get; set; }
    [Parameter] public T Step { get; set; }

    protected override string InputType => "number";
    protected override string CssClass => "k-numerictextbox k-input";

    protected override void AddInputAttributes(RenderTreeBuilder b)
    {
        if (Min != null && !Min.Equals(Max)) b.AddAttribute(30, "min", ValueText.From(Min));
        if (Max != null && !Max.Equals(Min)) b.AddAttribute(31, "max", ValueText.From(Max));
        b.AddAttribute(32, "step", Step != null && !Step.Equals(default(T)) ? ValueText.From(Step) : Decimals == 0 ? "1" : "any");
    }

    protected override Task OnInputAsync(ChangeEventArgs e)
    {
        T value = ValueText.To<T>(e.Value?.ToString());
        if (value is IComparable c)
        {
            if (Min != null && !Min.Equals(Max) && c.CompareTo(Min) < 0) value = Min;
            else if (Max != null && !Max.Equals(Min) && c.CompareTo(Max) > 0) value = Max;
        }
        Value = value;
        return ValueChanged.InvokeAsync(Value);
    }
}

public class TelerikDatePicker<T> : PlainInputBase<T>
{
    [Parameter] public bool ShowWeekNumbers { get; set; }
    [Parameter] public bool AllowCaretMode { get; set; }
    [Parameter] public T Min { get; set; }
    [Parameter] public T Max { get; set; }

    protected override string InputType => "date";
    protected override string CssClass => "k-datepicker k-input";

    /// <summary>Opens the picker: the plain date input takes the focus and the browser offers its own picker.</summary>
    public void Open() => _ = FocusAsync().AsTask();
}

public class TelerikDateTimePicker<T> : TelerikDatePicker<T>
{
    protected override string InputType => "datetime-local";
    protected override string DateFormat => "yyyy-MM-ddTHH:mm";
    protected override string CssClass => "k-datetimepicker k-input";
}

public class TelerikTimePicker<T> : TelerikDatePicker<T>
{
    protected override string InputType => "time";
    protected override string DateFormat => "HH:mm";
    protected override string CssClass => "k-timepicker k-input";

    protected override Task OnInputAsync(ChangeEventArgs e)
    {
        // The time input yields only the time of day; it keeps the date the value already had.
        DateTime date = Value is DateTime d ? d.Date : DateTime.Today;
        Value = TimeSpan.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out TimeSpan time) ? (T)(object)(date + time) : default;
        return ValueChanged.InvokeAsync(Value);
    }
}

public class TelerikDateRangePicker<T> : TelerikComponentBase
{
    [Parameter] public T StartValue { get; set; }
    [Parameter] public EventCallback<T> StartValueChanged { get; set; }
    [Parameter] public Expression<Func<T>> StartValueExpression { get; set; }
    [Parameter] public T EndValue { get; set; }
    [Parameter] public EventCallback<T> EndValueChanged { get; set; }
    [Parameter] public Expression<Func<T>> EndValueExpression { get; set; }
    [Parameter] public CalendarOrientation Orientation { get; set; }
    [Parameter] public bool ShowWeekNumbers { get; set; }
    [Parameter] public int DebounceDelay { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        AddCommon(b, "k-daterangepicker");
        b.OpenElement(1, "input");
        b.AddAttribute(2, "type", "date");
        b.AddAttribute(3, "value", ValueText.From(StartValue));
        b.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { StartValue = ValueText.To<T>(e.Value?.ToString()); return StartValueChanged.InvokeAsync(StartValue); }));
        b.CloseElement();
        b.AddContent(5, " – ");
        b.OpenElement(6, "input");
        b.AddAttribute(7, "type", "date");
        b.AddAttribute(8, "value", ValueText.From(EndValue));
        b.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { EndValue = ValueText.To<T>(e.Value?.ToString()); return EndValueChanged.InvokeAsync(EndValue); }));
        b.CloseElement();
        b.CloseElement();
    }
}

public class TelerikCheckBox<TValue> : TelerikInputBase<TValue>
{
    /// <summary>
    /// Indeterminate is ignored, so the box renders only checked or unchecked; the library shows
    /// the indeterminate state when this is true.
    /// </summary>
    [Parameter] public bool Indeterminate { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "input");
        AddCommon(b, "k-checkbox");
        b.AddAttribute(1, "type", "checkbox");
        b.AddAttribute(2, "checked", Value is true);
        b.AddAttribute(3, "disabled", !Enabled || ReadOnly);
        b.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            Value = (TValue)(object)(e.Value is true || "true".Equals(e.Value?.ToString(), StringComparison.OrdinalIgnoreCase));
            await ValueChanged.InvokeAsync(Value);
            await OnChange.InvokeAsync(Value);
        }));
        b.CloseElement();
    }
}

public class TelerikSlider<T> : PlainInputBase<T>
{
    [Parameter] public T Min { get; set; }
    [Parameter] public T Max { get; set; }
    [Parameter] public T SmallStep { get; set; }
    /// <summary>
    /// LargeStep, ShowButtons and TickPosition are never read, and the native range input has no
    /// buttons or ticks, unlike the library's slider.
    /// </summary>
    [Parameter] public T LargeStep { get; set; }
    [Parameter] public bool ShowButtons { get; set; } = true;
    [Parameter] public SliderTickPosition TickPosition { get; set; }

    protected override string InputType => "range";
    protected override string CssClass => "k-slider";

    protected override void AddInputAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(30, "min", ValueText.From(Min));
        b.AddAttribute(31, "max", ValueText.From(Max));
        b.AddAttribute(32, "step", ValueText.From(SmallStep));
    }
}

public class TelerikColorPicker : PlainInputBase<string>
{
    [Parameter] public ColorFormat ValueFormat { get; set; }
    [Parameter] public RenderFragment ColorPickerViews { get; set; }

    protected override string InputType => "color";
    protected override string CssClass => "k-colorpicker";
}

/// <summary>The views of a color picker; the plain picker shows the browser's color input instead.</summary>
public class ColorPickerGradientView : ComponentBase
{
    [Parameter] public ColorFormat Format { get; set; }
    [Parameter] public bool ShowOpacityEditor { get; set; }
}

public class ColorPickerPaletteView : ComponentBase
{
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
}

/// <summary>An HTML editor: the plain stand-in edits the HTML text in a textarea.</summary>
public class TelerikEditor : TelerikTextArea
{
    [Parameter] public List<IEditorTool> Tools { get; set; }
    [Parameter] public EditorEditMode EditMode { get; set; }
}

public class FileSelectFileInfo
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; }
    public long Size { get; set; }
    public string Extension { get; set; }
    public bool InvalidExtension { get; set; }
    public bool InvalidMaxFileSize { get; set; }
    public Stream Stream { get; set; }
}

public class FileSelectEventArgs
{
    public List<FileSelectFileInfo> Files { get; set; } = new();
    public bool IsCancelled { get; set; }
}

/// <summary>Picks files through the browser's file input and hands them over with their content.</summary>
public class TelerikFileSelect : TelerikComponentBase
{
    [Parameter] public EventCallback<FileSelectEventArgs> OnSelect { get; set; }
    [Parameter] public List<string> AllowedExtensions { get; set; }
    [Parameter] public long? MaxFileSize { get; set; }
    [Parameter] public bool Multiple { get; set; } = true;
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public RenderFragment SelectFilesButtonTemplate { get; set; }

    public IEnumerable<FileSelectFileInfo> Files { get; set; } = new List<FileSelectFileInfo>();

    async Task OnChangeAsync(InputFileChangeEventArgs e)
    {
        var args = new FileSelectEventArgs();
        foreach (IBrowserFile file in e.GetMultipleFiles(int.MaxValue))
        {
            var info = new FileSelectFileInfo { Name = file.Name, Size = file.Size, Extension = Path.GetExtension(file.Name) };
            info.InvalidExtension = AllowedExtensions?.Count > 0 && !AllowedExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase);
            info.InvalidMaxFileSize = MaxFileSize.HasValue && file.Size > MaxFileSize.Value;
            var content = new MemoryStream();
            if (!info.InvalidExtension && !info.InvalidMaxFileSize)
            {
                await using Stream source = file.OpenReadStream(file.Size);
                await source.CopyToAsync(content);
                content.Position = 0;
            }
            info.Stream = content;
            args.Files.Add(info);
        }
        // Files is set before OnSelect runs, and args.IsCancelled is never checked, so cancelling
        // in the handler still lists the files; in the library a cancelled selection adds no
        // files.
        Files = args.Files;
        await OnSelect.InvokeAsync(args);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "label");
        AddCommon(b, "k-upload");
        b.AddContent(1, SelectFilesButtonTemplate ?? (RenderFragment)(t => t.AddContent(0, "Dateien auswählen...")));
        b.OpenComponent<InputFile>(2);
        b.AddComponentParameter(3, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChangeAsync));
        b.AddComponentParameter(4, "multiple", Multiple);
        b.AddComponentParameter(5, "disabled", !Enabled);
        b.AddComponentParameter(6, "style", "display:none");
        if (AllowedExtensions?.Count > 0) b.AddComponentParameter(7, "accept", string.Join(",", AllowedExtensions));
        b.CloseComponent();
        b.OpenElement(8, "ul");
        foreach (var f in Files)
        {
            b.OpenElement(9, "li");
            b.AddContent(10, f.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>A tool of the editor's toolbar; the plain editor shows no toolbar.</summary>
public interface IEditorTool { }
