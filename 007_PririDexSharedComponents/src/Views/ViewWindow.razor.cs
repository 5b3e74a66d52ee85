/*
 * Code-behind for a window component whose visibility is kept in a private IsVisible flag.
 * ShowWindow sets the flag and re-renders at once. ViewName arrives as a component parameter from
 * the parent. Disposal is asynchronous but finishes immediately.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sentry;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Infrastructure;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Service;
using System;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Views
{
    public partial class ViewWindow : ComponentBase , IAsyncDisposable
    {
        #region Injections

        [Inject]
        private IImageCacheService ImageCacheService { get; set; }

        [Inject]
        private IHelperService HelperService { get; set; }

        [Inject]
        private ICameraService CameraService { get; set; }

        [Inject]
        private SplashScreenHandler Splash { get; set; }

        [Inject]
        private MemoryLogger Logger { get; set; }

        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; }

        [Inject]
        private ClipboardService ClipboardService { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; }

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        [Inject]
        private IJSRuntime Js { get; set; }

        #endregion

        /// <summary>
        /// Only ShowWindow sets this flag, and nothing in this code sets it back to false.
        /// </summary>
        private bool IsVisible { get; set; }

        [Parameter]
        public String? ViewName { get; set; }

        public void ShowWindow( string viewName )
        {
            IsVisible = true;
            // StateHasChanged is called directly rather than through InvokeAsync, so ShowWindow
            // has to run on the renderer's synchronization context.
            StateHasChanged();
        }

        /// <summary>
        /// Completes at once because nothing here holds resources to release.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        } 
    }
}
