/*
 * Hosts an embedded chat window as a standalone root component: the render tree wraps one
 * SmAiChatWindow in an ErrorBoundary and a TelerikRootComponent and captures a reference to it.
 * After the first render it initializes the JS side, hands the base URL and token from
 * AiChatWindowContext to the account provider, and then shows the chat. The window's close and
 * accept events go to IAiChatWindowService when one is registered.
 */
using System;
using System.Threading.Tasks;


using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

using Telerik.Blazor.Components;

using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.ClientApp.Layout;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;

namespace PririDex.ClientApp
{
    public class AiChatApp : ComponentBase
    {
        /// <summary>
        /// Set by the reference capture while the tree is rendered, so it is still null during
        /// BuildRenderTree and can only be relied on from OnAfterRenderAsync on.
        /// </summary>
        private SmAiChatWindow? _chat;

        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        [Inject]
        private IServiceProvider Services { get; set; } = default!;

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = default!;

        [Inject]
        private MemoryLoggerConfiguration LoggerConfig { get; set; } = default!;

        [Inject]
        private MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private IConfiguration Configuration { get; set; } = default!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = default!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

        [Inject]
        private OptionsWindowHandler OptionsWindow { get; set; } = default!;

        [Inject]
        private ISyncLocalStorageService LocalStorage { get; set; } = default!;

        [Inject]
        private LanguageResources LngResources { get; set; } = default!;

        [Inject]
        private UserAgentService UserAgentService { get; set; } = default!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = default!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = default!;

        [Inject]
        private IAccountManagement StateProvider { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers 0 to 8 are fixed literals so the renderer can diff the tree
            // across renders; keep them constant and unique when editing.
            builder.OpenComponent<ErrorBoundary>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rootBuilder =>
            {
                rootBuilder.OpenComponent<TelerikRootComponent>(2);
                rootBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(chatBuilder =>
                {
                    chatBuilder.OpenComponent<SmAiChatWindow>(4);
                    chatBuilder.AddComponentParameter(5, "Embedded", true);
                    chatBuilder.AddComponentParameter(6, "OnViewAccepted", EventCallback.Factory.Create(this, ActivateMainWindow));
                    chatBuilder.AddComponentParameter(7, "OnClosed", EventCallback.Factory.Create(this, OnChatClosed));
                    chatBuilder.AddComponentReferenceCapture(8, reference => _chat = (SmAiChatWindow)reference);
                    chatBuilder.CloseComponent();
                }));
                rootBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Setup runs once; on later renders the method returns here, so the JS init, the
            // client update and ShowChatAsync are not repeated.
            if (!firstRender)
            {
                return;
            }

            await JS.InvokeVoidAsync("aiChatWindow.initialize", "KI-Assistent", "#ai-chat");

            AiChatWindowContext.ReleaseSecondaryScopeLease();

            var base_url = AiChatWindowContext.ApiBaseUrl;
            var client_token = AiChatWindowContext.Token;

            // A null or empty base URL leaves the provider's HTTP client unchanged; a non-empty
            // one must be an absolute URI, or the Uri constructor throws and the remaining steps
            // are skipped.
            if (!string.IsNullOrEmpty(base_url))
            {
                await StateProvider.UpdateHttpClient(new Uri(base_url), false);
            }

            // The token is likewise applied only when present, and only after the client update
            // has completed.
            if (!string.IsNullOrEmpty(client_token))
            {
                StateProvider.SetTokenId(client_token);
            }

            // The chat is shown only once the client and token are in place; the null check covers
            // a reference capture that has not run.
            if (_chat is not null)
            {
                await _chat.ShowChatAsync();
            }

            // InvokeAsync queues the re-render on the component's dispatcher, so the state changed
            // by the awaited calls above gets rendered.
            await InvokeAsync(StateHasChanged);
        }

        private void OnChatClosed()
        {
            // GetService returns null when no IAiChatWindowService is registered, and the
            // null-conditional call then turns the close event into a no-op.
            Services.GetService<IAiChatWindowService>()?.CloseChatWindow();
        }

        private void ActivateMainWindow()
        {
            // The accept event follows the same pattern and is forwarded only when the service is
            // registered.
            Services.GetService<IAiChatWindowService>()?.ActivateMainWindow();
        }
    }
}
