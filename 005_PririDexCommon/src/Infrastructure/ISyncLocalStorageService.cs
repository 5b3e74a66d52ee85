/*
 * Declares local key-value storage with both sync and async members. Typed items are stored under
 * string keys, while Keys and one RemoveItem overload use numeric keys.
 */
namespace PririDex.Common.Infrastructure
{
    public interface ISyncLocalStorageService
    {
        Task ClearAsync();
        void Clear();
        Task<T> GetItemAsync<T>(string key);
        string Key(int index);
        Task<bool> ContainsKeyAsync(string key);
        int Length();
        Task<IEnumerable<long>> Keys();
        Task RemoveItem(long key);
        Task RemoveItems(IEnumerable<long> keys);
        Task SetItemAsync<T>(string key, T data);
        Task RemoveItem(string keyName);
        Task<ILocalStorageBatch> BeginBatchAsync();
    }
}
