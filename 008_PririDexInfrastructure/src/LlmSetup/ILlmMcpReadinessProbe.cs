/*
 * Declares an async probe run against a client registration request.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmMcpReadinessProbe
{
   Task<LlmMcpReadinessProbeResult> RunAsync( LlmClientRegistrationRequest request, CancellationToken cancellationToken = default );
}
