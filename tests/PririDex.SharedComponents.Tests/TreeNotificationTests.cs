/*
 * Renders SmTree in a bUnit context with a signed-in state and a faked ISeltavanClientClient built
 * by helpers of other test classes. The fake answers GetSeltavanClient with client "c1" and
 * records the method name and content of every CallMethodAsync. The test takes the first register
 * call and disposes the components. It then takes the last call if it is the unregister, and
 * checks both JSON payloads.
 */
using System.Text.Json;
using Bunit;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.SharedComponents.Tree;

namespace PririDex.SharedComponents.Tests;

// A tree keeps itself current: when it starts it registers with the client helper for object-change notifications
// under its own key, and removes the registration when it goes.
public class TreeNotificationTests
{
    [Fact]
    public async Task Tree_registers_for_object_changes_while_it_lives()
    {
        await using var ctx = new BunitContext();
        // Loose mode lets JS calls made by the tree without setup return defaults instead of
        // failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var state = ProfileCardPageTests.SignedInState();
        var sent = new List<(string Method, string Content)>();
        var client = ProfileCardFormulaTests.Fake<ISeltavanClientClient>((m, a) =>
        {
            if (m.Name == nameof(ISeltavanClientClient.GetSeltavanClient))
                return Task.FromResult<SeltavanClientInfo?>(new SeltavanClientInfo { ClientId = "c1" });
            if (m.Name == nameof(ISeltavanClientClient.CallMethodAsync))
                sent.Add((((SeltavanClientHeader)a![0]!).Method!, (string)a[1]!));
            return null;
        });
        ProfileCardPageTests.AddServices(ctx, state, client);

        ctx.Render<SmTree>(ps => ps.Add(p => p.Id, "tree1"));
        var registered = sent.First(x => x.Method == "RegisterUpdateObjectNotify").Content;
        await ctx.DisposeComponentsAsync();
        // If the last recorded call after disposal is not the unregister, this is null and
        // Assert.NotNull below fails.
        var unregistered = sent.Last().Method == "UnRegisterUpdateObjectNotify" ? sent.Last().Content : null;

        foreach (var content in new[] { registered, unregistered })
        {
            Assert.NotNull(content);
            using var json = JsonDocument.Parse(content);
            // The key joins the component name and its Id parameter: "SmTree" plus "tree1".
            Assert.Equal("SmTreetree1", json.RootElement.GetProperty("registerKey").GetString());
            Assert.Equal("t", json.RootElement.GetProperty("token").GetString());
        }
    }
}
