/*
 * Renders a modal Telerik window that shows a message with an icon, a text box and a row of
 * buttons, then passes the clicked result and the entered text on. A caller opens it through one
 * of the ShowMessageBoxAsync overloads or SubmitAsync, which replace the shared message state,
 * clear or seed the input and set IsVisible before asking for a render. BuildRenderTree reads that
 * state on every render. Each button handler hides the window and hands the result to
 * SendResultToServer. That method either runs the callback stored by the last show call or, if
 * there is none, sends a MessageBoxResult call with the window id through the Seltavan client.
 */
using System;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using PririDex.Common.Dialog;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.Common;

namespace PririDex.SharedComponents.Controls
{
    /// <summary>
    /// The layout comes from hand-written render-tree code, with fixed sequence numbers so that
    /// Blazor can match elements between renders.
    /// </summary>
    public class SmMassActionBox : SeltavanBaseWindow 
    {

        /// <summary>
        /// Written into the render output as a raw style block ahead of the window, so the layout
        /// classes used in BuildWindowContent are defined wherever the box is shown.
        /// </summary>
        private const string BoxStyles =
            "<style>\r\n" +
            "    .mass-action-box {\r\n" +
            "        display: flex;\r\n" +
            "        align-items: center;\r\n" +
            "        padding: 10px;\r\n" +
            "        margin: 5px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .mass-action-icon-container {\r\n" +
            "        padding-right: 10px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .mass-action-text-container {\r\n" +
            "        flex-grow: 1;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .mass-action-input-container {\r\n" +
            "        padding: 5px 10px 10px 10px;\r\n" +
            "    }\r\n" +
            "</style>\r\n\r\n\r\n";

        /// <summary>
        /// Wrapper style for every button except Abbrechen, which gets only a left margin because
        /// it is always the last button in the row.
        /// </summary>
        private const string ButtonWrapperStyle = "margin-right: 10px; margin-left: 10px;";

        /// <summary>
        /// Holds the text box content. Every show call resets it to the default text or empty, so
        /// text typed for one message does not carry over to the next.
        /// </summary>
        private string _inputText = string.Empty;

        /// <summary>
        /// Starts with a plain OK message so that a render before any show call finds non-null text
        /// and caption.
        /// </summary>
        private ShowMessageBoxMessage _messageBoxMessage = new ShowMessageBoxMessage()
        {
            Text = string.Empty,
            Caption = string.Empty,
            MessageType = MessageType.M5_PLAIN,
            Buttons = MessageBoxButtons.OK
        };

        /// <summary>
        /// When set, the result of the next click goes to this delegate instead of the server. It
        /// is cleared at the start of each show call and again once it has been used.
        /// </summary>
        private Func<DialogResult, string, Task>? _messageCallBack = null;


        /// <summary>
        /// Read-only view of the current text box content, for use after a button has been clicked.
        /// </summary>
        public string InputText
        {
            get { return _inputText; }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, BoxStyles);

            builder.OpenComponent<TelerikWindow>(1);
            builder.AddComponentParameter(2, "Class", "smmassactionbox-window");
            builder.AddComponentParameter(3, "Modal", true);
            builder.AddComponentParameter(4, "PersistContent", false);
            builder.AddComponentParameter(5, "Visible", IsVisible);
            // Keeps IsVisible in step when the window changes its own visibility. Closing it this
            // way does not go through a button handler, so no result is sent.
            builder.AddComponentParameter(6, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { IsVisible = value; }));
            // The title fragment stays empty when the caption is null or empty.
            builder.AddAttribute(7, "WindowTitle", (RenderFragment)(titleBuilder =>
            {
                if (!string.IsNullOrEmpty(_messageBoxMessage.Caption))
                {
                    titleBuilder.AddContent(8, _messageBoxMessage.Caption);
                }
            }));
            // The body is built by a separate method that reads the current message state each
            // time it renders.
            builder.AddAttribute(9, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.CloseComponent();
        }

        private void BuildWindowContent(RenderTreeBuilder builder)
        {
            // Icon and message text
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "mass-action-box");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mass-action-icon-container");
            // The checks are independent, not else-if, so any message type other than these four
            // renders the container with no icon.
            if (_messageBoxMessage.MessageType == MessageType.M1_INFORMATION)
            {
                // Each icon takes five sequence numbers, from sequence to sequence+4 in
                // AddMessageIcon, so the blocks start at 14, 19, 24 and 29 without overlapping.
                AddMessageIcon(builder, 14, "information.ico");
            }
            if (_messageBoxMessage.MessageType == MessageType.M2_QUESTION)
            {
                AddMessageIcon(builder, 19, "question_and_answer.ico");
            }
            if (_messageBoxMessage.MessageType == MessageType.M3_ERROR)
            {
                AddMessageIcon(builder, 24, "error.ico");
            }
            if (_messageBoxMessage.MessageType == MessageType.M5_PLAIN)
            {
                AddMessageIcon(builder, 29, "M5_Plain.ico");
            }
            builder.CloseElement();

