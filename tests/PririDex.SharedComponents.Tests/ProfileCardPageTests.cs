/*
 * The tests build a profile card model from one class, a page of positioned controls and one
 * object's values, render it with bUnit and check either the markup or what the model answers.
 * Each test makes its own context with loose JS interop, so JS calls made by the components get
 * default answers instead of failing the render. SignedInState and AddServices supply the session
 * and the injected services, and LinkListTabPagesTests calls both as well. The session fakes
 * answer by method name and return null for any method they do not list. The last test skips
 * rendering and drives the lookup-list helper through an HTTP handler whose first answer is an
 * error.
 */
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.SharedComponents.Application;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Tests;

// The profile card draws the controls of its page with the values of the object it shows.
public class ProfileCardPageTests
{
    /// <summary>
    /// Each control is found by a data-parent-id equal to its column name, and the element looked
    /// for under it (input, checkbox input, textarea) is the one the test expects for that
    /// control's Type; the Type 1 control has a caption and no column and is expected as the label.
    /// </summary>
    [Fact]
    public async Task Card_shows_the_objects_values()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var state = SignedInState();
        var client = ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null);
        AddServices(ctx, state, client);

        var cls = new Class { Id = 10, Name = "Auftrag", Columns = [new ClassColumn { Name = "NAME", Type = 1 }, new ClassColumn { Name = "DONE", Type = 14 }, new ClassColumn { Name = "NOTE" }] };
        var controls = new List<PcControl>
        {
            new() { Type = 1, Caption = "Name", Left = 5, Top = 5, Width = 80, Height = 20 },
            new() { Type = 2, ColumnName = "NAME", Left = 100, Top = 5, Width = 150, Height = 20 },
            new() { Type = 14, ColumnName = "DONE", Left = 100, Top = 30, Width = 150, Height = 20 },
            new() { Type = 10, ColumnName = "NOTE", Left = 100, Top = 60, Width = 150, Height = 60 },
        };
        var profileCard = new PririDex.Common.Objects.ProfileCard.ProfileCard { TabPages = [new PcTabPage { Description = "Allgemein", Controls = controls }] };
        // The trailing 10 and the ClassId parameter passed at render are both kept equal to cls.Id
        // in every test here, and the ClassManager holds only that class.
        var card = new ProfileCardModel(state, new ClassManager { AllClasses = [cls] }, profileCard, client, null!, 10);
        // Values are set before the first render, so the assertions read what the controls show on
        // their first draw; DONE = 1 is expected to come out as a checked checkbox.
        card.ObjDataModel.SetData(new Dictionary<string, object> { ["NAME"] = "Bohrer", ["DONE"] = 1, ["NOTE"] = "eilt" });

        var cut = ctx.Render<PririDex.SharedComponents.ProfileCard.ProfileCard>(ps => ps.Add(p => p.ProfileCardModel, card).Add(p => p.ClassId, 10));

        Assert.Contains("Allgemein", cut.Markup);
        Assert.Equal("Name", cut.Find("label.sm-label-text").TextContent);
        Assert.Equal("Bohrer", cut.Find("[data-parent-id=NAME] input").GetAttribute("value"));
        Assert.True(cut.Find("[data-parent-id=DONE] input[type=checkbox]").HasAttribute("checked"));
        Assert.Equal("eilt", cut.Find("[data-parent-id=NOTE] textarea").GetAttribute("value"));
    }

    [Fact]
    public async Task Font_setting_with_blanks_after_the_commas_keeps_its_flags()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var state = SignedInState();
        var client = ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null);
        AddServices(ctx, state, client);

        var cls = new Class { Id = 10, Name = "Auftrag", Columns = [new ClassColumn { Name = "NAME", Type = 1 }] };
        // The font setting has a blank after each comma; its fourth part carries the flags, and
        // the test expects them to still come out as normal weight and italic style in the markup.
        var controls = new List<PcControl> { new() { Type = 2, ColumnName = "NAME", Font = "Tahoma, 8.25, 0, FTFF", Left = 100, Top = 5, Width = 150, Height = 20 } };
        var profileCard = new PririDex.Common.Objects.ProfileCard.ProfileCard { TabPages = [new PcTabPage { Description = "Allgemein", Controls = controls }] };
        var card = new ProfileCardModel(state, new ClassManager { AllClasses = [cls] }, profileCard, client, null!, 10);
        card.ObjDataModel.SetData(new Dictionary<string, object> { ["NAME"] = "Bohrer" });

        var cut = ctx.Render<PririDex.SharedComponents.ProfileCard.ProfileCard>(ps => ps.Add(p => p.ProfileCardModel, card).Add(p => p.ClassId, 10));

        Assert.Contains("font-weight: normal", cut.Markup);
        Assert.Contains("font-style: italic", cut.Markup);
    }

    [Fact]
    public async Task Required_id_field_left_at_no_selection_counts_as_missing()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // This test builds its own session because the required right is tied to group 1 and needs
        // GetUser to return a user in that group; SignedInState answers null for GetUser.
        var user = new User { Groups = [new Group { Id = 1 }] };
        var http = new HttpClient { BaseAddress = new Uri("http://localhost/") };
        var state = ProfileCardFormulaTests.Fake<IAccountManagement>(m => m.Name switch
        {
            nameof(IAccountManagement.GetHttpClient) => http,
            nameof(IAccountManagement.GetTokenId) => "t",
            nameof(IAccountManagement.IsAuthenticated) => true,
            nameof(IAccountManagement.GetUser) => user,
            _ => null
        });
        var client = ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null);
        AddServices(ctx, state, client);

        var cls = new Class { Id = 10, Name = "Auftrag", Columns = [new ClassColumn { Name = "KUNDE_ID", Type = 2 }] };
        var required = new PcGroupRight { GroupId = 1, ControlRights = [new PcControlRight { Right = PcRightType.Required }] };
        var controls = new List<PcControl> { new() { Type = 2, ColumnName = "KUNDE_ID", GroupRights = [required], Left = 100, Top = 5, Width = 150, Height = 20 } };
        var profileCard = new PririDex.Common.Objects.ProfileCard.ProfileCard { TabPages = [new PcTabPage { Description = "Allgemein", Controls = controls }] };
        var card = new ProfileCardModel(state, new ClassManager { AllClasses = [cls] }, profileCard, client, null!, 10);
        // Per the test's name, -1 is the value of an id field left at no selection.
        card.ObjDataModel.SetData(new Dictionary<string, object> { ["KUNDE_ID"] = -1 });
        var cut = ctx.Render<PririDex.SharedComponents.ProfileCard.ProfileCard>(ps => ps.Add(p => p.ProfileCardModel, card).Add(p => p.ClassId, 10));

        // Both calls run on the renderer's dispatcher through InvokeAsync, and the check is made
        // with the model in update mode; the test expects true for the required field left at -1.
        Assert.True(await cut.InvokeAsync(() =>
        {
            card.ObjDataModel.SetUpdateMode(true);
            return card.ObjDataModel.CheckRequiredFields();
        }));
    }

    [Fact]
    public async Task Memo_chat_reports_the_typed_entry_as_its_chat_text()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var state = SignedInState();
        AddServices(ctx, state, ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null));
        var reported = new List<string>();

        // The memo chat is rendered on its own, without a card, in update mode with its button
        // shown; ChatTextChanged collects every text it reports.
        var cut = ctx.Render<PririDex.SharedComponents.ProfileCard.PcControls.SmMemoChat>(ps => ps
            .Add(p => p.Value, "Montag: Termin bestätigt")
            .Add(p => p.IsInUpdateMode, true)
            .Add(p => p.ShowButton, true)
            .Add(p => p.ChatTextChanged, text => reported.Add(text)));
        // The second textarea is the one typed into; Input raises its input event with the new
        // text, and only the last reported text is checked.
        cut.FindAll("textarea")[1].Input("Dienstag: verschoben");

        Assert.Equal("Dienstag: verschoben", reported.Last());
    }

    [Fact]
    public async Task Control_update_hands_its_control_to_the_handlers()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var state = SignedInState();
        var client = ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null);
        AddServices(ctx, state, client);

        var cls = new Class { Id = 10, Name = "Auftrag", Columns = [new ClassColumn { Name = "DONE", Type = 14 }] };
        var checkBox = new PcControl { Type = 14, ColumnName = "DONE", Left = 100, Top = 30, Width = 150, Height = 20 };
        var profileCard = new PririDex.Common.Objects.ProfileCard.ProfileCard { TabPages = [new PcTabPage { Description = "Allgemein", Controls = [checkBox] }] };
        var card = new ProfileCardModel(state, new ClassManager { AllClasses = [cls] }, profileCard, client, null!, 10);
        card.ObjDataModel.SetData(new Dictionary<string, object> { ["DONE"] = 1 });
        var cut = ctx.Render<PririDex.SharedComponents.ProfileCard.ProfileCard>(ps => ps.Add(p => p.ProfileCardModel, card).Add(p => p.ClassId, 10));
        var control = cut.FindComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmCheckBox>().Instance;
        var received = new List<PcControl?>();
        // The handler records each control the event hands over and returns a completed task so
        // the raise is not held up.
        control.UpdateUi += (_, e) => { received.Add(e); return Task.CompletedTask; };

        // Flipping UpdateRight either way counts as an update; it runs on the dispatcher because
        // it can trigger a re-render.
        await cut.InvokeAsync(() => control.ControlModel.UpdateRight = !control.ControlModel.UpdateRight);

        // WaitForAssertion retries until the handler has run; Assert.Single demands exactly one
        // call and Assert.Same demands the very PcControl the page was built with, not a copy.
        cut.WaitForAssertion(() => Assert.Same(checkBox, Assert.Single(received)));
    }

    [Fact]
    public async Task Link_changed_to_a_value_without_address_no_longer_shows_the_old_address()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var state = SignedInState();
        var client = ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null);
        AddServices(ctx, state, client);

        var cls = new Class { Id = 10, Name = "Auftrag", Columns = [new ClassColumn { Name = "LINK" }] };
        var controls = new List<PcControl> { new() { Type = 17, ColumnName = "LINK", Font = "Tahoma, 8.25, 0, FFFF", Left = 100, Top = 5, Width = 150, Height = 20 } };
        var profileCard = new PririDex.Common.Objects.ProfileCard.ProfileCard { TabPages = [new PcTabPage { Description = "Allgemein", Controls = controls }] };
        var card = new ProfileCardModel(state, new ClassManager { AllClasses = [cls] }, profileCard, client, null!, 10);
        // The stored value carries the address inside URL tags, and the first assertion shows the
        // input holds only that address.
        card.ObjDataModel.SetData(new Dictionary<string, object> { ["LINK"] = "<C></C><URL>http://alt.example</URL>" });
        var cut = ctx.Render<PririDex.SharedComponents.ProfileCard.ProfileCard>(ps => ps.Add(p => p.ProfileCardModel, card).Add(p => p.ClassId, 10));
        Assert.Equal("http://alt.example", cut.Find("[data-parent-id=LINK] input").GetAttribute("value"));

        // The new value keeps the C part but has no URL part; the change comes from the model, not
        // from a parameter, so cut.Render forces the redraw.
        await cut.InvokeAsync(() => card.ObjDataModel.SetData(new Dictionary<string, object> { ["LINK"] = "<C></C>" }));
        cut.Render();

        // A missing value attribute is read as empty, so either an empty or an absent value
        // passes.
        cut.WaitForAssertion(() => Assert.Equal("", cut.Find("[data-parent-id=LINK] input").GetAttribute("value") ?? ""));
    }

    [Fact]
    public async Task Lookup_list_that_failed_to_load_is_loaded_again()
    {
        var calls = 0;
        // The handler counts requests: the first gets 503 Service Unavailable, every later one 200
        // OK with an empty objects list.
        var http = new HttpClient(new Answer(() => ++calls == 1
            ? new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
            : new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{\"objects\":[]}") }))
        {
            BaseAddress = new Uri("http://localhost/")
        };
        var classes = new ClassManager { AllClasses = [new Class { Id = 4711, Name = "Farbe" }] };
        var state = ProfileCardFormulaTests.Fake<IAccountManagement>(m => m.Name switch
        {
            nameof(IAccountManagement.GetHttpClient) => http,
            nameof(IAccountManagement.GetTokenId) => "t",
            nameof(IAccountManagement.GetClassManager) => classes,
            _ => null
        });

        // The failed load yields null; the second call must reach the handler again, so calls == 2
        // shows the failed result was not kept for class 4711. The second call's result is not
        // checked.
        Assert.Null(await ProfileCardHelper.GetLookupListAsync(state, 4711));
        await ProfileCardHelper.GetLookupListAsync(state, 4711);

        Assert.Equal(2, calls);
    }

    /// <summary>
    /// Answers every request with a fresh reply() and ignores the request itself.
    /// </summary>
    private sealed class Answer(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(reply());
    }

    // The services the profile card's and the tree's components take (the client app registers the same).
    // A signed-in session whose server answers on localhost.
    internal static IAccountManagement SignedInState()
    {
        // One HttpClient is made per call and handed out on every GetHttpClient; GetUser and
        // GetClassManager answer null.
        var http = new HttpClient { BaseAddress = new Uri("http://localhost/") };
        return ProfileCardFormulaTests.Fake<IAccountManagement>(m => m.Name switch
        {
            nameof(IAccountManagement.GetHttpClient) => http,
            nameof(IAccountManagement.GetTokenId) => "t",
            nameof(IAccountManagement.IsAuthenticated) => true,
            _ => null
        });
    }

    /// <summary>
    /// Every test calls this before its first Render. The session and client passed in are
    /// registered as given, so the card model and the components share them; the other interfaces
    /// are fakes answering null to every call, and the configuration is empty and shared with
    /// ThemeFactory.
    /// </summary>
    internal static void AddServices(BunitContext ctx, IAccountManagement state, ISeltavanClientClient client)
    {
        IConfiguration config = new ConfigurationBuilder().Build();
        ctx.Services.AddSingleton(state);
        ctx.Services.AddSingleton(client);
        ctx.Services.AddSingleton(config);
        ctx.Services.AddSingleton(new ThemeFactory(config));
        ctx.Services.AddSingleton(new MemoryLogger("test"));
        ctx.Services.AddSingleton(new MandantSelectionWindowsHandler());
        ctx.Services.AddSingleton(new OptionsWindowHandler());
        ctx.Services.AddSingleton(new BasicObjectManager(client));
        ctx.Services.AddSingleton(new SplashScreenHandler());
        ctx.Services.AddSingleton(ProfileCardFormulaTests.Fake<IImageCacheService>(_ => null));
        ctx.Services.AddSingleton(ProfileCardFormulaTests.Fake<ISyncLocalStorageService>(_ => null));
        ctx.Services.AddSingleton(ProfileCardFormulaTests.Fake<IHelperService>(_ => null));
        ctx.Services.AddSingleton(ProfileCardFormulaTests.Fake<ICameraService>(_ => null));
        // These types are built by the container from the services registered above; the JS
        // interop helper is scoped, all the rest are singletons.
        ctx.Services.AddSingleton<ClipboardService>();
        ctx.Services.AddScoped<PririDex.SharedComponents.Controls.HoverComponentJsInterop>();
        ctx.Services.AddSingleton<ViewDialogBackNavigation>();
        ctx.Services.AddSingleton(ProfileCardFormulaTests.Fake<IViewDialogOrientationSource>(_ => null));
    }
}
