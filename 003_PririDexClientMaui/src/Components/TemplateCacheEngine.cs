/*
 * Keeps one HTML template of a given kind cached on disk for a resolved API address, and in memory
 * for whichever address is currently active. RefreshAsync sends a conditional request carrying the
 * local content hash. RefreshAsync and LoadActiveTemplateFromDiskAsync run one at a time under a
 * shared semaphore; each resolves a HostContext, marks its address active, and publishes HTML only
 * while that address is still active. Downloads and cached files are capped at 2,097,152 bytes (2
 * × 1024 × 1024) and must pass TemplateValidator before use. Readers get the published HTML
 * through GetActiveTemplateHtml without taking any lock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Helpers;
using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Components;

internal sealed class TemplateCacheEngine
{
   /// <summary>
   /// Covers the hash read and the HTTP exchange only, because the linked source is created after
   /// the semaphore wait and the first disk warm-up, which use the caller's token alone.
   /// </summary>
   private static readonly TimeSpan RefreshTimeout = TimeSpan.FromSeconds(10);

   private readonly TemplateKindDescriptor _templateKind;
   private readonly IHttpClientFactory _httpClientFactory;
   private readonly string? _appDataDirectory;
   private readonly Action<string> _log;
   /// <summary>
   /// Serializes refreshes and disk loads so cache file writes, reads and deletes from different
   /// calls never interleave.
   /// </summary>
   private readonly SemaphoreSlim _operationLock = new(1, 1);
   /// <summary>
   /// Guards the pairing of _activeApiAddress and _activeTemplateHtml, so HTML is published only
   /// while its address is still the active one.
   /// </summary>
   private readonly object _activeStateLock = new();

   private string? _activeApiAddress;
   private string? _activeTemplateHtml;

   private string TemplateDisplayName
   {
      get
      {
         var name = _templateKind.Name;
         // Upper-cases only the first character for log text, e.g. "icon" becomes "Icon".
         return char.ToUpperInvariant(name[0]) + name[1..];
      }
   }

   internal TemplateCacheEngine(
      TemplateKindDescriptor templateKind,
      IHttpClientFactory httpClientFactory,
      string? appDataDirectory,
      Action<string> log)
   {
      ArgumentNullException.ThrowIfNull(templateKind);
      ArgumentNullException.ThrowIfNull(httpClientFactory);
      ArgumentException.ThrowIfNullOrWhiteSpace(appDataDirectory);
      ArgumentNullException.ThrowIfNull(log);

      _templateKind = templateKind;
      _httpClientFactory = httpClientFactory;
      _appDataDirectory = appDataDirectory;
      _log = log;
   }

   /// <summary>
   /// Lock-free read of the published HTML; null means nothing is published for the active address.
   /// </summary>
   internal string? GetActiveTemplateHtml() => Volatile.Read(ref _activeTemplateHtml);

   /// <summary>
   /// Returns Retry on an unresolvable address, a status other than 200/304/404, a rejected body, a
   /// timeout, cancellation or any exception. It returns Unchanged on 304, and Updated on 404 or
   /// after a new template is saved.
   /// </summary>
   internal async Task<TemplateRefreshOutcome> RefreshAsync(
      string? apiAddress,
      CancellationToken cancellationToken)
   {
      if (!TryGetHostContext(apiAddress, out var context))
      {
         _log($"{TemplateDisplayName} template refresh skipped because the current API address is invalid.");
         return TemplateRefreshOutcome.Retry;
      }

      // Done before waiting for the semaphore so a newer address takes over at once; an older call
      // still in flight then cannot publish, since SetActiveTemplateIfCurrent compares addresses.
      ActivateHost(context);
      // Lets finally release the semaphore only if WaitAsync actually acquired it, e.g. not when
      // cancellation fires while waiting.
      var lockTaken = false;

      try
      {
         await _operationLock.WaitAsync(cancellationToken);
         lockTaken = true;

         // After a host switch the memory copy is empty; loading the disk copy first keeps a
         // template available even if the network step fails.
         await WarmActiveTemplateFromDiskIfMissingAsync(context, cancellationToken);

         using var refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         refreshCancellation.CancelAfter(RefreshTimeout);
         var refreshToken = refreshCancellation.Token;

         // Sent to the server so it can answer 304 when the cached content is current.
         var localHash = await ReadLocalHashAsync(context, refreshToken);
         var requestUri = SplashTemplateLocation.BuildRequestUri(_templateKind, context.ApiBaseUri, localHash);

         using var http = _httpClientFactory.CreateClient("Icons");
         // ResponseHeadersRead lets the status and Content-Length be checked before the body is
         // read.
         using var response = await http.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, refreshToken);

         if (response.StatusCode == HttpStatusCode.NotModified)
         {
            await WarmActiveTemplateFromDiskIfMissingAsync(context, refreshToken);
            return TemplateRefreshOutcome.Unchanged;
         }

         if (response.StatusCode == HttpStatusCode.NotFound)
         {
            // A 404 is taken to mean the server has no template: the cache and the published copy
            // are cleared, and the outcome counts as Updated.
            DeleteCache(context);
            SetActiveTemplateIfCurrent(context, null);
            return TemplateRefreshOutcome.Updated;
         }

         if (response.StatusCode != HttpStatusCode.OK)
         {
            _log($"{TemplateDisplayName} template refresh kept the current cache after HTTP {(int)response.StatusCode}.");
            return TemplateRefreshOutcome.Retry;
         }

         var html = await ReadBoundedUtf8Async(response.Content, refreshToken);
         if (!TemplateValidator.IsValid(_templateKind, html, out var validationError))
         {
            _log($"{TemplateDisplayName} template download rejected: {validationError}");
            return TemplateRefreshOutcome.Retry;
         }

         // The server's X-Content-Hash is preferred so the next request sends the server's own
         // value. Otherwise the hash is lowercase SHA-256 hex of the UTF-8 HTML, the same form
         // ReadLocalHashAsync computes.
         var responseHash = GetResponseHash(response) ?? CalculateHtmlHash(html);
         await WriteCacheAtomicallyAsync(context, html, responseHash, refreshToken);
         SetActiveTemplateIfCurrent(context, html);
         return TemplateRefreshOutcome.Updated;
      }
      catch (OperationCanceledException)
      {
         // Both caller cancellation and the ten-second timeout end here; neither propagates, and
         // both yield Retry.
         _log($"{TemplateDisplayName} template refresh was cancelled or exceeded its ten-second timeout.");
         return TemplateRefreshOutcome.Retry;
      }
      catch (Exception exception)
      {
         _log($"{TemplateDisplayName} template refresh kept the current cache: {exception.Message}");
         return TemplateRefreshOutcome.Retry;
      }
      finally
      {
         if (lockTaken)
         {
            _operationLock.Release();
         }
      }
   }

   /// <summary>
   /// Uses the last active address, falling back to defaultApiAddress. Unlike RefreshAsync,
   /// cancellation propagates here. It returns null when the address is unresolvable, no valid
   /// cache exists, or reading fails.
   /// </summary>
   internal async Task<string?> LoadActiveTemplateFromDiskAsync(
      string? defaultApiAddress,
      CancellationToken cancellationToken = default)
   {
      HostContext? context = null;
      var lockTaken = false;

      try
      {
         await _operationLock.WaitAsync(cancellationToken);
         lockTaken = true;

         if (!TryGetHostContext(Volatile.Read(ref _activeApiAddress) ?? defaultApiAddress, out var hostContext))
         {
            return null;
         }

         context = hostContext;
         ActivateHost(context);

         var html = await LoadValidatedTemplateFromDiskAsync(context, cancellationToken);
         // Another call may have switched the active address while the file was read; the stale
         // HTML is then not returned.
         return IsActiveHost(context) ? html : null;
      }
      catch (Exception exception) when (exception is not OperationCanceledException)
      {
         _log($"Cached {_templateKind.Name} template could not be read: {exception.Message}");
         // Null when the failure happened before the address was resolved, so there is nothing to
         // clear.
         if (context is not null)
         {
            SetActiveTemplateIfCurrent(context, null);
         }

         return null;
      }
      finally
      {
         if (lockTaken)
         {
            _operationLock.Release();
         }
      }
   }

   /// <summary>
   /// Clears the published HTML only when the address changes, so re-activating the same address
   /// keeps it.
   /// </summary>
   private void ActivateHost(HostContext context)
   {
      var apiAddress = context.ApiBaseUri.AbsoluteUri;

      lock (_activeStateLock)
      {
         if (!string.Equals(_activeApiAddress, apiAddress, StringComparison.Ordinal))
         {
            Volatile.Write(ref _activeTemplateHtml, null);
         }

         Volatile.Write(ref _activeApiAddress, apiAddress);
      }
   }

   private bool IsActiveHost(HostContext context)
   {
      lock (_activeStateLock)
      {
         return string.Equals(_activeApiAddress, context.ApiBaseUri.AbsoluteUri, StringComparison.Ordinal);
      }
   }

   private void SetActiveTemplateIfCurrent(HostContext context, string? html)
   {
      lock (_activeStateLock)
      {
         if (string.Equals(_activeApiAddress, context.ApiBaseUri.AbsoluteUri, StringComparison.Ordinal))
         {
            Volatile.Write(ref _activeTemplateHtml, html);
         }
      }
   }

   private async Task WarmActiveTemplateFromDiskIfMissingAsync(
      HostContext context,
      CancellationToken cancellationToken)
   {
      // A non-null value can only belong to the active address, because ActivateHost clears it on
      // every address change.
      if (Volatile.Read(ref _activeTemplateHtml) is null)
      {
         _ = await LoadValidatedTemplateFromDiskAsync(context, cancellationToken);
      }
   }

   private async Task<string?> LoadValidatedTemplateFromDiskAsync(
      HostContext context,
      CancellationToken cancellationToken)
   {
      // Without a template the hash file is meaningless, so it is removed with the published copy.
      if (!File.Exists(context.TemplatePath))
      {
         DeleteFileIfPresent(context.HashPath);
         SetActiveTemplateIfCurrent(context, null);
         return null;
      }

      var length = new FileInfo(context.TemplatePath).Length;
      // Checked before reading, so empty files and files over the limit are deleted without
      // loading them.
      if (length is <= 0 or > 2097152)
      {
         _log($"Cached {_templateKind.Name} template rejected because its length is {length} bytes.");
         DeleteCache(context);
         SetActiveTemplateIfCurrent(context, null);
         return null;
      }

      var html = await ReadBoundedUtf8FileAsync(context.TemplatePath, cancellationToken);
      if (!TemplateValidator.IsValid(_templateKind, html, out var validationError))
      {
         _log($"Cached {_templateKind.Name} template rejected: {validationError}");
         DeleteCache(context);
         SetActiveTemplateIfCurrent(context, null);
         return null;
      }

      SetActiveTemplateIfCurrent(context, html);
      return html;
   }

   private static async Task<string?> ReadLocalHashAsync(HostContext context, CancellationToken cancellationToken)
   {
      if (!File.Exists(context.TemplatePath))
      {
         DeleteFileIfPresent(context.HashPath);
         return null;
      }

      // A stored hash, trimmed, is used as is; the template is hashed only when this file is
      // missing or blank.
      if (File.Exists(context.HashPath))
      {
         var storedHash = await File.ReadAllTextAsync(context.HashPath, cancellationToken);
         if (!string.IsNullOrWhiteSpace(storedHash))
         {
            return storedHash.Trim();
         }
      }

      // Hashes the file on the thread pool and lowercases it to match CalculateHtmlHash output.
      return await Task.Run(() => HelpFunctions.CalculateFileSha256(context.TemplatePath).ToLowerInvariant(), cancellationToken);
   }

   private static async Task<string> ReadBoundedUtf8Async(HttpContent content, CancellationToken cancellationToken)
   {
      var length = content.Headers.ContentLength;
      // A missing Content-Length compares false and passes, leaving the limit to the streaming
      // read.
      if (length > 2097152L)
      {
         throw new InvalidDataException($"Template exceeds the {2097152}-byte limit.");
      }

      await using var input = await content.ReadAsStreamAsync(cancellationToken);
      return await ReadBoundedUtf8StreamAsync(input, cancellationToken);
   }

   private static async Task<string> ReadBoundedUtf8FileAsync(string path, CancellationToken cancellationToken)
   {
      // Sharing write and delete keeps the read from blocking other processes that replace or
      // remove the file.
      await using var input = new FileStream(
         path,
         FileMode.Open,
         FileAccess.Read,
         FileShare.Read | FileShare.Write | FileShare.Delete,
         bufferSize: 64 * 1024,
         useAsync: true);

      return await ReadBoundedUtf8StreamAsync(input, cancellationToken);
   }

   private static async Task<string> ReadBoundedUtf8StreamAsync(Stream input, CancellationToken cancellationToken)
   {
      using var output = new MemoryStream();
      var buffer = new byte[64 * 1024];

      while (true)
      {
         var read = await input.ReadAsync(buffer, cancellationToken);
         if (read == 0)
         {
            break;
         }

         // Checked before writing, e.g. 2,090,000 bytes buffered plus a 65,536-byte read throws,
         // so the buffer never exceeds the limit.
         if (output.Length + read > 2097152L)
         {
            throw new InvalidDataException($"Template exceeds the {2097152}-byte limit.");
         }

         await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
      }

      // GetBuffer avoids a copy; the length bound skips the unused capacity the MemoryStream may
      // hold.
      return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
   }

   private static string? GetResponseHash(HttpResponseMessage response)
   {
      if (!response.Headers.TryGetValues("X-Content-Hash", out var values))
      {
         return null;
      }

      var value = values.FirstOrDefault();
      return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
   }

   private static string CalculateHtmlHash(string html)
   {
      var bytes = Encoding.UTF8.GetBytes(html);
      return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
   }

   private static async Task WriteCacheAtomicallyAsync(
      HostContext context,
      string html,
      string contentHash,
      CancellationToken cancellationToken)
   {
      // Temp files sit in the cache directory so each Move replaces the target within one
      // directory. The finally block removes only leftovers, since moved temp paths no longer
      // exist.
      Directory.CreateDirectory(context.CacheDirectory);

      var templateTempPath = Path.Combine(context.CacheDirectory, $"{Guid.NewGuid():N}.html.tmp");
      var hashTempPath = Path.Combine(context.CacheDirectory, $"{Guid.NewGuid():N}.hash.tmp");

      try
      {
         // Written without a BOM, so the file bytes equal the UTF-8 bytes hashed by
         // CalculateHtmlHash and a recomputed file hash matches.
         await File.WriteAllTextAsync(templateTempPath, html, new UTF8Encoding(false), cancellationToken);
         await File.WriteAllTextAsync(hashTempPath, contentHash, cancellationToken);

         File.Move(templateTempPath, context.TemplatePath, overwrite: true);
         File.Move(hashTempPath, context.HashPath, overwrite: true);
      }
      finally
      {
         DeleteFileIfPresent(templateTempPath);
         DeleteFileIfPresent(hashTempPath);
      }
   }

   private static void DeleteCache(HostContext context)
   {
      DeleteFileIfPresent(context.TemplatePath);
      DeleteFileIfPresent(context.HashPath);
   }

   /// <summary>
   /// File.Delete does not throw for a missing file; IO and access errors are swallowed.
   /// </summary>
   private static void DeleteFileIfPresent(string path)
   {
      try
      {
         File.Delete(path);
      }
      catch (IOException)
      {
      }
      catch (UnauthorizedAccessException)
      {
         // Local cache cleanup must not affect the rest of the application.
      }
   }

   /// <summary>
   /// On failure context is set to null! and must not be used; callers check the return value
   /// first.
   /// </summary>
   private bool TryGetHostContext(string? apiAddress, out HostContext context)
   {
      if (!SplashTemplateLocation.TryResolve(
         _templateKind,
         apiAddress,
         _appDataDirectory,
         out var apiBaseUri,
         out var cacheDirectory,
         out var templatePath,
         out var hashPath))
      {
         context = null!;
         return false;
      }

      context = new HostContext(apiBaseUri, cacheDirectory, templatePath, hashPath);
      return true;
   }

   /// <summary>
   /// ApiBaseUri.AbsoluteUri is the key compared, ordinally, against _activeApiAddress.
   /// </summary>
   private sealed record HostContext(
      System.Uri ApiBaseUri,
      string CacheDirectory,
      string TemplatePath,
      string HashPath);
}
