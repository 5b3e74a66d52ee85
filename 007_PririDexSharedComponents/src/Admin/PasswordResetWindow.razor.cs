/*
 * Implements a two-step "forgot password" modal: the user enters an e-mail address, requests a
 * one-time code, then enters that code to be logged in once. BuildRenderTree builds the markup by
 * hand around an SmModalWindow. The fields _codeStep, _busy and _message decide what the content
 * and button bar show. RequestCodeAsync calls StateProvider.RequestPasswordResetCodeAsync and
 * switches to the code step when the request is accepted. LoginAsync checks the code's format,
 * calls LoginWithPasswordResetAsync, and on success hides the window and raises OnLoggedIn.
 * ShowWindow only works after the first render has captured the window reference, and Reset clears
 * all state on show, cancel and close.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests.PasswordReset;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Admin;

/// <summary>
/// Modaler Dialog „Kennwort vergessen“: fordert einen befristeten
/// Anmeldecode per E-Mail an und meldet den Benutzer damit einmalig an.
/// </summary>
public class PasswordResetWindow : SeltavanComponentBase
{
    /// <summary>
    /// Generische Meldung ohne Konto- oder Zustandshinweis.
    /// </summary>
    private const string InvalidCodeMessage = "Ungültiger oder abgelaufener Anmeldecode.";

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it stays null until the first
    /// render; ShowWindow, Cancel and LoginAsync check for that.
    /// </summary>
    private SmModalWindow _baseWindow;
    /// <summary>
    /// Used only by FocusActiveFieldAsync to focus the field of the current step.
    /// </summary>
    private TelerikTextBox _emailBox;
    private TelerikTextBox _codeBox;

    private string _email;
    private string _code;
    /// <summary>
    /// False means the e-mail step and true means the code step; it switches both the window
    /// content and the button bar.
    /// </summary>
    private bool _codeStep;
    /// <summary>
    /// Set while a service call is running; it disables the buttons and makes repeated Enter
    /// presses or clicks return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Shown in the alert div; null or whitespace hides the div entirely.
    /// </summary>
    private string _message;

    [Inject]
    private IAccountManagement StateProvider { get; set; }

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

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }

    /// <summary>
    /// Two-way bound with the modal through the Changed callbacks, so a dragged position survives
    /// re-renders.
    /// </summary>
    private string WindowLeft { get; set; } = "";

    private string WindowTop { get; set; } = "";

    /// <summary>
    /// Passed through unchanged as the remember flag of LoginWithPasswordResetAsync.
    /// </summary>
    [Parameter]
    public bool RememberLogin { get; set; } = true;

    /// <summary>
    /// Raised only after a successful code login, after Cancel has already hidden and reset the
    /// dialog.
    /// </summary>
    [Parameter]
    public EventCallback OnLoggedIn { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The content and button-bar fragments continue this sequence numbering (13–46 and 48–76),
        // so every call site keeps a fixed number for render diffing.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);

        builder.OpenComponent<SmModalWindow>(2);
        builder.AddComponentParameter(3, "WindowTitle", "Kennwort vergessen");
        builder.AddComponentParameter(4, "WindowIcon", "document_new.ico");
        builder.AddComponentParameter(5, "AllowCloseWindow", true);
        builder.AddComponentParameter(6, "CloseRequested", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseRequested));
        builder.AddComponentParameter(7, "Width", 400);
        builder.AddComponentParameter(8, "WindowLeft", WindowLeft);
        builder.AddComponentParameter(9, "WindowLeftChanged", EventCallback.Factory.Create<string>(this, value => WindowLeft = value));
        builder.AddComponentParameter(10, "WindowTop", WindowTop);
        builder.AddComponentParameter(11, "WindowTopChanged", EventCallback.Factory.Create<string>(this, value => WindowTop = value));
        builder.AddAttribute(12, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.AddAttribute(47, "ButtonBar", (RenderFragment)BuildButtonBar);
        builder.AddComponentReferenceCapture(77, value => _baseWindow = (SmModalWindow)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        // While hidden, nothing is rendered, so the text boxes and their captured references exist
        // only for a visible window.
        if (_baseWindow is null || !_baseWindow.IsVisible)
            return;

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "display:flex; flex-direction:column; gap:14px; padding:10px;");
        // Keydown events from the text boxes bubble up to this wrapper, which handles Enter and
        // Escape for both steps.
        builder.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDialogKeyDown));

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "id", "sm-pwreset-message");
            builder.AddAttribute(18, "role", "alert");
            builder.AddAttribute(19, "style", "color:#b00020;");
            builder.AddContent(20, _message);
            builder.CloseElement();
        }

        if (!_codeStep)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "form-group");
            builder.AddMarkupContent(23, "<label for=\"sm-pwreset-email\" style=\"font-weight:600; margin-bottom:4px;\">E-Mail-Adresse</label>");

            builder.OpenComponent<TelerikTextBox>(24);
            builder.AddComponentParameter(25, "Id", "sm-pwreset-email");
            builder.AddComponentParameter(26, "InputMode", "email");
            // With no debounce, ValueChanged updates _email on every keystroke, so an Enter
            // pressed right after typing sees the current text.
            builder.AddComponentParameter(27, "DebounceDelay", 0);
            builder.AddComponentParameter(28, "Width", "100%");
            builder.AddComponentParameter(29, "Value", _email);
            builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
            builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => _email));
            builder.AddComponentReferenceCapture(32, value => _emailBox = (TelerikTextBox)value);
            builder.CloseComponent();

            builder.CloseElement();
        }
        else
        {
            // The wording does not say whether the address is known; it reads the same for any
            // accepted request.
            builder.AddMarkupContent(33, "<div>Wenn die Adresse bekannt ist, wurde ein Anmeldecode gesendet. Geben Sie den 6-stelligen Code aus der E-Mail ein.</div>");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "form-group");
            builder.AddMarkupContent(36, "<label for=\"sm-pwreset-code\" style=\"font-weight:600; margin-bottom:4px;\">Anmeldecode</label>");

            builder.OpenComponent<TelerikTextBox>(37);
            builder.AddComponentParameter(38, "Id", "sm-pwreset-code");
            builder.AddComponentParameter(39, "InputMode", "numeric");
            // Limits typing only; LoginAsync still checks the length and digits itself.
            builder.AddComponentParameter(40, "MaxLength", (int?)6);
            builder.AddComponentParameter(41, "DebounceDelay", 0);
            builder.AddComponentParameter(42, "Width", "100%");
            builder.AddComponentParameter(43, "Value", _code);
            builder.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _code = value));
            builder.AddComponentParameter(45, "ValueExpression", (Expression<Func<string>>)(() => _code));
            builder.AddComponentReferenceCapture(46, value => _codeBox = (TelerikTextBox)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildButtonBar(RenderTreeBuilder builder)
    {
        if (_baseWindow is null || !_baseWindow.IsVisible)
            return;

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "style", "display:flex; width:100%; align-items:center; justify-content:flex-end; gap:8px;");

        if (!_codeStep)
        {
            builder.OpenComponent<TelerikButton>(50);
            builder.AddComponentParameter(51, "Id", "sm-pwreset-request");
            builder.AddComponentParameter(52, "ThemeColor", "primary");
            // The button needs a non-blank address, but RequestCodeAsync repeats the check because
            // Enter bypasses the button.
            builder.AddComponentParameter(53, "Enabled", !_busy && !string.IsNullOrWhiteSpace(_email));
            builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestCodeAsync));
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(content => content.AddContent(56, "Code anfordern")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<TelerikButton>(57);
            builder.AddComponentParameter(58, "Id", "sm-pwreset-login");
            builder.AddComponentParameter(59, "ThemeColor", "primary");
            builder.AddComponentParameter(60, "Enabled", !_busy);
            builder.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginAsync));
            builder.AddAttribute(62, "ChildContent", (RenderFragment)(content => content.AddContent(63, "Anmelden")));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(65);
            builder.AddComponentParameter(66, "Id", "sm-pwreset-resend");
            builder.AddComponentParameter(67, "FillMode", "flat");
            builder.AddComponentParameter(68, "Enabled", !_busy);
            // Resending reuses RequestCodeAsync with the stored _email; when accepted, it clears
            // _code and stays in the code step.
            builder.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestCodeAsync));
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(content => content.AddContent(71, "Code erneut senden")));
            builder.CloseComponent();
        }

        builder.OpenComponent<TelerikButton>(72);
        builder.AddComponentParameter(73, "Id", "sm-pwreset-cancel");
        builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(content => content.AddContent(76, "Abbrechen")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Zeigt den Dialog im Anforderungs-Schritt. Optional mit vorbelegter E-Mail-Adresse.
    /// </summary>
    public void ShowWindow(string email = null)
    {
        // Called before the first render, this silently does nothing.
        if (_baseWindow is null)
            return;

        // Clears the code, step and message left over from earlier use before the new address is
        // set.
        Reset();
        _email = email;
        _baseWindow.IsVisible = true;

        // Fokus erst nach Rendern setzen.
        _ = FocusActiveFieldAsync();
    }

    private void Reset()
    {
        _email = null;
        _code = null;
        _codeStep = false;
        _busy = false;
        _message = null;
    }

    /// <summary>
    /// Unlike Cancel, this leaves IsVisible untouched and only clears the state.
    /// </summary>
    private void OnCloseRequested(MouseEventArgs args)
    {
        // Schließen ohne Abbrechen-Button – auch hier zurücksetzen.
        Reset();
    }

    private void Cancel()
    {
        if (_baseWindow is not null)
            _baseWindow.IsVisible = false;

        Reset();
    }

    /// <summary>
    /// Escape schließt, Enter löst die aktive Aktion aus.
    /// </summary>
    private async Task OnDialogKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
        {
            Cancel();
            return;
        }

        // Enter runs the action of the current step; both methods return at once while _busy is
        // set.
        if (args.Key == "Enter")
            await (_codeStep ? LoginAsync() : RequestCodeAsync());
    }

    private async Task FocusActiveFieldAsync()
    {
        try
        {
            // The short delay lets the pending render happen first; the visibility check covers a
            // window closed in the meantime.
            await Task.Delay(50);

            if (_baseWindow is not null && _baseWindow.IsVisible)
            {
                var field = _codeStep ? (TelerikTextBox)_codeBox : _emailBox;

                if (field is not null)
                    await field.FocusAsync();
            }
        }
        catch
        {
            // Fokus ist nur eine Komfortfunktion.
        }
    }

    private async Task RequestCodeAsync()
    {
        // A null address counts as empty, so only trimmed, non-empty input reaches the service.
        var email = (_email ?? string.Empty).Trim();

        if (_busy || email.Length == 0)
            return;

        _busy = true;
        _message = null;
        // The splash overlay stays up for the whole request and is closed in the finally block.
        Splash.Show();
        Splash.SplashText = "E-Mail wird gesendet...";

        try
        {
            var result = await StateProvider.RequestPasswordResetCodeAsync(email);

            switch (result.Status)
            {
                case PasswordResetCodeRequestStatus.Accepted:
                    // Zweiter Schritt – Eingabefeld für den Code.
                    _code = null;
                    _codeStep = true;
                    break;

                case PasswordResetCodeRequestStatus.RateLimited:
                    // The wait is rounded up to whole minutes with a floor of one: 90 seconds
                    // gives 1.5, rounded to 2; 30 seconds gives 1; 0 seconds gives 0, raised to 1.
                    var minutes = Math.Max(1, (int)Math.Ceiling(result.RetryAfterSeconds / 60.0));
                    _message = $"Zu viele Anfragen, bitte in {minutes} Minuten erneut versuchen.";
                    break;

                // Any status other than Accepted or RateLimited is reported as the service being
                // unavailable.
                default:
                    _message = "Der Anmeldecode-Dienst ist derzeit nicht verfügbar.";
                    break;
            }
        }
        finally
        {
            // Runs even if the request throws; the exception then propagates and the re-render
            // below is skipped.
            Splash.Close();
            _busy = false;
        }

        // Re-renders first so the code box exists before FocusActiveFieldAsync looks for it.
        await InvokeAsync(StateHasChanged);

        if (_codeStep)
            await FocusActiveFieldAsync();
    }

    private async Task LoginAsync()
    {
        if (_busy || _baseWindow is null)
            return;

        var code = (_code ?? string.Empty).Trim();
        
        // Example: " 012345 " trims to six digits and passes; "12a456" or "12345" set
        // InvalidCodeMessage without calling the service.
        if (code.Length != 6 || !code.All(c => c is >= '0' and <= '9'))
        {
            // Rein formale Prüfung – der Wert wird nie in Meldungen echoet.
            _message = InvalidCodeMessage;
            return;
        }

        _busy = true;
        _message = null;
        Splash.Show();
        Splash.SplashText = "Überprüfe Anmeldung...";

        FormResult result;

        try
        {
            LoginTelemetry.Begin("password_reset");

            // The address is trimmed the same way as in RequestCodeAsync, so the code is checked
            // against the same address it was requested for.
            result = await StateProvider.LoginWithPasswordResetAsync(
                (_email ?? string.Empty).Trim(),
                code,
                RememberLogin);
        }
        catch
        {
            Splash.Close();
            _busy = false;
            throw;
        }

        _busy = false;

        // Splash.Close is not called on this path; the window is hidden before OnLoggedIn is
        // invoked.
        if (result.Succeeded)
        {
            Cancel();
            await OnLoggedIn.InvokeAsync();
            return;
        }

        Splash.Close();

        // Code bei Fehlern verwerfen; Fehlerbehandlung wie in der normalen
        // Anmeldung (MSG:-Sonderformat -> modale MessageBox).
        _code = null;
        // FirstOrDefault gives null for an empty error list, and ShowFailureAsync then falls back
        // to InvalidCodeMessage.
        await ShowFailureAsync(result.ErrorList.FirstOrDefault());
        await InvokeAsync(StateHasChanged);
        // After a failure, focus returns to the now empty code box for another try.
        await FocusActiveFieldAsync();
    }

    private async Task ShowFailureAsync(string error)
    {
        // Example: "MSG: Konto gesperrt" matches the prefix (case-insensitive), becomes "Konto
        // gesperrt" and is shown in a modal message box; other texts go straight to the inline
        // alert.
        var message = string.IsNullOrWhiteSpace(error) ? InvalidCodeMessage : error.Trim();

        if (message.StartsWith("MSG:", StringComparison.OrdinalIgnoreCase))
        {
            message = message[4..].Trim();

            // Without an SmMessageBox handler, the stripped text falls through to the inline
            // message below.
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
            {
                // Das Ladeindikator-Overlay liegt sonst über dem MessageBox-Buttonclick.
                await StateProvider.SetShowWaitingIndicator(false);

                await messageBox.ShowMessageBoxAsync(
                    message,
                    Common.Dialog.MessageType.Error,
                    Common.Dialog.MessageBoxButtons.Ok);

                return;
            }
        }

        // Shown inline on the next render, which LoginAsync triggers right after this call.
        _message = message;
    }
}
