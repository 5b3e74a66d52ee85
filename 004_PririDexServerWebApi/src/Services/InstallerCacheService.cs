/*
 * Keeps a local copy of the MAUI client installer and revalidates it against an upstream URL taken
 * from configuration. GetInstallerPathAsync rebuilds its settings from configuration on every call
 * and serves the cached file while its metadata counts as fresh. Otherwise it takes a one-slot
 * semaphore and refreshes the file, first from a version-suffixed URL and then from the configured
 * URL if that one returns 404 or 410. A failed refresh is stored in a shared field, and for five
 * minutes after it no refresh is tried for the same URL. The installer file and its JSON metadata
 * are each written to a temporary file first and then moved over the live one.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.Server.WebApi.Services;

public sealed class InstallerCacheService
{
    private const string InstallerFileName = "PririDex.ClientMaui.exe";

    public const string HttpClientName = "InstallerCache";

    /// <summary>
    /// The cooldown applies only while the recorded failure's URL equals the current primary URL,
    /// so configuring a different URL skips it.
    /// </summary>
    private static readonly TimeSpan RefreshFailureCooldown = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A refresh gets its own token with this limit instead of the caller's token, so only this
    /// timeout cancels a download once it has started.
    /// </summary>
    private static readonly TimeSpan RefreshTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The JsonPropertyName attributes on the metadata record fix the stored property names;
    /// camelCase only covers members without an attribute.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly IConfiguration _configuration;
    private readonly ILogger<InstallerCacheService> _logger;
    private readonly HttpClient _httpClient;
    private readonly string _expectedVersion;
    /// <summary>
    /// Has a single permit, so at most one refresh runs at a time through this instance.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Null means no failure is recorded. It is read and written through Volatile because callers
    /// that do not hold the gate read it too, and each successful refresh sets it back to null.
    /// </summary>
    private RefreshFailure? _lastRefreshFailure;

    public InstallerCacheService(IConfiguration configuration, IHttpClientFactory httpClientFactory,
        ILogger<InstallerCacheService> logger)
        : this(configuration, httpClientFactory, logger, PririDex.Common.Constants.Version.Value)
    {
    }

    /// <summary>
    /// Takes the expected version as a parameter instead of the shared constant.
    /// </summary>
    internal InstallerCacheService(IConfiguration configuration, IHttpClientFactory httpClientFactory,
        ILogger<InstallerCacheService> logger, string expectedVersion)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClient = httpClientFactory.CreateClient(HttpClientName);
        _expectedVersion = expectedVersion;
    }

    /// <summary>
    /// Puts the version before a trailing ".exe" while keeping any query or fragment; for example
    /// "/files/Setup.exe?x=1" with version "7" gives "/files/Setup_7.exe?x=1". It returns null for
    /// blank input or a path that does not end in .exe.
    /// </summary>
    internal static string? DeriveVersionedInstallerUrl(string configuredUrl, string version)
    {
        if (string.IsNullOrWhiteSpace(configuredUrl) || string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // Splits at the first '?' or '#', so a ".exe" that appears only inside the query or
        // fragment does not count.
        var queryIndex = configuredUrl.IndexOfAny(['?', '#']);
        var pathPart = queryIndex >= 0 ? configuredUrl[..queryIndex] : configuredUrl;
        var suffix = queryIndex >= 0 ? configuredUrl[queryIndex..] : string.Empty;

        // The match ignores case, and because the ^4 slice below copies the original text, an
        // ".EXE" extension keeps its casing.
        if (!pathPart.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return $"{pathPart[..^4]}_{version}{pathPart[^4..]}{suffix}";
    }

    /// <summary>
    /// Returns the path of the cached installer, or null when no upstream is configured or no file
    /// can be served. A refresh happens only after both the freshness check and the cooldown check
    /// fail.
    /// </summary>
    public async Task<string?> GetInstallerPathAsync(CancellationToken cancellationToken)
    {
        var settings = ReadSettings();
        if (settings is null || string.IsNullOrWhiteSpace(settings.UpstreamUrl))
        {
            return null;
        }

        var metadata = await ReadMetadataAsync(settings.MetadataPath, cancellationToken);
        if (IsFresh(settings, metadata))
        {
            _logger.LogInformation("Serving MAUI installer from fresh cache {CachePath}.", settings.InstallerPath);
            return settings.InstallerPath;
        }

        if (IsRefreshInCooldown(settings))
        {
            return ServeStaleOrUnavailable(settings, "Skipping the MAUI installer upstream refresh during the failure cooldown.");
        }

        // A zero timeout tries to take the gate without waiting, and the call returns false at
        // once if another refresh holds it.
        var ownsGate = await _refreshGate.WaitAsync(0, cancellationToken);
        // When a file exists the caller gets the stale copy right away. Only callers that have
        // nothing to serve wait for the running refresh.
        if (!ownsGate && File.Exists(settings.InstallerPath))
        {
            return ServeStaleOrUnavailable(settings, "Serving stale MAUI installer cache while another refresh is in progress.");
        }

        if (!ownsGate)
        {
            await _refreshGate.WaitAsync(cancellationToken);
        }

        try
        {
            // Settings and metadata are read again after the gate is taken, because the previous
            // holder may have refreshed the file or recorded a failure in the meantime.
            settings = ReadSettings();
            if (settings is null || string.IsNullOrWhiteSpace(settings.UpstreamUrl))
            {
                return null;
            }

            metadata = await ReadMetadataAsync(settings.MetadataPath, cancellationToken);
            if (IsFresh(settings, metadata))
            {
                _logger.LogInformation("Serving MAUI installer from cache refreshed by a concurrent request at {CachePath}.",
                    settings.InstallerPath);
                return settings.InstallerPath;
            }

            if (IsRefreshInCooldown(settings))
            {
                return ServeStaleOrUnavailable(settings, "Skipping the MAUI installer upstream refresh during the failure cooldown.");
            }

#pragma warning disable CA2016
            using var refreshTimeout = new CancellationTokenSource(RefreshTimeout);
            return await RefreshAsync(settings, metadata, refreshTimeout.Token);
#pragma warning restore CA2016
        }
        finally
        {
            // Both paths into the try block hold the gate, so this release always matches one
            // acquire. If the waiting WaitAsync throws, the try block is never entered and nothing
            // is released.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Only checks that the file exists, with no freshness or network check.
    /// </summary>
    public string? GetExistingInstallerPath()
    {
        var settings = ReadSettings();
        if (settings is null || string.IsNullOrWhiteSpace(settings.UpstreamUrl) || !File.Exists(settings.InstallerPath))
        {
            return null;
        }

        return settings.InstallerPath;
    }

    /// <summary>
    /// Rebuilds the paths and URLs from configuration on each call. When InstallerCachePath is
    /// blank, it uses a directory named after HttpClientName under AppPath.
    /// </summary>
    private InstallerCacheSettings? ReadSettings()
    {
        var configuredCachePath = _configuration["SeltavanConfiguration:InstallerCachePath"];
        var appPath = _configuration["SeltavanConfiguration:AppPath"];
        var installerCacheDirectory = configuredCachePath;
        if (string.IsNullOrWhiteSpace(installerCacheDirectory))
        {
            if (string.IsNullOrWhiteSpace(appPath))
            {
                _logger.LogWarning("The MAUI installer cache is unavailable because neither InstallerCachePath nor AppPath is configured.");
                return null;
            }

            installerCacheDirectory = Path.Combine(appPath, HttpClientName);
        }

        // Defaults to 60 minutes when the value is missing. A value of 0 makes the age check pass
        // only at zero elapsed time, so in practice every request revalidates.
        var revalidateMinutes = _configuration.GetValue<int>("SeltavanConfiguration:InstallerCacheRevalidateMinutes", 60);
        if (revalidateMinutes < 0)
        {
            _logger.LogWarning("InstallerCacheRevalidateMinutes {RevalidateMinutes} is negative; using the default of 60 minutes.", revalidateMinutes);
            revalidateMinutes = 60;
        }

        var installerCacheFullPath = Path.GetFullPath(installerCacheDirectory);
        var installerPath = Path.Combine(installerCacheFullPath, InstallerFileName);
        // A missing key becomes an empty string, which the callers treat as "no upstream" and
        // answer with null.
        var configuredUrl = (_configuration["SeltavanConfiguration:MauiInstaller"] ?? string.Empty).Trim();
        var versionedUrl = DeriveVersionedInstallerUrl(configuredUrl, _expectedVersion);
        // When a versioned URL can be derived it becomes the primary URL and the configured URL
        // becomes the fallback; otherwise the configured URL is primary and there is no fallback.
        // The metadata sits next to the installer, as "PririDex.ClientMaui.exe.meta.json".
        return new InstallerCacheSettings(
            versionedUrl ?? configuredUrl,
            versionedUrl is null ? null : configuredUrl,
            installerPath,
            installerPath + ".meta.json",
            TimeSpan.FromMinutes(revalidateMinutes));
    }

    /// <summary>
    /// Returns false when the installer file or its metadata is missing.
    /// </summary>
    private bool IsFresh(InstallerCacheSettings settings, InstallerCacheMetadata? metadata)
    {
        if (!File.Exists(settings.InstallerPath) || metadata is null)
        {
            return false;
        }

        // A copy fetched from the versioned URL is fresh no matter how old it is.
        if (settings.FallbackUpstreamUrl is not null
            && string.Equals(metadata.UpstreamUrl, settings.UpstreamUrl, StringComparison.Ordinal))
        {
            return true;
        }

        // Without a versioned URL, the metadata URL must equal the configured URL. With one, it
        // must equal the fallback URL, because the first check already handled the versioned URL.
        var primaryMetadataMatches = settings.FallbackUpstreamUrl is null
            ? string.Equals(metadata.UpstreamUrl, settings.UpstreamUrl, StringComparison.Ordinal)
            : string.Equals(metadata.UpstreamUrl, settings.FallbackUpstreamUrl, StringComparison.Ordinal);

        // The stored version is checked only when a fallback exists, so an unversioned copy
        // fetched for an older expected version is not reused.
        var metadataVersionMatches = settings.FallbackUpstreamUrl is null
            || string.Equals(metadata.ExpectedVersion, _expectedVersion, StringComparison.Ordinal);

        // For example, with a 60-minute interval, a copy fetched 61 minutes ago fails this check
        // and causes a revalidation.
        return primaryMetadataMatches
               && metadataVersionMatches
               && DateTimeOffset.UtcNow - metadata.FetchedUtc <= settings.RevalidateInterval;
    }

    private bool IsRefreshInCooldown(InstallerCacheSettings settings)
    {
        var failure = Volatile.Read(ref _lastRefreshFailure);
        return failure is not null
               && string.Equals(failure.UpstreamUrl, settings.UpstreamUrl, StringComparison.Ordinal)
               && DateTimeOffset.UtcNow - failure.FailedUtc <= RefreshFailureCooldown;
    }

    /// <summary>
    /// Returns null when the metadata file is missing, unreadable or not valid JSON, and the
    /// callers then treat the cache as having no metadata. The share flags let a concurrent replace
    /// or delete go ahead while the file is open here.
    /// </summary>
    private async Task<InstallerCacheMetadata?> ReadMetadataAsync(string metadataPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(
                metadataPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                4096,
                useAsync: true);
            return await JsonSerializer.DeserializeAsync<InstallerCacheMetadata>(stream, MetadataSerializerOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Ignoring unreadable MAUI installer cache metadata at {MetadataPath}.", metadataPath);
            return null;
        }
    }

    /// <summary>
    /// Returns the installer path on success. On a timeout or a handled error, it records a failure
    /// against the primary URL (even when the fallback is the one that failed) and serves any stale
    /// file. Other exception types are not caught here.
    /// </summary>
    private async Task<string?> RefreshAsync(InstallerCacheSettings settings, InstallerCacheMetadata? metadata, CancellationToken cancellationToken)
    {
        try
        {
            // The installer path is built from a full path, so it always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(settings.InstallerPath)!);

            var result = await RefreshFromUpstreamAsync(settings, metadata, settings.UpstreamUrl, cancellationToken);
            // The fallback is tried only on 404 or 410. Other errors from the versioned URL throw
            // and skip the fallback.
            if (result == UpstreamRefreshResult.NotFound && settings.FallbackUpstreamUrl is not null)
            {
                _logger.LogWarning("The versioned MAUI installer is not published upstream; falling back to unversioned URL {FallbackUpstreamUrl}.",
                    settings.FallbackUpstreamUrl);
                result = await RefreshFromUpstreamAsync(settings, metadata, settings.FallbackUpstreamUrl, cancellationToken);
            }

            if (result != UpstreamRefreshResult.Success)
            {
                // Turns a final NotFound into the HttpRequestException handled below, so it also
                // starts the cooldown.
                throw new HttpRequestException("The MAUI installer upstream returned 404 or 410.");
            }

            return settings.InstallerPath;
        }
        catch (OperationCanceledException)
        {
            RecordRefreshFailure(settings);
            return ServeStaleOrUnavailable(settings, "The MAUI installer upstream request timed out.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException
                                                 or JsonException or UriFormatException)
        {
            RecordRefreshFailure(settings);
            return ServeStaleOrUnavailable(settings, "The MAUI installer cache refresh failed.", exception);
        }
    }

    private async Task<UpstreamRefreshResult> RefreshFromUpstreamAsync(
        InstallerCacheSettings settings,
        InstallerCacheMetadata? metadata,
        string upstreamUrl,
        CancellationToken cancellationToken)
    {
        using var request = CreateUpstreamRequest(settings, metadata, upstreamUrl);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // without being buffered in memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
        {
            return UpstreamRefreshResult.NotFound;
        }

        // A 304 is accepted only when a file and its metadata exist. Otherwise
        // EnsureSuccessStatusCode throws on it, because 304 is not a 2xx status.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified
            && File.Exists(settings.InstallerPath)
            && metadata is not null)
        {
            // Keeps the stored ETag and Last-Modified values and updates the fetch time, the URL
            // and the version.
            var refreshedMetadata = metadata with { FetchedUtc = DateTimeOffset.UtcNow, UpstreamUrl = upstreamUrl, ExpectedVersion = _expectedVersion };
            await WriteMetadataAsync(settings.MetadataPath, refreshedMetadata, cancellationToken);
            Volatile.Write(ref _lastRefreshFailure, null);
            _logger.LogInformation("Revalidated unchanged MAUI installer cache from {UpstreamUrl}.", upstreamUrl);
            return UpstreamRefreshResult.Success;
        }

        response.EnsureSuccessStatusCode();

        // This metadata is written only after the installer has been replaced, so if the download
        // fails the old metadata still describes the old file.
        var replacementMetadata = new InstallerCacheMetadata(
            response.Headers.ETag?.ToString(),
            response.Content.Headers.LastModified,
            DateTimeOffset.UtcNow,
            upstreamUrl,
            _expectedVersion);

        await ReplaceInstallerAsync(response, settings.InstallerPath, cancellationToken);
        await WriteMetadataAsync(settings.MetadataPath, replacementMetadata, cancellationToken);
        Volatile.Write(ref _lastRefreshFailure, null);
        _logger.LogInformation("Fetched MAUI installer from {UpstreamUrl} into {CachePath}.", upstreamUrl, settings.InstallerPath);
        return UpstreamRefreshResult.Success;
    }

    private void RecordRefreshFailure(InstallerCacheSettings settings) =>
        Volatile.Write(ref _lastRefreshFailure, new RefreshFailure(settings.UpstreamUrl, DateTimeOffset.UtcNow));

    /// <summary>
    /// Adds If-None-Match and If-Modified-Since only when a cached file exists and its metadata
    /// came from this same URL; otherwise it sends a plain GET.
    /// </summary>
    private static HttpRequestMessage CreateUpstreamRequest(
        InstallerCacheSettings settings,
        InstallerCacheMetadata? metadata,
        string upstreamUrl)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, upstreamUrl);
        if (metadata is null || !File.Exists(settings.InstallerPath)
            || !string.Equals(metadata.UpstreamUrl, upstreamUrl, StringComparison.Ordinal))
        {
            return request;
        }

        // A stored ETag that fails to parse is left out instead of throwing.
        if (!string.IsNullOrWhiteSpace(metadata.ETag) && EntityTagHeaderValue.TryParse(metadata.ETag, out var etag))
        {
            request.Headers.IfNoneMatch.Add(etag);
        }

        if (metadata.LastModified is not null)
        {
            request.Headers.IfModifiedSince = metadata.LastModified;
        }

        return request;
    }

    private static async Task ReplaceInstallerAsync(HttpResponseMessage response, string installerPath, CancellationToken cancellationToken)
    {
        // The GUID suffix keeps temporary names unique, and CreateNew throws rather than overwrite
        // an existing file. The temporary file is created in the same directory as the target.
        var temporaryPath = installerPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                await using (var destination = new FileStream(
                                 temporaryPath,
                                 FileMode.CreateNew,
                                 FileAccess.Write,
                                 FileShare.None,
                                 81920,
                                 useAsync: true))
                {
                    await source.CopyToAsync(destination, cancellationToken);
                    await destination.FlushAsync(cancellationToken);
                }

                // Runs after the destination stream has been disposed, so the temporary file is
                // closed before it is moved.
                ReplaceFile(temporaryPath, installerPath);
            }
        }
        finally
        {
            // After a successful move the temporary file is already gone, and File.Delete does not
            // throw when a file is missing, so this only removes what a failed write left behind.
            File.Delete(temporaryPath);
        }
    }

    private static async Task WriteMetadataAsync(string metadataPath, InstallerCacheMetadata metadata, CancellationToken cancellationToken)
    {
        var temporaryPath = metadataPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             4096,
                             useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, metadata, MetadataSerializerOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            ReplaceFile(temporaryPath, metadataPath);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Moves the file when no target exists. Otherwise File.Replace swaps it into place, and the
    /// backup it makes is deleted afterwards.
    /// </summary>
    private static void ReplaceFile(string temporaryPath, string destinationPath)
    {
        if (!File.Exists(destinationPath))
        {
            File.Move(temporaryPath, destinationPath);
            return;
        }

        var backupPath = destinationPath + $".{Guid.NewGuid():N}.bak";
        try
        {
            File.Replace(temporaryPath, destinationPath, backupPath, ignoreMetadataErrors: true);
        }
        finally
        {
            File.Delete(backupPath);
        }
    }

    /// <summary>
    /// Serves any existing file without regard to its age and returns null otherwise. Both outcomes
    /// log a warning that includes the exception, if one is passed.
    /// </summary>
    private string? ServeStaleOrUnavailable(InstallerCacheSettings settings, string message, Exception? exception = null)
    {
        if (File.Exists(settings.InstallerPath))
        {
            _logger.LogWarning(exception, "{Message} Serving stale MAUI installer cache {CachePath}.", message, settings.InstallerPath);
            return settings.InstallerPath;
        }

        _logger.LogWarning(exception, "{Message} No cached MAUI installer is available.", message);
        return null;
    }

    private sealed record InstallerCacheSettings(
        string UpstreamUrl,
        string? FallbackUpstreamUrl,
        string InstallerPath,
        string MetadataPath,
        TimeSpan RevalidateInterval);

    /// <summary>
    /// The on-disk JSON shape of the cache metadata. FetchedUtc is the time of the last download or
    /// 304 revalidation, not the upstream modification time.
    /// </summary>
    private sealed record InstallerCacheMetadata(
        [property: JsonPropertyName("etag")] string? ETag,
        [property: JsonPropertyName("lastModified")] DateTimeOffset? LastModified,
        [property: JsonPropertyName("fetchedUtc")] DateTimeOffset FetchedUtc,
        [property: JsonPropertyName("upstreamUrl")] string UpstreamUrl,
        [property: JsonPropertyName("expectedVersion")] string ExpectedVersion);

    private sealed record RefreshFailure(string UpstreamUrl, DateTimeOffset FailedUtc);

    /// <summary>
    /// NotFound stands for a 404 or 410 response. Any other failure is thrown as an exception
    /// rather than returned.
    /// </summary>
    private enum UpstreamRefreshResult
    {
        Success,
        NotFound
    }
}
