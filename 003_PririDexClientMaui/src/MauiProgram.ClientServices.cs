/*
 * Reads the SeltavanConfiguration section into static ConfigurationHelper fields, then registers
 * the client's services: logging, UI component libraries, local database storage, cookie-based
 * authentication, named HTTP clients, splash and wait templates, Windows LLM setup services,
 * hotkeys and window handlers. The static fields are set as soon as the method runs, before any
 * service is resolved. Most other registrations are lazy and run on first resolution. Two
 * SocketsHttpHandler instances are built once and captured by closures: one for the API clients
 * and the Seltavan client, one for icons. All clients on the same handler therefore share its
 * connection pool.
 */
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PririDex.ClientApp.Identity;
using PririDex.ClientMaui.Components;
using PririDex.ClientMaui.Components.SplashOverlay;
using PririDex.ClientMaui.Services;
using PririDex.Common.Http;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Hotkeys;
using PririDex.Common.Services;
using PririDex.Common.Splash;
using PririDex.Infrastructure.LlmSetup;
using PririDex.Infrastructure.LocalStorage;
using PririDex.Infrastructure.Service;
using PririDex.Infrastructure.SignalRClient;
using PririDex.McpIntegration;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Services;
using Toolbelt.Blazor.Extensions.DependencyInjection;

