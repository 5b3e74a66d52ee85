using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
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
using System;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls
{
    /// <summary>
    /// Counterpart of <see cref="ThemeChooser"/>: adopts the supplied account theme and keeps the
    /// browser's theme selection in sync with it.
    /// </summary>
    public class ThemeSync : ComponentBase
    {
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

        /// <summary>Account theme to adopt.</summary>
        [Parameter] public string? AccountTheme { get; set; }

        /// <summary>
        /// Last account theme pushed to the browser; null means nothing synced yet or the last
        /// attempt failed, so the next render retries.
        /// </summary>
        private string? _lastSynced;

        /// <summary>
        /// Runs after every render, not only the first, so an account theme supplied later is still
        /// picked up.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Configuration runs before the first getTheme call below, so the bridge knows the
                // swatches when it reports the current theme.
                await ConfigureThemeBridgeAsync();
            }

            // A theme arriving after this page already rendered must be adopted too, but only
            // CHANGES are applied - otherwise a manual selection would be snapped back on every render.
            var theme = AccountTheme;
            // Blank themes are ignored, leaving whatever the browser already shows.
            if (string.IsNullOrWhiteSpace(theme) || theme == _lastSynced)
            {
                return;
            }

            // Recorded before the JS calls so a rerender during the awaits does not start a second
            // sync for the same theme; the catch clears it on failure.
            _lastSynced = theme;
            try
            {
                // No browser value is passed, so resolution depends on the account theme alone.
                string resolvedTheme = ThemeNames.Resolve(theme, null);

                // Keep the auto flag in line with the account theme.
                await Js.InvokeVoidAsync(
                    "document.documentElement.toggleAttribute",
                    "data-sm-theme-auto",
                    theme == "auto");

                // Adopt only on REAL disagreement, so a matching theme is not written again.
                string? currentTheme = await Js.InvokeAsync<string?>("themeChooser.getTheme");
                if (!ThemeNames.IsBrowserInSync(resolvedTheme, currentTheme))
                {
                    await Js.InvokeVoidAsync("themeChooser.setTheme", resolvedTheme);
                }
            }
            catch (Exception e) when (e is JSException or OperationCanceledException or JSDisconnectedException)
            {
                // JS is absent during prerender and can disappear while navigating away. Do not
                // remember a failed sync; a later account theme change may succeed.
                _lastSynced = null;
            }
        }

        private async Task ConfigureThemeBridgeAsync()
        {
            try
            {
                // Hand the available swatches to the JS bridge before the first theme read.
                await Js.InvokeVoidAsync(
                    "themeChooser.configure",
                    ThemeNames.Swatches);
            }
            catch (Exception e) when (e is JSException or OperationCanceledException or JSDisconnectedException)
            {
            }
        }
    }
}
