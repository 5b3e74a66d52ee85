/*
 * Declares an async, cancellable lookup that returns an LlmDiscoveredApplication.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface IClaudeDesktopInstallationLocator
{
   Task<LlmDiscoveredApplication> FindAsync( CancellationToken cancellationToken = default );
}
