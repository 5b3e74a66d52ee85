namespace PririDex.Infrastructure.LlmSetup;

/// <summary>
/// Overall state of the server side of setup.
/// </summary>
public enum LlmServerSetupState
{
   Unsupported,
   AuthenticationRequired,
   Disabled,
   Unavailable,
   Ready,
   Error
}

/// <summary>
/// State of the locally deployed API credential, as checked against the server.
/// </summary>
public enum LlmCredentialDeploymentState
{
   Unsupported,
   NotDeployed,
   Valid,
   Expired,
   RevokedOrInvalid,
   ServerUnavailable,
   MetadataInconsistent
}

public enum LlmMcpExecutableState
{
   Unsupported,
   Missing,
   Ready,
   Error
}

/// <summary>
/// Per-client registration outcome, covering every case from missing install to policy block.
/// </summary>
public enum LlmClientRegistrationState
{
   Unsupported,
   NotInstalled,
   NotRegistered,
   Registered,
   RepairRequired,
   RestartRequired,
   BlockedByPolicy,
   CredentialMissing,
   Error
}

public enum LlmReadinessState
{
   NotRun,
   Pending,
   Passed,
   Failed,
   NotApplicable
}

/// <summary>
/// Failure categories for setup API calls; None means success.
/// </summary>
public enum LlmSetupApiFailure
{
   None,
   FeatureDisabled,
   FeatureUnavailable,
   InvalidSession,
   InvalidApiKey,
   Validation,
   KeyNotFoundOrForbidden,
   RateLimited,
   Timeout,
   ServerUnreachable,
   InvalidResponse,
   ServerError,
   Unexpected
}

public enum LlmSetupRefreshReason
{
   Initial,
   LoginChanged,
   ServerChanged,
   DeploymentChanged,
   RegistrationChanged,
   ReturnedFromClient,
   Manual
}
