/*
 * Serves an HTML template file from a path supplied by a delegate, checks it before sending, and
 * caches each check result so unchanged content is not checked again. GetTemplateAsync opens the
 * file. InspectTemplateAsync reads the whole file, hashes it with SHA-256, and then either reuses
 * a cached TemplateInspection or runs TemplateValidator; CacheInspection stores the result under a
 * lock. The cache and its lock are static, so every instance shares them, and entries are keyed by
 * template kind name plus path. A client that sends the current hash gets 304; otherwise the open
 * stream becomes the response body and the hash goes out in X-Content-Hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using PririDex.Common.Splash;

namespace PririDex.Server.WebApi.Controllers
{
    internal sealed class TemplateServingCore
    {
        /// <summary>
        /// Size limit of 2,097,152 bytes (2 MiB); it also keeps the later (int) cast of the file
        /// length in range.
        /// </summary>
        private const long MaxTemplateBytes = 2097152;

        /// <summary>
        /// Guards CachedInspections; every read and write of the dictionary in this class happens
        /// inside a lock on this object.
        /// </summary>
        private static readonly object ValidationCacheLock = new object();
        private static readonly Dictionary<string, TemplateInspection> CachedInspections =
            new Dictionary<string, TemplateInspection>(StringComparer.OrdinalIgnoreCase);

        private readonly TemplateKindDescriptor _templateKind;
        private readonly string _templateLabel;
        /// <summary>
        /// Invoked on every request, so a change to the configured path takes effect without
        /// rebuilding the instance.
        /// </summary>
        private readonly Func<string> _templatePathProvider;
        private readonly ILog _logger;

        internal TemplateServingCore(TemplateKindDescriptor templateKind, string templateLabel,
            Func<string> templatePathProvider, ILog logger)
        {
            _templateKind = templateKind;
            _templateLabel = templateLabel;
            _templatePathProvider = templatePathProvider;
            _logger = logger;
        }

        /// <summary>
        /// Opens the template from the configured path and serves it, or reports not-found,
        /// not-modified, etc., as an <see cref="IActionResult"/>.
        /// </summary>
        internal async Task<IActionResult> GetTemplateAsync(HttpResponse response, string hash, CancellationToken cancellationToken)
        {
            // Set before anything else so that every outcome, including 404 and 304, carries
            // no-cache.
            response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue { NoCache = true };

            var templatePath = _templatePathProvider();
            // The file can still vanish or be locked after this check; the IOException and
            // UnauthorizedAccessException handlers below also turn that into 404.
            if (!System.IO.File.Exists(templatePath))
            {
                return new NotFoundResult();
            }

            FileStream templateStream = null;
            try
            {
                // A bufferSize of 1 turns off FileStream's own buffering, and the share flags let
                // other processes write, replace or delete the file while it is open here.
                templateStream = new FileStream(
                    path: templatePath,
                    mode: FileMode.Open,
                    access: FileAccess.Read,
                    share: FileShare.Read | FileShare.Write | FileShare.Delete,
                    bufferSize: 1,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous);

                var length = templateStream.Length;
                // Reads the whole file and rewinds the stream to position 0 before returning, so
                // the same stream can be served from its start.
                var inspection = await InspectTemplateAsync(templatePath, templateStream, length, cancellationToken);
                if (!inspection.IsValid || inspection.Hash == null)
                {
                    await templateStream.DisposeAsync();
                    return new NotFoundResult();
                }

                // The comparison ignores case, so an uppercase copy of the lowercase hex hash
                // still yields 304; a null client hash never matches, because inspection.Hash is
                // non-null here.
                if (string.Equals(hash, inspection.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    await templateStream.DisposeAsync();
                    return new StatusCodeResult((int)HttpStatusCode.NotModified);
                }

                response.Headers["X-Content-Hash"] = inspection.Hash;
                // Clearing templateStream hands the stream to FileStreamResult, which disposes it
                // after writing; otherwise the finally block would close it before the body is
                // sent.
                var contentStream = templateStream;
                templateStream = null;
                return new FileStreamResult(contentStream, "text/html; charset=utf-8");
            }
            catch (IOException)
            {
                // Also catches EndOfStreamException, which ReadExactlyAsync throws if the file
                // shrank after Length was read; cancellation is not caught and propagates.
                return new NotFoundResult();
            }
            catch (UnauthorizedAccessException)
            {
                return new NotFoundResult();
            }
            finally
            {
                if (templateStream != null)
                {
                    await templateStream.DisposeAsync();
                }
            }
        }

        private async Task<TemplateInspection> InspectTemplateAsync(string templatePath, FileStream templateStream,
            long templateLength, CancellationToken cancellationToken)
        {
            // The NUL separator keeps the kind name and the path apart, so different template
            // kinds that use one path get separate entries.
            var cacheKey = _templateKind.Name + "\0" + templatePath;
            // Oversized files are rejected without reading their bytes; a repeated oversize result
            // for the same path matches the stored entry, so the warning is logged once.
            if (templateLength > MaxTemplateBytes)
            {
                var oversize = TemplateInspection.Invalid(templatePath, templateLength, string.Empty,
                    $"The template exceeds the {MaxTemplateBytes}-byte limit.");
                if (CacheInspection(cacheKey, templatePath, ref oversize))
                {
                    LogInspection(oversize);
                }
                return oversize;
            }

            var templateBytes = new byte[(int)templateLength];
            await templateStream.ReadExactlyAsync(templateBytes, cancellationToken);
            templateStream.Position = 0;

            // Lowercase hex SHA-256 of the raw bytes; it serves both as the cache match value and,
            // for valid templates, as the hash sent to clients.
            var contentHash = Convert.ToHexString(SHA256.HashData(templateBytes)).ToLowerInvariant();
            // First lookup: when this path and content were already inspected, the cached result
            // is returned with no decoding, validation or logging.
            lock (ValidationCacheLock)
            {
                TemplateInspection cachedInspection;
                if (CachedInspections.TryGetValue(cacheKey, out cachedInspection) &&
                    cachedInspection.Matches(templatePath, contentHash))
                {
                    return cachedInspection;
                }
            }

            // Decoding and validation run outside the lock, so concurrent requests may both
            // validate the same content; CacheInspection decides which result is kept.
            var templateText = Encoding.UTF8.GetString(templateBytes);
            string failureReason = null;
            TemplateInspection inspection;
            if (!TemplateValidator.IsValid(_templateKind, templateText, out failureReason))
            {
                inspection = TemplateInspection.Invalid(templatePath, templateLength, contentHash, failureReason);
            }
            else
            {
                inspection = TemplateInspection.Valid(templatePath, templateLength, contentHash);
            }

            // Logs only when the entry was newly written, so a template is reported once per
            // change of content rather than on every request.
            if (CacheInspection(cacheKey, templatePath, ref inspection))
            {
                LogInspection(inspection);
            }
            return inspection;
        }

        /// <summary>
        /// Writes the inspection unless an entry with the same path and content hash already
        /// exists; in that case it swaps in the cached instance through ref and returns false.
        /// Otherwise it overwrites any entry for older content and returns true.
        /// </summary>
        private bool CacheInspection(string cacheKey, string templatePath, ref TemplateInspection inspection)
        {
            lock (ValidationCacheLock)
            {
                TemplateInspection cachedInspection;
                if (CachedInspections.TryGetValue(cacheKey, out cachedInspection) &&
                    cachedInspection.Matches(templatePath, inspection.ContentHash))
                {
                    inspection = cachedInspection;
                    return false;
                }

                CachedInspections[cacheKey] = inspection;
                return true;
            }
        }

        private void LogInspection(TemplateInspection inspection)
        {
            if (inspection.IsValid && inspection.Hash != null)
            {
                _logger.Info($"{_templateLabel} template active, {inspection.Length} bytes, hash {inspection.Hash}. " +
                    $"Path: {inspection.Path}");
            }
            else
            {
                _logger.Warn($"{_templateLabel} template rejected. Path: {inspection.Path}. " +
                    $"Reason: {inspection.FailureReason ?? "Unknown validation failure."}");
            }
        }

        /// <summary>
        /// Immutable result of one check. Valid results hold the content hash in both ContentHash
        /// and Hash; invalid ones keep ContentHash for cache matching, leave Hash null and set
        /// FailureReason.
        /// </summary>
        private sealed class TemplateInspection
        {
            private TemplateInspection(string path, long length, string contentHash, bool isValid, string hash, string failureReason)
            {
                Path = path;
                Length = length;
                ContentHash = contentHash;
                IsValid = isValid;
                Hash = hash;
                FailureReason = failureReason;
            }

            internal string Path { get; }
            internal long Length { get; }
            internal string ContentHash { get; }
            internal bool IsValid { get; }
            internal string Hash { get; }
            internal string FailureReason { get; }

            internal static TemplateInspection Valid(string path, long length, string hash) =>
                new TemplateInspection(path, length, hash, true, hash, null);

            internal static TemplateInspection Invalid(string path, long length, string contentHash, string failureReason) =>
                new TemplateInspection(path, length, contentHash, false, null, failureReason);

            /// <summary>
            /// The path match ignores case, like the cache dictionary, while the content hash must
            /// match exactly.
            /// </summary>
            internal bool Matches(string path, string contentHash) =>
                string.Equals(Path, path, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ContentHash, contentHash, StringComparison.Ordinal);
        }
    }
}
