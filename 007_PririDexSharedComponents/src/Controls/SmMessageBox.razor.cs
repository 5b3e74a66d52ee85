/*
 * Shows a modal message box in a Telerik window and sends the user's button choice either to a
 * local callback or back to the server. Questions arrive two ways: the server pushes a JSON
 * "ShowMessageBox" command, whose handler is registered at initialization, or local code calls one
 * of the ShowMessageBoxAsync overloads, one of which first fetches the message text by id over
 * HTTP. Each path stores the message in _messageBoxMessage, which every render reads for caption,
 * icon, text and button set, and then sets IsVisible. A button click hides the window and calls
 * SendResultToServer, which hands the result to a callback held in _callbackSlot if there is one,
 * and otherwise serializes a MessageBoxResult carrying the displayed WindowId and sends it through
 * the client. Closing from outside goes through CloseWindow, OnWindowVisibleChanged or
 * CloseIfOwnedAsync, which update the slot and send no result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using PririDex.Common.Dialog;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Logging;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Icons;
using PririDex.SharedComponents.Application;
using PririDex.Common;
using PririDex.SharedComponents.Services;
using PririDex.Common.Requests;
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.Controls
{
    /// <summary>
    /// One component instance serves every question, so _messageBoxMessage and _callbackSlot always
    /// describe whichever question was shown last. A new question overwrites the one currently
    /// displayed instead of stacking on top of it.
    /// </summary>
    public class SmMessageBox : SeltavanBaseWindow
    {
        [Inject] private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; }

        [Inject] private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; }

        [Inject] private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; }

        [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; }

        [Inject] private MemoryLogger Logger { get; set; }

        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

        [Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

        [Inject] private ClipboardService ClipboardService { get; set; }

        [Inject] private BasicObjectManager Bom { get; set; }

        /// <summary>
        /// Used in both directions: it registers the handler for pushed "ShowMessageBox" commands
        /// and sends "MessageBoxResult" replies when no local callback is waiting.
        /// </summary>
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }

        [Inject] private IJSRuntime Js { get; set; }

        // Buttons and delegates are bound to exactly one question, serialized through this slot.
        private readonly MessageBoxCallbackSlot _callbackSlot = new();

        /// <summary>
        /// Starts with empty text and caption, the Plain icon and an OK button, and no WindowId is
        /// assigned. A render before the first question therefore shows an empty box, and the
        /// server branch of SendResultToServer returns early while this default is displayed.
        /// </summary>
        private ShowMessageBoxMessage _messageBoxMessage = new ShowMessageBoxMessage()
        {
            Text = string.Empty,
            Caption = string.Empty,
            MessageType = MessageType.Plain,
            Buttons = MessageBoxButtons.OK
        };

        /// <summary>
        /// Everything inside the window is read from _messageBoxMessage each time the component
        /// renders, so replacing that single field and calling StateHasChanged is enough to show a
        /// different question.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The z-index rule in this style block only applies because the window's Class
            // includes sm-messagebox-topmost. Renaming that class in either place removes the
            // pinning.
            __builder.AddMarkupContent(0, "<style>\r\n    .message-box {\r\n        display: flex;\r\n        align-items: center;\r\n        padding: 10px;\r\n        margin: 5px;\r\n    }\r\n\r\n    .icon-container {\r\n        padding-right: 10px;\r\n    }\r\n\r\n    .text-container {\r\n        flex-grow: 1;\r\n    }\r\n\r\n    /* Telerik assigns a window z-index only on a DOM focusin and keeps the last value across\r\n       hide/show; focus events are suppressed while the WebView is unfocused (e.g. right after a\r\n       native file drop). A message box is modal and must always sit on top of the window that\r\n       asked the question, so pin its wrapper above every Telerik-managed window (counter starts\r\n       at 10002) and below the intentional overlays (HoverComponent 19101, ViewWait 20001). */\r\n    .k-dialog-wrapper:has(> .sm-messagebox-topmost) {\r\n        z-index: 12000 !important;\r\n    }\r\n</style>\r\n\r\n\r\n");
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikWindow>(1);
            __builder.AddComponentParameter(2, "Class", (object)"smmeddagebox-window sm-messagebox-topmost");
            __builder.AddComponentParameter(3, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsVisible));
            // When the window hides itself, for example through its close button, the change comes
            // back through OnWindowVisibleChanged. That keeps IsVisible in step with the window
            // and lets the pending question be displaced.
            __builder.AddComponentParameter(4, "VisibleChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>((object)this, new Action<bool>(OnWindowVisibleChanged))));
            __builder.AddComponentParameter(5, "Modal", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // PersistContent=false: the window body is only rendered while the window is shown.
            __builder.AddComponentParameter(6, "PersistContent", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddAttribute(7, "WindowTitle", (RenderFragment)((__builder2) =>
            {
                // IsNullOrEmpty also covers a null Caption, because the ShowMessageBoxAsync
                // overloads never assign one and only server messages can supply a title.
                if (!string.IsNullOrEmpty(_messageBoxMessage.Caption))
                {
                    __builder2.AddContent(8, _messageBoxMessage.Caption);
                }

            }));
            __builder.AddAttribute(9, "WindowContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "message-box");

                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "icon-container");
                // Exactly one icon is chosen per MessageType, loaded through GetImageUrl at 64
                // pixels to match the img size. A MessageType outside these four leaves the icon
                // container empty.
                if (_messageBoxMessage.MessageType == MessageType.Information)
                {
                    __builder2.OpenElement(14, "img");
                    __builder2.AddAttribute(15, "src", GetImageUrl("information.ico"));
                    __builder2.AddAttribute(16, "alt", "Message Icon");
                    __builder2.AddAttribute(17, "width", "64");
                    __builder2.AddAttribute(18, "height", "64");
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.MessageType == MessageType.Question)
                {
                    __builder2.OpenElement(19, "img");
                    __builder2.AddAttribute(20, "src", GetImageUrl("question_and_answer.ico"));
                    __builder2.AddAttribute(21, "alt", "Message Icon");
                    __builder2.AddAttribute(22, "width", "64");
                    __builder2.AddAttribute(23, "height", "64");
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.MessageType == MessageType.Error)
                {
                    __builder2.OpenElement(24, "img");
                    __builder2.AddAttribute(25, "src", GetImageUrl("error.ico"));
                    __builder2.AddAttribute(26, "alt", "Message Icon");
                    __builder2.AddAttribute(27, "width", "64");
                    __builder2.AddAttribute(28, "height", "64");
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.MessageType == MessageType.Plain)
                {
                    __builder2.OpenElement(29, "img");
                    __builder2.AddAttribute(30, "src", GetImageUrl("M5_Plain.ico"));
                    __builder2.AddAttribute(31, "alt", "Message Icon");
                    __builder2.AddAttribute(32, "width", "64");
                    __builder2.AddAttribute(33, "height", "64");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(34, "\r\n            ");
                __builder2.OpenElement(35, "div");
                __builder2.AddAttribute(36, "class", "text-container");
                __builder2.OpenElement(37, "span");
                // pre-line keeps the newlines in the message text, so a text such as "Line
                // one\nLine two" is shown on two lines while runs of spaces still collapse.
                __builder2.AddAttribute(38, "style", "white-space: pre-line;");
                if (!string.IsNullOrEmpty(_messageBoxMessage.Text))
                {
                    __builder2.AddContent(39, _messageBoxMessage.Text);
                }

                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(40, "\r\n\r\n        ");
                __builder2.OpenElement(41, "div");
                __builder2.AddAttribute(42, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
                // The buttons are chosen by the Buttons value as follows: YesNo gives Ja and Nein;
                // YesNoCancel gives Ja, Nein and Abbrechen; YesNoCancelIgnore gives Ja and
                // Abbrechen; OK gives Ok; OKCancel gives Ok and Abbrechen. Any other value renders
                // no button at all.
                if (_messageBoxMessage.Buttons == MessageBoxButtons.YesNo || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancel || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancelIgnore)
                {
                    __builder2.OpenElement(43, "div");
                    __builder2.AddAttribute(44, "style", "margin-right: 10px; margin-left: 10px;");
                    __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(45);
                    __builder2.AddComponentParameter(46, "Caption", (object)"Ja");
                    __builder2.AddComponentParameter(47, "Width", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(100));
                    __builder2.AddComponentParameter(48, "Height", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(32));
                    __builder2.AddComponentParameter(49, "ButtonIconPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IconPosition>(IconPosition.Center));
                    __builder2.AddComponentParameter(50, "ButtonTextPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TextPosition>(TextPosition.Center));
                    // Each button is bound to its own handler, which hides the window and reports
                    // a fixed DialogResult.
                    __builder2.AddComponentParameter(51, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<MouseEventArgs, Task>(OnYesClickHandler))));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.Buttons == MessageBoxButtons.YesNo || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancel)
                {
                    __builder2.OpenElement(52, "div");
                    __builder2.AddAttribute(53, "style", "margin-right: 10px; margin-left: 10px;");
                    __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(54);
                    __builder2.AddComponentParameter(55, "Caption", (object)"Nein");
                    __builder2.AddComponentParameter(56, "Width", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(100));
                    __builder2.AddComponentParameter(57, "Height", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(32));
                    __builder2.AddComponentParameter(58, "ButtonIconPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IconPosition>(IconPosition.Center));
                    __builder2.AddComponentParameter(59, "ButtonTextPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TextPosition>(TextPosition.Center));
                    __builder2.AddComponentParameter(60, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<MouseEventArgs, Task>(OnNoClickHandler))));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.Buttons == MessageBoxButtons.OK || _messageBoxMessage.Buttons == MessageBoxButtons.OKCancel)
                {
                    __builder2.OpenElement(61, "div");
                    __builder2.AddAttribute(62, "style", "margin-right: 10px; margin-left: 10px;");
                    __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(63);
                    __builder2.AddComponentParameter(64, "Caption", (object)"Ok");
                    __builder2.AddComponentParameter(65, "Width", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(100));
                    __builder2.AddComponentParameter(66, "Height", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(32));
                    __builder2.AddComponentParameter(67, "ButtonIconPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IconPosition>(IconPosition.Center));
                    __builder2.AddComponentParameter(68, "ButtonTextPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TextPosition>(TextPosition.Center));
                    __builder2.AddComponentParameter(69, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<MouseEventArgs, Task>(OnAcceptClickHandler))));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                if (_messageBoxMessage.Buttons == MessageBoxButtons.OKCancel || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancel || _messageBoxMessage.Buttons == MessageBoxButtons.YesNoCancelIgnore)
                {
                    __builder2.OpenElement(70, "div");
                    __builder2.AddAttribute(71, "style", "margin-left: 10px;");
                    __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(72);
                    __builder2.AddComponentParameter(73, "Caption", (object)"Abbrechen");
                    __builder2.AddComponentParameter(74, "Width", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(100));
                    __builder2.AddComponentParameter(75, "Height", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(32));
                    __builder2.AddComponentParameter(76, "ButtonIconPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IconPosition>(IconPosition.Center));
                    __builder2.AddComponentParameter(77, "ButtonTextPosition", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TextPosition>(TextPosition.Center));
                    __builder2.AddComponentParameter(78, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<MouseEventArgs, Task>(OnCancelClickHandler))));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Replaces "%1" with replacements[0], "%2" with replacements[1] and so on, matching every
        /// occurrence of each placeholder. For example, "File %1 in %2" with ["a.txt", "Temp"]
        /// becomes "File a.txt in Temp". An empty array returns the input unchanged, and
        /// placeholders with no matching entry stay in the text as they are.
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
        /// Pushed messages can only reach ShowMessageBox once this registration is done, so the
        /// server path needs the component to be initialized first.
        /// </summary>
        protected override async Task OnInitializedSafeAsync()
        {
            await SeltavanClient.RegisterCallBackMethod("ShowMessageBox", ShowMessageBox);
        }

        /// <summary>
        /// Handles "ShowMessageBox" commands pushed from the backend. The response payload is the
        /// dialog key (WindowId) of the received message, or an empty string if there is none.
        /// </summary>
        private async Task<string> ShowMessageBox(string sender, string showMessageBoxMessage)
        {
            // Deserialization runs on the thread pool, using the custom TypeConverter. Malformed
            // JSON makes Deserialize throw, and that exception leaves ShowMessageBox unhandled. A
            // JSON literal null yields a null msg, which leads to an empty key and no window.
            var msg = await Task.Run(() =>
           {
               JsonSerializerOptions serializerOptions = new JsonSerializerOptions()
               {
                   WriteIndented = true,
                   Converters = { new TypeConverter() }
               };
               return JsonSerializer.Deserialize<ShowMessageBoxMessage>(showMessageBoxMessage, serializerOptions);
           });

            var objKey = msg?.WindowId ?? string.Empty;

            // The command may arrive off the renderer's dispatcher, so all component state is
            // changed inside InvokeAsync.
            await InvokeAsync(() =>
            {
                // A new server question invalidates any stale continuation from a previous one.
                if (!string.IsNullOrWhiteSpace(objKey))
                {
                    _callbackSlot.Replace(null, null);
                }

                // The WindowId doubles as the dialog key, so overlapping server questions
                // stay distinguishable.
                if (msg is not null)
                {
                    _messageBoxMessage = msg;   // single assignment: a renderer-triggered re-render in between cannot see half-updated state
                }

                // The window is only opened for messages that carry a dialog key.
                if (!string.IsNullOrWhiteSpace(objKey))
                {
                    // A message without a key still replaces the content of a window that is
                    // already open, but it never opens a closed one.
                    IsVisible = true;
                }

                StateHasChanged();
            });

            // The server receives the key of the message it sent, or an empty string when that
            // message had none.
            return objKey;
        }

        /// <summary>
        /// Shows locally supplied text. Placeholders are replaced only when parameter is non-null,
        /// and an empty array changes nothing. The callback and onDisplaced delegates are stored in
        /// the slot for this question. Without a callback, a click takes the server branch of
        /// SendResultToServer, which needs a WindowId that this overload does not assign.
        /// </summary>
        public async Task ShowMessageBoxAsync(string message, MessageType msgType, MessageBoxButtons msgButtons = MessageBoxButtons.Ok, string[]? parameter = null, Func<DialogResult, Task>? callback = null, Action? onDisplaced = null)
        {
            var shown = new ShowMessageBoxMessage()
            {
                Text = parameter != null ? ReplacePlaceholders(message, parameter) : message,
                MessageType = msgType,
                Buttons = msgButtons
            };

            // Assigned before the window becomes visible: the button handlers send the result
            // from whatever is displayed at click time.
            _messageBoxMessage = shown;
            // Replacing an earlier question's continuation drops it without delivery.
            _callbackSlot.Replace(callback, onDisplaced);
            IsVisible = true;
            // Wrapping StateHasChanged in InvokeAsync lets callers use this method from outside
            // the renderer's dispatcher.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The message text comes from the server by id. If the fetch fails or returns blank text,
        /// the box shows the id itself, so msgId 4711 appears as "4711". Placeholder replacement
        /// only runs on fetched text, never on that fallback. No displacement handler can be passed
        /// to this overload.
        /// </summary>
        public async Task ShowMessageBoxAsync(int msgId, MessageType msgType, MessageBoxButtons msgButtons, string[]? parameter = null, Func<DialogResult, Task>? callback = null)
        {
            // Seed with the numeric id so the window has something to show if no text can be fetched.
            var shown = new ShowMessageBoxMessage()
            {
                Text = msgId.ToString(),
                MessageType = msgType,
                Buttons = msgButtons
            };

            // The previous question stays on screen and keeps its callback while this request is
            // awaited. The new message and callback are swapped in only after the fetch finishes.
            var msg = await GetMessageText(StateProvider.GetTokenId(), msgId, msgType);
            if (!string.IsNullOrWhiteSpace(msg))
            {
                if (parameter != null && parameter.Length > 0)
                {
                    msg = ReplacePlaceholders(msg, parameter);
                }

                shown.Text = msg;
            }

            _messageBoxMessage = shown;
            _callbackSlot.Replace(callback, null);
            IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Builds a GET query from the client's base address. With msgId 12 and the default langId
        /// of -1, the URL ends with "Datamodel/GetMessageText?msgId=12&amp;msgType=&lt;integer
        /// value of msgType&gt;&amp;langId=-1&amp;token=&lt;token&gt;". If BaseAddress is null the
        /// path stays relative. A non-success status, an empty body or any exception all lead to an
        /// empty result, and a null MessageText in the body comes back as null. Callers check the
        /// result with IsNullOrWhiteSpace.
        /// </summary>
        private async Task<string?> GetMessageText(string token, int msgId, MessageType msgType, int langId = -1)
        {
            string result = string.Empty;
            string url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "Datamodel/GetMessageText";
            url = url + "?msgId=" + msgId.ToString();
            url = url + "&msgType=" + ((int)msgType).ToString();
            url = url + "&langId=" + langId.ToString();
            url = url + "&token=" + token;

            try
            {
                HttpResponseMessage response = await StateProvider.GetHttpClient().GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var msgResponse = await response.Content.ReadFromJsonAsync<GetMessageTextResponse>();
                    if (msgResponse is not null)
                    {
                        result = msgResponse.MessageText;
                    }
                }
            }
            catch
            {
                // Ignore the exception and return an empty string
            }

            return result;
        }

        private async Task SendResultToServer(DialogResult dlgResult)
        {
            // Take is called before anything else, so a waiting callback receives the result and
            // the server gets nothing for this click.
            var callback = _callbackSlot.Take();
            if (callback != null)
            {
                await callback(dlgResult);
            }
            else
            {
                // With no client connection the result is dropped silently, and so is a result for
                // a message without a WindowId.
                var res = await SeltavanClient.GetSeltavanClient();
                if (res is null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(_messageBoxMessage.WindowId))
                {
                    return;
                }

                // The reply goes back to this client's own ClientId under the "MessageBoxResult"
                // method. The WindowId lets the server match the answer to the question it pushed.
                SeltavanClientHeader header = new SeltavanClientHeader()
                {
                    Recipient = res.ClientId,
                    Method = "MessageBoxResult"
                };

                MessageBoxResultMessage msg = new MessageBoxResultMessage();
                msg.Result = dlgResult;
                msg.WindowId = _messageBoxMessage.WindowId;
                // HideMessage is always sent as false from this component.
                msg.HideMessage = false;

                JsonSerializerOptions serializerOptions = new JsonSerializerOptions()
                {
                    WriteIndented = true,
                    Converters = { new TypeConverter() }
                };

                var jsonResult = JsonSerializer.Serialize(msg, serializerOptions);

                await SeltavanClient.CallMethodAsync(header, jsonResult);
            }
        }

        /// <summary>
        /// Names ending in ".ico", in any letter case, go through the menu image lookup; all other
        /// names go through the special image lookup. Every icon name used in this component ends
        /// in ".ico", so only the first branch is reached here.
        /// </summary>
        private string GetImageUrl(string name)
        {
            string imageUrl = string.Empty;
            int imageWidth = 64;

            if (name.ToUpper().EndsWith(".ICO"))
            {
                imageUrl = PririDex.SharedComponents.NavBar.MenuLoader.GetImageUrl(ImageCacheService, StateProvider, imageWidth, name);
            }
            else
            {
                imageUrl = PririDex.SharedComponents.NavBar.MenuLoader.GetSpecialImageUrl(ImageCacheService, StateProvider, imageWidth, name);
            }

            return imageUrl;
        }

        /// <summary>
        /// The displacement runs even when the window is already hidden, so a stored question is
        /// dropped in either case. The render only happens when visibility actually changes.
        /// </summary>
        public async Task CloseWindow()
        {
            await InvokeAsync(() =>
            {
                // A dialog closed from outside is an implicit dismissal: the question is no longer
                // awaited by the user, so it must NOT be delivered to the server.
                _callbackSlot.DisplaceQuestion();

                if (IsVisible)
                {
                    IsVisible = false;
                    StateHasChanged();
                }
            });
        }

        /// <summary>
        /// No explicit StateHasChanged call is needed here, because an EventCallback created with
        /// this component as receiver re-renders the component after the handler returns.
        /// </summary>
        private void OnWindowVisibleChanged(bool visible)
        {
            // Losing visibility without a button press (Telerik close button, consuming view
            // handler) displaces the question.
            if (!visible)
            {
                _callbackSlot.DisplaceQuestion();
            }

            IsVisible = visible;
        }

        /// <summary>
        /// The caller must pass the same delegate instance it gave to ShowMessageBoxAsync. If a
        /// newer question now owns the slot, the ownership check fails and nothing is hidden, so
        /// closing an old question cannot dismiss a newer one.
        /// </summary>
        public async Task CloseIfOwnedAsync(Func<DialogResult, Task> callback)
        {
            // The close belongs to the pending question: this is not a displacement, the
            // callback is only released and the window hidden.
            if (_callbackSlot.ReleaseIfOwned(callback))
            {
                IsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// IsVisible is cleared before the result is delivered. If the callback opens a follow-up
        /// question, it sets IsVisible back to true, and the render that follows shows the new
        /// question instead of hiding it.
        /// </summary>
        private async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await SendResultToServer(DialogResult.OK);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Same order as the OK handler, reporting Cancel, the result for the Abbrechen button.
        /// </summary>
        private async Task OnCancelClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await SendResultToServer(DialogResult.Cancel);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Same order as the OK handler, reporting YES for the Ja button.
        /// </summary>
        private async Task OnYesClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await SendResultToServer(DialogResult.YES);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Same order as the OK handler, reporting No for the Nein button.
        /// </summary>
        private async Task OnNoClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await SendResultToServer(DialogResult.No);
            await InvokeAsync(StateHasChanged);
        }
    }
}
