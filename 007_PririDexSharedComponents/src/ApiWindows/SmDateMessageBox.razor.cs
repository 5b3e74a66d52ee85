/*
 * Shows a modal message box with a date picker whenever the remote client invokes the
 * "ShowDateMessageBox" callback, then reports the pressed button and chosen date back to that
 * client. OnInitializedSafeAsync registers the callback, and disposal unregisters it.
 * ShowDateMessageBox deserializes the request into _messageCallBack, copies its buttons, type,
 * label, text and date into the fields that BuildRenderTree and its fragments read, and makes the
 * captured SmModalMessageWindow visible. Each button handler hides the window, stops the countdown
 * timer and calls SendResultToServer. SendResultToServer writes the result and date into the same
 * pending message, serializes it and clears it, so one request produces at most one reply.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using PririDex.Common.Dialog;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PririDex.Common;

namespace PririDex.SharedComponents.ApiWindows
{
    public class SmDateMessageBox : SeltavanComponentBase, IAsyncDisposable
    {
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
        /// When false, the buttons stay visible only while TimerCountDown is positive, and are
        /// rendered disabled through their Enabled parameter. DisposeTimer sets it back to true.
        /// </summary>
        public bool AllowButtons { get; set; } = true;
        /// <summary>
        /// A value of -1 or 0 means no countdown. While it is positive, the Ok and Cancel captions
        /// show the remaining ticks and the Ok button widens to 250.
        /// </summary>
        public int TimerCountDown { get; set; } = -1;

        /// <summary>
        /// Defines the message-box, icon-container and text-container classes used by
        /// BuildWindowContent. It is emitted as markup at the top of every render.
        /// </summary>
        private const string StyleMarkup =
            "<style>\n" +
            "    .message-box {\n" +
            "    display: flex;\n" +
            "    align-items: center;\n" +
            "    padding: 10px;\n" +
            "    margin: 5px;\n" +
            "    }\n\n" +
            "    .icon-container {\n" +
            "    padding-right: 10px;\n" +
            "    }\n\n" +
            "    .text-container {\n" +
            "    flex-grow: 1;\n" +
            "    }\n" +
            "</style>\n";

        /// <summary>
        /// Margins used by the Ja, Nein and Ok buttons. The cancel button gets only a left margin.
        /// </summary>
        private const string ButtonStyle = "margin-right: 10px; margin-left: 10px;";

        /// <summary>
        /// Label placed in front of the date picker. A request may replace it, and an empty value
        /// suppresses both the label and the picker in BuildWindowContent.
        /// </summary>
        private string _labelText = "Abschlusstermin:";
        /// <summary>
        /// Holds the text, type and buttons currently shown. ShowDateMessageBox overwrites its
        /// fields in place, so values a request leaves out carry over from the previous request.
        /// </summary>
        private ShowMessageBoxMessage _messageBoxMessage = new ShowMessageBoxMessage()
        {
            Text = string.Empty,
            Caption = string.Empty,
            MessageType = MessageType.Unknown,
            Buttons = MessageBoxButtons.Ok
        };

        /// <summary>
        /// Two-way bound to the date picker. It is seeded from each request's SelectedDate and read
        /// back by SendResultToServer.
        /// </summary>
        private DateTime? ControlValueDateTime { get; set; } = null;

        /// <summary>
        /// The whole dialog lives inside one span carrying the component's Id. Its content and
        /// button bar are passed as render fragments, so they are rebuilt whenever the modal window
        /// re-renders them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, StyleMarkup);
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "id", Id);
            builder.AddAttribute(3, "class", "Sm-DateMessageBox");

            builder.OpenComponent<SmModalMessageWindow>(4);
            builder.AddComponentParameter(5, "WindowIcon", GetMessageIcon());
            builder.AddComponentParameter(6, "AllowCloseWindow", false);
            builder.AddComponentParameter(7, "Width", 400);
            builder.AddComponentParameter(8, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.AddComponentParameter(9, "ButtonBar", (RenderFragment)BuildButtonBar);
            // The captured window reference is what ShowDateMessageBox and IsVisible use to show
            // and hide the dialog; until it is set, both fragments render nothing.
            builder.AddComponentReferenceCapture(10, value => _baseWindow = (SmModalMessageWindow)value);
            builder.CloseComponent();

            // A viewport of at most 640.98px switches MobileMode, which shrinks the message icon
            // from 64 to 24 pixels.
            builder.OpenComponent<TelerikMediaQuery>(11);
            builder.AddComponentParameter(12, "Media", "(max-width: 640.98px)");
            builder.AddComponentParameter(13, "OnChange", EventCallback.Factory.Create<bool>(this, changed => MobileMode = changed));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the icon, the message text and, when a label is set, the label with its date
        /// picker. It returns nothing while the window reference has not been captured yet.
        /// </summary>
        private void BuildWindowContent(RenderTreeBuilder builder)
        {
            if (_baseWindow == null)
            {
                return;
            }
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "message-box");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "icon-container");
            // Each call renders its image only when the type matches, so exactly one icon appears
            // for these four types; any other type shows no image here.
            AddMessageImage(builder, 4, MessageType.Hint, "information.ico");
            AddMessageImage(builder, 5, MessageType.Question, "question_and_answer.ico");
            AddMessageImage(builder, 6, MessageType.Error, "error.ico");
            AddMessageImage(builder, 7, MessageType.Unknown, "M5_Plain.ico");
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "text-container");
            builder.OpenElement(10, "span");
            if (string.IsNullOrEmpty(_messageBoxMessage.Text) == false)
            {
                builder.AddContent(11, _messageBoxMessage.Text);
            }
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "date-container");
            builder.OpenElement(14, "span");
            builder.AddMarkupContent(15, "<br>");
            if (string.IsNullOrEmpty(_labelText) == false)
            {
                builder.AddContent(16, _labelText);
                // Value, ValueChanged and ValueExpression together form the two-way binding the
                // picker expects. Clearing is disabled, and dates use the dd.MM.yyyy format.
                builder.OpenComponent<TelerikDatePicker<DateTime?>>(17);
                builder.AddComponentParameter(18, "ShowClearButton", false);
                builder.AddComponentParameter(19, "Placeholder", "(leer)");
                builder.AddComponentParameter(20, "Size", "sm");
                builder.AddComponentParameter(21, "Rounded", "sm");
                builder.AddComponentParameter(22, "Format", "dd.MM.yyyy");
                builder.AddComponentParameter(23, "AdaptiveMode", AdaptiveMode.None);
                builder.AddComponentParameter(24, "Value", ControlValueDateTime);
                builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => ControlValueDateTime = value));
                builder.AddComponentParameter(26, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime?>>)(() => ControlValueDateTime));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Wrapping the optional img in a region gives it its own sequence numbering starting at 0.
        /// The caller can therefore pass consecutive outer sequence numbers while the inner ones
        /// repeat.
        /// </summary>
        private void AddMessageImage(RenderTreeBuilder builder, int sequence, MessageType messageType, string iconName)
        {
            builder.OpenRegion(sequence);
            if (_messageBoxMessage.MessageType == messageType)
            {
                // Only the displayed width and height change with MobileMode; GetImageUrl always
                // requests the 64-pixel image.
                int size = MobileMode ? 24 : 64;
                builder.OpenElement(0, "img");
                builder.AddAttribute(1, "src", GetImageUrl(iconName));
                builder.AddAttribute(2, "alt", " ");
                builder.AddAttribute(3, "width", size);
                builder.AddAttribute(4, "height", size);
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// Chooses buttons from _messageBoxMessage.Buttons. For example, YesNoCancel yields Ja,
        /// Nein and Abbrechen; OkCancel yields Ok and Abbrechen; YesNo and Ok yield just those
        /// buttons.
        /// </summary>
        private void BuildButtonBar(RenderTreeBuilder builder)
        {
            if (_baseWindow == null)
            {
                return;
            }
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
            if (AllowButtons || TimerCountDown > 0)
            {
                MessageBoxButtons buttons = _messageBoxMessage.Buttons;
                bool showYesNo = buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.YesNo;
                bool showOk = buttons == MessageBoxButtons.OkCancel || buttons == MessageBoxButtons.Ok;
                bool showCancel = buttons == MessageBoxButtons.OkCancel || buttons == MessageBoxButtons.YesNoCancel;

                // With TimerCountDown = 5 the captions become "Warte auf Verbindung (5)" and
                // "Abbrechen (5)". Otherwise they are " Ok" and " Abbrechen", with a leading
                // space.
                string okCaption = TimerCountDown > 0 ? "Warte auf Verbindung (" + TimerCountDown.ToString() + ")" : " Ok";
                string cancelCaption = TimerCountDown > 0 ? "Abbrechen (" + TimerCountDown.ToString() + ")" : " Abbrechen";

                AddButton(builder, 2, showYesNo, ButtonStyle, "Ja", 100, OnYesClickHandler);
                AddButton(builder, 3, showYesNo, ButtonStyle, "Nein", 100, OnNoClickHandler);
                AddButton(builder, 4, showOk, ButtonStyle, okCaption, TimerCountDown > 0 ? 250 : 100, OnAcceptClickHandler);
                AddButton(builder, 5, showCancel, "margin-left: 10px;", cancelCaption, 100, OnCancelClickHandler);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one optional CoButton inside its own region, so hidden buttons leave no elements
        /// behind. Enabled follows AllowButtons, so buttons shown only because of the countdown
        /// cannot be clicked.
        /// </summary>
        private void AddButton(RenderTreeBuilder builder, int sequence, bool visible, string style, string caption, int width, Func<MouseEventArgs, Task> onClick)
        {
            builder.OpenRegion(sequence);
            if (visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "style", style);
                builder.OpenComponent<CoButton>(2);
                builder.AddComponentParameter(3, "Caption", caption);
                builder.AddComponentParameter(4, "Width", width);
                builder.AddComponentParameter(5, "Height", 32);
                builder.AddComponentParameter(6, "ButtonIconPosition", IconPosition.Center);
                builder.AddComponentParameter(7, "ButtonTextPosition", TextPosition.Center);
                builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
                builder.AddComponentParameter(9, "Enabled", AllowButtons);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// The flag is set only after registration completes, so disposal unregisters only a
        /// callback that actually exists.
        /// </summary>
        protected override async Task OnInitializedSafeAsync()
        {
            await SeltavanClient.RegisterCallBackMethod("ShowDateMessageBox", ShowDateMessageBox);
            _callBackRegistered = true;
        }

        /// <summary>
        /// Unregistering happens only on the disposing path and only when registration completed.
        /// </summary>
        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            if (disposing)
            {
                if (_callBackRegistered == true)
                {
                    await SeltavanClient.UnRegisterCallBackMethod("ShowDateMessageBox");
                }
            }
        }

        /// <summary>
        /// Entry point called by the remote client with the sender and a JSON request. A pending
        /// request is discarded first, and malformed JSON makes Deserialize throw to the caller.
        /// The method returns the fixed string held in result.
        /// </summary>
        private async Task<string> ShowDateMessageBox(string sender, string showMessageBoxMessage)
        {
            _messageCallBack = null;
            string result = "KEY";
            JsonSerializerOptions serializerOptions = new()
            {
                WriteIndented = true,
                Converters = { new TypeConverter() } // Benutzerdefinierter Konverter
            };
            _messageCallBack = JsonSerializer.Deserialize<DateMessageBoxMessage>(showMessageBoxMessage, serializerOptions);
            if (string.IsNullOrWhiteSpace(result) == false)
            {
                if (_messageCallBack != null)
                {
                    if (_baseWindow != null)
                    {
                        // The button and type fields are nullable; when they are absent, the
                        // previous dialog's buttons and type remain in effect.
                        if (_messageCallBack.MessageButtons != null)
                        {
                            _messageBoxMessage.Buttons = (MessageBoxButtons)_messageCallBack.MessageButtons;
                        }
                        if (_messageCallBack.MessageType != null)
                        {
                            _messageBoxMessage.MessageType = (MessageType)_messageCallBack.MessageType;
                        }
                        if (string.IsNullOrEmpty(_messageCallBack.LabelText) == false)
                        {
                            _labelText = _messageCallBack.LabelText;
                        }
                        // Text and date are replaced unconditionally, so a request without a date
                        // leaves the picker empty.
                        _messageBoxMessage.Text = _messageCallBack.Message;
                        ControlValueDateTime = _messageCallBack.SelectedDate;
                        if (_baseWindow != null)
                        {
                            _baseWindow.IsVisible = true;
                        }
                    }
                }
                if (_baseWindow != null)
                {
                    _baseWindow.IsVisible = true;
                }
                // The callback may arrive off the renderer's context, so the re-render goes
                // through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
            return result;
        }

        private SmModalMessageWindow _baseWindow;

        private bool _mobileMode = false;
        /// <summary>
        /// The setter re-renders at once so the icon size follows the media query.
        /// </summary>
        private bool MobileMode
        {
            get
            {
                return _mobileMode;
            }
            set
            {
                _mobileMode = value;
                StateHasChanged();
            }
        }

        private System.Timers.Timer _countDownTimer;
        private bool _callBackRegistered = false;

        private DateMessageBoxMessage _messageCallBack;

        /// <summary>
        /// Picks the window icon file by message type. Any type not listed falls back to
        /// information.ico.
        /// </summary>
        private string GetMessageIcon()
        {
            string result = "information.ico";
            if (_messageBoxMessage.MessageType == MessageType.Hint)
            {
                result = "information.ico";
            }
            else if (_messageBoxMessage.MessageType == MessageType.Question)
            {
                result = "question_and_answer.ico";
            }
            else if (_messageBoxMessage.MessageType == MessageType.Error)
            {
                result = "error.ico";
            }
            else if (_messageBoxMessage.MessageType == MessageType.Unknown)
            {
                result = "M5_Plain.ico";
            }
            return result;
        }

        /// <summary>
        /// Null-safe wrapper around the captured window. It reads as hidden and ignores writes
        /// until the reference exists.
        /// </summary>
        private bool IsVisible
        {
            get
            {
                return _baseWindow?.IsVisible ?? false;
            }
            set
            {
                if (_baseWindow != null)
                {
                    _baseWindow.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Runs on the timer's thread, hence InvokeAsync for rendering. Each tick decrements the
        /// count, e.g. 2 to 1 to 0, and the tick after it reaches 0 detaches the timer and
        /// re-enables the buttons. Once the timer is gone and the count is 0, further ticks return
        /// without re-rendering.
        /// </summary>
        private void CountDownTimerOnElapsed(object? sender, ElapsedEventArgs e)
        {
            if (TimerCountDown > 0)
            {
                TimerCountDown -= 1;
            }
            else
            {
                if (_countDownTimer != null)
                {
                    DisposeTimer();
                }
                else
                {
                    return;
                }
            }
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Stops ticks, detaches the handler and drops the reference, then re-enables the buttons.
        /// It does nothing when no timer exists.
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
        /// Builds a GET URL from the HTTP client's base address plus query parameters for message
        /// id, numeric type, language and token. It returns the response's MessageText, or an empty
        /// string on a non-success status, an empty body or any exception.
        /// </summary>
        private async Task<string> GetMessageText(string token, int msgId, MessageType msgType, int langId = -1)
        {
            string result = string.Empty;
            string url = StateProvider.GetHttpClient().BaseAddress?.ToString();
            url += "Datamodel/GetMessageText";
            url += "?msgId=" + msgId.ToString();
            url += "&msgType=" + ((int)msgType).ToString();
            url += "&langId=" + langId.ToString();
            url += "&token=" + token;
            try
            {
                var sendData = await StateProvider.GetHttpClient().GetAsync(url);
                if (sendData.IsSuccessStatusCode)
                {
                    var response = await sendData.Content.ReadFromJsonAsync<GetMessageTextResponse>();
                    if (response != null)
                    {
                        result = response.MessageText;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Sends nothing when there is no pending request, no CallBackId or no client info; in
        /// those cases the dialog simply closes without a reply.
        /// </summary>
        private async Task SendResultToServer(DialogResult dlgResult)
        {
            if (_messageCallBack == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_messageCallBack.CallBackId))
            {
                return;
            }
            SeltavanClientInfo? seltavanClient = await SeltavanClient.GetSeltavanClient();
            if (seltavanClient == null)
            {
                return;
            }
            // The reply goes to the current client under a method name built from
            // "DateMessageBoxWindowResult" plus the request's CallBackId, which lets the caller
            // tell replies apart.
            var remoteCall = new SeltavanClientHeader()
            {
                Recipient = seltavanClient.ClientId,
                Method = "DateMessageBoxWindowResult" + _messageCallBack.CallBackId
            };
            _messageCallBack.DialogResult = dlgResult;
            // A date cleared in the picker does not overwrite the request's SelectedDate, so the
            // original date is returned in that case.
            if (ControlValueDateTime != null)
            {
                _messageCallBack.SelectedDate = ControlValueDateTime;
            }
            JsonSerializerOptions serializerOptions = new()
            {
                WriteIndented = true,
                Converters = { new TypeConverter() } // Benutzerdefinierter Konverter
            };
            string remoteCallResponse = JsonSerializer.Serialize(_messageCallBack, serializerOptions);
            // The pending request is cleared before the remote call, so a later button click
            // returns early instead of sending a second reply.
            _messageCallBack = null;
            await SeltavanClient.CallMethodAsync(remoteCall, remoteCallResponse);
        }

        /// <summary>
        /// Names ending in .ico, compared case-insensitively, go through MenuLoader.GetImageUrl;
        /// all others go through GetSpecialImageUrl. Both are requested at 64 pixels.
        /// </summary>
        private string GetImageUrl(string name)
        {
            string result = string.Empty;
            int imgSize = 64;
            if (name.ToUpper().EndsWith(".ICO") == true)
            {
                result = SharedComponents.NavBar.MenuLoader.GetImageUrl(ImageCacheService, StateProvider, imgSize, name);
            }
            else
            {
                result = SharedComponents.NavBar.MenuLoader.GetSpecialImageUrl(ImageCacheService, StateProvider, imgSize, name);
            }
            return result;
        }


        /// <summary>
        /// Every button handler follows the same order: hide, stop the countdown, send the matching
        /// DialogResult, then re-render. The four handlers differ only in the result they send.
        /// </summary>
        private async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            DisposeTimer();
            await SendResultToServer(DialogResult.Ok);
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnCancelClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            DisposeTimer();
            await SendResultToServer(DialogResult.Cancel);
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnYesClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            DisposeTimer();
            await SendResultToServer(DialogResult.Yes);
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnNoClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            DisposeTimer();
            await SendResultToServer(DialogResult.No);
            await InvokeAsync(StateHasChanged);
        }
    }
}
