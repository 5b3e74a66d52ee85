/*
 * Shows a modal window where the user types or dictates text, and reports Ok or Cancel to a
 * caller, whose handler can then read the text as plain text. A caller opens it with ShowWindow
 * and passes a callback. Ok or Cancel hides the window, clears the stored callback and invokes it
 * once, and GetText then turns the editor's HTML into plain text. Speech results feed two buffers:
 * _finalizedSpeechText collects final transcripts, while _memoText is bound two-way to the editor
 * and shows the final text plus the current interim phrase. When dictation ends, the final text is
 * posted to the Ai/CleanupText endpoint, and a cleaned reply replaces both buffers if neither
 * changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

/// <summary>
/// Id and Class, used when rendering, are not declared here, so they come from
/// SeltavanComponentBase.
/// </summary>
public class SmMemoChatTextBox : SeltavanComponentBase
{
    /// <summary>
    /// Passed unchanged to the editor, so a null value reaches the editor as null.
    /// </summary>
    [Parameter]
    public int? TabIndex { get; set; }

    /// <summary>
    /// Used only by OnSpeechEnded, which takes the token, the HTTP client and the message box
    /// handler from it for the cleanup request.
    /// </summary>
    [Inject][AllowNull] private IAccountManagement StateProvider { get; set; }
    [Inject][AllowNull] private IImageCacheService ImageCacheService { get; set; }
    [Inject][AllowNull] private IHelperService HelperService { get; set; }
    [Inject][AllowNull] private ICameraService CameraService { get; set; }
    [Inject][AllowNull] private SplashScreenHandler Splash { get; set; }
    [Inject][AllowNull] private MemoryLogger Logger { get; set; }
    [Inject][AllowNull] private ThemeFactory ThemesFactory { get; set; }
    [Inject][AllowNull] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject][AllowNull] private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject][AllowNull] private Services.ClipboardService ClipboardService { get; set; }
    [Inject][AllowNull] private BasicObjectManager Bom { get; set; }
    [Inject][AllowNull] private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject][AllowNull] private IJSRuntime Js { get; set; }

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is null until the first render; until
    /// then ShowWindow, Ok and Cancel change no visibility.
    /// </summary>
    private SmModalWindow? _baseWindow;
    /// <summary>
    /// Captured inside the error boundary's child content and used only to abort recognition from
    /// the fallback button.
    /// </summary>
    private TelerikSpeechToTextButton? _sttButton;
    /// <summary>
    /// Recovered by ResetSpeechButton so that the boundary renders the speech button again instead
    /// of its error content.
    /// </summary>
    private ErrorBoundary? _sttErrorBoundary;
    /// <summary>
    /// Single-use callback: the Ok and Cancel handlers clear it before invoking it.
    /// </summary>
    private Func<DialogResult, Task>? _messageCallBack;

    /// <summary>
    /// HTML shown in the editor; during dictation it is rebuilt as the finalized text plus the
    /// latest interim transcript.
    /// </summary>
    private string _memoText = string.Empty;
    /// <summary>
    /// Only final transcripts are appended here; interim ones never reach this buffer.
    /// </summary>
    private string _finalizedSpeechText = string.Empty;

    /// <summary>
    /// Stays empty and is handed to the editor as its tool set; the stylesheet hides the editor
    /// toolbar in any case.
    /// </summary>
    private List<IEditorTool> Tools { get; set; } = new List<IEditorTool>();

    /// <summary>
    /// Resets both buffers so each opening starts empty. A callback stored by an earlier opening is
    /// replaced without ever being invoked.
    /// </summary>
    public async Task ShowWindow(Func<DialogResult, Task> callback)
    {
        _messageCallBack = callback;
        _memoText = string.Empty;
        _finalizedSpeechText = string.Empty;
        // The content and button bar fragments render only while IsVisible is true, so the
        // re-render here is what creates the editor and the buttons.
        if (_baseWindow != null)
        {
            _baseWindow.IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Neither Ok nor Cancel clears the buffers, so the text can still be read inside the callback
    /// and afterwards, until the next ShowWindow.
    /// </summary>
    public string GetText()
    {
        return MemoHtmlTextConverter.ToPlainText(_memoText);
    }

    /// <summary>
    /// Same flow as Ok_Clicked, but reports DialogResult.Cancel.
    /// </summary>
    private async Task Cancel_Clicked(MouseEventArgs obj)
    {
        if (_baseWindow != null)
        {
            _baseWindow.IsVisible = false;
            if (_messageCallBack != null)
            {
                // Taking the callback and nulling the field before awaiting means a second click
                // during the await finds null and cannot invoke the callback twice.
                var callback = _messageCallBack;
                _messageCallBack = null;
                await callback(DialogResult.Cancel);
            }
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task Ok_Clicked(MouseEventArgs obj)
    {
        if (_baseWindow != null)
        {
            _baseWindow.IsVisible = false;
            if (_messageCallBack != null)
            {
                // Same single-invocation pattern as in Cancel_Clicked; the callback runs before
                // the re-render.
                var callback = _messageCallBack;
                _messageCallBack = null;
                await callback(DialogResult.Ok);
            }
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Results without alternatives are ignored. Only the first alternative is used, and
    /// transcripts are joined with no separator. Example: final "Hallo " gives both buffers "Hallo
    /// "; then interim "wie" gives _memoText "Hallo wie"; then final "wie geht" makes both "Hallo
    /// wie geht". Text typed into the editor between results is overwritten, because _memoText is
    /// rebuilt from _finalizedSpeechText.
    /// </summary>
    private void OnSpeechResult(SpeechToTextButtonResultEventArgs obj)
    {
        if (obj.Alternatives.Any())
        {
            string transcript = obj.Alternatives.First().Transcript;
            if (obj.IsFinal)
            {
                _finalizedSpeechText += transcript;
                // Drops the interim tail, which the final transcript now replaces.
                _memoText = _finalizedSpeechText;
                return;
            }
            _memoText = _finalizedSpeechText + transcript;
        }
    }

    /// <summary>
    /// Handler of the fallback button that the error boundary shows after the speech button failed.
    /// </summary>
    private async Task ResetSpeechButton(MouseEventArgs args)
    {
        if (_sttButton != null)
        {
            try
            {
                // Any exception from aborting is swallowed, so Recover below still runs.
                await _sttButton.AbortAsync();
            }
            catch
            {
            }
        }
        _sttErrorBoundary?.Recover();
    }

    /// <summary>
    /// The error text is written only into an empty editor, so existing text is never replaced by
    /// an error.
    /// </summary>
    private void OnErrorSpeech(string obj)
    {
        if (string.IsNullOrEmpty(_memoText))
        {
            _memoText = "Error: " + obj;
        }
    }

    /// <summary>
    /// Runs when recognition stops. Resetting _memoText first discards any interim phrase that was
    /// never finalized.
    /// </summary>
    private async Task OnSpeechEnded(object obj)
    {
        _memoText = _finalizedSpeechText;
        // Empty or whitespace-only text sends no request.
        if (string.IsNullOrWhiteSpace(_memoText))
        {
            return;
        }

        var postData = new PostData<CleanupTextResponse>(StateProvider);
        var request = new CleanupTextRequest
        {
            Token = StateProvider.GetTokenId(),
            Text = _memoText
        };
        var options = StandardSerializerOptions.GetOptions();
        // Kept so the reply is applied only if the buffers still hold exactly the text that was
        // sent.
        var sentText = request.Text;
        var response = await postData.PostDataObject("Ai/CleanupText", StateProvider.GetHttpClient(), request, typeof(CleanupTextRequest), options);
        // A cleaned result replaces both buffers, so dictation that continues afterwards appends
        // to the cleaned text, not to the raw transcript. Text that changed while the call ran is kept.
        if (response != null && !string.IsNullOrEmpty(response.CleanedText))
        {
            if (_memoText == sentText && _finalizedSpeechText == sentText)
            {
                _memoText = response.CleanedText;
                _finalizedSpeechText = response.CleanedText;
            }
        }
        else
        {
            // Reached on a null reply or an empty CleanedText. A warning appears only if the last
            // response has an ErrorMessage and the handler is an SmMessageBox; otherwise nothing
            // is shown and the raw text stays.
            var lastResponse = postData.GetLastResponse();
            if (lastResponse != null && lastResponse.ErrorMessage != null)
            {
                if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                {
                    string message = "AI nicht verfügbar: " + lastResponse.ErrorMessage;
                    await messageBox.ShowMessageBoxAsync(message, MessageType.Warning, MessageBoxButtons.Ok, null, null, null);
                }
            }
        }
    }

    /// <summary>
    /// Renders a style block, then a span with the component Id around an SmModalWindow. The
    /// window's content and button bar fragments emit nothing while it is hidden.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<style>\r\n    .max-height-200 > textarea {\r\n    overflow-y: auto !important;\r\n    height: 100% !important;\r\n\r\n    display: flex; \r\n    flex-direction: column; \r\n    overflow: hidden;\r\n\r\n    }\r\n\r\n    /* The SmModalWindow renders in a Telerik portal outside .Sm-MemoChatTextBox, so the editor's own class must carry the hide rule too. */\r\n    .Sm-MemoChatTextBox .k-toolbar,\r\n    .myTelerikEditor .k-toolbar {\r\n    visibility: hidden;\r\n    display: none;\r\n    }\r\n\r\n    .myTelerikEditor div.k-editor-content div.k-content {\r\n        font-family: \"Tahoma\";\r\n        font-size: 11pt;\r\n    }\r\n\r\n</style>\r\n\r\n");
        __builder.OpenElement(1, "span");
        __builder.AddAttribute(2, "id", this.Id);
        __builder.AddAttribute(3, "class", "Sm-MemoChatTextBox");
        __builder.AddAttribute(4, "style");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalWindow>(5);
        __builder.AddComponentParameter(6, "WindowTitle", (object)"Text");
        __builder.AddComponentParameter(7, "WindowIcon", (object)"document_find.ico");
        __builder.AddComponentParameter(8, "AllowCloseWindow", (object)true);
        __builder.AddComponentParameter(9, "HeightWeb", (object)"");
        __builder.AddAttribute(10, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // Hiding the window makes this fragment emit nothing, so the editor leaves the render
            // tree and is built anew on the next opening.
            if (_baseWindow?.IsVisible == true)
            {
                __builder2.OpenElement(11, "div");
                // Mobile mode sets only a width, leaving the height to the window; the desktop
                // size is half the viewport minus room for the button bar.
                __builder2.AddAttribute(12, "style",
                    _baseWindow.MobileMode
                        ? "width: calc(100% - 40px); "
                        : "width: 50vw; height: calc(50vh - 80px);");
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikEditor>(13);
                __builder2.AddComponentParameter(14, "TabIndex", (object?)TabIndex);
                // Appending myTelerikEditor lets the style block reach the editor even though the
                // window renders outside the span.
                __builder2.AddComponentParameter(15, "Class", (object)(Class + " myTelerikEditor"));
                __builder2.AddComponentParameter(16, "Tools", (object)Tools);
                __builder2.AddComponentParameter(17, "Width", (object)"100%");
                __builder2.AddComponentParameter(18, "Height", (object)"100%");
                __builder2.AddComponentParameter(19, "EditMode", (object)Telerik.Blazor.EditorEditMode.Div);
                __builder2.AddComponentParameter(20, "Value", (object)_memoText);
                // Writes each editor edit back into _memoText, which keeps the two-way binding
                // with the speech handlers.
                __builder2.AddComponentParameter(21, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<global::System.String>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _memoText = __value, _memoText)));
                __builder2.AddComponentParameter(22, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => _memoText));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
        }
        ));
        __builder.AddAttribute(23, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            if (_baseWindow?.IsVisible == true)
            {
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "style", "display: flex;\r\n                width: 100%;\r\n                height: 40px;\r\n                align-items: center;\r\n                justify-content: space-between;");
                __builder2.OpenElement(26, "div");
                __builder2.AddAttribute(27, "style", "margin-right: 0px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(28);
                // In mobile mode every button drops its caption and shows only its icon at a
                // narrower width.
                __builder2.AddComponentParameter(29, "Caption", (object)(_baseWindow.MobileMode ? "" : "Ok"));
                __builder2.AddComponentParameter(30, "ImageFile", (object)"check.ico");
                __builder2.AddComponentParameter(31, "Width", (object)(_baseWindow.MobileMode ? 64 : 150));
                __builder2.AddComponentParameter(32, "Height", (object)(_baseWindow.MobileMode ? 38 : 32));
                __builder2.AddComponentParameter(33, "ButtonIconPosition", (object)(_baseWindow.MobileMode ? IconPosition.Right : IconPosition.Left));
                __builder2.AddComponentParameter(34, "ButtonTextPosition", (object)PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                __builder2.AddComponentParameter(35, "OnClick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Ok_Clicked));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(36, "\r\n                    ");
                __builder2.OpenElement(37, "div");
                __builder2.AddAttribute(38, "style", "margin-right: 0px;");
                // Wraps the speech button so that a failure inside it shows the microphone
                // fallback button instead of breaking the window.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Web.ErrorBoundary>(39);
                __builder2.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Telerik.Blazor.Components.TelerikSpeechToTextButton>(41);
                    __builder3.AddComponentParameter(42, "OnResult", (Microsoft.AspNetCore.Components.EventCallback<SpeechToTextButtonResultEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<SpeechToTextButtonResultEventArgs>(this, OnSpeechResult));
                    __builder3.AddComponentParameter(43, "OnError", (Microsoft.AspNetCore.Components.EventCallback<global::System.String>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, OnErrorSpeech));
                    __builder3.AddComponentParameter(44, "Title", (object)"Speech to Text");
                    __builder3.AddComponentParameter(45, "ThemeColor", (object)"tertiary");
                    __builder3.AddComponentParameter(46, "Size", (object)"md");
                    __builder3.AddComponentParameter(47, "Lang", (object)"de-DE");
                    // Continuous recognition with interim results keeps listening across pauses
                    // and sends partial transcripts to OnSpeechResult.
                    __builder3.AddComponentParameter(48, "Continuous", (object)true);
                    __builder3.AddComponentParameter(49, "InterimResults", (object)true);
                    // Ending recognition starts the cleanup request in OnSpeechEnded.
                    __builder3.AddComponentParameter(50, "OnEnd", (Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnSpeechEnded));
                    // A fixed key makes the renderer treat the button as the same instance across
                    // re-renders within the boundary.
                    __builder3.SetKey((object)"stt-button");
                    __builder3.AddComponentReferenceCapture(51, (__value) => {
                        _sttButton = (Telerik.Blazor.Components.TelerikSpeechToTextButton)__value;
                    }
                    );
                    __builder3.CloseComponent();
                }
                ));
                // Renders only inside the visible branch, so _baseWindow is non-null when
                // MobileMode is read here.
                __builder2.AddAttribute(52, "ErrorContent", (Microsoft.AspNetCore.Components.RenderFragment<System.Exception>)((context) => (__builder3) => {
                    __builder3.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(53);
                    __builder3.AddComponentParameter(54, "Caption", (object)(_baseWindow.MobileMode ? "" : "Mikro"));
                    __builder3.AddComponentParameter(55, "ImageFile", (object)"microphone.ico");
                    __builder3.AddComponentParameter(56, "Width", (object)(_baseWindow.MobileMode ? 64 : 80));
                    __builder3.AddComponentParameter(57, "Height", (object)(_baseWindow.MobileMode ? 38 : 32));
                    __builder3.AddComponentParameter(58, "ButtonIconPosition", (object)(_baseWindow.MobileMode ? IconPosition.Right : IconPosition.Left));
                    __builder3.AddComponentParameter(59, "ButtonTextPosition", (object)PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                    __builder3.AddComponentParameter(60, "OnClick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetSpeechButton));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.AddComponentReferenceCapture(61, (__value) => {
                    _sttErrorBoundary = (Microsoft.AspNetCore.Components.Web.ErrorBoundary)__value;
                }
                );
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(62, "\r\n                    ");
                __builder2.OpenElement(63, "div");
                __builder2.AddAttribute(64, "style", "margin-right: 0px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(65);
                __builder2.AddComponentParameter(66, "Caption", (object)(_baseWindow.MobileMode ? "" : "Abbrechen"));
                __builder2.AddComponentParameter(67, "ImageFile", (object)"forbidden.ico");
                __builder2.AddComponentParameter(68, "Width", (object)(_baseWindow.MobileMode ? 64 : 150));
                __builder2.AddComponentParameter(69, "Height", (object)(_baseWindow.MobileMode ? 38 : 32));
                __builder2.AddComponentParameter(70, "ButtonIconPosition", (object)(_baseWindow.MobileMode ? IconPosition.Right : IconPosition.Left));
                __builder2.AddComponentParameter(71, "ButtonTextPosition", (object)PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                __builder2.AddComponentParameter(72, "OnClick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel_Clicked));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }
        ));
        // Captured after the window component is created; this is what makes ShowWindow and the
        // button handlers take effect.
        __builder.AddComponentReferenceCapture(73, (__value) => {
            _baseWindow = (PririDex.SharedComponents.Controls.SmModalWindow)__value;
        }
        );
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
