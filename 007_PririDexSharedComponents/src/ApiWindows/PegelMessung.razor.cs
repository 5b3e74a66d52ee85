/*
 * Shows a modal measurement-entry dialog when the connected client invokes the registered
 * "ShowPegelMessungWindow" callback, and sends the user's input back when the dialog is confirmed
 * or cancelled. The callback deserializes a JSON message into _messageCallBack. When offline, it
 * fills the earlier-readings list from local storage, then makes the window visible and
 * re-renders. The text boxes write straight into that message object. Ok_Clicked and
 * Cancel_Clicked pass a DialogResult to SendResultBack, which either appends the reading to local
 * storage (offline, no callback id) or serializes the message to the client's result method.
 * Either branch then clears the message and hides the window.
 */
using System.Text.Json;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.ApiWindows;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using TypeConverter = PririDex.Common.Objects.Seltavan.TypeConverter;

namespace PririDex.SharedComponents.ApiWindows;

public class PegelMessung : SeltavanComponentBase
{
    #region Injected Services
    [Inject]
    private IAccountManagement StateProvider { get; set; } = null!;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private IHelperService HelperService { get; set; } = null!;

    [Inject]
    private ICameraService CameraService { get; set; } = null!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;
    #endregion

    #region Fields
    /// <summary>
    /// Set by the component reference capture after the first render, so it stays null until then;
    /// every visibility change goes through it.
    /// </summary>
    SmModalWindow? _baseWindow;
    /// <summary>
    /// The message currently being edited; the text boxes bind to its properties. Null means no
    /// dialog is open, which makes the content area empty and the buttons inert.
    /// </summary>
    private PegelMessungWindowMessage? _messageCallBack;
    /// <summary>
    /// Set only after registration has completed, so disposal does not try to unregister a callback
    /// that was never added.
    /// </summary>
    private bool _callBackRegistered;
    /// <summary>
    /// Keeps the last non-blank Title received; a message without a title reuses the previous one.
    /// </summary>
    private string _windowTitle = string.Empty;
    #endregion

