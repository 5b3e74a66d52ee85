// Stand-in for BlazorIndexedDbJs: an object store. Records are kept as JSON (camelCase, like the
// JavaScript objects the browser stores) and found by KeyPath; AutoIncrement gives keys 1, 2, 3, ...
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BlazorIndexedDbJs;

public class IDBObjectStore
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public IDBObjectStore(IDBDatabase database)
    {
        Database = database;
    }

    public IDBDatabase Database { get; }
    public string Name { get; set; } = string.Empty;
    public string? KeyPath { get; set; }
    public bool AutoIncrement { get; set; }

    internal IDBDatabase.StoreData Data => Database.GetStore(Name);

    /// <summary>Adds a new record; fails when a record with its key exists. Returns the key.</summary>
    public Task<object> Add<TData>(TData data) => Task.FromResult(Store(data, overwrite: false));

    /// <summary>Adds or replaces the record with the item's key. Returns the key.</summary>
    public Task<object> Put<TData>(TData data) => Task.FromResult(Store(data, overwrite: true));

    public Task Delete<TKey>(TKey key)
    {
        lock (Data.Gate)
            Data.Records.Remove(KeyText(key));
        return Task.CompletedTask;
    }

    public Task<TResult?> Get<TKey, TResult>(TKey key)
    {
        lock (Data.Gate)
            return Task.FromResult(Data.Records.TryGetValue(KeyText(key), out var record) ? record.Value.Deserialize<TResult>(Json) : default);
    }

    public Task<List<TKey>> GetAllKeys<TKey>()
    {
        lock (Data.Gate)
            return Task.FromResult(Data.Records.Values.Select(record => (TKey)Convert.ChangeType(record.Key, typeof(TKey), CultureInfo.InvariantCulture)).ToList());
    }

    private object Store<TData>(TData data, bool overwrite)
    {
        var value = JsonSerializer.SerializeToNode(data, Json) as JsonObject
            ?? throw new InvalidOperationException($"Only objects can be stored in '{Name}'.");
        lock (Data.Gate)
        {
            object? key = KeyPath is null ? null : KeyOf(value[KeyPath]);
            if (key is null)
            {
                if (!AutoIncrement || KeyPath is null)
                    throw new InvalidOperationException($"The record for '{Name}' has no key at '{KeyPath}'.");
                key = Data.NextKey;
                value[KeyPath] = Data.NextKey;
            }
            if (key is long number && number >= Data.NextKey)
                Data.NextKey = number + 1;
            var text = KeyText(key);
            if (!overwrite && Data.Records.ContainsKey(text))
                throw new InvalidOperationException($"A record with key {key} already exists in '{Name}'.");
            Data.Records[text] = (key, value);
            return key;
        }
    }

    internal static object? KeyOf(JsonNode? node) => node is JsonValue value
        ? value.TryGetValue<long>(out var number) ? number : value.TryGetValue<string>(out var text) ? text : null
        : null;

    /// <summary>Numbers sort before strings and by value, as IndexedDB orders keys.</summary>
    internal static string KeyText<TKey>(TKey key) => key switch
    {
        string text => "s:" + text,
        null => throw new ArgumentNullException(nameof(key)),
        _ => "n:" + Convert.ToInt64(key, CultureInfo.InvariantCulture).ToString("D19", CultureInfo.InvariantCulture)
    };
}
