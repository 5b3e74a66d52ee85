using Bunit;
using Microsoft.Extensions.DependencyInjection;
using PririDex.ClientApp.Layout;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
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
        ctx.Services.AddClientServices(stateProvider, Fake.Of<ISyncLocalStorageService>());

        ctx.Render<GlobalHotkeys>();
        bool handled = await ctx.Services.GetRequiredService<HotKeys>()
            .OnKeyDown(new HotKeyDownEventArgs { Code = "ArrowUp", Key = "ArrowUp", TagName = "DIV" });

        Assert.True(handled);
        var call = Assert.Single(Fake.Of(stateProvider).Calls, c => c.Name == nameof(IAccountManagement.ExecuteCommandAsync));
        Assert.Equal("execcommand:std.TreeIndexUp", Assert.IsType<ExecuteScriptArgs>(call.Args[0]).Command);
    }
}
