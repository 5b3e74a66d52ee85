// Stand-in for BlazorIndexedDbJs: a database holding object stores. The stores live in this process,
// shared by every database object of the same name (as the browser shares one database per origin).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.JSInterop;

namespace BlazorIndexedDbJs;

public class IDBDatabase
{
    private static readonly ConcurrentDictionary<string, StoreData> Stores = new();

    public IDBDatabase(IJSRuntime jsRuntime)
    {
        JsRuntime = jsRuntime;
    }

    public IJSRuntime JsRuntime { get; }
    public string Name { get; set; } = string.Empty;
    public int Version { get; set; }

    internal StoreData GetStore(string storeName) => Stores.GetOrAdd(Name + "/" + storeName, _ => new StoreData());

    /// <summary>One store's records by key, in key order, and its key generator.</summary>
    internal sealed class StoreData
    {
        public readonly object Gate = new();
        public readonly SortedDictionary<string, (object Key, JsonObject Value)> Records = new(StringComparer.Ordinal);
        public long NextKey = 1;
    }
}
