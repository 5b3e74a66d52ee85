/*
 * Checks that LlmQueryAdmissionGate, configured for one concurrent query and a 0.05-second queue
 * wait, turns a second caller away with LlmRateLimitedException after the wait. It also checks
 * that the slot released by disposing the first lease can be used by exactly one new caller.
 */
using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.Tests;

public class LlmQueryAdmissionGateTests
{
    [Fact]
    public async Task FullGate_TurnsCallerAwayAfterQueueWait_AndAFreedSlotAdmitsAgain()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SeltavanConfiguration:LlmApi:MaxConcurrentQueries"] = "1",
            ["SeltavanConfiguration:LlmApi:QueueTimeoutSeconds"] = "0.05",
        }).Build();
        var gate = new LlmQueryAdmissionGate(configuration, TimeProvider.System);

        var first = await gate.EnterAsync("a", CancellationToken.None);
        // The only slot is held by "a", so "b" waits 0.05 seconds and is then refused.
        await Assert.ThrowsAsync<LlmRateLimitedException>(async () => await gate.EnterAsync("b", CancellationToken.None));
        // Disposing twice frees the one slot once: a second caller gets it, a third is turned away.
        await first.DisposeAsync();
        await first.DisposeAsync();
        // "b" now holds the freed slot until the test ends, so "c" is refused as well.
        await using var second = await gate.EnterAsync("b", CancellationToken.None);
        await Assert.ThrowsAsync<LlmRateLimitedException>(async () => await gate.EnterAsync("c", CancellationToken.None));
    }
}
