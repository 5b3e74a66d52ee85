/*
 * Serves the root route as a Blazor page that only authenticated users reach. It sets the browser
 * document title and then hosts the MainWindow component. The render tree is built by hand in
 * BuildRenderTree instead of from markup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;
using ISyncLocalStorageService = PririDex.Common.Infrastructure.ISyncLocalStorageService;

namespace PririDex.ClientApp.Pages
{
    /// <summary>
    /// With no policy or roles given, this attribute only requires an authenticated user before the
    /// page renders.
    /// </summary>
    [Authorize]
    [Route("/")]
    public class Home : ComponentBase
    {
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
        private PririDex.Common.Identity.IAccountManagement StateProvider { get; set; }

        /// <summary>
        /// Sequence numbers 0 to 4 are fixed literals that Blazor compares between renders to match
        /// frames, so they must stay constant and increasing rather than computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle takes its text as ChildContent, so the title string is wrapped in a
            // RenderFragment with its own nested builder.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "CalmeLor")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.OpenComponent<MainWindow>(4);
            builder.CloseComponent();
        }
    }
}
