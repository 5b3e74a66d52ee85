/*
 * Keeps a folder of image files under the app data directory and maps remote image URLs onto file
 * names inside it. CacheImages fills the folder in bulk by fetching or taking a zip archive and
 * extracting it. It keeps the archive's SHA-256 in a side file, which is sent back on the next
 * fetch, and it stores the lookup manager that FileNameFor later uses. FileNameFor is the shared
 * key: HasLocalFile, EnsureCachedAsync and callers of LocalPathForFileName all derive the local
 * path from it, so a file is found only if it was stored under the name FileNameFor gives.
 * EnsureCachedAsync downloads single missing files, and GetVirtualHostUrl turns a file name into a
 * URL on a local virtual host.
 */
using Microsoft.Win32.SafeHandles;
using PririDex.Common.Icons;
using PririDex.Common.Helpers;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;


namespace PririDex.ClientMaui.Components
{
    public class ImageCacheService : IImageCacheService
    {
        /// <summary>
        /// Built over the shared handler passed to the constructor and used only by
        /// EnsureCachedAsync; the archive in CacheImages is fetched with the client given there
        /// instead.
        /// </summary>
        readonly HttpClient _http;

        /// <summary>
        /// Cache folder, set once in the constructor; local image paths, the archive and its hash
        /// side file all live here.
        /// </summary>
        string _dir;

        /// <summary>
        /// Set by CacheImages; until then FileNameFor skips lookup-based names and falls back to
        /// hashed names.
        /// </summary>
        private LookupClassManager _lkpMngr;

        private string SubFolderName { get; set; } = string.Empty;

        /// <summary>
        /// Set only on the FILE: branch of CacheImages, which then returns at once on later calls;
        /// after a download it stays false, so each later call sends another request.
        /// </summary>
        private bool _imagesCached;

        // Tracks local paths of files confirmed to exist in _dir.
        // Removes the per-call File.Exists disk hit on images we
        // already know are present. Files deleted externally
        // would not be detected.
        private readonly ConcurrentDictionary<string, byte> _existingFiles
            = new(StringComparer.Ordinal);

