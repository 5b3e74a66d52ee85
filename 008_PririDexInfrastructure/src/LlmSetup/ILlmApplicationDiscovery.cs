/*
 * Declares an async lookup that maps a discovery request to an LlmDiscoveredApplication.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmApplicationDiscovery
{
   Task<LlmDiscoveredApplication> FindAsync( LlmApplicationDiscoveryRequest request, CancellationToken cancellationToken = default );
}
