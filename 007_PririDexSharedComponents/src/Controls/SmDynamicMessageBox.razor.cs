/*
 * Blazor component that shows a modal message box and reports which button the user pressed. A
 * caller opens it with ShowMessageBoxAsync, passing either literal text or a message id whose text
 * is fetched over HTTP; that call stores the message and an optional callback in fields and makes
 * the inner SmModalMessageWindow visible. BuildRenderTree reads those fields on every render to
 * choose the icon, the text and which of the Yes/No/OK/Cancel buttons appear. Each button handler
 * hides the window, stops any countdown and passes the result to SendResultToServer.
 * StartCountDown runs a one-second System.Timers.Timer on a pool thread that counts TimerCountDown
 * down and re-enables the buttons, so every re-render it triggers goes through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Text.Json;
using Telerik.Blazor.Components;
using Timer = System.Timers.Timer;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Modal message box with an icon, text and a button set chosen by MessageBoxButtons. A result goes
/// to a one-shot callback if one was given, otherwise to the Seltavan client. During a reconnect
/// countdown the buttons are shown but disabled.
/// </summary>
public class SmDynamicMessageBox : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Set by the reference capture after the first render and null before it; the content
    /// fragments and IsVisible both check it, so nothing can be shown until the component has
    /// rendered once.
    /// </summary>
    private SmModalMessageWindow _baseWindow;
    /// <summary>
    /// Set from the media query's OnChange; true switches the body icons from 64 to 24 pixels.
    /// </summary>
    private bool _mobileMode;
    /// <summary>
    /// Non-null exactly while a countdown runs, which is how StartCountDown refuses to start a
    /// second timer.
    /// </summary>
    private Timer _countDownTimer;

    /// <summary>
    /// Default message so the first render has values to read: Plain type and a single OK button,
    /// which also picks the M5_Plain icon.
    /// </summary>
    ShowMessageBoxMessage _messageBoxMessage = new ShowMessageBoxMessage()
    {
        Text = string.Empty,
        Caption = string.Empty,
        MessageType = MessageType.Plain,
        Buttons = MessageBoxButtons.OK,
    };

    /// <summary>
    /// Sicherer Rückruf, um Ergebnisse aus dem Dialog zurückzugeben.
    /// Parameter ist das Ergebnis (DialogResult.Yes, DialogResult.No, etc.).
    /// </summary>
    private Func<DialogResult, Task> _messageCallBack;

    /// <summary>
    /// Render sequence numbers are fixed per call site, so a new element needs unused numbers
    /// instead of renumbering. The window cannot be closed by its own chrome (AllowCloseWindow
    /// false), so the only ways out are the buttons or CloseWindow.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<style>\r\n    .message-box {\r\n    display: flex;\r\n    align-items: center;\r\n    padding: 10px;\r\n    margin: 5px;\r\n    }\r\n\r\n    .icon-container {\r\n    padding-right: 10px;\r\n    }\r\n\r\n    .text-container {\r\n    flex-grow: 1;\r\n    }\r\n</style>\r\n\r\n\r\n");
        __builder.OpenElement(1, "span");
        __builder.AddAttribute(2, "id", Id);
        __builder.AddAttribute(3, "class", "Sm-DynamicMessageBox");
        __builder.OpenComponent<SmModalMessageWindow>(4);
        // The window icon is passed as a bare file name from GetMessageIcon, while the body image
        // goes through GetImageUrl.
        __builder.AddComponentParameter(5, "WindowIcon", (object)(GetMessageIcon()));
        __builder.AddComponentParameter(6, "AllowCloseWindow", false);
        __builder.AddComponentParameter(7, "Width", 400);
        __builder.AddComponentParameter(8, "Topmost", true);
        __builder.AddAttribute(9, "WindowContent", (RenderFragment)((__builder2) =>
        {
            // On the first render the reference has not been captured yet, so this fragment
            // renders nothing until a later StateHasChanged.
            if (_baseWindow != null)
            {
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "message-box");
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "icon-container");
                // Four independent checks, one per message type. A type other than these four
                // renders an empty icon container.
                if (_messageBoxMessage.MessageType == MessageType.Info)
                {
                    __builder2.OpenElement(14, "img");
                    __builder2.AddAttribute(15, "src", GetImageUrl("information.ico"));
                    __builder2.AddAttribute(16, "alt", " ");
                    __builder2.AddAttribute(17, "width", MobileMode ? 24 : 64);
                    __builder2.AddAttribute(18, "height", MobileMode ? 24 : 64);
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.MessageType == MessageType.Question)
                {
                    __builder2.OpenElement(19, "img");
                    __builder2.AddAttribute(20, "src", GetImageUrl("question_and_answer.ico"));
                    __builder2.AddAttribute(21, "alt", " ");
                    __builder2.AddAttribute(22, "width", MobileMode ? 24 : 64);
                    __builder2.AddAttribute(23, "height", MobileMode ? 24 : 64);
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.MessageType == MessageType.Error)
                {
                    __builder2.OpenElement(24, "img");
                    __builder2.AddAttribute(25, "src", GetImageUrl("error.ico"));
                    __builder2.AddAttribute(26, "alt", " ");
                    __builder2.AddAttribute(27, "width", MobileMode ? 24 : 64);
                    __builder2.AddAttribute(28, "height", MobileMode ? 24 : 64);
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.MessageType == MessageType.Plain)
                {
                    __builder2.OpenElement(29, "img");
                    __builder2.AddAttribute(30, "src", GetImageUrl("M5_Plain.ico"));
                    __builder2.AddAttribute(31, "alt", " ");
                    __builder2.AddAttribute(32, "width", MobileMode ? 24 : 64);
                    __builder2.AddAttribute(33, "height", MobileMode ? 24 : 64);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(34, "\r\n                    ");
                __builder2.OpenElement(35, "div");
                __builder2.AddAttribute(36, "class", "text-container");
                __builder2.OpenElement(37, "span");
                // Null or empty text leaves an empty span so the layout keeps its shape.
                if (!string.IsNullOrEmpty(_messageBoxMessage.Text))
                {
                    __builder2.AddContent(38, _messageBoxMessage.Text);
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        __builder.AddAttribute(39, "ButtonBar", (RenderFragment)((__builder2) =>
        {
            if (_baseWindow != null)
            {
                __builder2.OpenElement(40, "div");
                __builder2.AddAttribute(41, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
                // The row is built either when buttons are allowed or while the countdown is
                // positive; during a countdown AllowButtons is false, so the buttons appear but
                // disabled. Trace with StartCountDown(3): ticks give 2, 1, 0; at 0 neither
                // condition holds and no buttons show until the next tick calls DisposeTimer,
                // which sets AllowButtons back to true.
                if (AllowButtons || TimerCountDown > 0)
                {
                    // Yes
                    if (_messageBoxMessage.Buttons == MessageBoxButtons.YesNo || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancel)
                    {
                        __builder2.OpenElement(42, "div");
                        __builder2.AddAttribute(43, "style", "margin-right: 10px; margin-left: 10px;");
                        __builder2.OpenComponent<CoButton>(44);
                        __builder2.AddComponentParameter(45, "Caption", "Ja");
                        __builder2.AddComponentParameter(46, "Width", 100);
                        __builder2.AddComponentParameter(47, "Height", 32);
                        __builder2.AddComponentParameter(48, "ButtonIconPosition", IconPosition.Center);
                        __builder2.AddComponentParameter(49, "ButtonTextPosition", TextPosition.Center);
                        __builder2.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnYesClickHandler));
                        __builder2.AddComponentParameter(51, "Enabled", this.AllowButtons);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }

                    // No
                    if (_messageBoxMessage.Buttons == MessageBoxButtons.YesNo || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancel)
                    {
                        __builder2.OpenElement(52, "div");
                        __builder2.AddAttribute(53, "style", "margin-right: 10px; margin-left: 10px;");
                        __builder2.OpenComponent<CoButton>(54);
                        __builder2.AddComponentParameter(55, "Caption", "Nein");
                        __builder2.AddComponentParameter(56, "Width", 100);
                        __builder2.AddComponentParameter(57, "Height", 32);
                        __builder2.AddComponentParameter(58, "ButtonIconPosition", IconPosition.Center);
                        __builder2.AddComponentParameter(59, "ButtonTextPosition", TextPosition.Center);
                        __builder2.AddComponentParameter(60, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNoClickHandler));
                        __builder2.AddComponentParameter(61, "Enabled", this.AllowButtons);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }

                    // Ok
                    if (_messageBoxMessage.Buttons == MessageBoxButtons.OkCancel || _messageBoxMessage.Buttons == MessageBoxButtons.OK)
                    {
                        __builder2.OpenElement(62, "div");
                        __builder2.AddAttribute(63, "style", "margin-right: 10px; margin-left: 10px;");
                        __builder2.OpenComponent<CoButton>(64);
                        __builder2.AddComponentParameter(65, "Caption", TimerCountDown > 0 ? "Warte auf Verbindung" + " (" + TimerCountDown.ToString() + ")" : " Ok");
                        __builder2.AddComponentParameter(66, "Width", TimerCountDown > 0 ? 250 : 100);
                        __builder2.AddComponentParameter(67, "Height", 32);
                        __builder2.AddComponentParameter(68, "ButtonIconPosition", IconPosition.Center);
                        __builder2.AddComponentParameter(69, "ButtonTextPosition", TextPosition.Center);
                        __builder2.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
                        __builder2.AddComponentParameter(71, "Enabled", this.AllowButtons);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }

                    // Cancel
                    if (_messageBoxMessage.Buttons == MessageBoxButtons.OkCancel || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancel)
                    {
                        __builder2.OpenElement(72, "div");
                        __builder2.AddAttribute(73, "style", "margin-left: 10px;");
                        __builder2.OpenComponent<CoButton>(74);
                        __builder2.AddComponentParameter(75, "Caption", TimerCountDown > 0 ? "Abbrechen" + " (" + TimerCountDown.ToString() + ")" : " Abbrechen");
                        __builder2.AddComponentParameter(76, "Width", 100);
                        __builder2.AddComponentParameter(77, "Height", 32);
                        __builder2.AddComponentParameter(78, "ButtonIconPosition", IconPosition.Center);
                        __builder2.AddComponentParameter(79, "ButtonTextPosition", TextPosition.Center);
                        __builder2.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                        __builder2.AddComponentParameter(81, "Enabled", this.AllowButtons);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                }
                __builder2.CloseElement();
            }
        }));
        // Fills _baseWindow, which the two fragments and IsVisible depend on.
        __builder.AddComponentReferenceCapture(82, (__value) =>
        {
            _baseWindow = (SmModalMessageWindow)__value;
        });
        __builder.CloseComponent();
        __builder.AddMarkupContent(83, "\r\n    ");
        __builder.OpenComponent<TelerikMediaQuery>(84);
        // The query matches at viewport widths up to 640.98px; OnChange passes whether it
        // currently matches.
        __builder.AddComponentParameter(85, "Media", "(max-width: 640.98px)");
        __builder.AddComponentParameter(86, "OnChange", EventCallback.Factory.Create<bool>(this, (bool changed) => { MobileMode = changed; }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// The setter calls StateHasChanged so a viewport change immediately re-renders the icon sizes.
    /// </summary>
    private bool MobileMode
    {
        get => _mobileMode;
        set
        {
            _mobileMode = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A message type outside the four checked keeps the information icon as default.
    /// </summary>
    private string GetMessageIcon()
    {
        string ret = "information.ico";

        if (_messageBoxMessage.MessageType == MessageType.Info)
        {
            ret = "information.ico";
        }
        else if (_messageBoxMessage.MessageType == MessageType.Question)
        {
            ret = "question_and_answer.ico";
        }
        else if (_messageBoxMessage.MessageType == MessageType.Error)
        {
            ret = "error.ico";
        }
        else if (_messageBoxMessage.MessageType == MessageType.Plain)
        {
            ret = "M5_Plain.ico";
        }

        return ret;
    }

    /// <summary>
    /// Visibility belongs to the inner window. Before the reference exists it reads false and
    /// writes are dropped.
    /// </summary>
    private bool IsVisible
    {
        get => _baseWindow?.IsVisible ?? false;
        set
        {
            if (_baseWindow != null)
            {
                _baseWindow.IsVisible = value;
            }
        }
    }

    /// <summary>
    /// Placeholders are numbered from 1: replacements[0] replaces every "%1", replacements[1] every
    /// "%2". Example: "Datei %1 von %2" with ["a", "b"] gives "Datei a von b". An empty array
    /// leaves the text unchanged.
    /// </summary>
    private static string ReplacePlaceholders(string input, string[] replacements)
    {
        for (int i = 0; i < replacements.Length; i++)
        {
            string placeholder = "%" + (i + 1);
            input = input.Replace(placeholder, replacements[i]);
        }
        return input;
    }

    /// <summary>
    /// Zeigt den Dialog.
    /// </summary>
    public async Task ShowMessageBoxAsync(string message, MessageType msgType, MessageBoxButtons msgButtons, string[]? parameter = null, Func<DialogResult, Task>? callback = null)
    {
        // A request arriving while a box is already open is ignored, so the open box keeps its own
        // message and callback.
        if (IsVisible)
        {
            return;
        }

        // The old callback is cleared before the message is swapped and only the new one is stored
        // afterwards.
        _messageCallBack = null;

        _messageBoxMessage = new ShowMessageBoxMessage
        {
            Text = message,
            MessageType = msgType,
            Buttons = msgButtons,
        };

        // Without parameters the text is shown as given, including any literal "%1".
        if (parameter != null)
        {
            _messageBoxMessage.Text = ReplacePlaceholders(message, parameter);
        }

        _messageCallBack = callback;
        IsVisible = true; // Sichtbarkeit umschalten
        // Going through InvokeAsync lets callers outside the renderer's context open the box.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Zeigt den Dialog mit einer Message-ID.
    /// </summary>
    public async Task ShowMessageBoxAsync(int msgId, MessageType msgType, MessageBoxButtons msgButtons, string[]? parameter = null, Func<DialogResult, Task>? callback = null)
    {
        // The id itself is the fallback text if the lookup returns nothing. This overload has no
        // visibility check, so it replaces whatever message is currently shown.
        _messageCallBack = null;
        _messageBoxMessage = new ShowMessageBoxMessage { Text = msgId.ToString(), MessageType = msgType, Buttons = msgButtons};
        // The text comes from the server for the current token; langId stays at its default of -1.
        var msg_text = await GetMessageText(StateProvider.GetTokenId(), msgId, msgType);
        if (!string.IsNullOrWhiteSpace(msg_text))
        {
            // Placeholders are replaced only when there is at least one parameter and the
            // looked-up text is not blank.
            if (parameter != null && parameter.Length > 0)
            {
               msg_text = ReplacePlaceholders(msg_text, parameter);
            }

            _messageBoxMessage.Text = msg_text;
            
        }

        _messageCallBack = callback;
        IsVisible = true; // Sichtbarkeit umschalten
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Startet den Timer für die Wartezeit bis zur Reconnection.
    /// </summary>
    public void StartCountDown(int countDown)
    {
        // A second call while a countdown runs is ignored and does not reset the remaining
        // seconds.
        if (_countDownTimer != null)
        {
            return;
        }

        AllowButtons = false;
        TimerCountDown = countDown;
        // System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread, not
        // on the renderer.
        _countDownTimer = new Timer(1000); // 1 Sekunde
        _countDownTimer.Elapsed += CountDownTimerOnElapsed;
        _countDownTimer.Enabled = true;
    }

    /// <summary>
    /// Each tick lowers the count by one while it is positive; the tick after it reaches 0 stops
    /// the timer and re-enables the buttons. If neither applies, it returns without re-rendering.
    /// The re-render goes through InvokeAsync because the event runs off the renderer thread.
    /// </summary>
    private void CountDownTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (this.TimerCountDown > 0)
        {
            this.TimerCountDown--;
        }
        else if (_countDownTimer != null)
        {
            DisposeTimer();
        }
        else
        {
            return;
        }

        InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Disables the timer and unhooks the handler before dropping the reference, and turns the
    /// buttons back on. TimerCountDown is left as it is.
    /// </summary>
    private void DisposeTimer()
    {
        if (_countDownTimer != null)
        {
            _countDownTimer.Enabled = false;
            _countDownTimer.Elapsed -= CountDownTimerOnElapsed;
            _countDownTimer = null;
            AllowButtons = true;
        }
    }

    /// <summary>
    /// False only during a countdown; it decides the Enabled state of every button.
    /// </summary>
    public Boolean AllowButtons { get; set; } = true;

    /// <summary>
    /// -1 means no countdown; positive values change button captions and make the button row
    /// appear.
    /// </summary>
    public int TimerCountDown { get; set; } = -1;

    /// <summary>
    /// Builds a GET request against the HttpClient's base address with the id, the numeric message
    /// type, the language id and the token as query values. A non-success status, a null body or
    /// any exception gives an empty string, so callers fall back to their own text.
    /// </summary>
    private async Task<string?> GetMessageText(string token, int msgId, MessageType msgType, int langId = -1)
    {
        string ret = string.Empty;

        var url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "Datamodel/GetMessageText";
        url += "?msgId=" + msgId.ToString();
        url += "&msgType=" + ((int)msgType).ToString();
        url += "&langId=" + langId.ToString();
        url += "&token=" + token;

        try
        {
            HttpResponseMessage response = await StateProvider.GetHttpClient().GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var response_text = await response.Content.ReadFromJsonAsync<GetMessageTextResponse>();
                if (response_text != null)
                {
                    ret = response_text.MessageText;
                }
            }
        }
        catch
        {
        }

        return ret;
    }

    /// <summary>
    /// Sends the result of a message box to the registered callback or, if there is none, back to the server via the SeltavanClient.
    /// This method is called when a user interaction with the message box is completed.
    /// </summary>
    /// <param name="dlgResult">The result of the dialog, indicating the user's choice.</param>
    private async Task SendResultToServer(DialogResult dlgResult)
    {
        // 1. Wenn ein Callback registriert ist, diesen verwenden und nicht den Server ansprechen
        if (_messageCallBack != null)
        {
            // The callback is taken and cleared before it is awaited, so it runs once. A new box
            // opened from inside the callback can also register its own callback without having it
            // cleared afterwards.
            var cb = _messageCallBack;
            _messageCallBack = null;
            await cb(dlgResult);
            return;
        }

        // 2. Fallback für alte Skripte im System
        if (string.IsNullOrWhiteSpace(_messageBoxMessage.WindowId))
        {
            // Es gibt keine Verbindung, da keine Form und kein Window angezeigt worden sind
            return;
        }

        // Abrufen des SeltavanClientInfo-Objekts
        var clientInfo = await SeltavanClient.GetSeltavanClient();

        // Überprüfen, ob der Client gefunden wurde
        if (clientInfo is null)
        {
            // With no client found, the result is dropped without notice.
            return;
        }

        // Wenn es einen Clienten gibt, diesen ansprechen...

        // Erstellung der SeltavanClientHeader-Instanz
        var messageHeader = new SeltavanClientHeader
        {
            Recipient = clientInfo.ClientId,
            Method = "MessageBoxResult"
        };

       
        // The result carries the window id of the message so the receiving side can match it to
        // the box it asked for; HideMessage is always false here.
        MessageBoxResultMessage mboxMsg = new MessageBoxResultMessage();
        {
            mboxMsg.Result = dlgResult;
            mboxMsg.WindowId = _messageBoxMessage.WindowId;
            mboxMsg.HideMessage = false;
        };

        // Erstellung der JsonSerializerOptions-Instanz
        var options = new JsonSerializerOptions()
        {
            WriteIndented = true,
            Converters =
        {
            new PririDex.Common.Objects.Seltavan.TypeConverter()
        }
        };

        // Serialisierung der MessageBoxResultMessage-Instanz
        var jsonString = JsonSerializer.Serialize(mboxMsg, options);

        // Aufruf der CallMethodAsync-Methode
        await SeltavanClient.CallMethodAsync(messageHeader, jsonString);
    }

    /// <summary>
    /// The extension test is case-insensitive ("x.ICO" and "x.ico" both count). .ico names go to
    /// MenuLoader.GetImageUrl and all others to GetSpecialImageUrl, always requested at width 64
    /// whatever size is displayed.
    /// </summary>
    private String GetImageUrl(string name)
    {
        var ret = string.Empty;

        var widht = 64;

        if (name.ToUpper().EndsWith(".ICO"))
        {
            ret = MenuLoader.GetImageUrl(ImageCacheService, this.StateProvider, widht, name);
        }
        else
        {
            ret = MenuLoader.GetSpecialImageUrl(ImageCacheService, this.StateProvider, widht, name);
        }

        return ret;
    }

    /// <summary>
    /// Hides the box and stops the countdown without sending any result, so a registered callback
    /// stays in place.
    /// </summary>
    public async Task CloseWindow()
    {
        DisposeTimer();

        if (IsVisible)
        {
            IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Hiding happens before the result is sent, so a callback that opens another box gets past the
    /// IsVisible check in ShowMessageBoxAsync.
    /// </summary>
    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        IsVisible = false;

        DisposeTimer();

        await SendResultToServer(DialogResult.OK);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same order as the OK handler, reporting DialogResult.Cancel.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        IsVisible = false;

        DisposeTimer();

        await SendResultToServer(DialogResult.Cancel);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same order as the OK handler, reporting DialogResult.Yes.
    /// </summary>
    private async Task OnYesClickHandler(MouseEventArgs e)
    {
        IsVisible = false;

        DisposeTimer();

        await SendResultToServer(DialogResult.Yes);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same order as the OK handler, reporting DialogResult.No.
    /// </summary>
    private async Task OnNoClickHandler(MouseEventArgs e)
    {
        IsVisible = false;

        DisposeTimer();

        await SendResultToServer(DialogResult.No);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Supplies the token and the HttpClient used for the message text lookup, and is passed to
    /// MenuLoader for image URLs.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; }

    /// <summary>
    /// Passed to MenuLoader when image URLs are resolved.
    /// </summary>
    [Inject] private IImageCacheService ImageCacheService { get; set; }

    [Inject] private IHelperService HelperService { get; set; }

    [Inject] private ICameraService CameraService { get; set; }

    [Inject] private SplashScreenHandler Splash { get; set; }

    [Inject] private MemoryLogger Logger { get; set; }

    [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject]
    private ClipboardService ClipboardService { get; set; }

    [Inject]
    private BasicObjectManager Bom { get; set; }

    /// <summary>
    /// Used in SendResultToServer when no callback is registered, to find the client and call its
    /// MessageBoxResult method.
    /// </summary>
    [Inject]
    ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }
}
