/*
 * Exercises TemplateCacheEngine for splash templates against a fake server whose answers are
 * queued per test and whose request URIs are recorded. It pins how RefreshAsync reports Updated,
 * Unchanged or Retry: a downloaded page is cached and later asked for with its hash, and a 404
 * removes it locally. An error or a non-page body keeps the cached page, an unusable address sends
 * nothing, and switching to another server drops the previous server's page.
 */
using System.Net;
using PririDex.ClientMaui.Components;
using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Tests;

public sealed class TemplateCacheEngineTests : IDisposable
{
    private const string ApiAddress = "http://localhost:5230/WebApi/";
    private const string Page = "<html><body>Willkommen</body></html>";
    /// <summary>
    /// The GUID keeps each test's cache folder apart, since xUnit builds a new instance for every
    /// test and Dispose deletes the folder afterwards.
    /// </summary>
    private readonly string _appData = Path.Combine(Path.GetTempPath(), "pririDex-maui-templates-" + Guid.NewGuid().ToString("N"));
    private readonly Queue<HttpResponseMessage> _answers = new();
    private readonly List<Uri?> _requests = [];
    private readonly TemplateCacheEngine _engine;

    public TemplateCacheEngineTests()
    {
        _engine = new TemplateCacheEngine(TemplateKinds.Splash, new Factory(this), _appData, _ => { });
    }

    public void Dispose()
    {
        if (Directory.Exists(_appData))
        {
            Directory.Delete(_appData, recursive: true);
        }
    }

    private sealed class Factory(TemplateCacheEngineTests owner) : IHttpClientFactory
    {
        /// <summary>
        /// Every client the engine creates gets a handler bound to this same test instance, so all
        /// requests read one queue and fill one list.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(owner));
    }

    private sealed class Handler(TemplateCacheEngineTests owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            owner._requests.Add(request.RequestUri);
            // Dequeue throws if a test sends more requests than it queued answers, which makes an
            // unexpected extra request fail the test.
            return Task.FromResult(owner._answers.Dequeue());
        }
    }

    private void Answer(HttpStatusCode status, string body = "") => _answers.Enqueue(new HttpResponseMessage(status) { Content = new StringContent(body) });

    private Task<TemplateRefreshOutcome> RefreshAsync(string? apiAddress = ApiAddress) => _engine.RefreshAsync(apiAddress, CancellationToken.None);

    [Fact]
    public async Task DownloadedPageIsCachedShownAndThenAskedForWithItsHash()
    {
        Answer(HttpStatusCode.OK, Page);
        Answer(HttpStatusCode.NotModified);

        Assert.Equal(TemplateRefreshOutcome.Updated, await RefreshAsync());
        Assert.Equal(Page, _engine.GetActiveTemplateHtml());
        Assert.Equal(TemplateRefreshOutcome.Unchanged, await RefreshAsync());

        Assert.Equal("http://localhost:5230/WebApi/Splash/GetTemplate", _requests[0]!.AbsoluteUri);
        // The second request carries the cached page's hash as a query parameter, and the server's
        // 304 answer to it gives Unchanged while the page stays active.
        Assert.StartsWith("http://localhost:5230/WebApi/Splash/GetTemplate?hash=", _requests[1]!.AbsoluteUri);
        Assert.Equal(Page, _engine.GetActiveTemplateHtml());
    }

    [Fact]
    public async Task PageRemovedOnTheServerIsRemovedLocally()
    {
        Answer(HttpStatusCode.OK, Page);
        Answer(HttpStatusCode.NotFound);
        await RefreshAsync();

        Assert.Equal(TemplateRefreshOutcome.Updated, await RefreshAsync());

        Assert.Null(_engine.GetActiveTemplateHtml());
        // The removal reaches the copy on disk too, not only the page held in memory.
        Assert.Null(await _engine.LoadActiveTemplateFromDiskAsync(ApiAddress));
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "")]
    [InlineData(HttpStatusCode.OK, "just text, no page")]
    public async Task FailedOrInvalidDownloadKeepsTheCachedPage(HttpStatusCode status, string body)
    {
        Answer(HttpStatusCode.OK, Page);
        Answer(status, body);
        await RefreshAsync();

        Assert.Equal(TemplateRefreshOutcome.Retry, await RefreshAsync());

        Assert.Equal(Page, _engine.GetActiveTemplateHtml());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("localhost:5230/WebApi/")]
    public async Task UnusableAddressIsRetriedWithoutARequest(string? apiAddress)
    {
        Assert.Equal(TemplateRefreshOutcome.Retry, await RefreshAsync(apiAddress));
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task SwitchingServerClearsThePageOfThePreviousServer()
    {
        Answer(HttpStatusCode.OK, Page);
        Answer(HttpStatusCode.InternalServerError);
        await RefreshAsync();

        // This refresh to the new address receives the queued 500, yet the first server's page is
        // still cleared rather than kept.
        await RefreshAsync("http://other-host:5230/WebApi/");

        Assert.Null(_engine.GetActiveTemplateHtml());
    }
}
