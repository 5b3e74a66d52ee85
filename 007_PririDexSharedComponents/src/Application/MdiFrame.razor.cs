/*
 * Hooks the frame into the Seltavan client by registering two callbacks during initialization:
 * "MdiFrameOpenView" and "LlmOpenViewReady". The open-view callback deserializes a JSON
 * MdiFrameOpenViewRequest on a thread-pool task, parks it in _openViewRequest and requests a
 * render. After that render, OnAfterRenderAsync takes the parked request, clears the field and
 * passes it to the parent's OpenWindow callback. The readiness callback simply answers "READY".
 */
using System.Text.Json;
using Telerik.Blazor;
using Telerik.Blazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using PririDex.Common.Objects;
using PririDex.Common.Icons;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Service;

using PririDex.SharedComponents.Controls;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Loading;
using MudBlazor;

namespace PririDex.SharedComponents.Application
{
    public class MdiFrame : Microsoft.AspNetCore.Components.ComponentBase
    {
        [Inject] 
        private IImageCacheService ImageCacheService { get; set; } = null!;

        /// <summary>
        /// Injects a helper service for the application
        /// </summary>
        [Inject]
        private IHelperService HelperService { get; set; } = null!;

        /// <summary>
        /// Injected service takes photo async
        /// </summary>
        [Inject]
        private ICameraService CameraService { get; set; } = null!;

        [Inject]
        private SplashScreenHandler Splash { get; set; } = null!;

        [Inject]
        private MemoryLogger Logger { get; set; } = null!;

        /// <summary>
        /// Injected service handles new themes
        /// </summary>
        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = null!;

        /// <summary>
        /// Injected service handles mandant selection window
        /// </summary>
        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

        /// <summary>
        /// Injected service handles options window
        /// </summary>
        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

        /// <summary>
        /// Injected service handles clipboard access
        /// </summary>
        [Inject]
        private ClipboardService ClipboardService { get; set; } = null!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        /// <summary>
        /// Invoked by OnAfterRenderAsync with each parked request, and only if the parent supplied
        /// a handler.
        /// </summary>
        [Parameter]
        public EventCallback<MdiFrameOpenViewRequest> OpenWindow { get; set; }


        /// <summary>
        /// Holds at most one pending request; a second one arriving before the next render
        /// overwrites the first.
        /// </summary>
        private MdiFrameOpenViewRequest? _openViewRequest = null;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

            // The field is cleared before awaiting the parent, so a re-render during that handler
            // does not forward the same request twice.
            if (_openViewRequest != null)
            {
                var listviewRelationItem = _openViewRequest;
                _openViewRequest = null;

                if (OpenWindow.HasDelegate)
                {
                    await OpenWindow.InvokeAsync(listviewRelationItem);
                }
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        protected override async Task OnInitializedAsync()
        {
            // Registered during initialization, so the callbacks are in place from the component's
            // first initialization onward.
            await SeltavanClient.RegisterCallBackMethod("MdiFrameOpenView", MdiFrameOpenView);

            await SeltavanClient.RegisterCallBackMethod("LlmOpenViewReady", ConfirmLlmOpenViewReadiness);

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Answers "READY" regardless of sender or message.
        /// </summary>
        private static Task<string> ConfirmLlmOpenViewReadiness(string sender, string message)
        {
            return Task.FromResult("READY");
        }

        private async Task<string> MdiFrameOpenView(string sender, string message)
        {
            // Deserialization and the write to _openViewRequest happen on a thread-pool thread,
            // not through the component's dispatcher.
            var ret = await Task<string>.Run(() =>
            {
                var result = string.Empty;
                // WriteIndented only affects serialization and has no effect on this Deserialize
                // call.
                var op = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = {
                         new Common.Objects.Seltavan.TypeConverter()
                     }
                };

                
                // Returns null for the JSON literal null, and malformed JSON throws a
                // JsonException out of this callback.
                var listviewRelationItem = JsonSerializer.Deserialize<MdiFrameOpenViewRequest>(message, op);

                if (listviewRelationItem != null)
                {
                    // "msg" is the success marker returned to the caller, and an empty string
                    // means nothing was parked.
                    result = "msg";
                    _openViewRequest = listviewRelationItem;
                }

                return result;
            });

            // A render is requested only when a request was parked, and that render is what lets
            // OnAfterRenderAsync forward it. Example: message "null" yields "", so there is no
            // render and "" is returned.
            if (!string.IsNullOrWhiteSpace(ret))
            {
                await InvokeAsync(StateHasChanged);
            }

            return ret;
        }

       

      
    }
}
