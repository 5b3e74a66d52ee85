// Stand-in for BlazorIndexedDbJs: an index over one property of a store's records.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BlazorIndexedDbJs;

public class IDBIndex
{
    public IDBIndex(IDBObjectStore objectStore, string name, string keyPath, bool multiEntry, bool unique)
    {
        ObjectStore = objectStore;
        Name = name;
        KeyPath = keyPath;
        MultiEntry = multiEntry;
        Unique = unique;
    }

    public IDBObjectStore ObjectStore { get; }
    public string Name { get; }
    public string KeyPath { get; }
    public bool MultiEntry { get; }
    public bool Unique { get; }

    /// <summary>The first record (in store key order) whose KeyPath value equals key, or default.</summary>
    public Task<TResult?> Get<TKey, TResult>(TKey key)
    {
        var wanted = JsonSerializer.SerializeToNode(key, IDBObjectStore.Json);
        var data = ObjectStore.Data;
        lock (data.Gate)
        {
            foreach (var record in data.Records.Values)
            {
                if (JsonNode.DeepEquals(record.Value[KeyPath], wanted))
                    return Task.FromResult(record.Value.Deserialize<TResult>(IDBObjectStore.Json));
            }
        }
        return Task.FromResult<TResult?>(default);
    }
}
