namespace PririDex.Common.Infrastructure;

/// <summary>Batch operation interface for local storage.</summary>
public interface ILocalStorageBatch : IAsyncDisposable
{
    /// <summary>Queue an item removal operation.</summary>
    Task RemoveItem(string keyName);

    /// <summary>Queue an item set operation.</summary>
    Task SetItemAsync<T>(string key, T data);

    /// <summary>Commit all queued operations.</summary>
    Task CommitAsync();
}
