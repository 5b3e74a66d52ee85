/*
 * Implements IImageCacheService without doing any work: every member returns false, an empty
 * string or an already completed task, so nothing is downloaded, written to disk or looked up.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using PririDex.Common.Icons;
using PririDex.Common.Objects.Seltavan;
using System.Collections.Concurrent;


namespace PririDex.ClientMaui.Components
{
    public class ImageCacheDummy : IImageCacheService
    {
        /// <summary>
        /// Completes at once without touching the client, the lookup manager or the url, so no icon
        /// archive is fetched or extracted.
        /// </summary>
        public Task CacheImages(HttpClient client, LookupClassManager lkpMngr, string url)
        {
            return Task.CompletedTask;
        }


        public string FileNameFor(string remoteUrl)
        {
            return string.Empty;
        }

        public bool HasLocalFile(string remoteUrl)
        {
            return false;
        }

        /// <summary>
        /// Reports the cache as inactive; the path, file-name and URL members of this class all
        /// return empty strings as well.
        /// </summary>
        public bool IsActive()
        {
            return false;
        }

        public string GetVirtualHostUrl(string fileName)
        {
            return string.Empty;
        }


        public string GetLocalPath()
        {
            return string.Empty;
        }

        public Task<string> GetImageHashAsync()
        {
            return Task.FromResult(string.Empty);
        }

        public void UpdatePath(string subFolderName)
        {
        }

        public string LocalPathForFileName(string fileName)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns a completed task holding an empty string whatever remoteUrl, maxAge or ct are;
        /// the token is never observed.
        /// </summary>
        public Task<string> EnsureCachedAsync(string remoteUrl, TimeSpan? maxAge = null, CancellationToken ct = default)
        {
            return Task.FromResult(string.Empty);
        }
        public string GetImagesFolder()
        {
            return string.Empty;
        }
    }
}
