/*
 * Hosts an UpdatePassword component and drives it from two server callbacks,
 * "ShowPasswordChangeWindow" and "ClosePasswordChangeWindow". A show request is kept in _message
 * while the window is open. SubmitAsync or CancelAsync takes the request, clears the field and
 * posts it back under a method name built from its CallBackId. An OK reply carries Base64-encoded
 * passwords, and a Cancel reply has its password fields nulled. Because _message is cleared before
 * replying, each request gets at most one reply. After a matching close from the server, the
 * window's later callbacks have nothing to send.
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
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PririDex.Common;

namespace PririDex.SharedComponents.ApiWindows;

public class SmPasswordChange : Core.SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Filled by the reference capture in BuildRenderTree; null before the first render.
    /// </summary>
    private Admin.UpdatePassword? _passwordWindow;
    /// <summary>
    /// The request awaiting an answer; null when none is open.
    /// </summary>
    private PasswordChangeWindowMessage? _message;
    private bool _callbacksRegistered;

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

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Admin.UpdatePassword>(0);
        __builder.AddComponentReferenceCapture(1, __value => _passwordWindow = (Admin.UpdatePassword)__value);
        __builder.CloseComponent();
    }

    protected override async Task OnInitializedSafeAsync()
    {
        await SeltavanClient.RegisterCallBackMethod("ShowPasswordChangeWindow", ShowPasswordChangeWindow);
        await SeltavanClient.RegisterCallBackMethod("ClosePasswordChangeWindow", ClosePasswordChangeWindow);
        _callbacksRegistered = true;
    }

    /// <summary>
    /// Both callbacks are removed together, and only when disposing after registration completed.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (!disposing || !_callbacksRegistered)
            return;

        await SeltavanClient.UnRegisterCallBackMethod("ShowPasswordChangeWindow");
        await SeltavanClient.UnRegisterCallBackMethod("ClosePasswordChangeWindow");
        _callbacksRegistered = false;
    }

    private async Task<string> ShowPasswordChangeWindow(string sender, string message)
    {
        PasswordChangeWindowMessage? request = Deserialize(message);
        // A request missing either id is ignored and gets no reply.
        if (request != null && !string.IsNullOrWhiteSpace(request.CallBackId) && !string.IsNullOrWhiteSpace(request.RequestId))
        {
            // Without a captured window, the request is answered with Cancel at once instead of
            // being stored.
            if (_passwordWindow == null)
            {
                request.DialogResult = DialogResult.Cancel;
                await SendAsync(request);
                return "KEY";
            }

            _message = request;
            // SubmitAsync and CancelAsync are handed to the window as its completion callbacks.
            // Both read _message, so it must be assigned before this call.
            await _passwordWindow.ShowWindowForBridge(
                request.NeedOldPassword,
                request.Caption,
                request.ErrorMessage,
                request.AllowCancel,
                SubmitAsync,
                CancelAsync);
        }

        return "KEY";
    }

    private async Task<string> ClosePasswordChangeWindow(string sender, string message)
    {
        PasswordChangeWindowMessage? request = Deserialize(message);
        // The window closes only when both CallBackId and RequestId match the pending request
        // under ordinal comparison; a close for any other request is ignored.
        if (request != null && _message != null &&
            string.Equals(request.CallBackId, _message.CallBackId, StringComparison.Ordinal) &&
            string.Equals(request.RequestId, _message.RequestId, StringComparison.Ordinal))
        {
            // Cleared before closing, so a submit or cancel raised by the window afterwards finds
            // no request and sends nothing.
            _message = null;
            if (_passwordWindow != null)
                await _passwordWindow.CloseWindowForBridge();
        }

        return "KEY";
    }

    private async Task SubmitAsync(string oldPassword, string newPassword)
    {
        // The field is taken and cleared before any await, so a second submit or cancel for the
        // same request sends nothing.
        PasswordChangeWindowMessage? request = _message;
        _message = null;

        if (request == null)
            return;

        request.DialogResult = DialogResult.OK;
        request.OldPassword = Encode(oldPassword);
        request.NewPassword = Encode(newPassword);
        // The repeat field gets the same encoded new password.
        request.NewPasswordRepeat = Encode(newPassword);
        await SendAsync(request);
    }

    private async Task CancelAsync()
    {
        PasswordChangeWindowMessage? request = _message;
        _message = null;

        if (request == null)
            return;

        request.DialogResult = DialogResult.Cancel;
        // Password fields are nulled so the Cancel reply carries no password values.
        request.OldPassword = null;
        request.NewPassword = null;
        request.NewPasswordRepeat = null;
        await SendAsync(request);
    }

    private async Task SendAsync(PasswordChangeWindowMessage request)
    {
        if (string.IsNullOrWhiteSpace(request.CallBackId))
            return;

        SeltavanClientInfo? clientInfo = await SeltavanClient.GetSeltavanClient();
        if (clientInfo == null)
            return;

        // Addressed to this client's own ClientId. For example, CallBackId "17" gives method
        // "PasswordChangeWindowResult17".
        SeltavanClientHeader header = new()
        {
            Recipient = clientInfo.ClientId,
            Method = $"PasswordChangeWindowResult{request.CallBackId}"
        };

        string requestJson = JsonSerializer.Serialize(request, CreateSerializerOptions());
        await SeltavanClient.CallMethodAsync(header, requestJson);
    }

    private static PasswordChangeWindowMessage? Deserialize(string message)
    {
        try
        {
            // Any exception, such as malformed JSON, becomes null, and both callers then skip the
            // request.
            return JsonSerializer.Deserialize<PasswordChangeWindowMessage>(message, CreateSerializerOptions());
        }
        catch
        {
            return null;
        }
    }

    private static string Encode(string password)
    {
        // Takes the UTF-8 bytes and then Base64; for example, "abc" becomes "YWJj".
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        // Creates a new instance on each call; the same TypeConverter is used for reading requests
        // and writing replies.
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };
    }
}
