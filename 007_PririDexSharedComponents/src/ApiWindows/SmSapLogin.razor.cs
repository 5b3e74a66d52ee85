/*
 * A Blazor modal dialog that asks the user for an SAP password when a remote client request
 * arrives, and sends the answer back through the same client service. Initialization registers two
 * callback names on that service. The show callback reads a JSON request, stores it in `_message`,
 * makes the window visible and focuses the password box. OK, Enter or Cancel takes the pending
 * request, clears it and the typed password, hides the window and sends the request back with a
 * dialog result. The close callback hides the dialog only when its ids match the pending request,
 * and disposal unregisters both callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.ApiWindows;

/// <summary>
/// Disposal goes through `DisposeAsyncCore`, which clears the pending request and password and then
/// unregisters the callbacks.
/// </summary>
public class SmSapLogin : SeltavanComponentBase, IAsyncDisposable
{
    private const string DefaultCaption = "SAP Schnittstelle";

    /// <summary>
    /// Reset on every shown request, and falls back to `DefaultCaption` when the request has no
    /// caption.
    /// </summary>
    private string _windowTitle = DefaultCaption;
    /// <summary>
    /// Set by the reference capture in `BuildRenderTree`, so it stays null until the first render;
    /// `ShowSapLoginWindow` replies Cancel while it is null.
    /// </summary>
    private SmModalWindow _baseWindow;
    private TelerikTextBox _passwordBox;
    /// <summary>
    /// The request currently being answered. Both render fragments draw content only while this is
    /// set and the window is visible.
    /// </summary>
    private SapLoginWindowMessage _message;
    /// <summary>
    /// Plain text bound to the password box; every close, OK, cancel and dispose path sets it back
    /// to null.
    /// </summary>
    private string _password;
    /// <summary>
    /// Set only after both registrations finish, so a dispose that runs before initialization
    /// completes skips unregistering.
    /// </summary>
    private bool _callbacksRegistered;
    /// <summary>
    /// Checked inside the dispatcher lambdas, because client callbacks can arrive after the
    /// component has been disposed.
    /// </summary>
    private bool _disposed;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; }
    [Inject]
    private IHelperService HelperService { get; set; }
    [Inject]
    private ICameraService CameraService { get; set; }
    [Inject]
    private SplashScreenHandler Splash { get; set; }
    [Inject]
    private MemoryLogger Logger { get; set; }
    [Inject]
    private ThemeFactory ThemesFactory { get; set; }
    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject]
    private ClipboardService ClipboardService { get; set; }
    [Inject]
    private BasicObjectManager Bom { get; set; }
    /// <summary>
    /// The only injected service this class calls: it registers and unregisters callbacks, looks up
    /// the client, and sends results.
    /// </summary>
    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject]
    private IJSRuntime Js { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "sm-saplogin-window");
        {
            __builder.OpenComponent<SmModalWindow>(3);
            __builder.AddComponentParameter(4, "WindowTitle", _windowTitle);
            __builder.AddComponentParameter(5, "WindowIcon", "window.ico");
            // The window has no close control of its own, so it closes only through OK, Cancel or
            // the close callback.
            __builder.AddComponentParameter(6, "AllowCloseWindow", false);
            __builder.AddComponentParameter(7, "Width", 460);
            __builder.AddComponentParameter(8, "Resizable", false);
            __builder.AddAttribute(9, "WindowContent", (RenderFragment)((__builder2) =>
            {
                // The same guard as the button bar, so the content and the buttons appear and
                // disappear together.
                if (_message is not null && _baseWindow is not null && _baseWindow.IsVisible)
                {
                    __builder2.OpenElement(10, "div");
                    __builder2.AddAttribute(11, "style", "display:flex; flex-direction:column; gap:12px; padding:10px;");
                    // Placed on the container so Enter in the password box bubbles here and
                    // submits.
                    __builder2.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDialogKeyDown));
                    __builder2.OpenElement(13, "div");
                    __builder2.AddAttribute(14, "class", "sm-saplogin-text");
                    __builder2.AddMarkupContent(15, "\r\n                        Bitte geben Sie das SAP-Passwort für den Benutzer ");
                    __builder2.AddContent(16, _message.UserName);
                    __builder2.AddMarkupContent(17, " ein.\r\n                        ");
                    __builder2.OpenElement(18, "div");
                    __builder2.AddAttribute(19, "class", "sm-saplogin-host");
                    __builder2.AddContent(20, _message.Host);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // The error line is rendered only when the request carries a non-blank
                    // message.
                    if (!string.IsNullOrWhiteSpace(_message.ErrorMessage))
                    {
                        __builder2.OpenElement(21, "div");
                        __builder2.AddAttribute(22, "role", "alert");
                        __builder2.AddAttribute(23, "class", "sm-saplogin-error");
                        __builder2.AddAttribute(24, "style", "color:#b00020;");
                        __builder2.AddContent(25, _message.ErrorMessage);
                        __builder2.CloseElement();
                    }
                    __builder2.OpenElement(26, "div");
                    // Copy, cut and paste have their default browser actions prevented on the
                    // wrapper around the password input.
                    __builder2.AddEventPreventDefaultAttribute(27, "oncopy", true);
                    __builder2.AddEventPreventDefaultAttribute(28, "oncut", true);
                    __builder2.AddEventPreventDefaultAttribute(29, "onpaste", true);
                    __builder2.OpenComponent<TelerikTextBox>(30);
                    __builder2.AddComponentParameter(31, "Class", "sm-saplogin-password");
                    __builder2.AddComponentParameter(32, "Password", true);
                    // With no debounce, `_password` follows each keystroke, so the OK button's
                    // enabled state and an Enter press both see the current text.
                    __builder2.AddComponentParameter(33, "DebounceDelay", 0);
                    __builder2.AddComponentParameter(34, "Width", "100%");
                    __builder2.AddComponentParameter(35, "Value", _password);
                    // Two-way binding: each value change writes straight into `_password`, which
                    // triggers a re-render.
                    __builder2.AddComponentParameter(36, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _password = __value, _password));
                    __builder2.AddComponentParameter(37, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _password));
                    __builder2.AddComponentReferenceCapture(38, (__value) => { _passwordBox = (TelerikTextBox)__value; });
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }));
            __builder.AddAttribute(39, "ButtonBar", (RenderFragment)((__builder2) =>
            {
                if (_message is not null && _baseWindow is not null && _baseWindow.IsVisible)
                {
                    __builder2.OpenElement(40, "div");
                    __builder2.AddAttribute(41, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: space-between;");
                    __builder2.OpenComponent<CoButton>(42);
                    __builder2.AddComponentParameter(43, "Class", "sm-saplogin-ok");
                    __builder2.AddComponentParameter(44, "Caption", "OK");
                    __builder2.AddComponentParameter(45, "ImageFile", "check.ico");
                    __builder2.AddComponentParameter(46, "Width", 150);
                    __builder2.AddComponentParameter(47, "Height", 32);
                    // OK is disabled while the password is null or empty; `OkClicked` repeats the
                    // check because Enter bypasses the button.
                    __builder2.AddComponentParameter(48, "Enabled", !string.IsNullOrEmpty(_password));
                    __builder2.AddComponentParameter(49, "ButtonIconPosition", IconPosition.Left);
                    __builder2.AddComponentParameter(50, "ButtonTextPosition", TextPosition.Center);
                    __builder2.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OkClicked));
                    __builder2.CloseComponent();
                    // Cancel is offered only when the request allows it, so otherwise the user can
                    // only answer with OK.
                    if (_message.AllowCancel)
                    {
                        __builder2.OpenComponent<CoButton>(52);
                        __builder2.AddComponentParameter(53, "Class", "sm-saplogin-cancel");
                        __builder2.AddComponentParameter(54, "Caption", "Abbrechen");
                        __builder2.AddComponentParameter(55, "ImageFile", "forbidden.ico");
                        __builder2.AddComponentParameter(56, "Width", 150);
                        __builder2.AddComponentParameter(57, "Height", 32);
                        __builder2.AddComponentParameter(58, "ButtonIconPosition", IconPosition.Left);
                        __builder2.AddComponentParameter(59, "ButtonTextPosition", TextPosition.Center);
                        __builder2.AddComponentParameter(60, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelClicked));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                }
            }));
            __builder.AddComponentReferenceCapture(61, (__value) => { _baseWindow = (SmModalWindow)__value; });
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }

    protected override async Task OnInitializedSafeAsync()
    {
        // The handlers are registered under these two names; the flag below is set only after both
        // awaits succeed.
        await SeltavanClient.RegisterCallBackMethod("ShowSapLoginWindow", ShowSapLoginWindow);
        await SeltavanClient.RegisterCallBackMethod("CloseSapLoginWindow", CloseSapLoginWindow);
        _callbacksRegistered = true;
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing)
        {
            // State is cleared before awaiting the unregister calls, so the password does not
            // outlive disposal even if unregistering fails.
            _disposed = true;
            _password = null;
            _message = null;

            if (_callbacksRegistered)
            {
                await SeltavanClient.UnRegisterCallBackMethod("ShowSapLoginWindow");
                await SeltavanClient.UnRegisterCallBackMethod("CloseSapLoginWindow");
                _callbacksRegistered = false;
            }
        }
    }

    /// <summary>
    /// Returns the same constant string on every path, whether the request was shown, rejected or
    /// answered at once.
    /// </summary>
    private async Task<string> ShowSapLoginWindow(string sender, string message)
    {
        SapLoginWindowMessage request = Deserialize(message);
        // Requests without both ids are dropped without a reply, since the reply method name is
        // built from `CallBackId`.
        if (request is null || string.IsNullOrWhiteSpace(request.CallBackId) || string.IsNullOrWhiteSpace(request.RequestId))
            return "KEY";

        // Before the first render there is no window to show, so the caller gets an immediate
        // Cancel result.
        if (_baseWindow is null)
        {
            request.DialogResult = DialogResult.Cancel;
            await SendAsync(request);
            return "KEY";
        }

        // The state change runs through the component dispatcher, because this handler is called
        // from the client service and not from a UI event.
        await InvokeAsync(() =>
        {
            if (_disposed || _baseWindow is null)
                return;

            // A new request replaces any pending one; the earlier request receives no reply from
            // this method.
            _message = request;
            _password = null;
            _windowTitle = string.IsNullOrWhiteSpace(request.Caption) ? DefaultCaption : request.Caption;
            _baseWindow.IsVisible = true;
            StateHasChanged();
        });

        // Runs after the dispatcher call, so the re-render that creates the password box has been
        // queued.
        await FocusPasswordAsync();
        return "KEY";
    }

    private async Task<string> CloseSapLoginWindow(string sender, string message)
    {
        SapLoginWindowMessage close = Deserialize(message);
        if (close is null)
            return "KEY";

        await InvokeAsync(() =>
        {
            // Both ids must match with an ordinal comparison. For example, a close for request "A"
            // that arrives after request "B" was shown leaves B's dialog open.
            if (!_disposed && _message is not null
                && string.Equals(close.CallBackId, _message.CallBackId, StringComparison.Ordinal)
                && string.Equals(close.RequestId, _message.RequestId, StringComparison.Ordinal))
            {
                _message = null;
                _password = null;

                if (_baseWindow is not null)
                    _baseWindow.IsVisible = false;

                StateHasChanged();
            }
        });

        return "KEY";
    }

    private async Task OnDialogKeyDown(KeyboardEventArgs args)
    {
        // Only the Enter key acts; a blank `MouseEventArgs` is passed because `OkClicked` is
        // shared with the button.
        if (args.Key == "Enter")
            await OkClicked(new MouseEventArgs());
    }

    private async Task OkClicked(MouseEventArgs e)
    {
        // An empty password returns before `_message` is touched, so the dialog stays open and the
        // request stays pending.
        string password = _password;
        if (string.IsNullOrEmpty(password))
            return;

        // The request is taken and cleared before any await. A second OK or Enter then finds null
        // and returns, so a single request is sent at most once.
        SapLoginWindowMessage request = _message;
        _message = null;

        if (request is null)
            return;

        // The password is sent as Base64 of its UTF-8 bytes; for example, "abc" becomes "YWJj".
        request.Password = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        _password = null;
        request.DialogResult = DialogResult.Ok;

        // The window is hidden before the send is awaited, so the dialog disappears even while the
        // reply is still in flight.
        if (_baseWindow is not null)
            _baseWindow.IsVisible = false;

        await SendAsync(request);
        // Re-renders through the dispatcher, because the await above may resume outside the
        // component's context.
        await InvokeAsync(StateHasChanged);
    }

    private async Task CancelClicked(MouseEventArgs e)
    {
        SapLoginWindowMessage request = _message;
        _message = null;
        // The password is cleared even when no request is pending.
        _password = null;

        if (request is null)
            return;

        request.DialogResult = DialogResult.Cancel;
        // A cancelled reply never carries a password.
        request.Password = null;

        if (_baseWindow is not null)
            _baseWindow.IsVisible = false;

        await SendAsync(request);
        await InvokeAsync(StateHasChanged);
    }

    private async Task SendAsync(SapLoginWindowMessage request)
    {
        // If no client information is returned, the result is silently not sent.
        SeltavanClientInfo clientInfo = await SeltavanClient.GetSeltavanClient();
        if (clientInfo is null)
            return;

        SeltavanClientHeader header = new()
        {
            Recipient = clientInfo.ClientId,
            Method = "SapLoginWindowResult" + request.CallBackId
        };

        // Uses the same serializer options as `Deserialize`, so the message round-trips through
        // the same converter.
        await SeltavanClient.CallMethodAsync(header, JsonSerializer.Serialize(request, CreateSerializerOptions()));
    }

    private async Task FocusPasswordAsync()
    {
        try
        {
            // A short wait gives the renderer time to build the password box and capture
            // `_passwordBox` before focus is requested.
            await Task.Delay(50);
            // Visibility is checked again because an OK, Cancel or close can happen during the
            // delay.
            if (_passwordBox is not null && _baseWindow is not null && _baseWindow.IsVisible)
                await _passwordBox.FocusAsync();
        }
        catch
        {
            // A password input is still usable when focus cannot be restored by the browser.
        }
    }

    /// <summary>
    /// Any parse failure, including null input, yields null; callers treat null as a request to
    /// ignore.
    /// </summary>
    private static SapLoginWindowMessage Deserialize(string message)
    {
        try
        {
            return JsonSerializer.Deserialize<SapLoginWindowMessage>(message, CreateSerializerOptions());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a new options instance on each call, holding indented output and the custom
    /// `TypeConverter` used in both directions.
    /// </summary>
    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };
    }
}
