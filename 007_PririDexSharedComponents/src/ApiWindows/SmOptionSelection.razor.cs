/*
 * Shows a modal list of options that a remote party pushes through the Seltavan client, and sends
 * the chosen index back. On initialization the component registers the "ShowOptionSelectionWindow"
 * callback. That callback deserializes the JSON request, stores it as the current message, picks
 * the initial selection, makes the window visible and re-renders. A single click only moves the
 * selection. A double click or Ok confirms it, and Cancel replies with -1. SendResultToServer
 * echoes the request back with SelectedIndex filled in, then clears the state, and disposal
 * unregisters the callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Text.Json;
using System.Text.Json.Serialization;
using PririDex.Common;

namespace PririDex.SharedComponents.ApiWindows;

/// <summary>
/// The base class's OnInitializedSafeAsync and DisposeAsyncCore hooks are overridden here to
/// register and remove the remote callback.
/// </summary>
public class SmOptionSelection : Core.SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Emitted as raw markup on every render; its class names must match the ones assigned in
    /// BuildRenderTree.
    /// </summary>
    private const string OptionSelectionStyle = """
        <style>
            .sm-option-selection-content {
                display: flex;
                flex-direction: column;
                gap: 10px;
                padding: 12px;
            }

            .sm-option-selection-message {
                white-space: pre-wrap;
            }

            .sm-option-selection-list {
                max-height: 280px;
                overflow-y: auto;
                border: 1px solid var(--kendo-color-border-alt);
                background-color: var(--kendo-color-surface);
                color: var(--kendo-color-on-app-surface);
            }

            .sm-option-selection-row {
                min-height: 30px;
                padding: 6px 8px;
                border-bottom: 1px solid var(--kendo-color-border);
                cursor: default;
                user-select: none;
            }

            .sm-option-selection-row:last-child {
                border-bottom: none;
            }

            .sm-option-selection-row:hover {
                background-color: var(--kendo-color-base-hover);
            }

            .sm-option-selection-row.selected {
                color: var(--kendo-color-on-primary);
                background-color: var(--kendo-color-primary);
            }
        </style>
        """;

    /// <summary>
    /// Assigned by the reference capture during rendering, so it is null until the first render and
    /// every visibility change checks it.
    /// </summary>
    private Controls.SmModalWindow? _baseWindow;
    /// <summary>
    /// Set only after registration completes, so disposal unregisters only what was actually
    /// registered.
    /// </summary>
    private bool _callBackRegistered;
    /// <summary>
    /// The pending request; null when no window is open, and reset after a reply for this exact
    /// request has been sent.
    /// </summary>
    private OptionSelectionWindowMessage? _message;
    /// <summary>
    /// -1 means nothing is selected, which also disables the Ok button.
    /// </summary>
    private int _selectedIndex = -1;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = default!;

    [Inject]
    private IHelperService HelperService { get; set; } = default!;

    [Inject]
    private ICameraService CameraService { get; set; } = default!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = default!;

    [Inject]
    private MemoryLogger Logger { get; set; } = default!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = default!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = default!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = default!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Falls back to an empty list so rendering and CanCancel need no null checks.
    /// </summary>
    private IReadOnlyList<string> Options => _message?.Options ?? [];

    /// <summary>
    /// Cancelling is blocked only when MustSelect is true and at least one option exists; with
    /// MustSelect true and zero options, Cancel stays enabled so the user is not stuck.
    /// </summary>
    private bool CanCancel => !(_message?.MustSelect ?? false) || !(Options.Count > 0);

    /// <summary>
    /// Both render fragments produce nothing unless a request is loaded and the captured window is
    /// visible.
    /// </summary>
    private bool IsWindowShown => _message != null && _baseWindow != null && _baseWindow.IsVisible;

    /// <summary>
    /// Sequence numbers are fixed constants tied to source position, as Blazor diffing expects;
    /// keep them unique and stable when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, OptionSelectionStyle);
        __builder.OpenElement(1, "span");
        __builder.AddAttribute(2, "id", Id);
        __builder.AddAttribute(3, "class", "Sm-OptionSelection");
        __builder.OpenComponent<Controls.SmModalWindow>(4);
        __builder.AddComponentParameter(5, "WindowTitle", _message?.Title ?? string.Empty);
        __builder.AddComponentParameter(6, "WindowIcon", "question_and_answer.ico");
        __builder.AddComponentParameter(7, "AllowCloseWindow", false);
        __builder.AddComponentParameter(8, "Width", 400);
        __builder.AddComponentParameter(9, "Resizable", false);
        // Content is the message text followed by a listbox with one row per option.
        __builder.AddAttribute(10, "WindowContent", (RenderFragment)(content =>
        {
            if (!IsWindowShown)
                return;

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "sm-option-selection-content");
            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "sm-option-selection-message");
            content.AddContent(15, _message!.MessageText);
            content.CloseElement();
            content.AddMarkupContent(16, "\r\n                    ");
            content.OpenElement(17, "div");
            content.AddAttribute(18, "class", "sm-option-selection-list");
            content.AddAttribute(19, "role", "listbox");
            content.AddAttribute(20, "aria-label", _message.MessageText);
            for (int i = 0; i < Options.Count; i++)
            {
                // Copies the loop variable so each handler captures its own index; capturing i
                // directly would give every row the final value Options.Count.
                int optionIndex = i;
                content.OpenElement(21, "div");
                content.AddAttribute(22, "class", GetRowClass(optionIndex));
                content.AddAttribute(23, "role", "option");
                content.AddAttribute(24, "aria-selected", optionIndex == _selectedIndex);
                content.AddAttribute(25, "tabindex", "0");
                // Because the callback targets this component, a re-render follows the click, so
                // the selected highlight and the Ok button state update.
                content.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOption(optionIndex)));
                // A double click confirms at once without going through Ok.
                content.AddAttribute(27, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmSelectionAsync(optionIndex)));
                // Keys rows by index so the diff matches rows by position across renders.
                content.SetKey(optionIndex);
                content.AddContent(28, Options[optionIndex]);
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
        }));
        __builder.AddAttribute(29, "ButtonBar", (RenderFragment)(buttons =>
        {
            if (!IsWindowShown)
                return;

            buttons.OpenElement(30, "div");
            buttons.AddAttribute(31, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end; gap: 10px;");
            buttons.OpenComponent<Controls.CoButton>(32);
            buttons.AddComponentParameter(33, "Caption", "Ok");
            buttons.AddComponentParameter(34, "ImageFile", "check.ico");
            buttons.AddComponentParameter(35, "Width", 100);
            buttons.AddComponentParameter(36, "Height", 32);
            buttons.AddComponentParameter(37, "ButtonIconPosition", ProfileCard.Settings.IconPosition.Center);
            buttons.AddComponentParameter(38, "ButtonTextPosition", ProfileCard.Settings.TextPosition.Center);
            buttons.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
            buttons.AddComponentParameter(40, "Enabled", _selectedIndex >= 0);
            buttons.CloseComponent();
            buttons.AddMarkupContent(41, "\r\n                    ");
            buttons.OpenComponent<Controls.CoButton>(42);
            buttons.AddComponentParameter(43, "Caption", "Abbrechen");
            buttons.AddComponentParameter(44, "ImageFile", "forbidden.ico");
            buttons.AddComponentParameter(45, "Width", 100);
            buttons.AddComponentParameter(46, "Height", 32);
            buttons.AddComponentParameter(47, "ButtonIconPosition", ProfileCard.Settings.IconPosition.Center);
            buttons.AddComponentParameter(48, "ButtonTextPosition", ProfileCard.Settings.TextPosition.Center);
            buttons.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
            buttons.AddComponentParameter(50, "Enabled", CanCancel);
            buttons.CloseComponent();
            buttons.CloseElement();
        }));
        // Fills _baseWindow once the child component exists; nothing is shown before this has
        // happened.
        __builder.AddComponentReferenceCapture(51, __value => _baseWindow = (Controls.SmModalWindow)__value);
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    protected override async Task OnInitializedSafeAsync()
    {
        // Remote calls made under this name are routed to ShowOptionSelectionWindow.
        await SeltavanClient.RegisterCallBackMethod("ShowOptionSelectionWindow", ShowOptionSelectionWindow);
        _callBackRegistered = true;
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // Skips work on non-disposing calls and when registration never completed.
        if (!disposing || !_callBackRegistered)
            return;

        await SeltavanClient.UnRegisterCallBackMethod("ShowOptionSelectionWindow");
        _callBackRegistered = false;
    }

    private async Task<string> ShowOptionSelectionWindow(string sender, string message)
    {
        JsonSerializerOptions serializerOptions = new()
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };

        // Uses the same options, including the custom TypeConverter, as the reply serialization,
        // so the request and the reply round-trip with the same shape.
        OptionSelectionWindowMessage? request = JsonSerializer.Deserialize<OptionSelectionWindowMessage>(message, serializerOptions);
        if (request != null)
        {
            // A missing options list is normalized to empty so later index checks hold.
            request.Options ??= [];
            _message = request;
            // Gives -1 with no options, DefaultIndex when in range, otherwise 0; for example, with
            // 3 options a DefaultIndex of 2 stays 2, while 5 or -1 becomes 0.
            _selectedIndex = request.Options.Count == 0
                ? -1
                : request.DefaultIndex >= 0 && request.DefaultIndex < request.Options.Count
                    ? request.DefaultIndex
                    : 0;

            // If the window reference is not captured yet, only the state is stored and nothing
            // appears, because IsWindowShown also needs IsVisible.
            if (_baseWindow != null)
                _baseWindow.IsVisible = true;

            // The callback can arrive outside the renderer's synchronization context, so the
            // re-render is marshalled through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }

        // The same constant is returned whether or not the message parsed; the actual choice
        // travels later through SendResultToServer.
        return "KEY";
    }

    private string GetRowClass(int optionIndex)
    {
        return optionIndex == _selectedIndex
            ? "sm-option-selection-row selected"
            : "sm-option-selection-row";
    }

    private void SelectOption(int optionIndex)
    {
        _selectedIndex = optionIndex;
    }

    /// <summary>
    /// The double-click path records the index, hides the window and replies, just as Ok would.
    /// </summary>
    private async Task ConfirmSelectionAsync(int optionIndex)
    {
        _selectedIndex = optionIndex;
        SetVisible(false);
        await SendResultToServer(optionIndex);
        await InvokeAsync(StateHasChanged);
    }

    private async Task SendResultToServer(int selectedIndex)
    {
        // Takes a local snapshot so a newer request that arrives during the awaits below is
        // neither sent nor wiped.
        OptionSelectionWindowMessage? message = _message;
        // Without a callback id or client info nothing is sent and the stored request and
        // selection stay as they are, even though the window is already hidden.
        if (message == null || string.IsNullOrWhiteSpace(message.CallBackId))
            return;

        SeltavanClientInfo? clientInfo = await SeltavanClient.GetSeltavanClient();
        if (clientInfo == null)
            return;

        // Addresses the client's own id, and the method name is the fixed prefix plus CallBackId,
        // for example CallBackId "42" gives "OptionSelectionWindowResult42".
        SeltavanClientHeader header = new()
        {
            Recipient = clientInfo.ClientId,
            Method = $"OptionSelectionWindowResult{message.CallBackId}"
        };

        // The whole request is echoed back with the chosen index; -1 signals cancellation.
        message.SelectedIndex = selectedIndex;
        JsonSerializerOptions serializerOptions = new()
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };

        string requestJson = JsonSerializer.Serialize(message, serializerOptions);
        await SeltavanClient.CallMethodAsync(header, requestJson);
        // Clears the state only if no other request replaced _message while the call was in
        // flight.
        if (ReferenceEquals(_message, message))
        {
            _message = null;
            _selectedIndex = -1;
        }
    }

    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        // Repeats the button's Enabled rule in case the handler runs without a selection.
        if (_selectedIndex < 0)
            return;

        SetVisible(false);
        await SendResultToServer(_selectedIndex);
        await InvokeAsync(StateHasChanged);
    }

    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        // Enforces the mandatory-selection rule even if the click reaches the handler while the
        // button is disabled.
        if (!CanCancel)
            return;

        SetVisible(false);
        await SendResultToServer(-1);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Does nothing before the window reference has been captured.
    /// </summary>
    private void SetVisible(bool isVisible)
    {
        if (_baseWindow != null)
            _baseWindow.IsVisible = isVisible;
    }
}
