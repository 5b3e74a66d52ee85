/*
 * Declares a per-client adapter identified by ClientId and DisplayName. Its async status,
 * register, unregister and launch operations all take the same LlmClientRegistrationRequest and an
 * optional cancellation token, and each returns its own result type.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmClientRegistrationAdapter
{
   string ClientId { get; }
   string DisplayName { get; }

   Task<LlmClientRegistrationStatus> GetStatusAsync( LlmClientRegistrationRequest request, CancellationToken cancellationToken = default );
   Task<LlmClientRegistrationResult> RegisterAsync( LlmClientRegistrationRequest request, CancellationToken cancellationToken = default );
   Task<LlmClientRegistrationResult> UnregisterAsync( LlmClientRegistrationRequest request, CancellationToken cancellationToken = default );
   Task<LlmClientLaunchResult> LaunchAsync( LlmClientRegistrationRequest request, CancellationToken cancellationToken = default );
}
