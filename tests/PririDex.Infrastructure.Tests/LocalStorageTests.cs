using PririDex.Infrastructure.LocalStorage;
using PririDex.Infrastructure.LocalStorage.Serialization;
using PririDex.Infrastructure.LocalStorage.StorageOptions;

namespace PririDex.Infrastructure.Tests;

public class LocalStorageTests
{
    private sealed record Setting(string Name, int Count);

    [Fact]
    public async Task BrowserStore_KeepsOneEntryPerKey_AndRoundTripsStringsAndObjects()
    {
        var db = new SeltavanNewDb(null!) { Name = "test-" + Guid.NewGuid() };
        var storage = new LocalDbStorageServiceNew(db, new SystemTextJsonSerializer(new LocalStorageOptions()));

        await storage.SetItemAsync("token", "abc");
        await storage.SetItemAsync("setting", new Setting("a", 1));
        await storage.SetItemAsync("setting", new Setting("b", 2));

        Assert.Equal("abc", await storage.GetItemAsync<string>("token"));
        Assert.Equal(new Setting("b", 2), await storage.GetItemAsync<Setting>("setting"));
        Assert.Equal(2, (await storage.Keys())!.Count());

        await storage.RemoveItem("token");
        Assert.Null(await storage.GetItemAsync<string>("token"));
        Assert.False(await storage.ContainsKeyAsync("token"));
        Assert.True(await storage.ContainsKeyAsync("setting"));
    }
}
