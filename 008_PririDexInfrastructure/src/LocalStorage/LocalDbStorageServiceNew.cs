/*
 * Stores key-value entries in the KeyStoreItems table of a SeltavanNewDb, where each entry holds a
 * key name, a text payload and a numeric Id. Reads and writes find entries by name through the
 * KeyName index, while deletes work on numeric Ids, so removing by name first looks up the Id.
 * Strings are stored as they are, and every other type goes through the injected serializer on
 * both write and read. Synchronous members either start the async work without awaiting it or
 * throw, and batches forward each call straight to the service.
 */
using Microsoft.JSInterop;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.LocalStorage.Serialization;

namespace PririDex.Infrastructure.LocalStorage;

public class LocalDbStorageServiceNew : ISyncLocalStorageService
{
    private readonly IJsonSerializer _serializer;
    private readonly SeltavanNewDb _seltavanDbNew;

    public LocalDbStorageServiceNew(SeltavanNewDb seltavanDbNew, IJsonSerializer serializer)
    {
        this._seltavanDbNew = seltavanDbNew;
        this._serializer = serializer;
    }

    /// <summary>
    /// Deletes every entry by fetching all numeric Ids through Keys and passing them to
    /// RemoveItems.
    /// </summary>
    public async Task ClearAsync()
    {
        var keys = await this.Keys();

        await this.RemoveItems(keys);
    }

    /// <summary>
    /// The browser store answers only asynchronously, so this starts ClearAsync without waiting.
    /// </summary>
    public void Clear() => _ = this.ClearAsync();

    /// <summary>
    /// True when the KeyName index has an entry with this exact name; the stored Data is not read.
    /// </summary>
    public async Task<bool> ContainsKeyAsync(string key) =>
        await this._seltavanDbNew.KeyStoreItems.KeyName.Get<string, KeyStoreItem>(key) is not null;

    public string Key(int index) =>
        throw new NotSupportedException("The browser store has no synchronous key lookup.");

    public int Length() =>
        throw new NotSupportedException("The browser store has no synchronous item count.");

    /// <summary>
    /// Returns default both when no entry has the name and when any step throws, so a missing key,
    /// an unreadable payload and a store failure look the same to the caller.
    /// </summary>
    public async Task<T?> GetItemAsync<T>(string key)
    {
        try
        {
            var keyMatch = await this._seltavanDbNew.KeyStoreItems.KeyName.Get<string, KeyStoreItem>(key);
            if (keyMatch is null)
            {
                return default(T?);
            }

            // Strings skip the serializer, so a Data value such as {"a":1} read as string comes
            // back as that raw text.
            if(typeof(T) == typeof(string))
            {
                return (T?)Convert.ChangeType(keyMatch.Data, typeof(T));
            }

            return this._serializer.Deserialize<T>(keyMatch.Data);
        }
        catch
        {
            return default(T?);
        }
    }

    /// <summary>
    /// Returns the numeric Ids, not the key names, which is the form RemoveItems takes.
    /// </summary>
    public async Task<IEnumerable<long>?> Keys()
    {
        var keyStoreItems = await this._seltavanDbNew.KeyStoreItems.GetAllKeys<long>();

        return (keyStoreItems);
    }

    public async Task RemoveItem(long key)
    {
        var itemsToRemove = new List<long>(1);
        itemsToRemove.Add(key);

        await this.RemoveItems(itemsToRemove);
    }

    /// <summary>
    /// Does nothing when no entry matches the name or the matching entry has no Id.
    /// </summary>
    public async Task RemoveItem(string keyName)
    {
        var keyMatch = await this._seltavanDbNew.KeyStoreItems.KeyName.Get<string, KeyStoreItem>(keyName);
        if(keyMatch is not null)
        {
            if ((keyMatch.Id.HasValue == true))
            {
                await this.RemoveItem(keyMatch.Id.Value);
            }
        }
    }

    /// <summary>
    /// Deletes one key at a time, awaiting each; a failure stops the loop and leaves the later keys
    /// in place.
    /// </summary>
    public async Task RemoveItems(IEnumerable<long> keys)
    {

        foreach (var key in keys)
        {
            await this._seltavanDbNew.KeyStoreItems.Delete(key);
        }
    }

    /// <summary>
    /// Upserts by name: an existing entry keeps its Id and gets new Data through Put, otherwise a
    /// new entry is added. A null value returns early and leaves any stored entry untouched, so it
    /// does not delete.
    /// </summary>
    public async Task SetItemAsync<T>(string key, T data)
    {
        if (data is null)
        {
            return;
        }

        var keyMatch = await this._seltavanDbNew.KeyStoreItems.KeyName.Get<string, KeyStoreItem>(key);
        if (keyMatch is not null)
        {
            if (typeof(T) == typeof(string))
            {
                keyMatch.Data = data.ToString() ?? string.Empty;
            }
            else
            {
                keyMatch.Data = this._serializer.Serialize(data);
            }

            await this._seltavanDbNew.KeyStoreItems.Put(keyMatch);
        }
        else
        {
            if (typeof(T) == typeof(string))
            {
                var item = new KeyStoreItem()
                {
                    KeyName = key,
                    Data = data.ToString() ?? string.Empty
                };
                await this._seltavanDbNew.KeyStoreItems.Add(item);
            }
            else
            {
                var item = new KeyStoreItem()
                {
                    KeyName = key,
                    Data = this._serializer.Serialize(data)
                };
                await this._seltavanDbNew.KeyStoreItems.Add(item);
            }

        }
    }

    /// <summary>
    /// Each batch call is written as soon as it is made, so CommitAsync has nothing left to write
    /// and earlier writes stay if a later one fails.
    /// </summary>
    public Task<ILocalStorageBatch> BeginBatchAsync() =>
          Task.FromResult<ILocalStorageBatch>(new PassThroughBatch(this));

    private sealed class PassThroughBatch : ILocalStorageBatch, IAsyncDisposable
    {
        private readonly LocalDbStorageServiceNew _owner;

        public PassThroughBatch(LocalDbStorageServiceNew owner)
        {
            this._owner = owner;
        }

        public Task RemoveItem(string keyName) => this._owner.RemoveItem(keyName);

        public Task SetItemAsync<T>(string key, T data) => this._owner.SetItemAsync(key, data);

        public Task CommitAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