    #region Rendering
    /// <summary>
    /// Builds the dialog markup inside a modal window that has its own close control disabled, so
    /// only the Ok and Cancel buttons end it.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "Sm-PegelMessung");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalWindow>(3);
        __builder.AddComponentParameter(4, "WindowTitle", _windowTitle);
        __builder.AddComponentParameter(5, "WindowIcon", "drink_blue.ico");
        __builder.AddComponentParameter(6, "AllowCloseWindow", false);
        __builder.AddComponentParameter(7, "Width", 400);
        __builder.AddAttribute(8, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            var __inner1 = _baseWindow;
            if (__inner1 is not null)
            {
                // The input area is rendered only while the window is visible and a message is
                // loaded; clearing _messageCallBack removes it even before IsVisible is reset.
                if (__inner1.IsVisible && _messageCallBack != null)
                {
                    __builder2.OpenElement(9, "div");
                    // In mobile mode the content is 2px narrower than the window; the height
                    // always leaves 40px for the button bar.
                    var __width1 = _baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;";
                    var __style1 = __width1 + "   height: calc(100% - 40px);";
                    __builder2.AddAttribute(10, "style", __style1);
                    __builder2.OpenElement(11, "label");
                    __builder2.AddAttribute(12, "for", "PegelValue");
                    // Uses the message's Text as the label and falls back to a default caption
                    // when Text is null.
                    __builder2.AddContent(13, _messageCallBack.Text ?? "Pegelstand [m]");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(14, "\r\n                    ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikTextBox>(15);
                    __builder2.AddComponentParameter(16, "Id", "PegelValue");
                    __builder2.AddComponentParameter(17, "Value", _messageCallBack.PegelValue);
                    // Two-way binding: every edit in the Telerik text box is written directly into
                    // the message object, so the value sent back is whatever the box holds at
                    // click time.
                    __builder2.AddComponentParameter(18, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _messageCallBack.PegelValue = __value, _messageCallBack.PegelValue)));
                    __builder2.AddComponentParameter(19, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<string>>>(() => _messageCallBack.PegelValue));
                    __builder2.CloseComponent();
                    // The second input appears only when Text equals this exact string; any other
                    // label, including the fallback, shows just one value and the note.
                    if (_messageCallBack.Text == "Schlammspiegelstand [m]")
                    {
                        __builder2.OpenElement(20, "label");
                        __builder2.AddAttribute(21, "for", "SichtValue");
                        __builder2.AddContent(22, "Sichttiefenmessung");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(23, "\r\n                        ");
                        __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikTextBox>(24);
                        __builder2.AddComponentParameter(25, "Id", "SichtValue");
                        __builder2.AddComponentParameter(26, "Value", _messageCallBack.SichtValue);
                        __builder2.AddComponentParameter(27, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _messageCallBack.SichtValue = __value, _messageCallBack.SichtValue)));
                        __builder2.AddComponentParameter(28, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<string>>>(() => _messageCallBack.SichtValue));
                        __builder2.CloseComponent();
                    }
                    __builder2.OpenElement(29, "label");
                    __builder2.AddAttribute(30, "for", "NotizValue");
                    __builder2.AddContent(31, "Notiz");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(32, "\r\n                    ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikTextArea>(33);
                    __builder2.AddComponentParameter(34, "Id", "NotizValue");
                    __builder2.AddComponentParameter(35, "Value", _messageCallBack.MemoText);
                    __builder2.AddComponentParameter(36, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _messageCallBack.MemoText = __value, _messageCallBack.MemoText)));
                    __builder2.AddComponentParameter(37, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<string>>>(() => _messageCallBack.MemoText));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(38, "\r\n                    <br>\r\n                    ");
                    // Lists the earlier readings collected in ListBoxData; each entry shows its
                    // date followed by the value in bold.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikListBox<PegelMessung.ListBoxModel>>(39);
                    __builder2.AddComponentParameter(40, "Data", ListBoxData);
                    __builder2.AddComponentParameter(41, "Height", "auto");
                    __builder2.AddComponentParameter(42, "Width", "100%");
                    __builder2.AddComponentParameter(43, "ListBoxToolBarSettings", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<global::Telerik.Blazor.Components.ListBoxToolBar>(44);
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.AddComponentParameter(45, "ItemTemplate", (Microsoft.AspNetCore.Components.RenderFragment<PegelMessung.ListBoxModel>)((context) => (__builder3) => {
                        __builder3.AddContent(46, context.Date);
                        __builder3.AddContent(47, " \t ");
                        __builder3.OpenElement(48, "strong");
                        __builder3.AddContent(49, context.LastValue);
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(50, "\r\n                    <br>");
                    __builder2.CloseElement();
                }
            }
        }
        ));
        __builder.AddAttribute(51, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            var __inner1 = _baseWindow;
            // The buttons depend only on window visibility, not on a loaded message; the click
            // handlers check for the message themselves.
            if (__inner1 != null && __inner1.IsVisible)
            {
                __builder2.OpenElement(52, "div");
                __builder2.AddAttribute(53, "style", "display: flex;\r\n                width: 100%;\r\n                height: 40px;\r\n                align-items: center;\r\n                justify-content: space-between;");
                __builder2.OpenElement(54, "div");
                __builder2.AddAttribute(55, "style", "margin-right: 0px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(56);
                // Mobile mode shows icon-only buttons of 64x38 without a caption; otherwise the
                // buttons are 150x32 with the caption left of the icon.
                __builder2.AddComponentParameter(57, "Caption", _baseWindow.MobileMode ? "" : "Ok");
                __builder2.AddComponentParameter(58, "ImageFile", "check.ico");
                __builder2.AddComponentParameter(59, "Width", _baseWindow.MobileMode ? 64 : 150);
                __builder2.AddComponentParameter(60, "Height", _baseWindow.MobileMode ? 38 : 32);
                __builder2.AddComponentParameter(61, "ButtonIconPosition", _baseWindow.MobileMode ? IconPosition.IconOnly : IconPosition.IconLeft);
                __builder2.AddComponentParameter(62, "ButtonTextPosition", TextPosition.Center);
                __builder2.AddComponentParameter(63, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Ok_Clicked));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(64, "\r\n\r\n                    ");
                __builder2.OpenElement(65, "div");
                __builder2.AddAttribute(66, "style", "margin-right: 0px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(67);
                __builder2.AddComponentParameter(68, "Caption", _baseWindow.MobileMode ? "" : "Abbrechen");
                __builder2.AddComponentParameter(69, "ImageFile", "forbidden.ico");
                __builder2.AddComponentParameter(70, "Width", _baseWindow.MobileMode ? 64 : 150);
                __builder2.AddComponentParameter(71, "Height", _baseWindow.MobileMode ? 38 : 32);
                __builder2.AddComponentParameter(72, "ButtonIconPosition", _baseWindow.MobileMode ? IconPosition.IconOnly : IconPosition.IconLeft);
                __builder2.AddComponentParameter(73, "ButtonTextPosition", TextPosition.Center);
                __builder2.AddComponentParameter(74, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel_Clicked));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }
        ));
        // Stores the modal window instance once it is rendered, which is what lets
        // ShowPegelMessungWindow make it visible.
        __builder.AddComponentReferenceCapture(75, (__value) => {
            _baseWindow = (PririDex.SharedComponents.Controls.SmModalWindow)__value;
        }
        );
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    #endregion

    #region Lifecycle Methods
    /// <summary>
    /// Registers the callback the client calls to open this dialog; the flag is set only if the
    /// await returns without throwing.
    /// </summary>
    protected override async Task OnInitializedSafeAsync()
    {
        await SeltavanClient.RegisterCallBackMethod("ShowPegelMessungWindow", ShowPegelMessungWindow);
        _callBackRegistered = true;
    }

    /// <summary>
    /// Unregisters the callback only during an explicit dispose and only if registration succeeded.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing && _callBackRegistered)
        {
            await SeltavanClient.UnRegisterCallBackMethod("ShowPegelMessungWindow");
        }
    }
    #endregion

    #region Business Logic

    /// <summary>
    /// Zeigt die PegelMessungMessage im SeltavanClient-Fenster je nach Übergabeparameter an.
    /// </summary>
    /// <param name="sender">Der Sender der CallBackMethode</param>
    /// <param name="showMessageBoxMessage">Die Nachricht mit allen Parametern als Json.</param>
    private async Task<string> ShowPegelMessungWindow(string sender, string showMessageBoxMessage)
    {
        // Clears the previous message first, so that if deserialization yields null nothing stale
        // stays bound to the inputs.
        _messageCallBack = null;
        // The caller always receives this fixed string, whether or not the window was shown.
        var result = "KEY";
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };
        _messageCallBack = JsonSerializer.Deserialize<PegelMessungWindowMessage>(showMessageBoxMessage, options);
        if (string.IsNullOrWhiteSpace(result)) return result;
        // If the window reference is not yet captured, the message is kept but the list is not
        // refilled and the window is not shown; the re-render below still runs.
        if (_messageCallBack != null && _baseWindow != null)
        {
            if (!string.IsNullOrWhiteSpace(_messageCallBack.Title))
            {
                _windowTitle = _messageCallBack.Title;
            }

            // Empties the list in place so readings from a previous dialog never carry over.
            ListBoxData.Clear();
            // Offline, earlier readings come from local storage. The "Messungen" entry holds the
            // list of object keys that have stored readings, and "Messungen" plus the key holds
            // that object's readings.
            if (StateProvider.IsOnline == false)
            {
                var storage = StateProvider.GetLocalStorage();
                var liste = await storage.GetItemAsync<List<string>>("Messungen") ?? [];
                if (!string.IsNullOrEmpty(_messageCallBack.ObjectKey) && liste.Contains(_messageCallBack.ObjectKey))
                {
                    var lastMeasurements = await storage.GetItemAsync<List<PegelMessungWindowMessage>>("Messungen" + _messageCallBack.ObjectKey) ?? [];
                    if (lastMeasurements.Count > 0)
                    {
                        // Replaces any PastValues that arrived in the message with the stored
                        // history.
                        _messageCallBack.PastValues = new List<List<string>>();
                        // For 15 stored readings this takes GetRange(3, 12), items 3 to 14; for 5
                        // readings it takes GetRange(0, 5), all of them.
                        foreach (var pegelMessungWindowMessage in lastMeasurements.GetRange(Math.Max(0, lastMeasurements.Count - 12), Math.Min(12, lastMeasurements.Count)))
                        {
                            // Each history row is a date and value pair; missing fields become
                            // empty strings so the row still has two entries.
                            List<string> list = new List<string>
                            {
                                pegelMessungWindowMessage.PegelDatum??string.Empty, pegelMessungWindowMessage.PegelValue??string.Empty
                            };
                            _messageCallBack.PastValues.Add(list);
                        }
                    }
                }
            }
            if (_messageCallBack.PastValues != null)
            {
                // No more than twelve earlier readings are listed. They appear in stored order;
                // with offline storage only the twelve newest readings are taken, oldest first.
                for (int i = 0; i < _messageCallBack.PastValues.Count && i < 12; i++)
                {
                    // Rows with fewer than two entries are skipped, because both a date and a
                    // value are needed for a list item.
                    if (_messageCallBack.PastValues[i].Count > 1)
                    {
                        var model = new ListBoxModel
                        {
                            Date = _messageCallBack.PastValues[i][0],
                            LastValue = _messageCallBack.PastValues[i][1]
                        };
                        ListBoxData.Add(model);
                    }
                }
            }

            if (_baseWindow != null)
            {
                _baseWindow.IsVisible = true;
            }
        }
        // Marshals the re-render onto the component's dispatcher, since the callback may arrive
        // outside the render context.
        await InvokeAsync(StateHasChanged);

        return result;
    }   

    /// <summary>
    /// Sends a result back to the client by serializing the provided message callback to JSON and invoking the appropriate method asynchronously.
    /// </summary>
    /// <remarks>
    /// When offline and no callback id is set, a confirmed measurement is stored in the local storage instead.
    /// If the client information cannot be retrieved, the method exits without action.
    /// Uses the <see cref="SeltavanClient"/> to send the result to the client asynchronously.
    /// </remarks>
    private async Task SendResultBack(DialogResult dlgResult)
    {
        // Guards against a second result for the same dialog, because the message is cleared once
        // a result is handled.
        if (_messageCallBack == null) return;

        // A message with no callback id but with an object key is a local measurement. Offline it
        // is handled entirely in local storage; online it continues below and then stops at the
        // callback-id check.
        if (string.IsNullOrWhiteSpace(_messageCallBack.CallBackId) && !string.IsNullOrEmpty(_messageCallBack.ObjectKey))
        {
            if (StateProvider.IsOnline == false)
            {
                // Only a confirmed dialog is stored; a cancelled one is simply closed.
                if (dlgResult == DialogResult.Yes)
                {
                    var storage = StateProvider.GetLocalStorage();
                    var liste = await storage.GetItemAsync<List<string>>("Messungen")??[];
                    // The object key is added to the index once; the index is written back either
                    // way.
                    if (!liste.Contains(_messageCallBack.ObjectKey))
                    {
                        liste.Add(_messageCallBack.ObjectKey);
                    }
                    await storage.SetItemAsync("Messungen", liste);
                    if (_messageCallBack.PastValues != null)
                    {
                        // History is removed before saving so that each stored reading holds only
                        // its own values, not the list it was shown with.
                        _messageCallBack.PastValues = null;
                    }
                    // Timestamps the reading in local time, for example "05.03.2024 14:07"; this
                    // is the date later shown in the history list.
                    _messageCallBack.PegelDatum = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    // Appends to that object's list under "Messungen" plus the object key, so an
                    // object key of "A7" is stored under "MessungenA7".
                    var lastMeasurements = await storage.GetItemAsync<List<PegelMessungWindowMessage>>("Messungen" + _messageCallBack.ObjectKey) ?? [];
                    lastMeasurements.Add(_messageCallBack);
                    await storage.SetItemAsync("Messungen" + _messageCallBack.ObjectKey, lastMeasurements);
                }
                // Offline handling ends here: the message is dropped and the window hidden without
                // contacting the client.
                _messageCallBack = null;
                if (_baseWindow != null)
                {
                    _baseWindow.IsVisible = false;
                }
                await InvokeAsync(StateHasChanged);
                return;
            }
        }

        // If no client is available, this returns with the message kept and the window still
        // visible.
        var client = await SeltavanClient.GetSeltavanClient();
        if (client == null) return;

        // Without a callback id there is no result method to call, so this also returns with the
        // dialog left open.
        if (string.IsNullOrWhiteSpace(_messageCallBack.CallBackId)) return;
        var clientInfo = new SeltavanClientHeader
        {
            Recipient = client.ClientId,
            Method = "PegelMessungWindowResult" + _messageCallBack.CallBackId,
        };
        // The outcome travels inside the serialized message together with the edited values.
        _messageCallBack.DialogResult = dlgResult;
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };
        var messageCallBack = JsonSerializer.Serialize(_messageCallBack, options);
        // The message is cleared before the awaited call, so clicks made while it is in flight
        // find no message and do nothing.
        _messageCallBack = null;
        await SeltavanClient.CallMethodAsync(clientInfo,messageCallBack);
        if (_baseWindow != null)
        {
            _baseWindow.IsVisible = false;
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Cancel reports DialogResult.No; when offline with no callback id, nothing is stored.
    /// </summary>
    private async Task Cancel_Clicked(MouseEventArgs obj)
    {
        if (_messageCallBack == null) return;

        await SendResultBack(DialogResult.No);
    }
    /// <summary>
    /// Ok reports DialogResult.Yes, which is the only result that saves a reading to local storage.
    /// </summary>
    private async Task Ok_Clicked(MouseEventArgs obj)
    {
        if (_messageCallBack == null) return;

        await SendResultBack(DialogResult.Yes);
    }


    #endregion

    #region ListBox Anzeige
    /// <summary>
    /// One row of the earlier-readings list, shown through the list box's item template.
    /// </summary>
    public class ListBoxModel
    {
        private string _datum = string.Empty;

        /// <summary>
        /// Joins date and value with a tab-padded separator, for example "01.02.2024 10:00 \t\t
        /// 3,5".
        /// </summary>
        public string Text 
        { 
            get 
            {
                    return Date+" \t\t "+LastValue;
                } 
        }
        /// <summary>
        /// Backed by _datum, which starts as an empty string, so a new row never has a null date.
        /// </summary>
        public string Date
        {
            get
            {
                return _datum;
            }
            set
            {
                _datum = value;
            }
        }
        public string LastValue { get; set; } = string.Empty;
    } 
    /// <summary>
    /// Shared between the render code and ShowPegelMessungWindow; it is changed in place and never
    /// replaced, so the list box keeps the same instance.
    /// </summary>
    private List<ListBoxModel> ListBoxData { get; set; } = new List<ListBoxModel>();
    #endregion
}
