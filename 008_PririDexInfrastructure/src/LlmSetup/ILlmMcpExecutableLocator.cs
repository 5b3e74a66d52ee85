/*
 * Declares an async, cancellable status check that returns an LlmMcpExecutableStatus.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmMcpExecutableLocator
{
   Task<LlmMcpExecutableStatus> GetStatusAsync( CancellationToken cancellationToken = default );
}
