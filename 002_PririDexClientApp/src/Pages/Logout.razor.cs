/*
 * Serves the anonymous /logout route: after the first render it shows a logout confirmation with a
 * single Ok button, and that button's callback sends the user to /login. The page does nothing
 * until the message box is available, and leaving the page depends on the callback passed to the
 * box.
 */
using PririDex.SharedComponents.Controls;
using PririDex.Common.Dialog;
using DialogResult = PririDex.Common.Dialog.DialogResult;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using PririDex.SharedComponents.Loading;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Identity;
using PririDex.SharedComponents.Services;

namespace PririDex.ClientApp.Pages
{
    [Route("/logout")]
    [AllowAnonymous]
    public partial class Logout
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private SplashScreenHandler SplashHandler { get; set; }

        [Inject]
        private IImageCacheService ImageCacheService { get; set; }

        [Inject]
        private MemoryLoggerConfiguration LoggerConfig { get; set; }

        [Inject]
        private MemoryLogger Logger { get; set; }

        [Inject]
        private IConfiguration Configuration { get; set; }

        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject]
        private OptionsWindowHandler OptionsWindow { get; set; }

        [Inject]
        private ISyncLocalStorageService LocalStorage { get; set; }

        [Inject]
        private LanguageResources LngResources { get; set; }

        [Inject]
        private UserAgentService UserAgentService { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; }

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        [Inject]
        private IAccountManagement StateProvider { get; set; }

        /// <summary>
        /// Starts as null! only to satisfy nullable checks, so the render handler still tests it
        /// for null before use.
        /// </summary>
        private SmDynamicMessageBox _dynamicMessageBox = null!;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Limiting this to the first render shows the message once, not again on every
            // re-render.
            if (firstRender && _dynamicMessageBox is not null)
            {
                _dynamicMessageBox.AllowButtons = true;
                // ReturnToLoginAsync is passed as the result callback, so navigation happens only
                // after the user answers the box.
                await _dynamicMessageBox.ShowMessageBoxAsync(
                    "Sie haben sich erfolgreich abgemeldet. Klicken Sie auf Ok, um zur Anmeldung zurückzukehren.",
                    MessageType.Information,
                    MessageBoxButtons.Ok,
                    null,
                    ReturnToLoginAsync
                );
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// The dialog result is ignored, so any answer leads back to the login page.
        /// </summary>
        private Task ReturnToLoginAsync(DialogResult result)
        {
            // forceLoad false stays inside the running app, and replace true overwrites the
            // /logout history entry, so going back in the browser does not reopen this page.
            NavigationManager.NavigateTo("/login", false, true);
            return Task.CompletedTask;
        }
    }
}
