/*
 * Code-behind for a modal window that lets the user pick a view. ShowWindow makes the modal
 * visible and then asks the embedded view selector to open. OnViewsRead re-renders once the views
 * have been read. Callback hides the modal and runs the chosen view by sending an "execview:"
 * command through the account-management service. The cancel and accept buttons only hide the
 * modal, and every method checks the possibly null fields before using them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sentry;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Infrastructure;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Service;
using System;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Views
{
    public partial class ViewSelectionWindow : SeltavanComponentBase
    {
        #region Injections

        [Inject]
        private IAccountManagement StateProvider { get; set; }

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
        /// The modal host, whose IsVisible flag shows or hides the window; it may be null, so each
        /// method checks it first.
        /// </summary>
        private SmModalWindow _baseWindow;

        /// <summary>
        /// CSS style that limits content height to the viewport height minus 250px.
        /// </summary>
        string _maxHeight = "max-height: calc(100vh - 250px)";
        string _maxHeight2 = "max-height: calc(100vh - 250px)";

        /// <summary>
        /// The embedded view selector; OpenView is called only when it is set and only after the
        /// modal has been made visible.
        /// </summary>
        private SmViewSelection? _viewSelection;

        #region Methods


        public async Task ShowWindow( )
        {
            if ( _baseWindow != null )
            {
                _baseWindow.IsVisible = true;
                // Re-render first so the modal is shown before the selector opens its view.
                await InvokeAsync( StateHasChanged );

                if ( _viewSelection != null )
                {
                    await _viewSelection.OpenView( );
                    await InvokeAsync( StateHasChanged );
                }
            }
        }

        /// <summary>
        /// Re-renders this component and then the modal so the views just read appear; viewCount
        /// itself is not read here.
        /// </summary>
        public async Task OnViewsRead( int viewCount )
        {
            if ( _baseWindow != null )
            {
                await InvokeAsync( StateHasChanged );
                await _baseWindow.InvokeStateChange( );
            }
        }

        public async Task Callback(View v)
        {

            if ( _baseWindow != null )
            {
                _baseWindow.IsVisible = false;
                await InvokeAsync( StateHasChanged );
            }

            // A null or empty view name closes the window without running any command.
            if ( !String.IsNullOrEmpty( v.ViewName ) )
            {
                ExecuteScriptArgs args = new ExecuteScriptArgs( );

                // For example, a view named Sales yields the command execview:Sales.
                args.Command = "execview:" + v.ViewName;

                await StateProvider.ExecuteCommandAsync( args );
            }
        }

        /// <summary>
        /// Cancelling only hides the modal; no command is sent.
        /// </summary>
        async Task OnCancelClickHandler( MouseEventArgs e )
        {
            if ( _baseWindow != null )
            {
                _baseWindow.IsVisible = false;
                await InvokeAsync( StateHasChanged );
            }
        }

        /// <summary>
        /// Accepting also only hides the modal; running a view happens in Callback.
        /// </summary>
        async Task OnAcceptClickHandler( MouseEventArgs e )
        {
            if ( _baseWindow != null )
            {
                _baseWindow.IsVisible = false;
                await InvokeAsync( StateHasChanged );
            }
        }

        #endregion

    }
}
