using System.Net;
using PririDex.ClientApp.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;

namespace PririDex.ClientApp.Tests;

// Both tests change the handler's and the offline helper's static state.
[Collection("IdentificationHandler statics")]
public class IdentificationHandlerTests
{
    private sealed class ConnectionStatus(bool online) : IConnectionStatus
    {
        public bool IsOnline { get; set; } = online;
        public Task UpdateStatusAsync() => Task.CompletedTask;
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public HttpRequestMessage? Sent { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent = request;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }

    private static async Task<(HttpResponseMessage Response, RecordingHandler Inner)> SendAsync(bool online, bool offlineModeAvailable)
    {
        var inner = new RecordingHandler();
        var handler = new IdentificationHandler(new ConnectionStatus(online)) { InnerHandler = inner };
        bool previous = OfflineModeHelper.OfflineModeAvailable;
        OfflineModeHelper.OfflineModeAvailable = offlineModeAvailable;
        try
        {
            using var client = new HttpClient(handler);
            return (await client.GetAsync("http://localhost/Datamodel/Ping"), inner);
        }
        finally
        {
            OfflineModeHelper.OfflineModeAvailable = previous;
        }
    }

    // While offline in offline mode the server is not asked; callers get a plain failed answer.
    [Fact]
    public async Task Offline_requests_are_answered_locally()
    {
        var (response, inner) = await SendAsync(online: false, offlineModeAvailable: true);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Null(inner.Sent);
    }

    // Online requests carry the signed-in user's token hash and name for the server's logs.
    [Fact]
    public async Task Online_requests_carry_the_identification_headers()
    {
        IdentificationHandler.TokenHash = "hash-1";
        IdentificationHandler.UserName = "anna";
        try
        {
            var (response, inner) = await SendAsync(online: true, offlineModeAvailable: true);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("hash-1", inner.Sent!.Headers.GetValues("X-Client-TokenHash").Single());
            Assert.Equal("anna", inner.Sent.Headers.GetValues("X-Client-UserName").Single());
            Assert.True(inner.Sent.Headers.Contains("X-Client-Start-Time"));
        }
        finally
        {
            IdentificationHandler.TokenHash = null;
            IdentificationHandler.UserName = null;
        }
    }
}
