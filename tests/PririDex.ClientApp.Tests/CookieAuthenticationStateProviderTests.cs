using System.Net;
using PririDex.ClientApp.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.ClientApp.Tests;

public class CookieAuthenticationStateProviderTests
{
    private const string ServerUnavailable = "Server nicht erreichbar. Bitte prüfen Sie die Verbindung und versuchen Sie es erneut.";

    // A sign-in the server accepts keeps its token for the session and, with "remember me", in storage.
    [Fact]
    public async Task Accepted_login_keeps_the_servers_token()
    {
        var server = new FakeServer();
        server.Reply = (route, _) => route == "AuthenticateJwt" ? FakeServer.Json(new AuthenticationToken { Token = "tok-1" }) : null;
        var storage = new MemoryStorage();
        var provider = TestProvider.Create(server, storage);

        var result = await provider.LoginAsync("anna", "geheim", true);

        Assert.True(result.Succeeded);
        Assert.Equal("tok-1", provider.GetTokenId());
        Assert.Equal("tok-1", await storage.GetItemAsync<string>("JwtToken"));
    }

    // A sign-in by a redeemed password reset code with "remember me" keeps the new token in storage,
    // where the next start looks for it, as a password sign-in does.
    [Fact]
    public async Task Password_reset_login_remembers_the_new_token()
    {
        string token = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(
            claims: [new System.Security.Claims.Claim(System.IdentityModel.Tokens.Jwt.JwtRegisteredClaimNames.UniqueName, "anna")]));
        var server = new FakeServer();
        server.Reply = (route, _) => route == "PasswordReset/Redeem" ? FakeServer.Json(new AuthenticationToken { Token = token }) : null;
        var storage = new MemoryStorage();
        await storage.SetItemAsync("JwtToken", "old-token");
        var provider = TestProvider.Create(server, storage);

        var result = await provider.LoginWithPasswordResetAsync("anna@example.invalid", "123456", true);