        public ImageCacheService(SocketsHttpHandler sharedHandler)
        {
            // Passing false leaves the shared handler undisposed when this client is disposed.
            // HTTP/2 is asked for, but lower versions are accepted.
            _http = new HttpClient(sharedHandler, false)
            {
                DefaultRequestVersion = HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };
            _dir = Path.Combine(FileSystem.AppDataDirectory, "images");
            // Creates the folder if it is missing and does nothing if it exists, so later writes
            // can assume it is there.
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// Downloads the icon archive from the server (unless the url starts with "FILE:")
        /// and extracts it into the local cache folder.
        /// </summary>
        public async Task CacheImages(HttpClient client, LookupClassManager lkpMngr, string url)
        {
            if (_imagesCached)
                return;

            try
            {
                // Stored before any download, so FileNameFor can resolve lookup icons even if the
                // fetch below fails.
                _lkpMngr = lkpMngr;

                // A "FILE:" prefix means the archive is already at that local path. The prefix of
                // five characters is cut off, the download is skipped, and that archive is extracted.
                if(url.StartsWith("FILE:"))
                {
                    _imagesCached = true;
                    url = url.Substring(5);
                }

                // On the FILE: branch the archive is the given local path; otherwise it is written
                // to AllIcons.bin in the cache folder.
                string targetFilePath = _imagesCached ? url : Path.Combine(_dir, "AllIcons.bin");
                string targetFileHashPath = Path.Combine(_dir, "AllIcons.bin.hash");


                if (!_imagesCached)
                {
                    // The {hash} placeholder in the url is filled with the hash of the archive
                    // last extracted: from the side file if present, else computed from a leftover
                    // archive, else the literal X when nothing is cached.
                    if (File.Exists(targetFileHashPath))
                    {
                        string fileHashName = await File.ReadAllTextAsync(targetFileHashPath);

                        url = url.Replace("{hash}", HttpUtility.UrlEncode(fileHashName));

                    }
                    else if (File.Exists(targetFilePath))
                    {
                        string imageHash = HelpFunctions.CalculateFileSha256(targetFilePath);
                        url = url.Replace("{hash}", HttpUtility.UrlEncode(imageHash));
                    }
                    else
                    {
                        url = url.Replace("{hash}", HttpUtility.UrlEncode("X"));
                    }
                    
                    using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

                    // On failure the body is read and dropped, and the method returns without
                    // extracting; _imagesCached stays false, so a later call tries again.
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();  
                        return;
                    }

                    else
                    {
                        // Always re-download into the canonical filename.
                        if (File.Exists(targetFilePath))
                        {
                            File.Delete(targetFilePath);
                        }

                        using Stream responseStream = await response.Content.ReadAsStreamAsync();
                        using FileStream fileStream = new(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                        await responseStream.CopyToAsync(fileStream);
                        await responseStream.FlushAsync();
                        await fileStream.FlushAsync();
                        await fileStream.DisposeAsync();
                        await responseStream.DisposeAsync();
                    }
                }

                // Reached after a download or on the FILE: branch. The archive's hash is saved
                // before extraction and the archive is deleted afterwards, so on the next call
                // only the side file reports which archive was extracted; on the FILE: branch the
                // caller's archive file is deleted too.
                if (File.Exists(targetFilePath))
                {
                    string imageHash = HelpFunctions.CalculateFileSha256(targetFilePath);
                    StreamWriter sw = new StreamWriter(targetFileHashPath, false);
                    await sw.WriteAsync(imageHash);
                    await sw.DisposeAsync();

                    HelpFunctions.ExtractZipToFolder(targetFilePath, _dir);
                    File.Delete(targetFilePath);
                }
            }
            catch
            {
                // Swallow — callers fall back to the remote URL.
            }
        }

        /// <summary>
        /// Three naming schemes are tried in order. An icon with a size becomes name_size.png, e.g.
        /// IconName folder.ico with Size 32 gives folder_32.png. An image name keeps its extension
        /// with _0 added, e.g. logo.jpg gives logo_0.jpg. A lookup value or key is resolved to the
        /// item's image, and anything else gets a hashed name.
        /// </summary>
        public string FileNameFor(string remoteUrl)
        {
            UrlExtractResult uri = UrlExtractResult.ExtractInfoFromUrl(remoteUrl);

            if (!string.IsNullOrEmpty(uri.IconName))
            {
                // An icon name without a size is not used and falls through to the image name
                // check.
                if (uri.Size != null)
                    return Path.GetFileNameWithoutExtension(uri.IconName) + "_" + uri.Size.ToString() + ".png";
            }
            if (!string.IsNullOrEmpty(uri.ImageName))
            {
                return Path.GetFileNameWithoutExtension(uri.ImageName) + "_0" + Path.GetExtension(uri.ImageName);
            }
            if (_lkpMngr != null)
            {
                // Lookup names need the manager, a value or key, a class id and a size; any
                // missing piece leads to the hashed name.
                if(!string.IsNullOrEmpty(uri.LookupValue) || !string.IsNullOrEmpty(uri.LookupKey))
                {
                    if (uri != null)
                    {
                        if(uri.ClassId != null)
                        {
                            if (uri.Size != null)       // Only when size is set, look up the icon for the given lookup value or key, otherwise fall back to the hashed name.
                            {
                                if (_lkpMngr.LookupClasses != null)
                                {
                                    if (_lkpMngr.LookupClasses.TryGetValue(uri.ClassId.Value, out LookupClass? lookupClass))
                                    {
                                        var items = lookupClass.Items;
                                        string? imageName = null;
                                        if (items != null)
                                        {
                                            // The first item whose description equals the value or
                                            // whose key equals the key wins, so item order decides
                                            // between several matches.
                                            foreach (var item in items)
                                            {
                                                if (!string.IsNullOrEmpty(uri.LookupValue) && item.Description == uri.LookupValue)
                                                {
                                                    imageName = item.Image;
                                                    break;
                                                }
                                                else if (!string.IsNullOrEmpty(uri.LookupKey) && item.Key == uri.LookupKey)
                                                {
                                                    imageName = item.Image;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(imageName))
                                        {
                                            // ToUpper makes the .ico test case-insensitive; icons
                                            // become PNGs at the requested size, while other
                                            // images keep their extension with _0 added.
                                            if (imageName.ToUpper().EndsWith(".ICO"))
                                            {
                                                return Path.GetFileNameWithoutExtension(imageName) + "_" + uri.Size.ToString() + ".png";
                                            }
                                            else
                                            {
                                                return Path.GetFileNameWithoutExtension(imageName) + "_0" + Path.GetExtension(imageName);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Fallback: the lowercase hex SHA-256 of the whole URL string, 64 characters, plus the
            // URL path's extension lowercased, or .bin when the path has none. new Uri throws for
            // a relative URL, and that exception reaches the caller.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remoteUrl))).ToLowerInvariant();

            string ext = Path.GetExtension(new Uri(remoteUrl).AbsolutePath);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".bin";
            return hash + ext.ToLowerInvariant();
        }

        /// <summary>
        /// Resolves the same name as EnsureCachedAsync. Only positive checks are remembered, so a
        /// file that appears later is still found by a later call.
        /// </summary>
        public bool HasLocalFile(string remoteUrl)
        {
            bool fileExists = false;
            string name = FileNameFor(remoteUrl);

            if (string.IsNullOrWhiteSpace(name)) return false;

            name = LocalPathForFileName(name);

            if (_existingFiles.ContainsKey(name))
                return true;

            fileExists = File.Exists(name);

            if (fileExists)
            {
                // Cache the positive outcome for subsequent calls in this session.
                _existingFiles.TryAdd(name, 0);
            }

            return fileExists;
        }

        public bool IsActive()
        {
            return true; // This service is active all the time, but the actual caching logic is controlled by the Seltavan server via CacheImages.
        }

        public string GetLocalPath()
        {
            return _dir;
        }

        /// <summary>
        /// Uses the same order as CacheImages: the stored side file, then the hash of a leftover
        /// archive, then X when neither exists.
        /// </summary>
        public async Task<string> GetImageHashAsync()
        {
            string imageHash = "X";
            string targetFilePath = Path.Combine(_dir, "AllIcons.bin");
            string targetFileHashPath = Path.Combine(_dir, "AllIcons.bin.hash");

            if (File.Exists(targetFileHashPath))
            {
                imageHash = await File.ReadAllTextAsync(targetFileHashPath);

            }
            else if (File.Exists(targetFilePath))
            {
                imageHash = HelpFunctions.CalculateFileSha256(targetFilePath);
            }

            return imageHash;
        }

        public void UpdatePath(string subFolderName)
        {
            // Registers this instance as ConfigurationHelper.ImageCacheService.
            ConfigurationHelper.ImageCacheService = this;
        }

        // Useful for synchronous callers (component lifecycle, widget register) that
        // can't await. Returns the path in the cache folder, whether or not the file exists.
        public string LocalPathForFileName(string fileName)
        {
            return Path.Combine(_dir, fileName);
        }

        public async Task<string> EnsureCachedAsync(string remoteUrl, TimeSpan? maxAge = null, CancellationToken ct = default)
        {
            try
            {
                // Exceptions from FileNameFor, such as one for a relative URL, land in the catch
                // below and yield an empty string.
                string fileName = FileNameFor(remoteUrl);
                string local = LocalPathForFileName(fileName);

                if (File.Exists(local)) return local;
                // A .bin name is what the hashed fallback gives a URL path without an extension.
                // Such files are never fetched, and the empty string tells the caller that no
                // local copy exists.
                if (local.EndsWith(".bin")) // files of unknown type are not downloaded
                {
                    return string.Empty;
                }

                using HttpResponseMessage response = await _http.GetAsync(remoteUrl, ct);

                if (!response.IsSuccessStatusCode)
                {
                    // Remote failure
                    return string.Empty;
                }

                using Stream responseStream = await response.Content.ReadAsStreamAsync(ct);
                string tempLocal = local + ".tmp";

                // The copy goes to a temporary file that only takes the final name once it is
                // complete, so the File.Exists check above never sees a partial file.
                using (FileStream fileStream = File.Create(tempLocal))
                {
                    await responseStream.CopyToAsync(fileStream, ct);
                }
                // Overwriting lets the move succeed when the file already exists, such as one
                // stored by a concurrent call for the same URL.
                File.Move(tempLocal, local, true);

                return local;
            }
            catch
            {
                // Swallow: callers may fall back to remote.
            }
            // The empty string is the shared signal for every failure path; a real result is
            // always a path inside the cache folder.
            return string.Empty;
        }

        public string GetImagesFolder()
        {
            return _dir;
        }

        /// <summary>
        /// Builds a URL on the local virtual host with each segment escaped, e.g. the file name a
        /// b.png ends the URL as a%20b.png. A non-empty SubFolderName adds its own escaped segment
        /// before the name.
        /// </summary>
        public string GetVirtualHostUrl(string fileName)
        {
            if (!string.IsNullOrEmpty(SubFolderName))
                return "https://localcache/images/" + Uri.EscapeDataString(SubFolderName) + "/" + Uri.EscapeDataString(fileName);

            return "https://localcache/images/" + Uri.EscapeDataString(fileName);
        }
    }
}
