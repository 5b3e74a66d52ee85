// Stand-in for Telerik UI for Blazor: check-box list filter, chat, speech-to-text button and tool bar.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;

namespace Telerik.Blazor.Components;

/// <summary>One check box per distinct value of Field in Data; the checked values make up
/// FilterDescriptor ("is equal to" joined by "or").</summary>
public class TelerikCheckBoxListFilter : ComponentBase
{
    [Parameter] public IEnumerable<object> Data { get; set; }
    [Parameter] public string Field { get; set; }
    [Parameter] public CompositeFilterDescriptor FilterDescriptor { get; set; }
    [Parameter] public Action<CompositeFilterDescriptor> FilterDescriptorChanged { get; set; }

    List<object> Values => (Data ?? Enumerable.Empty<object>()).Select(d => FieldReader.Read(d, Field)).Distinct().ToList();

    bool IsChecked(object value) => FilterDescriptor?.FilterDescriptors.OfType<FilterDescriptor>().Any(f => f.Member == Field && Equals(f.Value, value)) == true;

    void Set(IEnumerable<object> values)
    {
        var descriptor = FilterDescriptor ?? new CompositeFilterDescriptor();
        descriptor.LogicalOperator = FilterCompositionLogicalOperator.Or;
        foreach (var f in descriptor.FilterDescriptors.OfType<FilterDescriptor>().Where(f => f.Member == Field).ToList())
            descriptor.FilterDescriptors.Remove(f);
        foreach (object value in values)
            descriptor.FilterDescriptors.Add(new FilterDescriptor(Field, FilterOperator.IsEqualTo, value) { MemberType = value?.GetType() });
        FilterDescriptor = descriptor;
        FilterDescriptorChanged?.Invoke(descriptor);
    }

    void Toggle(object value, bool check)
    {
        var values = Values.Where(IsChecked).ToList();
        values.Remove(value);
        if (check) values.Add(value);
        Set(values);
    }

    void RenderBox(RenderTreeBuilder b, bool isChecked, Action<bool> changed, string text)
    {
        b.OpenElement(0, "li");
        b.OpenElement(1, "label");
        b.AddAttribute(2, "class", "k-checkbox-label");
        b.OpenElement(3, "input");
        b.AddAttribute(4, "type", "checkbox");
        b.AddAttribute(5, "class", "k-checkbox");
        b.AddAttribute(6, "checked", isChecked);
        b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => changed(e.Value is true)));
        b.CloseElement();
        b.AddContent(8, " " + text);
        b.CloseElement();
        b.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        List<object> values = Values;
        b.OpenElement(0, "ul");
        b.AddAttribute(1, "class", "k-checkbox-list");
        b.OpenRegion(2);
        RenderBox(b, values.Count > 0 && values.All(IsChecked), all => Set(all ? values : Enumerable.Empty<object>()), "Alle auswählen");
        b.CloseRegion();
        foreach (object value in values)
        {
            b.OpenRegion(3);
            RenderBox(b, IsChecked(value), check => Toggle(value, check), Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture));
            b.CloseRegion();
        }
        b.CloseElement();
    }
}

public class ChatSendMessageEventArgs
{
    public string Message { get; set; }
    public bool IsCancelled { get; set; }
}

public class ChatMessageContentTemplateContext<TItem>
{
    public TItem Message { get; set; }
}

