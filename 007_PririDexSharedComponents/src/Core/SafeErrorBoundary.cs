/*
 * Renders its ChildContent until an exception is recorded, then shows ErrorContent with that
 * exception, or a fixed German alert block when no ErrorContent is given. Trigger stores the
 * exception, either when called directly or from one of the two Try overloads, which run an action
 * and catch what it throws. Recover clears the exception and renders the children again. Nothing
 * here catches exceptions thrown while the children render, so only code routed through Try or
 * Trigger reaches the error state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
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
using System;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Core
{
    public class SafeErrorBoundary : ComponentBase
    {
        /// <summary>
        /// Null means the normal state and a non-null value selects the error path in
        /// BuildRenderTree; only the latest exception is kept.
        /// </summary>
        private Exception _exception;
        [Inject] IImageCacheService ImageCacheService { get; set; }
        [Inject] IHelperService HelperService           { get; set; }
        [Inject] ICameraService CameraService           { get; set; }
        [Inject] SplashScreenHandler Splash             { get; set; }
        [Inject] MemoryLogger Logger                    { get; set; }
        [Inject] ThemeFactory ThemesFactory             { get; set; }
        [Inject] MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
        [Inject] OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject] ClipboardService ClipboardService { get; set; }
        [Inject] BasicObjectManager Bom { get; set; }
        [Inject] ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] IJSRuntime Js { get; set; }


        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each branch uses its own fixed sequence number (0, 1 or 2), so the renderer's diff
            // can tell the three possible outputs apart.
            if (_exception == null)
            {
                // Normaler Renderpfad
                builder.AddContent(0, ChildContent);
                return;
            }

            // Fehlerpfad
            if (ErrorContent != null)
            {
                // Custom Fehlermeldung vom Parent
                builder.AddContent(1, ErrorContent(_exception));
            }
            else
            {
                // Default Fehlermeldung
                builder.AddMarkupContent(2,
                    "<div class=\"alert alert-danger\">\r\n            Es ist ein Fehler aufgetreten.\r\n        </div>");
            }
        }

        /// <summary>
        /// Normaler Content, wird gerendert wenn kein Fehlerzustand besteht
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// Optionaler Content für Fehleranzeige.
        /// Erhält die Exception als Parameter.
        /// </summary>
        [Parameter]
        public RenderFragment<Exception> ErrorContent { get; set; }

        /// <summary>
        /// Fehlerzustand aktivieren (automatisch oder manuell)
        /// </summary>
        public void Trigger(Exception ex)
        {
            // Overwrites any earlier exception, and StateHasChanged queues a rerender that
            // switches to the error output.
            _exception = ex;
            StateHasChanged();
        }

        /// <summary>
        /// Fehlerzustand explizit zurücksetzen
        /// (Retry, Navigation, neuer Datensatz, etc.)
        /// </summary>
        public void Recover()
        {
            _exception = null;
            StateHasChanged();
        }
        /// <summary>
        /// Runs a synchronous action and passes any exception it throws to Trigger, so the caller
        /// never sees it.
        /// </summary>
        public void Try(Action action)
        {

            try
            {
                action();
            }
            catch (Exception ex)
            {
                Trigger(ex);
            }
        }

        /// <summary>
        /// Awaiting the task catches exceptions from both the synchronous start and the later
        /// continuation; a cancelled task also surfaces here as an exception and triggers the error
        /// state.
        /// </summary>
        public async Task Try(Func<Task> action)
        {

            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Trigger(ex);
            }
        }
    }
}
