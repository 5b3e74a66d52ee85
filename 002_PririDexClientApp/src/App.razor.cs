/*
 * Root component of the client app: it cascades the authentication state and routes URLs to the
 * page components of its own assembly. Matched routes render through AuthorizeRouteView inside
 * MainLayout. When authorization fails, a signed-out user gets the Login page in place of the
 * requested one, while a signed-in user gets an alert. Unknown addresses get a "Not found" title
 * and a message, also inside MainLayout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.ClientApp.Layout;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;

namespace PririDex.ClientApp
{
    public class App : ComponentBase
    {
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
            // CascadingAuthenticationState sits outermost so the router, AuthorizeRouteView and
            // every page below can receive the current authentication state.
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(authBuilder =>
            {
                authBuilder.OpenComponent<Router>(2);
                // The router finds routable components by their route attributes in the assembly
                // that contains App, for example Login at /login.
                authBuilder.AddComponentParameter(3, "AppAssembly", typeof(App).Assembly);
                authBuilder.AddAttribute(4, "Found", (RenderFragment<RouteData>)(routeData => routeBuilder =>
                {
                    routeBuilder.OpenComponent<AuthorizeRouteView>(5);
                    routeBuilder.AddComponentParameter(6, "RouteData", routeData);
                    // Pages that declare no layout of their own are rendered inside MainLayout.
                    routeBuilder.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                    // Runs when the route's authorization requirements are not met for the current
                    // user.
                    routeBuilder.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => deniedBuilder =>
                    {
                        // The != true test also treats a null Identity as signed out, so such a
                        // user gets Login rather than the alert; Login is rendered at the
                        // requested URL without any navigation.
                        if (context.User.Identity?.IsAuthenticated != true)
                        {
                            deniedBuilder.OpenComponent<Pages.Login>(9);
                            deniedBuilder.CloseComponent();
                            return;
                        }

                        // Reached only by an authenticated user who lacks the required
                        // authorization.
                        deniedBuilder.AddMarkupContent(10, "<p role=\"alert\">You are not authorized to access this resource.</p>");
                    }));
                    routeBuilder.CloseComponent();
                }));
                // Rendered when no component matches the URL; it sets the page title and wraps the
                // message in MainLayout itself, since no route view supplies a layout on this
                // path.
                authBuilder.AddAttribute(11, "NotFound", (RenderFragment)(notFoundBuilder =>
                {
                    notFoundBuilder.OpenComponent<PageTitle>(12);
                    notFoundBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(14, "Not found")));
                    notFoundBuilder.CloseComponent();

                    notFoundBuilder.OpenComponent<LayoutView>(16);
                    notFoundBuilder.AddComponentParameter(17, "Layout", typeof(MainLayout));
                    notFoundBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(layoutBuilder =>
                        layoutBuilder.AddMarkupContent(19, "<p role=\"alert\">Sorry, there's nothing at this address.</p>")));
                    notFoundBuilder.CloseComponent();
                }));
                authBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
