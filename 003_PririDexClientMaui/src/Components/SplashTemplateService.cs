using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Serves and refreshes the cached splash template; storage lives under the app data directory,
/// and engine messages go to log4net at Info level.
/// </summary>
public sealed class SplashTemplateService : ISplashTemplateService
{
    private readonly TemplateCacheEngine _cacheEngine;

    public SplashTemplateService(IHttpClientFactory httpClientFactory)
        : this(httpClientFactory, FileSystem.AppDataDirectory)
    {
    }

    /// <summary>Storage under the given app data folder (a host without a MAUI platform).</summary>
    public SplashTemplateService(IHttpClientFactory httpClientFactory, string appDataDirectory)
    {
        _cacheEngine = new TemplateCacheEngine(
            TemplateKinds.Splash,
            httpClientFactory,
            appDataDirectory,
            Log);
    }

    public Task<SplashTemplateRefreshOutcome> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Without a configured server there is nothing to fetch; the cache stays as it is.
        if (PririDex.Common.Models.Identity.ConfigurationHelper.RequireConfiguration)
        {
            Log("Splash template refresh skipped: no server address is configured yet.");
            return Task.FromResult(SplashTemplateRefreshOutcome.Unchanged);
        }

        return RefreshCoreAsync(PririDex.Common.Models.Identity.ConfigurationHelper.ApiAddress, cancellationToken);
    }

    public Task<SplashTemplateRefreshOutcome> RefreshAsync(Uri apiBaseUri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(apiBaseUri);
        return RefreshCoreAsync(apiBaseUri.AbsoluteUri, cancellationToken);
    }

    /// <summary>The active template, loaded from the disk cache when no refresh has shown one yet.</summary>
    public async Task<string> GetActiveTemplateHtmlAsync()
    {
        string? html = _cacheEngine.GetActiveTemplateHtml()
            ?? await _cacheEngine.LoadActiveTemplateFromDiskAsync(PririDex.Common.Models.Identity.ConfigurationHelper.ApiAddress);
        return html ?? string.Empty;
    }

    private async Task<SplashTemplateRefreshOutcome> RefreshCoreAsync(string? apiAddress, CancellationToken cancellationToken)
    {
        // The two enums differ in member order, so they are mapped by name.
        return await _cacheEngine.RefreshAsync(apiAddress, cancellationToken) switch
        {
            TemplateRefreshOutcome.Updated => SplashTemplateRefreshOutcome.Changed,
            TemplateRefreshOutcome.Unchanged => SplashTemplateRefreshOutcome.Unchanged,
            _ => SplashTemplateRefreshOutcome.Failed,
        };
    }

    private static void Log(string message)
    {
        PririDex.Common.Logging.Log4NetLogger.Info(typeof(SplashTemplateService), message);
    }
}