/// <summary>A list of messages (own ones, by AuthorId, marked) and a text box that sends.</summary>
public class TelerikChat<TItem> : TelerikComponentBase
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public string AuthorId { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    const string AuthorIdField = "AuthorId", AuthorNameField = "AuthorName";
    /// <summary>
    /// EnableFileUpload and EnableSpeechToText are not read here, so no upload or microphone tool
    /// is rendered, unlike Telerik, where they add those tools to the message box.
    /// </summary>
    [Parameter] public bool EnableFileUpload { get; set; }
    [Parameter] public bool EnableSpeechToText { get; set; }
    [Parameter] public string Placeholder { get; set; }
    [Parameter] public RenderFragment<ChatMessageContentTemplateContext<TItem>> MessageContentTemplate { get; set; }
    [Parameter] public EventCallback<ChatSendMessageEventArgs> OnSendMessage { get; set; }

    string _text = string.Empty;

    public void Refresh(bool scrollToBottom = true) => InvokeAsync(StateHasChanged);

    async Task SendAsync()
    {
        if (string.IsNullOrWhiteSpace(_text)) return;
        var args = new ChatSendMessageEventArgs { Message = _text };
        _text = string.Empty;
        await OnSendMessage.InvokeAsync(args);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-chat", "display:flex;flex-direction:column;");
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "k-message-list");
        b.AddAttribute(3, "style", "flex:1 1 auto;overflow:auto;");
        foreach (TItem message in Data ?? Enumerable.Empty<TItem>())
        {
            bool own = Equals(FieldReader.Text(message, AuthorIdField), AuthorId);
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", own ? "k-message k-message-own" : "k-message");
            if (!own)
            {
                b.OpenElement(6, "div");
                b.AddAttribute(7, "class", "k-message-author");
                b.AddContent(8, FieldReader.Text(message, AuthorNameField));
                b.CloseElement();
            }
            if (MessageContentTemplate != null) b.AddContent(9, MessageContentTemplate(new ChatMessageContentTemplateContext<TItem> { Message = message }));
            else b.AddContent(10, FieldReader.Text(message, TextField));
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(11, "form");
        b.AddAttribute(12, "class", "k-message-box");
        b.AddAttribute(13, "style", "display:flex;");
        b.AddAttribute(14, "onsubmit", EventCallback.Factory.Create(this, SendAsync));
        b.AddEventPreventDefaultAttribute(15, "onsubmit", true);
        b.OpenElement(16, "input");
        b.AddAttribute(17, "class", "k-input-inner");
        b.AddAttribute(18, "style", "flex:1 1 auto;");
        b.AddAttribute(19, "placeholder", Placeholder);
        b.AddAttribute(20, "value", _text);
        b.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _text = e.Value?.ToString() ?? string.Empty));
        b.CloseElement();
        b.OpenElement(22, "button");
        b.AddAttribute(23, "type", "submit");
        b.AddAttribute(24, "class", "k-button");
        b.AddContent(25, "➤");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }
}

public class SpeechToTextAlternative
{
    public string Transcript { get; set; }
    public double Confidence { get; set; }
}

public class SpeechToTextButtonResultEventArgs
{
    public bool IsFinal { get; set; }
    public List<SpeechToTextAlternative> Alternatives { get; set; } = new();
}

/// <summary>Speech recognition runs in the browser through a script the stand-in does not ship, so a
/// click reports through OnError that no recognition is available.</summary>
public class TelerikSpeechToTextButton : TelerikComponentBase
{
    [Parameter] public bool Continuous { get; set; }
    [Parameter] public bool InterimResults { get; set; }
    [Parameter] public string Lang { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public EventCallback<SpeechToTextButtonResultEventArgs> OnResult { get; set; }
    [Parameter] public EventCallback<string> OnError { get; set; }
    [Parameter] public EventCallback OnEnd { get; set; }

    /// <summary>Stops a running recognition; none runs here.</summary>
    public Task AbortAsync() => Task.CompletedTask;

    async Task ClickAsync()
    {
        await OnError.InvokeAsync("Spracherkennung ist in diesem Browser nicht verfügbar.");
        await OnEnd.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        AddCommon(b, "k-button k-speech-to-text-button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "disabled", !Enabled);
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        b.AddContent(4, "🎤");
        b.CloseElement();
    }
}

public class TelerikToolBar : TelerikComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddCommon(b, "k-toolbar", "display:flex;align-items:center;flex-wrap:wrap;gap:.25em;");
        b.AddAttribute(1, "role", "toolbar");
        b.AddContent(2, ChildContent);
        b.CloseElement();
    }
}

public class ToolBarTemplateItem : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

public class ToolBarButton : TelerikButton { }

public class ToolBarSeparator : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "k-separator");
        b.AddAttribute(2, "style", "border-left:1px solid;align-self:stretch;");
        b.CloseElement();
    }
}

public class ToolBarSpacer : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "k-spacer");
        b.AddAttribute(2, "style", "flex:1 1 auto;");
        b.CloseElement();
    }
}
