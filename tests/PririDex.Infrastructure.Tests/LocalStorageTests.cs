/*
 * Tests both local storage back ends through the same service registration the client uses. One is
 * SQLite when UseLocalDb is set, the other the browser-style database. Each case stores a string
 * and two versions of a record under the keys, reads them back, then removes one key and clears
 * the store.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.LocalStorage;

namespace PririDex.Infrastructure.Tests;

public class LocalStorageTests
{
    private sealed record Setting(string Name, int Count);

    /// <summary>
    /// Both stores as the client registers them: SQLite (UseLocalDb) and the browser database.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Store_KeepsOneEntryPerKey_AndRoundTripsStringsAndObjects(bool useLocalDb)
    {
        var services = new ServiceCollection().AddOptions();
        // IJSRuntime is registered as null only so that services depending on it can be resolved.
        // The test has no JS runtime.
        services.AddSingleton<IJSRuntime>(_ => null!);
        services.AddSeltavanLocalStorage(options =>
        {
            options.UseLocalDb = useLocalDb;
            // Each run gets a new SQLite folder, so no data is left over from earlier runs.
            options.DatabasePath = Directory.CreateTempSubdirectory("sqlite-").FullName;
        });
        using var scope = services.BuildServiceProvider().CreateScope();
        if (!useLocalDb)
            scope.ServiceProvider.GetRequiredService<SeltavanNewDb>().Name = "test-" + Guid.NewGuid();
        var storage = scope.ServiceProvider.GetRequiredService<ISyncLocalStorageService>();

        await storage.SetItemAsync("token", "abc");
        await storage.SetItemAsync("setting", new Setting("a", 1));
        // Setting the same key again replaces the value. The key count of 2 below shows that one
        // entry is kept per key.
        await storage.SetItemAsync("setting", new Setting("b", 2));

        Assert.Equal("abc", await storage.GetItemAsync<string>("token"));
        Assert.Equal(new Setting("b", 2), await storage.GetItemAsync<Setting>("setting"));
        Assert.Equal(2, (await storage.Keys()).Count());

        await storage.RemoveItem("token");
        // A removed key reads back as null. ClearAsync then removes the remaining record too.
        Assert.Null(await storage.GetItemAsync<string>("token"));
        await storage.ClearAsync();
        Assert.Null(await storage.GetItemAsync<Setting>("setting"));
    }
}
