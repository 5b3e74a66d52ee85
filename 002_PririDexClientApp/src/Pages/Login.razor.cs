using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using PririDex.SharedComponents.Admin;
using PririDex.SharedComponents.Loading;

namespace PririDex.ClientApp.Pages;

/// <summary>
/// Sign-in form: user and password, a QR login code, and the password-reset window. The sign-in
/// itself is the account provider's; a successful one changes the authentication state, and the
/// page or the start page behind it renders signed in.
/// </summary>
[Route("/login")]
[AllowAnonymous]
public partial class Login
{
    [Inject]
    private IAccountManagement StateProvider { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ISyncLocalStorageService LocalStorage { get; set; } = default!;

    private PasswordResetWindow? _passwordResetWindow;
    private string _userName = string.Empty;
    private string _password = string.Empty;
    private string _qrCode = string.Empty;
    private bool _rememberLogin = true;
    private bool _isBusy;
    private string[] _errors = [];

    protected override async Task OnInitializedAsync()
    {
        // The provider keeps the last signed-in user under "lastUser"; it fills the form.
        _userName = await LocalStorage.GetItemAsync<string>("lastUser") ?? string.Empty;
    }

    private Task LoginAsync()
    {
        LoginTelemetry.Begin(LoginTelemetry.PathPassword);
        return RunLoginAsync(() => StateProvider.LoginAsync(_userName, _password, _rememberLogin));
    }

    private Task LoginWithQrCodeAsync()
    {
        LoginTelemetry.Begin(LoginTelemetry.PathQr);
        return RunLoginAsync(() => StateProvider.LoginWithQrCodeAsync(_qrCode.Trim()));
    }

    private async Task RunLoginAsync(Func<Task<FormResult>> login)
    {
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        _errors = [];
        try
        {
            FormResult result = await login();
            if (result.Succeeded)
            {
                _password = string.Empty;
                _qrCode = string.Empty;
                await OnLoggedInAsync();
            }
            else
            {
                _errors = result.ErrorList;
            }
        }
        finally
        {
            _isBusy = false;
        }
    }

    private void ShowPasswordReset() => _passwordResetWindow?.ShowWindow(_userName);

    /// <summary>
    /// Reached at /login, the page hands over to the start page with the same query (it may name a
    /// function and object to open); shown in place of a protected page, that page renders by itself.
    /// </summary>
    private Task OnLoggedInAsync()
    {
        string relative = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
        if (relative.StartsWith("login", StringComparison.OrdinalIgnoreCase))
        {
            NavigationManager.NavigateTo(new Uri(NavigationManager.Uri).Query, false, true);
        }

        return Task.CompletedTask;
    }
}
