/*
 * A modal question window for choosing whether a report is output as one combined document or as
 * one document per test object. When the component initializes it registers two named callbacks
 * with the Seltavan client. The show callback deserializes a JSON request, stores it with its
 * callback id and preselected option, and makes the window visible. The close callback hides the
 * window only for a matching callback id. The Ok button writes the chosen option into the stored
 * request and sends it back to the client, addressed by the callback id, and closes the window
 * once the send succeeds. The fields _message, _activeCallBackId and _selectedOption carry the
 * pending request between these steps.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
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
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.ApiWindows;

/// <summary>
/// Blazor Code-Behind-Klasse für die Rückfrage, ob ein Report je Prüfobjekt oder kombiniert ausgegeben werden soll.
/// </summary>
public class SmReportOutputSelection : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// These values match the radio inputs' value attributes and the SelectedOption field sent in
    /// both directions; an incoming value other than the per-object one falls back to combined.
    /// </summary>
    private const string OptionCombined = "1";
    private const string OptionPerObject = "2";

    /// <summary>
    /// The group name is unique per instance so radios of two windows on one page never form one
    /// group; the "N" format yields 32 hex digits without hyphens.
    /// </summary>
    private readonly string _radioGroupName = $"sm-report-output-{Guid.NewGuid():N}";

    /// <summary>
    /// Supplies the image cache and account context used to build the icon URLs when a request is
    /// shown.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Holds one of the two option constants; ClearRequest resets it to combined.
    /// </summary>
    private string _selectedOption = OptionCombined;
    /// <summary>
    /// Set by the reference capture during rendering; stays null until then, so SetVisible and the
    /// render conditions treat the window as hidden.
    /// </summary>
    private SmModalWindow? _baseWindow;
    private string _documentIconUrl = string.Empty;
    private string _questionIconUrl = string.Empty;
    /// <summary>
    /// Lets disposal unregister only callbacks that initialization actually registered.
    /// </summary>
    private bool _callBackRegistered;
    /// <summary>
    /// Non-null while a request is pending; the content and the button bar render only while it is
    /// set.
    /// </summary>
    private ReportOutputSelectionMessage? _message;
    /// <summary>
    /// Identifies the request currently on screen and is compared ordinally to ignore close
    /// messages or late answers that belong to another request.
    /// </summary>
    private string? _activeCallBackId;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<style>\r\n    .sm-report-output-selection-content {\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 14px;\r\n        padding: 12px;\r\n    }\r\n\r\n    .sm-report-output-selection-header {\r\n        display: flex;\r\n        align-items: flex-start;\r\n        gap: 12px;\r\n    }\r\n\r\n    .sm-report-output-selection-icon {\r\n        width: 56px;\r\n        height: 56px;\r\n        flex: 0 0 auto;\r\n    }\r\n\r\n    .sm-report-output-selection-question {\r\n        white-space: pre-wrap;\r\n        max-height: 120px;\r\n        overflow-y: auto;\r\n        flex: 1 1 auto;\r\n    }\r\n\r\n    .sm-report-output-selection-options {\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 10px;\r\n    }\r\n\r\n    .sm-report-output-option {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 10px;\r\n        padding: 4px 2px;\r\n        cursor: default;\r\n        user-select: none;\r\n    }\r\n\r\n    .sm-report-output-option input[type=\"radio\"] {\r\n        cursor: default;\r\n    }\r\n\r\n    .sm-report-output-option-icon {\r\n        width: 24px;\r\n        height: 24px;\r\n        flex: 0 0 auto;\r\n    }\r\n</style>\r\n\r\n");
        __builder.OpenElement(1, "span");
        __builder.AddAttribute(2, "id", Id);
        __builder.AddAttribute(3, "class", "sm-report-output-selection-window");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalWindow>(4);
        __builder.AddComponentParameter(5, "WindowTitle", (object?)"Report erstellen");
        __builder.AddComponentParameter(6, "WindowIcon", (object?)"question_and_answer.ico");
        __builder.AddComponentParameter(7, "AllowCloseWindow", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
        __builder.AddComponentParameter(8, "Width", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(620));
        __builder.AddComponentParameter(9, "Resizable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
        __builder.AddAttribute(10, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
            // Both the request and a visible window are needed, so nothing stale renders after a
            // close and nothing renders before the window reference exists.
            if (_message != null && _baseWindow?.IsVisible == true)
            {
                __builder2.OpenElement(11, "div");
                __builder2.AddAttribute(12, "class", "sm-report-output-selection-content");
                __builder2.OpenElement(13, "div");
                __builder2.AddAttribute(14, "class", "sm-report-output-selection-header");
                __builder2.OpenElement(15, "img");
                __builder2.AddAttribute(16, "class", "sm-report-output-selection-icon");
                __builder2.AddAttribute(17, "src", _questionIconUrl);
                __builder2.AddAttribute(18, "alt");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(19, "\r\n                        ");
                __builder2.OpenElement(20, "div");
                __builder2.AddAttribute(21, "class", "sm-report-output-selection-question");
                __builder2.AddContent(22, _message.MessageText);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(23, "\r\n                    ");
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "class", "sm-report-output-selection-options");
                __builder2.AddAttribute(26, "role", "radiogroup");
                __builder2.AddAttribute(27, "aria-label", _message.MessageText);
                __builder2.OpenElement(28, "label");
                __builder2.AddAttribute(29, "class", "sm-report-output-option sm-report-output-per-object");
                __builder2.OpenElement(30, "input");
                __builder2.AddAttribute(31, "type", "radio");
                __builder2.AddAttribute(32, "name", _radioGroupName);
                __builder2.AddAttribute(33, "role", "radio");
                __builder2.AddAttribute(34, "value", "2");
                // The checked state comes one way from _selectedOption; the onchange handler below
                // writes the choice back into the field.
                __builder2.AddAttribute(35, "checked", _selectedOption == OptionPerObject);
                __builder2.AddAttribute(36, "aria-checked", _selectedOption == OptionPerObject);
                // Creating the callback with this as receiver makes the component re-render after
                // SelectOption runs.
                __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(37, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Action)(() => SelectOption(OptionPerObject))));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(38, "\r\n                            ");
                __builder2.OpenElement(39, "img");
                __builder2.AddAttribute(40, "class", "sm-report-output-option-icon");
                __builder2.AddAttribute(41, "src", _documentIconUrl);
                __builder2.AddAttribute(42, "alt");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(43, "\r\n                            ");
                __builder2.OpenElement(44, "span");
                __builder2.AddContent(45, _message.PerObjectText);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(46, "\r\n                        ");
                __builder2.OpenElement(47, "label");
                __builder2.AddAttribute(48, "class", "sm-report-output-option sm-report-output-combined");
                __builder2.OpenElement(49, "input");
                __builder2.AddAttribute(50, "type", "radio");
                __builder2.AddAttribute(51, "name", _radioGroupName);
                __builder2.AddAttribute(52, "role", "radio");
                __builder2.AddAttribute(53, "value", "1");
                __builder2.AddAttribute(54, "checked", _selectedOption == OptionCombined);
                __builder2.AddAttribute(55, "aria-checked", _selectedOption == OptionCombined);
                __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(56, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Action)(() => SelectOption(OptionCombined))));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(57, "\r\n                            ");
                __builder2.OpenElement(58, "img");
                __builder2.AddAttribute(59, "class", "sm-report-output-option-icon");
                __builder2.AddAttribute(60, "src", _documentIconUrl);
                __builder2.AddAttribute(61, "alt");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(62, "\r\n                            ");
                __builder2.OpenElement(63, "span");
                __builder2.AddContent(64, _message.CombinedText);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }
        ));
        __builder.AddAttribute(65, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
            // Same guard as the content, so Ok can only be pressed while a request is shown.
            if (_message != null && _baseWindow?.IsVisible == true)
            {
                __builder2.OpenElement(66, "div");
                __builder2.AddAttribute(67, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end; gap: 10px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(68);
                __builder2.AddComponentParameter(69, "Caption", (object?)"Ok");
                __builder2.AddComponentParameter(70, "ImageFile", (object?)"check.ico");
                __builder2.AddComponentParameter(71, "Width", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(110));
                __builder2.AddComponentParameter(72, "Height", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(32));
                __builder2.AddComponentParameter(73, "ButtonIconPosition", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.IconPosition>(PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                __builder2.AddComponentParameter(74, "ButtonTextPosition", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.TextPosition>(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(75, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnAcceptClickHandler)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
        }
        ));
        // Captures the modal instance that SetVisible and the render guards use.
        __builder.AddComponentReferenceCapture(76, (__value) => {
            _baseWindow = (PririDex.SharedComponents.Controls.SmModalWindow)__value;
        }
        );
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <inheritdoc/>
    protected override async Task OnInitializedSafeAsync()
    {
        // The flag is set only after both registrations have completed.
        await SeltavanClient.RegisterCallBackMethod("ShowReportOutputSelectionWindow", ShowReportOutputSelectionWindow);
        await SeltavanClient.RegisterCallBackMethod("CloseReportOutputSelectionWindow", CloseReportOutputSelectionWindow);
        _callBackRegistered = true;
    }

    /// <inheritdoc/>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // Unregisters only on a disposing call and only if registration happened, then clears the
        // flag so a second dispose does nothing.
        if (disposing && _callBackRegistered)
        {
            await SeltavanClient.UnRegisterCallBackMethod("ShowReportOutputSelectionWindow");
            await SeltavanClient.UnRegisterCallBackMethod("CloseReportOutputSelectionWindow");
            _callBackRegistered = false;
        }
    }

    /// <summary>
    /// Handles a show request pushed through the client; a message that deserializes to null leaves
    /// every field unchanged.
    /// </summary>
    private async Task<string> ShowReportOutputSelectionWindow(string sender, string message)
    {
        ReportOutputSelectionMessage? request = JsonSerializer.Deserialize<ReportOutputSelectionMessage>(message, CreateSerializerOptions());
        if (request != null)
        {
            _message = request;
            _activeCallBackId = request.CallBackId;
            // Example: an incoming "2" preselects per object; "1", null or any other value
            // preselects combined.
            _selectedOption = request.SelectedOption == OptionPerObject ? OptionPerObject : OptionCombined;
            // The option icon is requested at size 24 and the header icon at size 48.
            _documentIconUrl = MenuLoader.GetImageUrl(StateProvider.GetImageCacheService(), StateProvider, 24, "document.ico");
            _questionIconUrl = MenuLoader.GetImageUrl(StateProvider.GetImageCacheService(), StateProvider, 48, "question_and_answer.ico");
            // Visibility is set before re-rendering because both render guards read IsVisible.
            SetVisible(true);
            // The callback may arrive outside the renderer's context, so the re-render is
            // dispatched through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }

        // After normal completion the same constant is returned whether or not a request was
        // applied.
        return "KEY";
    }

    /// <summary>
    /// Deserialization errors are swallowed here, so a malformed close message simply has no
    /// effect.
    /// </summary>
    private async Task<string> CloseReportOutputSelectionWindow(string sender, string message)
    {
        ReportOutputSelectionMessage? request = null;
        try
        {
            request = JsonSerializer.Deserialize<ReportOutputSelectionMessage>(message, CreateSerializerOptions());
        }
        catch
        {
        }

        // Example: with active id "A", a close message for "B" or with an empty id is ignored and
        // the "A" window stays open.
        if (request != null && !string.IsNullOrEmpty(request.CallBackId) && string.Equals(request.CallBackId, _activeCallBackId, StringComparison.Ordinal))
        {
            SetVisible(false);
            _message = null;
            _activeCallBackId = null;
            await InvokeAsync(StateHasChanged);
        }

        return "KEY";
    }

    /// <summary>
    /// No explicit re-render is needed because the event callback triggers one.
    /// </summary>
    private void SelectOption(string option)
    {
        _selectedOption = option;
    }

    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        // The id is taken before the await so a new request that replaces _activeCallBackId during
        // the send is not closed by this click.
        string? answeredCallBackId = _activeCallBackId;
        bool isSent = await SendResultToServer(_selectedOption);
        // Example: Ok is pressed for "A", and "B" arrives while sending; the ids differ, so the
        // window stays open showing "B".
        if (isSent && string.Equals(_activeCallBackId, answeredCallBackId, StringComparison.Ordinal))
        {
            SetVisible(false);
            ClearRequest();
        }

        // Re-renders in every case, so after a failed send the window stays open with the
        // selection kept.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns true when there is nothing to answer (no request, blank id, no active id or an id
    /// mismatch) so the caller can close. Returns false when no client info is available, the
    /// active id changed during the await, or any exception occurs. Otherwise the result depends on
    /// the send call.
    /// </summary>
    private async Task<bool> SendResultToServer(string option)
    {
        if (_message == null || string.IsNullOrWhiteSpace(_message.CallBackId) ||
            _activeCallBackId == null || !string.Equals(_message.CallBackId, _activeCallBackId, StringComparison.Ordinal))
        {
            return true;
        }

        // Local copies keep the request and id fixed even if a show callback replaces the fields
        // while awaiting.
        ReportOutputSelectionMessage request = _message;
        string requestCallBackId = _activeCallBackId;
        try
        {
            SeltavanClientInfo? seltavanClient = await SeltavanClient.GetSeltavanClient();
            if (seltavanClient == null)
            {
                return false;
            }

            // Checked again after the await because a new request may have replaced the active one
            // in the meantime.
            if (!string.Equals(_activeCallBackId, requestCallBackId, StringComparison.Ordinal))
            {
                return false;
            }

            // The answer goes to the current client's id; example: callback id "42" gives method
            // "ReportOutputSelectionResult42".
            SeltavanClientHeader header = new()
            {
                Recipient = seltavanClient.ClientId,
                Method = "ReportOutputSelectionResult" + requestCallBackId
            };

            // This mutates the same object that _message references, so the chosen option is also
            // visible on the stored request.
            request.SelectedOption = option;
            string json = JsonSerializer.Serialize(request, CreateSerializerOptions());
            string sendResult = await SeltavanClient.CallMethodAsync(header, json);
            // Any non-null reply counts as a successful send.
            return sendResult != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the component to its idle state: no pending request and combined preselected.
    /// </summary>
    private void ClearRequest()
    {
        _message = null;
        _activeCallBackId = null;
        _selectedOption = OptionCombined;
    }

    /// <summary>
    /// Each call builds a new options instance with indented output and the Seltavan TypeConverter;
    /// serialization and deserialization use these same settings.
    /// </summary>
    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
        };
    }

    /// <summary>
    /// Setzt die Sichtbarkeit des Fensters
    /// </summary>
    /// <param name="isVisible">Wird das Komponentenfenster angezeigt ?</param>
    private void SetVisible(bool isVisible)
    {
        // The null-conditional assignment does nothing while the window reference has not been
        // captured.
        _baseWindow?.IsVisible = isVisible;
    }
}
