/*
 * Declares an async, cancellable lookup that returns a CodexHostInstallations result.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ICodexHostInstallationLocator
{
   Task<CodexHostInstallations> FindAsync( CancellationToken cancellationToken = default );
}