            builder.AddMarkupContent(34, "\r\n            ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "mass-action-text-container");
            builder.OpenElement(37, "span");
            if (!string.IsNullOrEmpty(_messageBoxMessage.Text))
            {
                builder.AddContent(38, _messageBoxMessage.Text);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Input
            builder.AddMarkupContent(39, "\r\n\r\n        ");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "mass-action-input-container");
            builder.OpenComponent<TelerikTextBox>(42);
            builder.AddComponentParameter(43, "Width", "100%");
            // Value, ValueChanged and ValueExpression together work like @bind-Value: typing
            // updates _inputText, and a re-render pushes _inputText back into the box.
            builder.AddComponentParameter(44, "Value", _inputText);
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _inputText = value; }));
            builder.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => _inputText));
            builder.CloseComponent();
            builder.CloseElement();

            // Buttons
            builder.AddMarkupContent(47, "\r\n\r\n        ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");

            // Button sets: YesNo gives Ja and Nein. YesNoCancel gives Ja, Nein and Abbrechen. OK
            // gives Ok. OKCancel gives Ok and Abbrechen.
            var buttons = _messageBoxMessage.Buttons;
            if (buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.YesNo)
            {
                // AddDialogButton uses nine sequence numbers (sequence to sequence+8), which is
                // why the buttons start at 50, 59, 68 and 77.
                AddDialogButton(builder, 50, ButtonWrapperStyle, "Ja", OnYesClickHandler);
            }
            if (buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.YesNo)
            {
                AddDialogButton(builder, 59, ButtonWrapperStyle, "Nein", OnNoClickHandler);
            }
            if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.OK)
            {
                AddDialogButton(builder, 68, ButtonWrapperStyle, "Ok", OnAcceptClickHandler);
            }
            if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNoCancel)
            {
                AddDialogButton(builder, 77, "margin-left: 10px;", "Abbrechen", OnCancelClickHandler);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Renders a 64 by 64 image. The size matches imgSize in GetImageUrl, so the cached image
        /// is requested at the size it is shown.
        /// </summary>
        private void AddMessageIcon(RenderTreeBuilder builder, int sequence, string iconName)
        {
            builder.OpenElement(sequence, "img");
            builder.AddAttribute(sequence + 1, "src", GetImageUrl(iconName));
            builder.AddAttribute(sequence + 2, "alt", "Message Icon");
            builder.AddAttribute(sequence + 3, "width", "64");
            builder.AddAttribute(sequence + 4, "height", "64");
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a CoButton in a styled div. The click goes through an EventCallback bound to this
        /// component, so the component re-renders after the handler finishes.
        /// </summary>
        private void AddDialogButton(RenderTreeBuilder builder, int sequence, string wrapperStyle, string caption, Func<MouseEventArgs, Task> handler)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "style", wrapperStyle);
            builder.OpenComponent<CoButton>(sequence + 2);
            builder.AddComponentParameter(sequence + 3, "Caption", caption);
            builder.AddComponentParameter(sequence + 4, "Width", 100);
            builder.AddComponentParameter(sequence + 5, "Height", 32);
            builder.AddComponentParameter(sequence + 6, "ButtonIconPosition", IconPosition.Center);
            builder.AddComponentParameter(sequence + 7, "ButtonTextPosition", TextPosition.Center);
            builder.AddComponentParameter(sequence + 8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, handler));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Replaces %1 with replacements[0], %2 with replacements[1] and so on, one index at a time
        /// in ascending order. Example: "Lösche %1 von %2" with ["3", "5"] becomes "Lösche 3 von
        /// 5". An empty array returns the input unchanged.
        /// </summary>
        private static string ReplacePlaceholders(string input, string[] replacements)
        {
            for (int i = 0; i < replacements.Length; i++)
            {
                string placeholder = "%" + (i + 1).ToString();
                input = input.Replace(placeholder, replacements[i]);
            }
            return input;
        }

        /// <summary>
        /// Deserializes a JSON message from the sender and makes it the current message, dropping
        /// any local callback so the result is sent to the server. The window is shown only when
        /// the message carries a non-blank WindowId, and that id is returned, or empty otherwise.
        /// </summary>
        private async Task<string> ShowMessageBox(string sender, string showMessageBoxMessage)
        {
            _messageCallBack = null;
            _inputText = string.Empty;

            // Deserialization runs on a thread-pool task. The assignment to _messageBoxMessage
            // happens inside it, before the render is requested.
            var windowId = await Task.Run(() =>
            {
                string result = string.Empty;
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new Common.Objects.Seltavan.TypeConverter() }
                };

                // The same TypeConverter is used in SendResultToServer, so both directions of the
                // exchange use the same serializer settings.
                var message = JsonSerializer.Deserialize<ShowMessageBoxMessage>(showMessageBoxMessage, jsonOptions);
                if (message != null)
                {
                    _messageBoxMessage = message;
                    if (message.WindowId != null)
                    {
                        result = message.WindowId;
                    }
                }
                return result;
            });

            // A message without a window id still replaces the current message but stays hidden.
            if (!string.IsNullOrWhiteSpace(windowId))
            {
                IsVisible = true;
                await InvokeAsync(StateHasChanged);
            }

            return windowId;
        }

        /// <summary>
        /// Shows literal text with optional %n placeholders. The callback, if given, receives the
        /// clicked result and the text box content.
        /// </summary>
        public async Task ShowMessageBoxAsync(string message, MessageType msgType, MessageBoxButtons msgButtons, string? defaultText = null, string[]? parameter = null, Func<DialogResult, string, Task>? callback = null)
        {
            // Clearing the callback first means a click arriving while the new state is being set
            // cannot reach the previous caller's callback.
            _messageCallBack = null;

            _messageBoxMessage = new ShowMessageBoxMessage()
            {
                Text = message,
                MessageType = msgType,
                Buttons = msgButtons
            };

            if (parameter != null)
            {
                _messageBoxMessage.Text = ReplacePlaceholders(message, parameter);
            }

            _inputText = defaultText ?? string.Empty;
            _messageCallBack = callback;

            IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Shows a message looked up by id on the server. If the lookup fails or returns blank
        /// text, the box shows the id number itself, for example "4711". Placeholders are filled
        /// only when lookup text was found.
        /// </summary>
        public async Task ShowMessageBoxAsync(int msgId, MessageType msgType, MessageBoxButtons msgButtons, string? defaultText = null, string[]? parameter = null, Func<DialogResult, string, Task>? callback = null)
        {
            _messageCallBack = null;

            _messageBoxMessage = new ShowMessageBoxMessage()
            {
                Text = msgId.ToString(),
                MessageType = msgType,
                Buttons = msgButtons
            };

            // Waits for the HTTP lookup before showing the window, so the box never shows with the
            // number and then changes to the text.
            var msgText = await GetMessageText(StateProvider.GetTokenId(), msgId, msgType);
            if (!string.IsNullOrWhiteSpace(msgText))
            {
                if (parameter != null && parameter.Length > 0)
                {
                    msgText = ReplacePlaceholders(msgText, parameter);
                }
                _messageBoxMessage.Text = msgText;
            }


            _inputText = defaultText ?? string.Empty;
            _messageCallBack = callback;

            IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Offers to run the update of the given objects as a background mass action and asks for
        /// its name (default: the count and the class of the first object). Yes reports Yes with
        /// the entered name; No reports Yes with an empty name, so the update runs in the
        /// foreground.
        /// </summary>
        public async Task SubmitAsync(List<BasicObject> objects, Func<DialogResult, string, Task> callback)
        {
            string message = "Möchten Sie eine Massenaktion im Hintergund für " + objects.Count.ToString() + " Objekte starten?";
            string defaultText = "Massenänderung " + objects.Count.ToString() + " Objekte";
            // The class display name is added only when a class manager exists, the list is not
            // empty and the class of the first object is found. Example: 3 objects of class
            // "Auftrag" give "Massenänderung 3 Objekte (Auftrag)".
            ClassManager? cm = StateProvider.GetClassManager();
            if (cm != null && objects.Count > 0)
            {
                Class? cls = await cm.GetClassAsync(objects[0].ClassId);
                if (cls != null)
                {
                    defaultText += " (" + cls.DisplayName + ")";
                }
            }

            await ShowMessageBoxAsync(message, MessageType.Info, MessageBoxButtons.YesNo, defaultText, null,
                (result, inputText) => callback(DialogResult.Yes, result == DialogResult.Yes ? inputText : string.Empty));
        }

        /// <summary>
        /// Builds a GET request to Datamodel/GetMessageText with the id, the numeric message type,
        /// the language id and the token in the query string. Any non-success status, null body or
        /// exception gives an empty string, which callers treat as not found.
        /// </summary>
        private async Task<string> GetMessageText(string token, int msgId, MessageType msgType, int langId = -1)
        {
            string result = string.Empty;

            // If the HttpClient has no BaseAddress, the null-conditional makes the prefix empty
            // and the URL is only a relative path.
            var url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "Datamodel/GetMessageText";
            url += "?msgId=" + msgId.ToString() + "&msgType=" + ((int)msgType).ToString() + "&langId=" + langId.ToString() + "&token=" + token;
            try
            {
                var responseMessage = await StateProvider.GetHttpClient().GetAsync(url);
                if (responseMessage.IsSuccessStatusCode)
                {
                    GetMessageTextResponse? response = await responseMessage.Content.ReadFromJsonAsync<GetMessageTextResponse>();
                    if (response != null)
                    {
                        result = response.MessageText;
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Delivers a click either to the local callback or to the server, never to both.
        /// </summary>
        private async Task SendResultToServer(DialogResult dlgResult)
        {
            // Local callback:
            if (_messageCallBack != null)
            {
                // The callback is copied and the field cleared before it is awaited, so it runs at
                // most once even if the callback opens another message box that sets a new
                // callback.
                var callback = _messageCallBack;
                _messageCallBack = null;
                await callback(dlgResult, _inputText);
                return;
            }

            // The server path needs a connected client and the WindowId from a JSON-driven
            // message. Without either, the result is silently dropped.
            var client = await SeltavanClient.GetSeltavanClient();
            if (client == null) { return; }

            if (string.IsNullOrWhiteSpace(_messageBoxMessage.WindowId))
            {
                return;
            }

            var header = new SeltavanClientHeader
            {
                Recipient = client.ClientId,
                Method = "MessageBoxResult"
            };

            // HideMessage is always false here, and the current text box content goes with every
            // result, including Cancel and No.
            var parameter = new MessageBoxResultMessage
            {
                Result = dlgResult,
                WindowId = _messageBoxMessage.WindowId,
                HideMessage = false,
                InputText = _inputText
            };

            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new Common.Objects.Seltavan.TypeConverter() }
            };
            var json = JsonSerializer.Serialize(parameter, jsonOptions);

            await SeltavanClient.CallMethodAsync(header, json);
        }

        /// <summary>
        /// Names ending in .ico, in any letter case, go through the regular image lookup. Any other
        /// name uses the special-image lookup. Both get a 64 pixel size.
        /// </summary>
        private string GetImageUrl(string name)
        {
            string result = string.Empty;
            int imgSize = 64;

            if (name.ToUpper().EndsWith(".ICO"))
            {
                result = NavBar.MenuLoader.GetImageUrl(ImageCacheService, StateProvider, imgSize, name);
            }
            else
            {
                result = NavBar.MenuLoader.GetSpecialImageUrl(ImageCacheService, StateProvider, imgSize, name);
            }
            return result;
        }

        /// <summary>
        /// Hides the window without sending a result or running the callback. The stored callback
        /// stays in place until the next show call clears it.
        /// </summary>
        public async Task CloseWindow()
        {
            if (IsVisible)
            {
                IsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Each handler hides the window before sending the result, so a callback that opens a new
        /// message box can set IsVisible back to true. The following StateHasChanged then renders
        /// that new state.
        /// </summary>
        async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await this.SendResultToServer(DialogResult.Accept);
            await InvokeAsync(StateHasChanged);
        }

        async Task OnCancelClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await this.SendResultToServer(DialogResult.Cancel);
            await InvokeAsync(StateHasChanged);
        }

        async Task OnYesClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await this.SendResultToServer(DialogResult.Yes);
            await InvokeAsync(StateHasChanged);
        }

        async Task OnNoClickHandler(MouseEventArgs e)
        {
            IsVisible = false;
            await this.SendResultToServer(DialogResult.No);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Passed to the MenuLoader image lookups in GetImageUrl.
        /// </summary>
        [Inject] private IImageCacheService ImageCacheService { get; set; }



        [Inject] private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; }

        [Inject] private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; }

        [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; }

        [Inject] private PririDex.Common.Logging.MemoryLogger Logger { get; set; }

        [Inject] private ThemeFactory ThemesFactory { get; set; }

        [Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

        [Inject] private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; }

        [Inject] private BasicObjectManager Bom { get; set; }

        /// <summary>
        /// Used by SendResultToServer to get the connected client and to call MessageBoxResult.
        /// </summary>
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }

        [Inject] private IJSRuntime Js { get; set; }

    }
}
