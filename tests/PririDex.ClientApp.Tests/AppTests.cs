using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PririDex.ClientApp.Tests;

public class AppTests
{
    // Without a stored or entered sign-in, the app shows the login form in place of the start page.
    [Fact]
    public async Task Anonymous_user_gets_the_login_form()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var storage = new MemoryStorage();
        var provider = TestProvider.Create(new FakeServer(), storage);
        ctx.Services.AddClientServices(provider, storage);
        // The app's own authorization, not the test library's placeholder.
        ctx.Services.RemoveAll<IAuthorizationService>();
        ctx.Services.RemoveAll<IAuthorizationPolicyProvider>();
        ctx.Services.RemoveAll<AuthenticationStateProvider>();
        ctx.Services.AddAuthorizationCore();
        ctx.Services.AddSingleton<AuthenticationStateProvider>(provider);

        var cut = ctx.Render<App>();

        cut.WaitForAssertion(() => Assert.NotNull(cut.Find("form.sm-login-password")));
    }
}
