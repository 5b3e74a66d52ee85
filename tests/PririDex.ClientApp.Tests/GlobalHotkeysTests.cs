using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PririDex.ClientApp.Layout;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Hotkeys;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Toolbelt.Blazor.Extensions.DependencyInjection;
using Toolbelt.Blazor.HotKeys2;

namespace PririDex.ClientApp.Tests;

public class GlobalHotkeysTests
{
    // A bound key pressed on the page runs its command through the account manager.
    [Fact]
    public async Task Pressed_shortcut_runs_its_command()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var stateProvider = Fake.Of<IAccountManagement>((m, _) =>
            m.Name == nameof(IAccountManagement.GetHttpClient) ? new HttpClient { BaseAddress = new Uri("http://localhost/") } : null);
        var seltavanClient = Fake.Of<ISeltavanClientClient>();
        IConfiguration config = new ConfigurationBuilder().Build();
        ctx.Services.AddHotKeys2();
        ctx.Services.AddSingleton(new HotkeyRegistry());
        ctx.Services.AddSingleton(stateProvider);
        ctx.Services.AddSingleton(seltavanClient);
        ctx.Services.AddSingleton(config);
        ctx.Services.AddSingleton(new ThemeFactory(config));
        ctx.Services.AddSingleton(new MemoryLoggerConfiguration("test"));
        ctx.Services.AddSingleton(new MemoryLogger("test"));
        ctx.Services.AddSingleton(new MandantSelectionWindowsHandler());
        ctx.Services.AddSingleton(new OptionsWindowHandler());
        ctx.Services.AddSingleton(new LanguageResources(stateProvider));
        ctx.Services.AddSingleton(new UserAgentService());
        ctx.Services.AddSingleton(new BasicObjectManager(seltavanClient));
        ctx.Services.AddSingleton(new SplashScreenHandler());
        ctx.Services.AddSingleton(Fake.Of<IImageCacheService>());
        ctx.Services.AddSingleton(Fake.Of<ISyncLocalStorageService>());
        ctx.Services.AddSingleton(Fake.Of<IHelperService>());
        ctx.Services.AddSingleton(Fake.Of<ICameraService>());
        ctx.Services.AddSingleton<ClipboardService>();

        ctx.Render<GlobalHotkeys>();
        bool handled = await ctx.Services.GetRequiredService<HotKeys>()
            .OnKeyDown(new HotKeyDownEventArgs { Code = "ArrowUp", Key = "ArrowUp", TagName = "DIV" });

        Assert.True(handled);
        var call = Assert.Single(Fake.Of(stateProvider).Calls, c => c.Name == nameof(IAccountManagement.ExecuteCommandAsync));
        Assert.Equal("execcommand:std.TreeIndexUp", Assert.IsType<ExecuteScriptArgs>(call.Args[0]).Command);
    }
}
