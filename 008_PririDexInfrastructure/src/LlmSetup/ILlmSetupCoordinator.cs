/*
 * Declares the setup coordinator: a CurrentState property, and a StateChanged event that passes an
 * LlmSetupState. RefreshAsync takes a refresh reason and returns the state. Further async
 * operations deploy a credential with an optional lifetime in days, revoke it, or remove it
 * locally, and register, unregister or launch clients by id. RegisterAllDetectedAsync returns its
 * registration results as a dictionary keyed by string.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmSetupCoordinator
{
   LlmSetupState CurrentState { get; }

   event Action<LlmSetupState>? StateChanged;

   Task<LlmSetupState> RefreshAsync( LlmSetupRefreshReason reason, CancellationToken cancellationToken = default );
   Task<LlmCredentialDeploymentResult> DeployAsync( int? lifetimeDays = null, CancellationToken cancellationToken = default );
   Task<LlmCredentialRemovalResult> RevokeAsync( CancellationToken cancellationToken = default );
   Task<LlmCredentialRemovalResult> RemoveLocalCredentialAsync( CancellationToken cancellationToken = default );
   Task<LlmClientRegistrationResult> RegisterClientAsync( string clientId, CancellationToken cancellationToken = default );
   Task<IReadOnlyDictionary<string, LlmClientRegistrationResult>> RegisterAllDetectedAsync( CancellationToken cancellationToken = default );
   Task<LlmClientRegistrationResult> UnregisterClientAsync( string clientId, CancellationToken cancellationToken = default );
   Task<LlmClientLaunchResult> LaunchClientAsync( string clientId, CancellationToken cancellationToken = default );
}
