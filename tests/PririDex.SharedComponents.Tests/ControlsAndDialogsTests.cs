/*
 * Tests UI-side pieces, partly as plain unit tests and partly rendered with bUnit. Services are
 * faked with CurrentSelectionTests.Recorder.Create, which returns an implementation of an
 * interface whose calls are answered by a function of the method and its arguments. HostClient
 * uses such a fake to keep registered callbacks and record sent messages, so a test can call into
 * a component as the host would and then inspect what it sent. NewContext registers every service
 * the rendered components resolve and sets JS interop to loose mode, so JS calls that were not set
 * up do not fail.
 */
using System.Data;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PririDex.Common.BaCop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api.Objects;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Barcode;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Tests;

// Controls, dialogs and converters of the UI part: cart rows, photo requests, lookup items,
// the task table, the barcode scanner window and the button.
public class ControlsAndDialogsTests
{
    /// <summary>
    /// A row matches only when every identity value is equal; one differing value out of two is
    /// enough to refuse.
    /// </summary>
    [Fact]
    public void Cart_row_with_two_identity_values_does_not_match_when_one_differs()
    {
        var row = new CartRowViewModel { Nummer = "1" };
        row.SetIdentityValues(new Dictionary<string, object?> { ["A"] = 1, ["B"] = 9 });

        Assert.False(row.MatchesIdentity(new Dictionary<string, object?> { ["A"] = 1, ["B"] = 2 }));
        Assert.True(row.MatchesIdentity(new Dictionary<string, object?> { ["A"] = 1, ["B"] = 9 }));
    }

    [Fact]
    public void Photo_request_is_claimed_once_when_its_id_comes_back_as_another_string()
    {
        // The id is built from a char array, so it is a different string instance with equal
        // content. TryClaim must therefore compare by value.
        string? pending = "window-7";
        string requestId = new string("window-7".ToCharArray());

        // A claim returns the pending id and clears it, so a second claim with the same id fails.
        Assert.True(PhotoSelectionRequests.TryClaim(ref pending, requestId, out var claimed));
        Assert.Equal("window-7", claimed);
        Assert.Null(pending);
        Assert.False(PhotoSelectionRequests.TryClaim(ref pending, requestId, out _));
    }

    [Fact]
    public void Lookup_items_skip_rows_of_another_class()
    {
        // Classes lists only class 7. Data columns carry a $classId suffix, and the second row
        // holds only an object id of class 8. That row must be skipped, leaving one item built
        // from the class 7 columns.
        var ds = new DataSet();
        var classes = ds.Tables.Add("Classes");
        classes.Columns.Add("CLASS_ID", typeof(int));
        classes.Rows.Add(7);
        var data = ds.Tables.Add("Data");
        data.Columns.Add("OBJECT_ID$7", typeof(int));
        data.Columns.Add("DESCRIPTION$7", typeof(string));
        data.Columns.Add("TDM_NAME$7", typeof(string));
        data.Columns.Add("OBJECT_ID$8", typeof(int));
        data.Rows.Add(11, "Rot", "R", DBNull.Value);
        data.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, 12);

        // The second argument is passed as null.
        var items = DataConverter.ConvertToLookupItems(ds, null!);

