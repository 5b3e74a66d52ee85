/*
 * Refreshes the splash template, optionally against a given API base URI, and reports Unchanged,
 * Changed or Failed. The active template HTML is read asynchronously.
 */
namespace PririDex.Common.Splash;

public enum SplashTemplateRefreshOutcome
{
    Unchanged,
    Changed,
    Failed
}

public interface ISplashTemplateService
{
    Task<SplashTemplateRefreshOutcome> RefreshAsync(CancellationToken cancellationToken = default);

    Task<SplashTemplateRefreshOutcome> RefreshAsync(Uri apiBaseUri, CancellationToken cancellationToken = default);

    Task<string> GetActiveTemplateHtmlAsync();
}
