/*
 * Shows a modal dialog with a QR code built from a login payload that the server issues, and lets
 * administrators choose which user the code is for. ShowWindow resets the fields, loads the list
 * of target users when the current user is an administrator, and then mints a first code. The
 * renew button and a change in the combo box both go through ReplaceRequestAndMintAsync. Only one
 * request is tracked at a time: each new one cancels and replaces the shared _requestCancellation
 * before it starts. Closing, the top-bar close button and disposal cancel the pending request and
 * clear the shown data. The markup is built by hand, and the window content and button bar render
 * nothing while the window is hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using QRCoder;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests.QrLogin;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.HelpFunctions;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using ClientQrLoginWindow = PririDex.SharedComponents.Controls.SmModalWindow;

namespace PririDex.SharedComponents.QrLogin;

/// <summary>
/// Modal dialog that renders the QR login code for the mobile app.
/// </summary>
public class QrLoginWindow : SeltavanComponentBase
{
    [Inject] private IAccountManagement StateProvider { get; set; } = default!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private IHelperService HelperService { get; set; } = default!;
    [Inject] private ICameraService CameraService { get; set; } = default!;
    [Inject] private SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private MemoryLogger Logger { get; set; } = default!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private BasicObjectManager Bom { get; set; } = default!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays null until the first render; a
    /// ShowWindow call before then returns without doing anything.
    /// </summary>
    private ClientQrLoginWindow? _baseWindow;
    private TelerikNotification? _notification;
    /// <summary>
    /// Source for the request that is currently running, or null. Each mint creates a new one, and
    /// CancelPendingRequestAsync takes it out of the field before cancelling and disposing it.
    /// </summary>
    private CancellationTokenSource? _requestCancellation;
    private IReadOnlyList<QrLoginTarget> _targets = Array.Empty<QrLoginTarget>();
    /// <summary>
    /// The combo box value. It is overwritten with the login the server answers with, so the box
    /// and the label under the code always show the same user after a successful mint.
    /// </summary>
    private string _selectedLogin = string.Empty;
    private string _targetLogin = string.Empty;
    private string _qrImageSource = string.Empty;
    private string _expiresLocalText = string.Empty;
    /// <summary>
    /// While true, the combo box and renew button are disabled. When no image exists yet, the
    /// loading text is shown instead.
    /// </summary>
    private bool _isBusy;
    private bool _canSelectUser;

    /// <summary>Opens the dialog, loading target users only for administrators.</summary>
    public async Task ShowWindow()
    {
        if (_baseWindow is null)
        {
            return;
        }

        // An older request that is still running sees its own token cancelled. It then leaves
        // through its cancellation catch instead of overwriting the fields of this new opening.
        await CancelPendingRequestAsync();
        _requestCancellation = new CancellationTokenSource();
        var cancellationToken = _requestCancellation.Token;

        // With no current user, both logins start as empty strings until the server's answer fills
        // them in.
        _selectedLogin = StateProvider.GetUser()?.Login ?? string.Empty;
        _targetLogin = _selectedLogin;
        _qrImageSource = string.Empty;
        _expiresLocalText = string.Empty;
        _canSelectUser = AdminUserPolicy.IsAdmin(StateProvider.GetUser());
        _targets = Array.Empty<QrLoginTarget>();
        _baseWindow.IsVisible = true;
        // Renders the now visible window with cleared image and expiry text before the network
        // calls start.
        await InvokeAsync(StateHasChanged);

        try
        {
            _isBusy = true;
            if (_canSelectUser)
            {
                await LoadTargetsAsync(cancellationToken);
            }

            // A null target leaves the choice of user to the server; the answer's TargetLogin then
            // fills the fields. For non-administrators this is the only request.
            await MintAsync(null, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (QrLoginRequestException exception)
        {
            ShowError(exception.UserMessage);
        }
        catch (HttpRequestException)
        {
            ShowError("Der Server ist nicht verfügbar.");
        }
        finally
        {
            _isBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task LoadTargetsAsync(CancellationToken cancellationToken)
    {
        // The shared HTTP client and token id of the current session authorise the request.
        var users = await HelpFunctions.HelpFunctions.GetQrLoginUsersAsync(StateProvider.GetHttpClient(), StateProvider.GetTokenId(), cancellationToken);

        // A label repeats the display name only when it adds something. For example, login "abc"
        // with display name "ABC" gives "abc", because the comparison ignores case. Display name
        // "Anna Berg" gives "abc – Anna Berg", and a blank name gives just "abc".
        _targets = users.Select(user => new QrLoginTarget(user.Login, string.IsNullOrWhiteSpace(user.DisplayName) || string.Equals(user.DisplayName, user.Login, StringComparison.OrdinalIgnoreCase)
            ? user.Login
            : $"{user.Login} – {user.DisplayName}")).ToArray();
    }

    private async Task MintAsync(string? targetLogin, CancellationToken cancellationToken)
    {
        var response = await HelpFunctions.HelpFunctions.CreateQrLoginAsync(StateProvider.GetHttpClient(), StateProvider.GetTokenId(), targetLogin, cancellationToken);

        using var generator = new QRCodeGenerator();
        // Error correction level M lets a scanner read the code even when part of it is damaged.
        using var qrCode = generator.CreateQrCode(response.Payload, QRCodeGenerator.ECCLevel.M);

        using var pngGenerator = new PngByteQRCode(qrCode);
        // GetGraphic(20) draws 20 pixels per module. The PNG is embedded as a base64 data URI, so
        // the img element needs no separate request.
        _qrImageSource = "data:image/png;base64," + Convert.ToBase64String(pngGenerator.GetGraphic(20));
        _targetLogin = response.TargetLogin;
        _selectedLogin = response.TargetLogin;
        // Converted to the local time zone of the running process and cut to hours and minutes.
        // For example, 13:05 UTC shows as "15:05" at UTC+2.
        _expiresLocalText = response.ExpiresUtc.ToLocalTime().ToString("HH:mm");
    }

    private async Task RenewAsync()
    {
        // For non-administrators _selectedLogin holds the login from the last answer, so a renewal
        // targets the same user.
        await ReplaceRequestAndMintAsync(_selectedLogin);
    }

    private async Task OnSelectedLoginChangedAsync(string login)
    {
        // Ignores empty values and the value already selected (compared ordinally), so re-raising
        // the current value does not mint a new code.
        if (string.IsNullOrWhiteSpace(login) || string.Equals(login, _selectedLogin, StringComparison.Ordinal))
        {
            return;
        }

        await ReplaceRequestAndMintAsync(login);
    }

    private async Task ReplaceRequestAndMintAsync(string targetLogin)
    {
        // Same cancel-then-replace order as in ShowWindow, so only the latest request can write
        // the fields.
        await CancelPendingRequestAsync();
        _requestCancellation = new CancellationTokenSource();
        var cancellationToken = _requestCancellation.Token;

        _isBusy = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            await MintAsync(targetLogin, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (QrLoginRequestException exception)
        {
            ShowError(exception.UserMessage);
        }
        catch (HttpRequestException)
        {
            ShowError("Der Server ist nicht verfügbar.");
        }
        finally
        {
            _isBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Clears the dialog state when its top-bar close button is clicked.</summary>
    private Task OnCloseRequestedAsync(MouseEventArgs eventArgs)
    {
        // Only clears data and cancels the request; unlike CloseAsync it neither sets IsVisible
        // nor triggers a render.
        return ClearAndCancelAsync();
    }

    private async Task CloseAsync()
    {
        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
        }

        await ClearAndCancelAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// _selectedLogin and _canSelectUser are left as they are; ShowWindow sets them again on the
    /// next opening.
    /// </summary>
    private async Task ClearAndCancelAsync()
    {
        await CancelPendingRequestAsync();
        _qrImageSource = string.Empty;
        _targetLogin = string.Empty;
        _expiresLocalText = string.Empty;
        _targets = Array.Empty<QrLoginTarget>();
    }

    private async Task CancelPendingRequestAsync()
    {
        // Takes the source and nulls the field in one atomic step, so two overlapping calls cannot
        // both cancel and dispose the same source.
        var cancellation = Interlocked.Exchange(ref _requestCancellation, null);
        if (cancellation is null)
        {
            return;
        }

        // Cancelling first lets the running request observe the cancellation; a method that
        // already copied the token still sees IsCancellationRequested after disposal.
        await cancellation.CancelAsync();
        cancellation.Dispose();
    }

    private void ShowError(string message)
    {
        // Before the first render _notification is null, and the message is dropped. The notice
        // closes itself after 5000 ms or can be closed by hand.
        _notification?.Show(new NotificationModel
        {
            Text = message,
            ThemeColor = "error",
            Icon = SvgIcon.InfoCircle,
            CloseAfter = 5000,
            Closable = true,
            ShowIcon = true
        });
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // State is cleared only on an explicit dispose; the base class is called in both cases.
        if (disposing)
        {
            await ClearAndCancelAsync();
        }

        await base.DisposeAsyncCore(disposing);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants, which Blazor's diffing relies on to match the
        // output of one render with the next.
        builder.OpenComponent<ClientQrLoginWindow>(0);
        builder.AddComponentParameter(1, "WindowTitle", "MIROVIOSoft App verbinden");
        builder.AddComponentParameter(2, "WindowIcon", "information.ico");
        builder.AddComponentParameter(3, "AllowCloseWindow", true);
        builder.AddComponentParameter(4, "CloseRequested", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseRequestedAsync));
        builder.AddComponentParameter(5, "Resizable", false);
        builder.AddComponentParameter(6, "Width", 460);
        // The fragments are methods, so each render of the window reads the current field values.
        builder.AddAttribute(7, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.AddAttribute(8, "ButtonBar", (RenderFragment)BuildButtonBar);
        builder.AddComponentReferenceCapture(9, component => _baseWindow = (ClientQrLoginWindow)component);
        builder.CloseComponent();

        builder.OpenComponent<TelerikNotification>(10);
        builder.AddComponentParameter(11, "HorizontalPosition", NotificationHorizontalPosition.Center);
        builder.AddComponentParameter(12, "VerticalPosition", NotificationVerticalPosition.Top);
        builder.AddComponentReferenceCapture(13, component => _notification = (TelerikNotification)component);
        builder.CloseComponent();
    }

    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        // A hidden window renders neither the combo box nor the image.
        if (_baseWindow is null || !_baseWindow.IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "qr-login-content");

        if (_canSelectUser)
        {
            builder.AddMarkupContent(2, "<label class=\"qr-login-label\" for=\"qr-login-user-dropdown\">Benutzer auswählen</label>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "data-uitest", "qr-login-user-dropdown");
            builder.OpenComponent<TelerikComboBox<QrLoginTarget, string>>(5);
            builder.AddComponentParameter(6, "Id", "qr-login-user-dropdown");
            // The cast gives the Data parameter the enumerable type the combo box expects instead
            // of the read-only list type.
            builder.AddComponentParameter(7, "Data", (IEnumerable<QrLoginTarget>)_targets);
            // Text and value fields are given as strings and must match the property names of
            // QrLoginTarget; renaming those properties breaks the binding without a compile error.
            builder.AddComponentParameter(8, "TextField", "Label");
            builder.AddComponentParameter(9, "ValueField", "Login");
            builder.AddComponentParameter(10, "Value", _selectedLogin);
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSelectedLoginChangedAsync));
            builder.AddComponentParameter(12, "Filterable", true);
            builder.AddComponentParameter(13, "FilterOperator", StringFilterOperator.Contains);
            builder.AddComponentParameter(14, "Enabled", !_isBusy);
            builder.AddComponentParameter(15, "Width", "100%");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The loading text appears only on the first mint. During a renewal the old image stays
        // visible while the request runs.
        if (_isBusy && string.IsNullOrEmpty(_qrImageSource))
        {
            builder.AddMarkupContent(16, "<div class=\"qr-login-loading\">QR-Code wird erzeugt …</div>");
        }
        else if (!string.IsNullOrEmpty(_qrImageSource))
        {
            builder.OpenElement(17, "img");
            builder.AddAttribute(18, "id", "qr-login-image");
            builder.AddAttribute(19, "data-uitest", "qr-login-image");
            builder.AddAttribute(20, "class", "qr-login-image");
            builder.AddAttribute(21, "src", _qrImageSource);
            builder.AddAttribute(22, "alt", "QR-Code für die MIROVIOSoft App");
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "id", "qr-login-target");
        builder.AddAttribute(25, "data-uitest", "qr-login-target");
        builder.AddAttribute(26, "class", "qr-login-detail");
        builder.AddMarkupContent(27, "Benutzer: ");
        builder.AddContent(28, _targetLogin);
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "id", "qr-login-expiry");
        builder.AddAttribute(31, "data-uitest", "qr-login-expiry");
        builder.AddAttribute(32, "class", "qr-login-detail");
        builder.AddMarkupContent(33, "Gültig bis ");
        builder.AddContent(34, _expiresLocalText);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildButtonBar(RenderTreeBuilder builder)
    {
        // Same visibility guard as the content, so the buttons disappear together with it.
        if (_baseWindow is null || !_baseWindow.IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "qr-login-buttons");

        builder.OpenComponent<TelerikButton>(2);
        builder.AddComponentParameter(3, "Id", "qr-login-renew");
        builder.AddComponentParameter(4, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(5, "ThemeColor", "primary");
        builder.AddComponentParameter(6, "Enabled", !_isBusy);
        // Disabled while busy, so a second renew cannot start while a request is running; the
        // replace logic would cancel the first one anyway.
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RenewAsync));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Neu erzeugen")));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(9);
        builder.AddComponentParameter(10, "Id", "qr-login-close");
        builder.AddComponentParameter(11, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Schließen")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Combo box item: Login is the value passed to the server, and Label is the text shown.
    /// </summary>
    private sealed record QrLoginTarget(string Login, string Label);
}