        var item = Assert.Single(items);
        Assert.Equal(11, item.Id);
        Assert.Equal("Rot", item.DisplayText);
    }

    [Fact]
    public async Task Task_table_keeps_its_search_box_when_the_search_matches_nothing()
    {
        await using var ctx = NewContext(new HostClient());
        // A single task, so the search text below leaves no row visible.
        var task = new BaCopTask(null, null, new SeltavanClientHeader { Method = "Export" }, null, "X");
        var table = ctx.Render<BaCopTaskTable>(p => p
            .Add(t => t.Tasks, new[] { task })
            .Add(t => t.AutoRefresh, false));

        table.Find("input.form-control").Input("keine Aufgabe");

        // Even with nothing matching, the search box stays rendered while the body has no rows.
        Assert.Single(table.FindAll("input.form-control"));
        Assert.Empty(table.FindAll("tbody tr"));
    }

    [Fact]
    public async Task Scanner_request_without_window_id_does_not_cancel_the_next_request()
    {
        // Both scanner requests go through the callback the window registered with the host.
        var client = new HostClient();
        await using var ctx = NewContext(client);
        var window = ctx.Render<BarcodeWindow>();

        // The first request carries no WindowId.
        await window.InvokeAsync(() => client.Callbacks["ShowBarcodeScanner"]("server", "{}"));
        string reply = await window.InvokeAsync(() => client.Callbacks["ShowBarcodeScanner"]("server", "{\"WindowId\":\"w1\"}"));

        // The second request is answered with its own window id, and no result message is sent.
        // The first, id-less request therefore did not cancel it.
        Assert.Equal("w1", reply);
        Assert.DoesNotContain(client.Sent, m => m.Method == "ShowBarcodeScannerResult");
    }

    [Fact]
    public async Task Button_takes_its_width_in_pixels()
    {
        await using var ctx = NewContext(new HostClient());
        var button = ctx.Render<CoButton>(p => p.Add(b => b.Width, 150).Add(b => b.Height, 32));

        // A width of 150 is written into the style as "width:150px;".
        Assert.Contains("width:150px;", button.Find("div").GetAttribute("style"));
    }

    [Fact]
    public async Task Upload_refused_by_the_server_is_not_handed_on_as_dropped_file()
    {
        var client = new HostClient();
        await using var ctx = NewContext(client);
        var scripts = new List<string>();
        // Every request through this client is answered with status 500.
        var http = new HttpClient(new Refuse()) { BaseAddress = new Uri("http://localhost/") };
        // GetHttpClient returns the refusing client, the token is "t", and each SendMessage
        // records its third argument in scripts.
        var state = CurrentSelectionTests.Recorder.Create<IAccountManagement>((m, args) => m.Name switch
        {
            nameof(IAccountManagement.GetHttpClient) => http,
            nameof(IAccountManagement.GetTokenId) => "t",
            nameof(IAccountManagement.SendMessage) => Scripts(scripts, (string)args[2]!),
            _ => null
        });
        ctx.Services.AddSingleton(state);
        var bom = new BasicObjectManager(client.Proxy) { StateProvider = state };
        var basic = new BasicObject(bom, 10, 7, client.Proxy);
        // Resets the static dropped-items list and marks the source as the file dialog, so state
        // left by other tests does not leak in.
        ConfigurationHelper.DroppedFilesAndFolders?.Clear();
        ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
        var window = ctx.Render<UploadWindow>();

        await window.InvokeAsync(() => window.Instance.ShowUploadWindowAsync("job-1",
            new InputFileChangeEventArgs([new BrowserFile("bericht.pdf")]), null!, basic, "ProfileCard"));

        // No message was sent, so the refused file was not handed on.
        Assert.Empty(scripts);
    }

    private static Task<string?> Scripts(List<string> scripts, string message)
    {
        scripts.Add(message);
        return Task.FromResult<string?>(string.Empty);
    }

    private sealed class Refuse : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError));
    }

    /// <summary>
    /// Always reports a four-byte PDF and returns those four bytes, whatever limit is asked for.
    /// </summary>
    private sealed class BrowserFile(string name) : IBrowserFile
    {
        public string Name => name;
        public DateTimeOffset LastModified => DateTimeOffset.Now;
        public long Size => 4;
        public string ContentType => "application/pdf";
        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => new MemoryStream([1, 2, 3, 4]);
    }

    private static BunitContext NewContext(HostClient client)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        IConfiguration config = new ConfigurationBuilder().Build();
        ctx.Services.AddSingleton<ISeltavanClientClient>(client.Proxy);
        ctx.Services.AddSingleton(new ThemeFactory(config));
        ctx.Services.AddSingleton(new MemoryLogger("test"));
        ctx.Services.AddSingleton(new MandantSelectionWindowsHandler());
        ctx.Services.AddSingleton(new OptionsWindowHandler());
        ctx.Services.AddSingleton(new BasicObjectManager(client.Proxy));
        ctx.Services.AddSingleton(new SplashScreenHandler());
        ctx.Services.AddSingleton(CurrentSelectionTests.Recorder.Create<IImageCacheService>((_, _) => null));
        ctx.Services.AddSingleton(CurrentSelectionTests.Recorder.Create<IHelperService>((_, _) => null));
        ctx.Services.AddSingleton(CurrentSelectionTests.Recorder.Create<ICameraService>((_, _) => null));
        ctx.Services.AddSingleton<ClipboardService>();
        ctx.Services.AddSingleton(CurrentSelectionTests.Recorder.Create<IAccountManagement>((_, _) => null));
        return ctx;
    }

    /// <summary>The host client: keeps the registered callbacks and records what is sent.</summary>
    private sealed class HostClient
    {
        /// <summary>
        /// Keyed by method name; registering the same name again replaces the callback.
        /// </summary>
        public readonly Dictionary<string, Func<string, string, Task<string>>> Callbacks = new();
        public readonly List<(string Method, string Content)> Sent = new();
        public ISeltavanClientClient Proxy { get; }

        /// <summary>
        /// Answers registering, client info and sending; every other call returns null.
        /// </summary>
        public HostClient() => Proxy = CurrentSelectionTests.Recorder.Create<ISeltavanClientClient>((method, args) => method.Name switch
        {
            nameof(ISeltavanClientClient.RegisterCallBackMethod) => Register((string)args[0]!, (Func<string, string, Task<string>>)args[1]!),
            nameof(ISeltavanClientClient.GetSeltavanClient) => Task.FromResult(new SeltavanClientInfo { ClientId = "host" }),
            nameof(ISeltavanClientClient.CallMethodAsync) => Send(((SeltavanClientHeader)args[0]!).Method, (string)args[1]!),
            _ => null
        });

        private Task Register(string method, Func<string, string, Task<string>> callback)
        {
            Callbacks[method] = callback;
            return Task.CompletedTask;
        }

        private Task<string> Send(string method, string content)
        {
            // Sends may come from several threads, so the list is locked while adding.
            lock (Sent) Sent.Add((method, content));
            return Task.FromResult(string.Empty);
        }
    }
}
