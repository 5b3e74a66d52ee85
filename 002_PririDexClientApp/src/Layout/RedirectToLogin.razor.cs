/*
 * Renders nothing and, as soon as it is initialized, sends the browser to the login page. The
 * login target is built from the current absolute URI: a path prefix from Navigator, then "login",
 * then a query string from Navigator. NavigateToLogin is the WebAssembly authentication extension
 * on NavigationManager.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Language;
using PririDex.SharedComponents.Services;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Identity;
using PririDex.SharedComponents.HelpFunctions;

namespace PririDex.ClientApp.Layout
{
    /// <summary>
    /// Placed where an unauthenticated user must be redirected; it has no markup of its own.
    /// </summary>
    public class RedirectToLogin: ComponentBase
    {
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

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

        /// <summary>
        /// The body is empty on purpose, because the component only navigates.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }

        protected override void OnInitialized()
        {
            // Turns the current URI into an absolute one before Navigator derives the parts from
            // it.
            var _current = Navigation.ToAbsoluteUri(Navigation.Uri);
            var _root = Navigator.GetPathUrl(_current);
            // The null is cast so the argument has the Dictionary<string, string> type.
            var _query = Navigator.GetNavigateUrl(_current, (Dictionary<string, string>)null);
            // The parts are joined as plain text. For example, a prefix "/app/" and a query "?x=1"
            // give "/app/login?x=1".
            Navigation.NavigateToLogin(_root + $"login" + _query);
        }
    }
}
