/*
 * Keeps a locally stored copy of the wait template HTML up to date by delegating download, storage
 * and selection to a TemplateCacheEngine set up for the Wait kind, which logs through
 * Log4NetLogger. One refresh overload takes the server address from the shared configuration and
 * skips with a log entry while none is set; the other takes an explicit base Uri.
 * GetActiveTemplateHtml returns whatever template the engine currently holds.
 */
using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Components;

public sealed class WaitTemplateService : IWaitTemplateService
{
    private readonly TemplateCacheEngine _cacheEngine;

    /// <summary>
    /// Uses the MAUI app data folder; the second constructor serves hosts without that platform
    /// API.
    /// </summary>
    public WaitTemplateService(IHttpClientFactory httpClientFactory)
        : this(httpClientFactory, FileSystem.AppDataDirectory)
    {
    }

    /// <summary>Storage under the given app data folder (a host without a MAUI platform).</summary>
    public WaitTemplateService(IHttpClientFactory httpClientFactory, string appDataDirectory)
    {
        _cacheEngine = new TemplateCacheEngine(
            TemplateKinds.Wait,
            httpClientFactory,
            appDataDirectory,
            Log);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (PririDex.Common.Models.Identity.ConfigurationHelper.RequireConfiguration)
        {
            Log("Wait template refresh skipped: no server address is configured yet.");
            return;
        }

        await _cacheEngine.RefreshAsync(
            PririDex.Common.Models.Identity.ConfigurationHelper.ApiAddress,
            cancellationToken);
    }

    public async Task RefreshAsync(Uri apiBaseUri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(apiBaseUri);
        // AbsoluteUri passes the full normalized address string to the engine.
        await _cacheEngine.RefreshAsync(apiBaseUri.AbsoluteUri, cancellationToken);
    }

    public string GetActiveTemplateHtml()
    {
        return _cacheEngine.GetActiveTemplateHtml();
    }

    private static void Log(string message)
    {
        PririDex.Common.Logging.Log4NetLogger.Info(typeof(WaitTemplateService), message);
    }
}
