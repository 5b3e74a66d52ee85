using Bunit;

namespace PririDex.ClientApp.Tests;

public class AppTests
{
    // Without a sign-in the app shows the login form in place of the start page; signed in (here a
    // session restored at start), the main layout with its menu drawer, loading the user's menus.
    [Theory]
    [InlineData(false, "form.sm-login-password")]
    [InlineData(true, "#main-drawer")]
    public async Task Sign_in_decides_between_login_form_and_main_layout(bool signedIn, string expected)
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var storage = new MemoryStorage();
        var server = new FakeServer();
        var provider = TestProvider.Create(server, storage);
        ctx.Services.AddAppServices(provider, storage);

        if (signedIn)
        {
            provider.SetTokenId(UnsignedJwt("{\"unique_name\":\"anna\",\"exp\":4102444800}"));
        }

        var cut = ctx.Render<App>();

        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(expected)));
        Assert.Equal(signedIn, cut.FindAll("form.sm-login-password").Count == 0);
        cut.WaitForAssertion(() => Assert.Equal(signedIn, server.Requests.Contains("Datamodel/GetAllMenus")));
    }

    private static string UnsignedJwt(string payload)
    {
        static string Part(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Part(payload) + ".";
    }
}
