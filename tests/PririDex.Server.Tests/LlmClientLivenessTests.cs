using PririDex.Common.Infrastructure;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.Tests;

public class LlmClientLivenessTests
{
    private static readonly LlmClientCandidate Desktop = new("session", "desk-1", "conn-1", "IXVONIXClient", 1);

    [Fact]
    public async Task LegacyClientPing_IsAnsweredThroughItsCorrelation()
    {
        var registry = new LlmBridgeCorrelationRegistry();
        registry.TrackConnection("conn-1");
        // The desktop client answers by sending to the request's sender route with its callback as method.
        var probe = new LlmClientLivenessProbe((connectionId, header, data, ct) =>
        {
            Assert.Equal(("Ping", "<HEARTBEAT />"), (header.Method, data));
            registry.TryComplete(connectionId, new SeltavanClientHeader { Sender = "desk-1", Recipient = header.Sender, Method = header.CallBack }, "</OK>");
            return Task.CompletedTask;
        }, registry);

        Assert.True(await probe.IsAliveAsync(Desktop, CancellationToken.None));
    }

    [Theory]
    [InlineData("conn-2", true, true)]   // answer from another connection
    [InlineData("conn-1", false, true)]  // answer with another method
    [InlineData("conn-1", true, false)]  // connection no longer tracked
    public async Task Reply_IsAcceptedOnlyFromTheBoundConnectionWithItsCallback(string replyConnection, bool rightMethod, bool tracked)
    {
        var registry = new LlmBridgeCorrelationRegistry();
        registry.TrackConnection("conn-1");
        registry.TrackConnection("conn-2");
        var correlation = registry.Register("conn-1", CancellationToken.None);
        if (!tracked)
            registry.CancelForConnection("conn-1");
        var header = new SeltavanClientHeader { Recipient = correlation.SenderRoute, Method = rightMethod ? correlation.CallbackMethod : "Other" };

        Assert.False(registry.TryComplete(replyConnection, header, "</OK>"));
        // A disconnect cancels what was pending on that connection; otherwise the request keeps waiting.
        Assert.Equal(tracked ? TaskStatus.WaitingForActivation : TaskStatus.Canceled, correlation.Completion.Task.Status);
    }
}
