using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Icons
{
    public interface IImageCacheService
    {
        /// <summary>
        /// Images are cached from the given URL using the given lookup class manager.
        /// </summary>
        Task CacheImages(HttpClient client, LookupClassManager lkClassManager, string url);
        /// <summary>
        /// This maps a remote URL to its local cache file name; LocalPathForFileName then gives the
        /// full path.
        /// </summary>
        string FileNameFor(string remoteUrl);
        /// <summary>Full physical path for a cached image file name.</summary>
        string LocalPathForFileName(string fileName);
        Task<string> EnsureCachedAsync(string remoteUrl, TimeSpan? maxAge = null, CancellationToken ct = default);
        string GetImagesFolder();
        bool HasLocalFile(string remoteUrl);
        bool IsActive();
        string GetVirtualHostUrl(string fileName);
        string GetLocalPath();
        Task<string> GetImageHashAsync();

        /// <summary>
        /// This changes the cache subfolder that later paths resolve under.
        /// </summary>
        void UpdatePath(string subFolderName);

    }

    public interface ILocalCacheUrlProvider
    {
        // Gibt eine absolute oder am Host gemappte URL für eine gecachte Datei zurück
        string ToUrl(string fileName);
    }
}