namespace PririDex.ClientMaui
{
    public static partial class MauiProgram
    {
        /// <summary>
        /// The UI's settings and service registrations, once the configuration and the API address
        /// are final. <see cref="CreateMauiApp"/> calls it beside the BlazorWebView; a host without a
        /// MAUI platform calls it too and replaces only what needs one.
        /// </summary>
        public static void AddClientServices(IHostApplicationBuilder builder, string apiAddress, string databasePath)
        {
            // Only an explicit true skips the check; a missing or invalid value keeps it.
            ConfigurationHelper.SkipInstallerSignatureCheck = builder.Configuration.GetValue<bool?>("SeltavanConfiguration:SkipInstallerSignatureCheck") == true;
            // Missing values become empty strings rather than null, so code reading these
            // ConfigurationHelper fields does not need to check for null.
            ConfigurationHelper.BackgroundColor = builder.Configuration.GetValue<string>("SeltavanConfiguration:BackgroundColor") ?? "";
            ConfigurationHelper.ThemeColor = builder.Configuration.GetValue<string>("SeltavanConfiguration:ThemeColor") ?? "";
            ConfigurationHelper.DefaultAppName = builder.Configuration.GetValue<string>("SeltavanConfiguration:Name") ?? "";
            // AppName starts equal to DefaultAppName, but the two are separate fields and
            // DefaultAppName keeps the configured name.
            ConfigurationHelper.AppName = ConfigurationHelper.DefaultAppName;
            // The key is read exactly as spelled here; a configuration entry spelled any other way
            // leaves BasePath empty.
            ConfigurationHelper.BasePath = builder.Configuration.GetValue<string>("SeltavanConfiguration:BaseAdress") ?? "";

            // These factories run when the container first resolves each type, not while the
            // method runs.
            builder.Services.AddSingleton(c => MemoryLoggerConfigurationFactory.GetInstance());
            builder.Services.AddSingleton(c => MemoryLoggerConfigurationFactory.GetInstance().GetLoggerConfiguration("Logger"));
            builder.Services.AddSingleton(c => new MemoryLogger("Logger"));

            // MAUI-spezifische MemoryInfo
            builder.Services.AddSingleton<IMemoryInfo, MemoryInfo>();

            // Konnektivitätsstatus
            builder.Services.AddSingleton<IConnectionStatus, MauiConnectionStatus>();

            builder.Services.AddTelerikBlazor();
            // This is registered after AddTelerikBlazor, and with the default container the last
            // registration of a service type wins for single resolution, so this localizer
            // replaces any earlier one.
            builder.Services.AddSingleton<Telerik.Blazor.Services.ITelerikStringLocalizer, PririDex.SharedComponents.Services.TelerikResxLocalizer>();
            builder.Services.AddMudServices();

            builder.Services.AddSeltavanLocalStorage(
                options =>
                {
                    // Storage goes to a local database file at the path the caller passes in, not
                    // to the app data directory used by the splash service.
                    options.UseLocalDb = true;
                    options.DatabasePath = databasePath;
                }
            );

            // IHttpClientFactory resolves delegating handlers from its own scope, so the instances
            // in the client chains below are not the ones a component gets from its own scope.
            builder.Services.AddScoped<CookieHandler>();
            builder.Services.AddScoped<IdentificationHandler>();
            builder.Services.AddAuthorizationCore();
            // IAccountManagement below is resolved through this registration, so both service
            // types return one instance per scope.
            builder.Services.AddScoped<AuthenticationStateProvider, CookieAuthenticationStateProvider>();
            // Resolves the same scoped instance as the authentication state provider, so the cast
            // requires CookieAuthenticationStateProvider to implement IAccountManagement.
            builder.Services.AddScoped<IAccountManagement>(sp => (IAccountManagement)sp.GetRequiredService<AuthenticationStateProvider>());

            builder.Services.AddScoped<ClipboardService>();
            builder.Services.AddScoped<GridExportOperationHolder>();
            builder.Services.AddScoped<GridSourceRegistry>();
            builder.Services.AddScoped<PririDex.SharedComponents.Viewer.PdfViewerJsInterop>();
            // The lambda captures builder.Configuration, so each ThemeFactory reads the
            // configuration as it stands when resolved.
            builder.Services.AddScoped<ThemeFactory>(tf => new ThemeFactory(builder.Configuration));

            builder.Services.AddScoped<PririDex.SharedComponents.Controls.HoverComponentJsInterop>();

            builder.Services.AddScoped<UserAgentService>();
            builder.Services.AddSingleton<ViewDialogBackNavigation>();
            builder.Services.AddSingleton<IViewDialogOrientationSource, ClientMaui.Components.MauiViewDialogOrientationSource>();

            // One handler instance is shared by the Auth and NonAuth clients and by the Seltavan
            // client, so they share one connection pool.
            var sharedApiHandler = new SocketsHttpHandler
            {
                SslOptions = { RemoteCertificateValidationCallback = ServerCertificatePolicy.GetCallback(builder.Configuration) },
                EnableMultipleHttp2Connections = true,
                ConnectTimeout = TimeSpan.FromSeconds(10),
            };
            // Registering the existing instance lets other services resolve the very handler that
            // the Auth, NonAuth and Seltavan clients send through.
            builder.Services.AddSingleton(sharedApiHandler);

            // Unlike the API handler, this one recycles pooled connections after ten minutes. It
            // is not registered in the container; only ImageCacheService and the Icons client
            // receive it.
            var sharedIconHandler = new SocketsHttpHandler
            {
                SslOptions = { RemoteCertificateValidationCallback = ServerCertificatePolicy.GetCallback(builder.Configuration) },
                EnableMultipleHttp2Connections = true,
                ConnectTimeout = TimeSpan.FromSeconds(10),
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            };

            // Each chain below adds this handler last, so it runs innermost, just before the
            // shared socket handler sends the request.
            builder.Services.AddScoped<HttpVersionHandler>();

            builder.Services.AddSingleton<IImageCacheService>(_ => new ImageCacheService(sharedIconHandler));
            // Both the splash and the wait template services are singletons. The splash service
            // therefore keeps one cache engine for the app's lifetime.
            builder.Services.AddSingleton<ISplashTemplateService, SplashTemplateService>();
            builder.Services.AddSingleton<IWaitTemplateService, WaitTemplateService>();
            builder.Services.AddSingleton<MauiSplashOverlayService>();
            // ISplashPresenter forwards to the concrete singleton, so both types resolve the same
            // overlay. Registering the interface with the type directly would create a second
            // instance.
            builder.Services.AddSingleton<ISplashPresenter>(provider => provider.GetRequiredService<MauiSplashOverlayService>());

            // Handlers run in the order added: cookies, then identification, then the version
            // handler. An infinite handler lifetime means the factory never expires and rebuilds
            // this chain, so the shared handler stays in use.
            builder.Services.AddHttpClient("Auth", opt =>
            {
                // HTTP/3 is requested first and lower versions are allowed, so a server without
                // HTTP/3 still works over HTTP/2 or 1.1.
                opt.BaseAddress = new Uri((apiAddress));
                opt.DefaultRequestVersion = System.Net.HttpVersion.Version30;
                opt.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            }).ConfigurePrimaryHttpMessageHandler(() => sharedApiHandler)
              .SetHandlerLifetime(Timeout.InfiniteTimeSpan)
              .AddHttpMessageHandler<CookieHandler>()
              .AddHttpMessageHandler<IdentificationHandler>()
              .AddHttpMessageHandler<HttpVersionHandler>();

            // Same as Auth except that CookieHandler is left out, so no cookie handling happens on
            // these requests.
            builder.Services.AddHttpClient("NonAuth", opt =>
            {
                opt.BaseAddress = new Uri((apiAddress));
                opt.DefaultRequestVersion = System.Net.HttpVersion.Version30;
                opt.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            }).ConfigurePrimaryHttpMessageHandler(() => sharedApiHandler)
              .SetHandlerLifetime(Timeout.InfiniteTimeSpan)
              .AddHttpMessageHandler<IdentificationHandler>()
              .AddHttpMessageHandler<HttpVersionHandler>();

            // The Icons client uses the icon handler and its ten-minute connection lifetime. It
            // skips cookies, like NonAuth.
            builder.Services.AddHttpClient("Icons", opt =>
            {
                opt.BaseAddress = new Uri((apiAddress));
                opt.DefaultRequestVersion = System.Net.HttpVersion.Version30;
                opt.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            }).ConfigurePrimaryHttpMessageHandler(() => sharedIconHandler)
              .SetHandlerLifetime(Timeout.InfiniteTimeSpan)
              .AddHttpMessageHandler<IdentificationHandler>()
              .AddHttpMessageHandler<HttpVersionHandler>();

            // Add device-specific services used by the PririDex.Client project
            if (!string.IsNullOrEmpty(apiAddress))
            {
                // Always true here, since apiAddress was given a default above when empty.
                builder.Services.AddScoped(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient("NonAuth"));
            }
            builder.Services.AddSingleton<ICameraService, MauiCameraService>();
            builder.Services.AddSingleton<IHelperService, MauiHelperService>();
            builder.Services.AddSingleton<IAiChatWindowService, MauiAiChatWindowService>();
            // The Windows chrome host is created right here, while services are being registered,
            // rather than on first use.
            builder.Services.AddSingleton<IWindowChromeHost>(new Platforms.Windows.WindowsChromeHost());

            builder.Services.AddSingleton<ILlmDesktopIntegrationSupport, WindowsLlmDesktopIntegrationSupport>();
            // The desktop environment takes its profile root from the UI test launch settings,
            // read when this singleton is first resolved.
            builder.Services.AddSingleton<ILlmDesktopEnvironment>(_ =>
                new WindowsLlmDesktopEnvironment(UiTestLaunchSettings.LlmProfileRoot));
            builder.Services.AddSingleton<ILlmMcpExecutableLocator, WindowsLlmMcpExecutableLocator>();
            builder.Services.AddSingleton<ILlmApplicationDiscovery, WindowsLlmApplicationDiscovery>();
            builder.Services.AddSingleton<ILlmAtomicFileService, WindowsLlmAtomicFileService>();
            builder.Services.AddSingleton<ILlmProcessRunner, WindowsLlmProcessRunner>();
            builder.Services.AddSingleton<ILlmClientInstallationIdProvider, WindowsLlmClientInstallationIdProvider>();
            builder.Services.AddSingleton<IClaudeDesktopInstallationLocator, WindowsClaudeDesktopInstallationLocator>();
            builder.Services.AddSingleton<IClaudeDesktopPolicyReader, WindowsClaudeDesktopPolicyReader>();
            // Two ILlmClientRegistrationAdapter registrations exist (Claude Desktop here, Codex
            // below). Resolving an enumerable of the interface yields both, while a single
            // resolution yields the last one registered.
            builder.Services.AddSingleton<ILlmClientRegistrationAdapter, ClaudeDesktopLlmRegistrationAdapter>();
            builder.Services.AddSingleton<ICodexHostInstallationLocator, WindowsCodexHostInstallationLocator>();
            builder.Services.AddSingleton<ICodexHomeResolver, WindowsCodexHomeResolver>();
            builder.Services.AddSingleton<ICodexManagedPolicyReader, WindowsCodexManagedPolicyReader>();
            builder.Services.AddSingleton<ICodexConfigurationBackupService, WindowsCodexConfigurationBackupService>();
            builder.Services.AddSingleton<ILlmClientRegistrationAdapter, CodexHostLlmRegistrationAdapter>();
            builder.Services.AddSingleton<ILlmCredentialStore, WindowsLlmCredentialStore>();
            // The metadata directory is built from the desktop environment's local application
            // data folder, so it follows whatever profile root that environment was given.
            builder.Services.AddSingleton<ILlmCredentialMetadataStore>(provider =>
                new JsonLlmCredentialMetadataStore(System.IO.Path.Combine(
                    provider.GetRequiredService<ILlmDesktopEnvironment>()
                        .LocalApplicationDataDirectory,
                    "PririDex",
                    "LlmApi",
                    "credentials")));
            builder.Services.AddSingleton(TimeProvider.System);
            builder.Services.AddSingleton<ILlmClientVersionProvider, EntryAssemblyLlmClientVersionProvider>();
            builder.Services.AddSingleton<ILlmMcpReadinessProbe, StdioLlmMcpReadinessProbe>();
            // These are scoped, so the singletons above cannot take them as constructor
            // dependencies without capturing a single scope.
            builder.Services.AddScoped<ILlmSetupApiClient, LlmSetupApiClient>();
            builder.Services.AddScoped<ILlmSetupIdentityContext,
                AccountLlmSetupIdentityContext>();
            builder.Services.AddScoped<ILlmSetupCoordinator, LlmSetupCoordinator>();
            builder.Services.AddScoped<ILlmSetupReadinessService,
                LlmSetupReadinessService>();

            // Native Planungsfenster (zweites Desktop-Fenster) für den Client-Wechsel
            // The WinUI window service (MauiPlanningViewWindowService) is not built here; the callers' own fallback stands in.
            builder.Services.AddSingleton<IPlanningViewWindowService>(UnsupportedPlanningViewWindowService.Instance);
            builder.Services.AddHotKeys2();
            builder.Services.AddSingleton<HotkeyRegistry>();

            // The presenter is set through a property after construction. It resolves to the
            // shared MauiSplashOverlayService singleton via ISplashPresenter.
            builder.Services.AddSingleton<SplashScreenHandler>(provider =>
            {
                var handler = new SplashScreenHandler();
                handler.Presenter = provider.GetRequiredService<ISplashPresenter>();
                return handler;
            });

            builder.Services.AddSingleton<OptionsWindowHandler>(ssh => { return new OptionsWindowHandler(); });
            builder.Services.AddSingleton<MandantSelectionWindowsHandler>(ssh => { return new MandantSelectionWindowsHandler(); });

            // Client erstellen (mit gemeinsamem Handler)
            // Gemeinsamer SocketsHttpHandler: besserer Connection-Reuse, kein Sockets-Exhaustion
            builder.Services.AddSingleton<ISeltavanClientClient, SeltavanClientClient>(sp => new SeltavanClientClient(builder.Configuration, sharedApiHandler));
            // GetService returns the SeltavanClientClient singleton registered just above, which
            // was built with the shared API handler. The null-forgiving operator relies on that
            // registration existing.
            builder.Services.AddSingleton<BasicObjectManager>(sp => new BasicObjectManager(sp.GetService(typeof(ISeltavanClientClient))!));

            // LanguageResources erstellen
            builder.Services.AddSingleton<LanguageResources>(sp => new LanguageResources(sp.GetService(typeof(IAccountManagement)) as IAccountManagement));

            // ILoggerService resolves to an EmptyLoggerService, separate from the MemoryLogger
            // registered near the top.
            builder.Services.AddSingleton<ILoggerService, EmptyLoggerService>(sp => { return new EmptyLoggerService(); });
        }
    }
}
