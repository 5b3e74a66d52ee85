/*
 * Drives StartupUpdateCheck.Run through an HttpClient backed by a recording fake handler, so each
 * outcome (UpdateAvailable, NoUpdate, NotConfigured, Unavailable) is reached without a network.
 * Every test goes through Run, which fixes the client version and defaults the address and the
 * time budget. The fake records each requested URI, so a test can check which endpoint was called
 * or that none was. Failures are expected back in Result.Failure rather than thrown.
 */
using System.Net;
using PririDex.ClientMaui.Components;

namespace PririDex.ClientMaui.Tests;

public class StartupUpdateCheckTests
{
    /// <summary>
    /// Answers each request through the supplied delegate and keeps the request URIs in call order.
    /// SendAsync completes through the synchronous Send, so a delegate that blocks also blocks the
    /// caller.
    /// </summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, CancellationToken, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri?> Requests { get; } = [];

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri);
            return answer(request, cancellationToken);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(Send(request, cancellationToken));
    }

    /// <summary>
    /// The client version is fixed, so each answer's currentVersion is compared against it. The
    /// budget parameter is nullable and falls back to StartupUpdateCheck.Budget, because a TimeSpan
    /// cannot be a constant default value.
    /// </summary>
    private static StartupUpdateCheck.Result Run(FakeHandler handler, string apiAddress = "http://localhost:5230/WebApi/",
        bool requiresConfiguration = false, TimeSpan? budget = null)
        => StartupUpdateCheck.Run(new HttpClient(handler), apiAddress, requiresConfiguration, "1.0.0.1", budget ?? StartupUpdateCheck.Budget);

    private static FakeHandler Answer(HttpStatusCode status, string body)
        => new((_, _) => new HttpResponseMessage(status) { Content = new StringContent(body) });

    [Fact]
    public void NewerServerVersionIsAnUpdateFromGetUpdate()
    {
        FakeHandler handler = Answer(HttpStatusCode.OK, """{"currentVersion":"1.0.0.2","versionPath":"https://host/setup.exe"}""");

        StartupUpdateCheck.Result result = Run(handler);

        Assert.Equal(StartupUpdateCheck.Outcome.UpdateAvailable, result.Kind);
        Assert.Equal("https://host/setup.exe", result.Response!.VersionPath);
        // Exactly one request is expected, to GetUpdate under the configured API address.
        Assert.Equal("http://localhost:5230/WebApi/GetUpdate", Assert.Single(handler.Requests)!.AbsoluteUri);
    }

    /// <summary>
    /// The cases are: the same version as the client, a newer version without versionPath, a JSON
    /// null body, and a server error. None of them may count as an update.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"currentVersion":"1.0.0.1","versionPath":"https://host/setup.exe"}""")]
    [InlineData(HttpStatusCode.OK, """{"currentVersion":"1.0.0.2"}""")]
    [InlineData(HttpStatusCode.OK, "null")]
    [InlineData(HttpStatusCode.InternalServerError, "")]
    public void CurrentIncompleteOrFailedAnswerIsNoUpdate(HttpStatusCode status, string body)
    {
        Assert.Equal(StartupUpdateCheck.Outcome.NoUpdate, Run(Answer(status, body)).Kind);
    }

    [Theory]
    [InlineData("http://localhost:5230/WebApi/", true)]
    [InlineData("", false)]
    public void MissingConfigurationSendsNoRequest(string apiAddress, bool requiresConfiguration)
    {
        FakeHandler handler = Answer(HttpStatusCode.OK, "{}");

        Assert.Equal(StartupUpdateCheck.Outcome.NotConfigured, Run(handler, apiAddress, requiresConfiguration).Kind);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void UnreachableServerIsUnavailableWithTheFailure()
    {
        var handler = new FakeHandler((_, _) => throw new HttpRequestException("connection refused"));

        StartupUpdateCheck.Result result = Run(handler);

        Assert.Equal(StartupUpdateCheck.Outcome.Unavailable, result.Kind);
        Assert.IsType<HttpRequestException>(result.Failure);
    }

    [Fact]
    public void SuccessWithAnHtmlPageIsUnavailable()
    {
        // A 200 answer whose body is HTML is expected to fail JSON parsing and surface as
        // Unavailable carrying the JsonException, not as NoUpdate.
        StartupUpdateCheck.Result result = Run(Answer(HttpStatusCode.OK, "<html><body>Wartung</body></html>"));

        Assert.Equal(StartupUpdateCheck.Outcome.Unavailable, result.Kind);
        Assert.IsAssignableFrom<System.Text.Json.JsonException>(result.Failure);
    }

    [Fact]
    public void AnswerSlowerThanTheBudgetIsUnavailable()
    {
        var handler = new FakeHandler((_, token) =>
        {
            // Waits on the token for up to ten seconds. With a 200 ms budget the token is
            // cancelled first, so ThrowIfCancellationRequested raises and the result is
            // Unavailable with an OperationCanceledException.
            token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            token.ThrowIfCancellationRequested();
            return new HttpResponseMessage(HttpStatusCode.OK);
        });

        StartupUpdateCheck.Result result = Run(handler, budget: TimeSpan.FromMilliseconds(200));

        Assert.Equal(StartupUpdateCheck.Outcome.Unavailable, result.Kind);
        Assert.IsAssignableFrom<OperationCanceledException>(result.Failure);
    }
}
