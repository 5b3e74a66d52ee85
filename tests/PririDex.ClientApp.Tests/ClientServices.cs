using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PririDex.ClientApp.Identity;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Hotkeys;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Splash;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Toolbelt.Blazor.Extensions.DependencyInjection;

namespace PririDex.ClientApp.Tests;

public static class ClientServices
{
    /// <summary>The services for rendering App with the real account provider and the app's own
    /// authorization, not the test library's placeholder.</summary>
    public static void AddAppServices(this BunitServiceProvider services, CookieAuthenticationStateProvider provider, ISyncLocalStorageService storage)
    {
        services.AddClientServices(provider, storage);
        services.RemoveAll<IAuthorizationService>();
        services.RemoveAll<IAuthorizationPolicyProvider>();
        services.RemoveAll<AuthenticationStateProvider>();
        services.AddAuthorizationCore();
        services.AddSingleton<AuthenticationStateProvider>(provider);
    }

    /// <summary>The services the client's components inject, as the host registers them (device and
    /// server-side ones as fakes).</summary>
    public static void AddClientServices(this BunitServiceProvider services, IAccountManagement stateProvider, ISyncLocalStorageService storage)
    {
        var seltavanClient = Fake.Of<ISeltavanClientClient>();
        IConfiguration config = new ConfigurationBuilder().Build();
        services.AddHotKeys2();
        services.AddSingleton(new HotkeyRegistry());
        services.AddSingleton(stateProvider);
        services.AddSingleton(seltavanClient);
        services.AddSingleton(storage);
        services.AddSingleton(config);
        services.AddSingleton(new ThemeFactory(config));
        services.AddSingleton(new MemoryLoggerConfiguration("test"));
        services.AddSingleton(new MemoryLogger("test"));
        services.AddSingleton(new MandantSelectionWindowsHandler());
        services.AddSingleton(new OptionsWindowHandler());
        services.AddSingleton(new LanguageResources(stateProvider));
        services.AddSingleton(new UserAgentService());
        services.AddSingleton(new BasicObjectManager(seltavanClient));
        services.AddSingleton(new SplashScreenHandler());
        services.AddSingleton(Fake.Of<IImageCacheService>());
        services.AddSingleton(Fake.Of<IHelperService>());
        services.AddSingleton(Fake.Of<ICameraService>());
        services.AddSingleton(Fake.Of<ISplashTemplateService>());
        services.AddSingleton(Fake.Of<IWaitTemplateService>());
        services.AddSingleton<ClipboardService>();
        services.AddScoped<PririDex.SharedComponents.Grid.GridExportOperationHolder>();
        services.AddScoped<PririDex.SharedComponents.Grid.GridSourceRegistry>();
        services.AddSingleton(Fake.Of<IHttpClientFactory>((_, _) => new HttpClient { BaseAddress = new Uri("http://localhost/") }));
        MudBlazor.Services.ServiceCollectionExtensions.AddMudServices(services);
    }
}
