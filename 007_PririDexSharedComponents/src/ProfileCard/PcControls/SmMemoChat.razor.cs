using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Helpers;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

/// <summary>
/// Represents a UI component that displays a memo chat interface with a text area, supporting read-only and
/// editable modes and profile-specific contextual information.
/// Provides both direct text entry and optional modal editing for chat or notes content.
/// </summary>
/// <remarks>The SmMemoChat component is typically used within profile cards to enable
/// users to view and update chat or note information. It supports dynamic switching between read-only and editable
/// states. When in update mode, users can open a modal dialog for more extensive editing by double-clicking the
/// entry area. The component also logs value changes using Log4Net for diagnostics.</remarks>
public class SmMemoChat : ComponentBase
{
    private SmMemoChatTextBox? _memoChatTextBox;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; flex-direction: column; height: 100%; overflow: hidden;");

        // main text area holding the complete chat history
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "flex-grow: 1; min-height: 0;");
        builder.OpenComponent<TelerikTextArea>(4);
        builder.AddComponentParameter(5, "TabIndex", TabIndex);
        builder.AddComponentParameter(6, "MaxLength", MaxLength);
        // A zero delay makes every keystroke reach BoundValue at once, so ValueChanged fires per
        // character.
        builder.AddComponentParameter(7, "DebounceDelay", 0);
        builder.AddComponentParameter(8, "Class", Class + " sm-main-chatbox");
        // The history box can be edited only in update mode and only when ChatReadOnly is false.
        // The ShowButton flag does not affect this.
        builder.AddComponentParameter(9, "ReadOnly", !IsInUpdateMode || ChatReadOnly);
        builder.AddComponentParameter(10, "Title", ToolTip);
        builder.AddComponentParameter(11, "Rounded", "sm");
        builder.AddComponentParameter(12, "ResizeMode", (TextAreaResizeMode?)TextAreaResizeMode.Auto);
        builder.AddComponentParameter(13, "Value", BoundValue);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => BoundValue = value));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => BoundValue));
        builder.AddComponentReferenceCapture(16, component => BaseControl = (TelerikTextArea)component);
        builder.CloseComponent();
        builder.CloseElement();

        // The entry row and the modal editor exist only in update mode with ShowButton set. If
        // either is off, _memoChatTextBox stays null and double-click has no effect.
        if (IsInUpdateMode && ShowButton)
        {
            // entry area for a new chat line
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "style", "display: flex; align-items: normal; height: 2.5em;");
            // The handler is on the wrapper div, so a double-click on the entry textarea or on the
            // button opens the modal editor.
            builder.AddAttribute(19, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoubleClick));
            // Stopping propagation keeps the double-click from also reaching handlers on the
            // enclosing profile card.
            builder.AddEventStopPropagationAttribute(20, "ondblclick", true);

            builder.OpenComponent<TelerikTextArea>(21);
            builder.AddComponentParameter(22, "TabIndex", TabIndex);
            builder.AddComponentParameter(23, "ReadOnly", false);
            builder.AddComponentParameter(24, "Title", ToolTip);
            builder.AddComponentParameter(25, "ResizeMode", (TextAreaResizeMode?)TextAreaResizeMode.Auto);
            builder.AddComponentParameter(26, "Value", BoundChatText);
            builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => BoundChatText = value));
            builder.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => BoundChatText));
            builder.CloseComponent();

            builder.AddMarkupContent(29, "\r\n            ");

            builder.OpenComponent<TelerikButton>(30);
            builder.AddComponentParameter(31, "Icon", SvgIcon.Pencil);
            builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTextButton));
            builder.CloseComponent();
            builder.CloseElement();

            // modal editor for longer entries
            builder.OpenComponent<SmMemoChatTextBox>(33);
            builder.AddComponentParameter(34, "TabIndex", TabIndex);
            builder.AddComponentParameter(35, "Class", Class);
            // This reference is set only after the first render that includes the editor, which is
            // why DoubleClick checks it for null.
            builder.AddComponentReferenceCapture(36, component => _memoChatTextBox = (SmMemoChatTextBox)component);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    #region InjectedFields
    /// <summary>
    /// Gets or sets the account management service used to manage user accounts within the component.
    /// </summary>
    [Inject]
    IAccountManagement StateProvider { get; set; } = null!;

    [Inject]
    IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    IHelperService HelperService { get; set; } = null!;

    [Inject]
    ICameraService CameraService { get; set; } = null!;

    [Inject]
    SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    MemoryLogger Logger { get; set; } = null!;

    [Inject]
    ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    IJSRuntime Js { get; set; } = null!;

    [Inject]
    ISeltavanClientClient SeltavanClient { get; set; } = null!;
    #endregion

    /// <summary>
    /// Gets or sets the control model containing the current state and data of the profile card control instance.
    /// </summary>
    [Parameter] 
    public ProfileCardControlModel ControlModel { get; set; } = null!;

    /// <summary>
    /// Gets or sets a value indicating whether the control is in update mode, allowing modifications to be saved.
    /// </summary>
    [Parameter]
    public bool IsInUpdateMode { get; set; } = true;

    /// <summary>
    /// Gets or sets the CSS class applied to the control.
    /// </summary>
    [Parameter] 
    public string Class { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the tooltip text associated with the control.
    /// </summary>
    [Parameter] 
    public string ToolTip { get; set; } = string.Empty;

    private readonly string _id = IdUtility.GetNextId();

    // this is the real value of the control
    private string _value = string.Empty;
    private string BoundValue
    {
        get => _value;
        set => SetValueInternal(value);
    }

    /// <summary>
    /// Gets or sets the current value associated with the control.
    /// </summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the event callback that is triggered when the value changes.
    /// </summary>
    [Parameter] 
    public EventCallback<string> ValueChanged { get; set; }

    // this is the value that is added to the control in addition to the existing value
    private string _chatText = string.Empty;
    private string BoundChatText
    {
        get => _chatText;
        set
        {
            // Returning early on an unchanged value stops a repeated bind from committing the same
            // line twice or raising ChatTextChanged again.
            if (value == _chatText) return;
            _chatText = value;
            // Typing Enter in the entry box commits the line right away. The line break is what
            // marks a finished entry, so it works as a send key.
            if (!string.IsNullOrEmpty(_chatText) && _chatText.EndsWith(Environment.NewLine))
            {
                SetValueInternal(AddText(_chatText, _value));
                _chatText = string.Empty;
            }

            // The callback gets the pending chat text. Parents therefore see the entry text
            // after every keystroke.
            if (ChatTextChanged.HasDelegate)
                ChatTextChanged.InvokeAsync(_chatText);
        }
    }
    /// <summary>
    /// Gets the chat text that has been entered by the user but not yet sent or processed.
    /// </summary>
    public string PendingChatText => _chatText;

    private void SetValueInternal(string value)
    {
        // An equal value exits before logging or notifying. This guard stops echo loops between
        // this component and a parent that binds Value two-way.
        if (value == _value)
            return;

        LogControlValue(value, true);
        _value = value;
        // The Value parameter is overwritten as well. This makes the next OnParametersSet see
        // Value equal to _value, so it does not put back a stale parent value before the parent
        // has handled ValueChanged.
        Value = value; // ensure Value parameter is also updated
        // The callback is started without being awaited because property setters cannot await.
        // Exceptions from the parent handler surface only through the returned task.
        if (ValueChanged.HasDelegate)
            ValueChanged.InvokeAsync(_value);
        LogControlValue(value, false);
    }

    private void LogControlValue(string val, bool enter)
    {
        // The message is built only when debug logging is on, so the string work costs nothing
        // otherwise.
        if (!Log4NetLogger.DebugEnabled(typeof(SmMemoChat))) return;

        string msg = "Memo (" + (_id ?? "null") + ", ";
        if (ControlModel?.ProfileCardPage is not null)
            msg += "Objekt: " + ControlModel.ProfileCardPage.ProfileCard.ClassId + "," + ControlModel.ProfileCardPage.ProfileCard.ObjectId + ", ";
        if (ControlModel is not null)
        {
            msg += "Column: " + ControlModel.Control.ColumnName + ", ";
            if (ControlModel.ProfileCardPage is not null)
                msg += "Tab Page: " + ControlModel.ProfileCardPage?.ProfileCardPage.Description;
        }
        msg += "): " + (val ?? "null");

        if (enter)
            Log4NetLogger.DebugEnter(typeof(SmMemoChat), msg);
        else
            Log4NetLogger.DebugExit(typeof(SmMemoChat), msg);
    }


    /// <summary>
    /// Gets or sets the event callback that is triggered when the chat text property changes.
    /// </summary>
    [Parameter] 
    public EventCallback<string> ChatTextChanged { get; set; }

    /// <summary>
    /// Gets or sets the chat text to be displayed in the control.
    /// </summary>
    [Parameter] 
    public string ChatText { get; set; } = string.Empty;

    private string _lastChatTextParameter = string.Empty;
    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // synchronise internal Value with the Value parameter from parent
        if (Value != _value)
        {
            LogControlValue(Value, true);
            _value = Value;
            LogControlValue(Value, false);
        }

        // synchronise with parent-provided ChatText only when it actually changed
        if (ChatText != _lastChatTextParameter)
        {
            _lastChatTextParameter = ChatText;
            _chatText = ChatText;

            // text ending with a line break is added to the value right away
            if (!string.IsNullOrEmpty(_chatText) && _chatText.EndsWith(Environment.NewLine))
            {
                SetValueInternal(AddText(_chatText, _value));
                _chatText = string.Empty;
            }

            if (ChatTextChanged.HasDelegate)
                ChatTextChanged.InvokeAsync(_chatText);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the chat entry area with its action button should be displayed.
    /// </summary>
    [Parameter] 
    public bool ShowButton { get; set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether the chat interface is in read-only mode.
    /// </summary>
    [Parameter]
    public bool ChatReadOnly { get; set; }

    /// <summary>
    /// Gets or sets the base text area control used for main chat input and display.
    /// </summary>
    [Parameter] 
    public TelerikTextArea BaseControl { get; set; } = null!;

    /// <summary>
    /// Gets or sets the optional tab order index for the control. This determines the sequence in which the control receives focus when navigating with the keyboard.
    /// </summary>
    [Parameter] 
    public int? TabIndex { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of characters allowed for input. 
    /// </summary>
    [Parameter] 
    public int? MaxLength { get; set; } = null;

    private async Task DoubleClick(MouseEventArgs obj)
    {
        if (_memoChatTextBox is not null)
            await _memoChatTextBox.ShowWindow(MemoChatBoxClosed);
    }

    private async Task MemoChatBoxClosed(DialogResult args)
    {
        // Only OK commits. Cancel or any other result leaves both the value and the pending chat
        // text unchanged.
        if (_memoChatTextBox is not null && args == DialogResult.Ok)
        {
            // The modal text goes through the same stamping and prepending as inline entries. Any
            // text pending in the small box is discarded afterwards, not merged.
            SetValueInternal(AddText(_memoChatTextBox.GetText(), _value));
            _chatText = string.Empty;
        }

        // The dialog callback may run outside the render context, so the re-render is marshalled
        // through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handles a click on the add button by adding the pending chat text to the value.
    /// </summary>
    /// <param name="args">
    /// The mouse event arguments associated with the button click.
    /// </param>
    public void AddTextButton(MouseEventArgs args)
        => AddText();

    /// <summary>
    /// Appends the current chat text to the main value if it is not empty and resets the chat text field.
    /// </summary>
    /// <remarks>Call this method to add the text currently entered in the chat text field to the main value.
    /// After execution, the chat text field is cleared. If the chat text field is empty, no changes are
    /// made.</remarks>
    public void AddText()
    {
        // An empty or null entry is ignored. Whitespace-only text is still committed as an entry.
        if (!string.IsNullOrEmpty(_chatText))
        {
            SetValueInternal(AddText(_chatText, _value));
            // The pending text is cleared without raising ChatTextChanged, so a parent bound to it
            // is not told about the reset.
            _chatText = string.Empty;
        }
    }

    /// <summary>
    /// Puts a new text entry in front of the specified current text.
    /// </summary>
    /// <param name="textToAdd">The text to add as a new entry. Cannot be null.</param>
    /// <param name="currentText">The existing text before which the new entry is placed.</param>
    /// <returns>If a user is logged in, a string containing the current date, time and user login, the newly added
    /// text entry, a separator line and the original text; otherwise the original text unchanged.</returns>
    private string AddText(string textToAdd, string currentText)
    {
        string tmp = string.Empty;
        string? username = string.Empty;
        // Without a signed-in user with a non-empty Login, the typed entry is not stamped and is
        // dropped: the caller still gets the previous text back and clears its pending chat text,
        // so the input is lost silently.
        if (StateProvider.GetUser() is not null && !string.IsNullOrEmpty(StateProvider.GetUser()!.Login))
            username = StateProvider.GetUser()!.Login;

        // Only one trailing line break is removed, the one that triggered the commit. Any earlier
        // blank lines stay in the entry text.
        if (textToAdd.EndsWith(Environment.NewLine))
            textToAdd = textToAdd.Substring(0, textToAdd.Length - Environment.NewLine.Length);

        // neuer Textbaustein wird vorangestellt
        if (!string.IsNullOrEmpty(username))
        {
            //---------------neuen text
            tmp += DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " (" + username + "): ";
            tmp += textToAdd;
            tmp += Environment.NewLine;
            tmp += "----------------------";
            tmp += Environment.NewLine;
            tmp += currentText;
        }
        else
        {
            // ohne Benutzer bleibt der bisherige Text erhalten
            tmp = currentText;
        }
        return tmp;
    }

}
