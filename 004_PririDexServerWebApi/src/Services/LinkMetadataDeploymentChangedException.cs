/*
 * Exception for a changed LinkView helper deployment; the coordinator rethrows it instead of a
 * retryable failure.
 */
namespace PririDex.Server.WebApi.Services;

internal sealed class LinkMetadataDeploymentChangedException : InvalidOperationException
{
    internal LinkMetadataDeploymentChangedException()
        : base("The LinkView helper deployment changed; restart the server.")
    {
    }
}
