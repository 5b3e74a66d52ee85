/*
 * Refreshes a wait template without reporting an outcome. The active HTML is returned
 * synchronously.
 */
namespace PririDex.Common.Splash
{
    public interface IWaitTemplateService
    {
        Task RefreshAsync(CancellationToken cancellationToken = default);

        Task RefreshAsync(Uri apiBaseUri, CancellationToken cancellationToken = default);

        string GetActiveTemplateHtml();
    }
}