        Assert.True(result.Succeeded);
        Assert.Equal(token, provider.GetTokenId());
        Assert.Equal(token, await storage.GetItemAsync<string>("JwtToken"));
        Assert.Equal("anna", await storage.GetItemAsync<string>("lastUser"));
    }

    // A refused sign-in shows the server's text; an answer without token and a dead line are no sign-in either.
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "Benutzer oder Kennwort falsch", "Benutzer oder Kennwort falsch")]
    [InlineData(HttpStatusCode.OK, "{}", "Invalid token.")]
    [InlineData((HttpStatusCode)0, null, ServerUnavailable)]
    public async Task Refused_login_reports_why(HttpStatusCode status, string? body, string expectedError)
    {
        var server = new FakeServer();
        server.Reply = (route, _) => route != "AuthenticateJwt" ? null
            : status == 0 ? throw new HttpRequestException("no route to host")
            : FakeServer.Text(status, body!);
        var provider = TestProvider.Create(server, new MemoryStorage());

        var result = await provider.LoginAsync("anna", "falsch", false);

        Assert.False(result.Succeeded);
        Assert.Equal([expectedError], result.ErrorList);
        Assert.Equal(string.Empty, provider.GetTokenId());
    }

    // The remembered token is checked with the server first: a licence refusal ends the sign-in and
    // drops the token; a rejected token falls back to a fresh sign-in with the password.
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, "MSG:Lizenz abgelaufen", "MSG:Lizenz abgelaufen", false)]
    [InlineData(HttpStatusCode.Unauthorized, "Token abgelaufen", "Kennwort geändert", true)]
    public async Task Remembered_token_is_validated_before_use(HttpStatusCode status, string body, string expectedError, bool freshLogin)
    {
        var server = new FakeServer();
        server.Reply = (route, _) => route switch
        {
            "GetAuthenticationJwt" => FakeServer.Text(status, body),
            "AuthenticateJwt" => FakeServer.Text(HttpStatusCode.Unauthorized, "Kennwort geändert"),
            _ => null
        };
        var storage = new MemoryStorage();
        await storage.SetItemAsync("JwtToken", "old-token");
        await storage.SetItemAsync("lastUser", "anna");
        await storage.SetItemAsync("lastPassword", "geheim");
        var provider = TestProvider.Create(server, storage);

        var result = await provider.LoginAsync("anna", "geheim", true);

        Assert.False(result.Succeeded);
        Assert.Equal([expectedError], result.ErrorList);
        Assert.Equal(freshLogin, server.Requests.Contains("AuthenticateJwt"));
        Assert.Equal(string.Empty, provider.GetTokenId());
        if (!freshLogin)
        {
            Assert.False(await storage.ContainsKeyAsync("JwtToken"));
        }
    }

    // Reloading takes the server's effective options into the live options object, but the
    // device-local switches stay as the device set them and a reset request is not carried over.
    [Fact]
    public async Task Reloaded_options_merge_into_the_live_options()
    {
        var server = new FakeServer();
        var effective = new OptionModel { GridPaging = "250", DebugMode = false, ShowProfileCard = false, SetDefaults = true };
        server.Reply = (route, _) => route switch
        {
            "Datamodel/DatabaseParameter" => FakeServer.Json(new DatabaseParameterResponse { DatabaseParameter = new DatabaseParameter() }),
            "Datamodel/GetOptions" => FakeServer.Json(new SeltavanApiResponse<OptionsResponse>
            {
                StatusCode = "200",
                Response = new OptionsResponse { Request = new OptionsRequest { Options = effective } }
            }),
            _ => null
        };
        var storage = new MemoryStorage();
        await storage.SetItemAsync("Options", new OptionModel { GridPaging = "100", DebugMode = true, ShowProfileCard = true });
        var provider = TestProvider.Create(server, storage);
        provider.SetTokenId("tok-1");
        await provider.GetAuthenticationStateAsync();
        var live = provider.GetOptions();

        Assert.True(await provider.ReloadEffectiveOptions());

        Assert.Same(live, provider.GetOptions());
        Assert.Equal("250", live!.GridPaging);
        Assert.True(live.DebugMode);
        Assert.True(live.ShowProfileCard);
        Assert.Null(live.SetDefaults);
    }

    // A view's last selection is kept for the session and saved on the server; removing it only
    // forgets it here (leaving a view whose restore never finished must not overwrite the saved one).
    [Fact]
    public async Task View_selection_is_kept_saved_and_forgotten()
    {
        var server = new FakeServer();
        string? saved = null;
        server.Reply = (route, body) => { if (route == "ViewSelection/Save") saved = body; return FakeServer.Json(new ViewSelectionResponse { Enabled = true }); };
        var provider = TestProvider.Create(server, new MemoryStorage());
        provider.SetTokenId("tok-1");
        var view = new PririDex.Common.DisplaySettings.ViewDialogViewIdentity { ViewName = "Kunden" };

        await provider.UpsertViewSelectionAsync(view.ToSelectionSnapshot((12, 7), (3, 40)));

        Assert.True(provider.TryGetViewSelection(new() { ViewName = "Kunden" }, out var kept));
        Assert.Equal("12,7|3,40", kept.ToStorageKey());
        Assert.Contains("tok-1", saved);
        Assert.False(provider.TryGetViewSelection(new() { ViewName = "Lieferanten" }, out _));

        await provider.RemoveViewSelectionAsync(view);

        Assert.False(provider.TryGetViewSelection(view, out _));
        Assert.Equal(["ViewSelection/Save"], server.Requests);
    }
}

public static class TestProvider
{
    /// <summary>The provider as the app builds it, its HTTP clients pointed at the fake server.</summary>
    public static CookieAuthenticationStateProvider Create(FakeServer server, ISyncLocalStorageService storage)
    {
        var factory = Fake.Of<IHttpClientFactory>((_, _) => new HttpClient(server, false) { BaseAddress = new Uri("http://localhost/") });
        var seltavanClient = Fake.Of<ISeltavanClientClient>();
        var online = Fake.Of<IConnectionStatus>((m, _) => m.Name == "get_IsOnline" ? true : null);
        return new CookieAuthenticationStateProvider(factory, storage, new TestNavigation(), seltavanClient,
            new SplashScreenHandler(), new MemoryLogger("test"), new BasicObjectManager(seltavanClient),
            Fake.Of<IImageCacheService>(), online, Fake.Of<IMemoryInfo>());
    }
}
