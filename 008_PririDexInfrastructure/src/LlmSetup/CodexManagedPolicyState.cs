/*
 * Defines a four-value managed policy state enum and an interface that reads that state
 * asynchronously for a given client registration request.
 */
namespace PririDex.Infrastructure.LlmSetup;

public enum CodexManagedPolicyState
{
   Unconstrained,
   Allowed,
   Blocked,
   Unknown
}

public interface ICodexManagedPolicyReader
{
   Task<CodexManagedPolicyState> GetStateAsync( LlmClientRegistrationRequest request, CancellationToken cancellationToken = default );
}
