using System.Reflection;
using Bunit;
using PririDex.ClientApp.Layout;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.ClientApp.Tests;

public class AutoLogoffTests
{
    // Unsigned session token for "anna", valid until 2100 ({"alg":"none"} . {"unique_name":"anna","exp":4102444800}).
    private const string AnnasToken = "eyJhbGciOiJub25lIiwidHlwIjoiSldUIn0.eyJ1bmlxdWVfbmFtZSI6ImFubmEiLCJleHAiOjQxMDI0NDQ4MDB9.";

    // Signed in through the login form, the main layout arms the automatic logoff at the next of the
    // shift times the server's settings hold.
    [Fact]
    public async Task Sign_in_arms_the_automatic_logoff_at_the_next_shift_time()
    {
        var settings = new DatabaseParameter();
        settings.AddSetting(new SettingsParameter { Application = "IXVONIXClient", Section = "Schichtbuch", Key = "Fruehschicht", Value = "6:00", IsUserParameter = false });
        settings.AddSetting(new SettingsParameter { Application = "IXVONIXClient", Section = "Schichtbuch", Key = "Spaetschicht", Value = "14:00", IsUserParameter = false });
        var server = new FakeServer();
        server.Reply = (route, _) => route switch
        {
            "AuthenticateJwt" => FakeServer.Json(new AuthenticationToken { Token = AnnasToken }),
            "GetAuthenticationJwt" => new HttpResponseMessage(System.Net.HttpStatusCode.OK),
            "Datamodel/DatabaseParameter" => FakeServer.Json(new DatabaseParameterResponse { DatabaseParameter = settings }),
            _ => null
        };
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var storage = new MemoryStorage();
        var provider = TestProvider.Create(server, storage);
        ctx.Services.AddAppServices(provider, storage);
        var cut = ctx.Render<App>();

        cut.Find("#sm-login-user").Change("anna");
        cut.Find("#sm-login-pw").Change("geheim");
        await cut.Find("form.sm-login-password").SubmitAsync();

        var coordinator = typeof(MainLayout).GetField("_autoLogoffCoordinator", BindingFlags.Instance | BindingFlags.NonPublic)!;
        cut.WaitForAssertion(() =>
        {
            var armed = (AutoLogoffCoordinator?)coordinator.GetValue(cut.FindComponent<MainLayout>().Instance);
            Assert.Equal(AutoLogoffState.Armed, armed?.State);
            Assert.Contains(armed!.NextDue!.Value.TimeOfDay, new[] { TimeSpan.FromHours(6), TimeSpan.FromHours(14) });
        }, TimeSpan.FromSeconds(10));
    }
}
