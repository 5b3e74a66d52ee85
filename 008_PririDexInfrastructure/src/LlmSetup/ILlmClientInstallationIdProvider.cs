/*
 * Declares an async, cancellable method that returns a Guid installation id.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmClientInstallationIdProvider
{
   Task<Guid> GetInstallationIdAsync( CancellationToken cancellationToken = default );
}
