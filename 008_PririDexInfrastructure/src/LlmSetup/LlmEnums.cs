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
   Error,
   // Names the setup dialog uses for the same states.
   KeyServiceUnavailable = Unavailable,
   ToolDisabled = Disabled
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
   MetadataInconsistent,
   // Names the setup dialog uses for the same states.
   Available = Valid,
   InvalidOrRevoked = RevokedOrInvalid,
   Inconsistent = MetadataInconsistent
}

public enum LlmMcpExecutableState
{
   Unsupported,
   Missing,
   Ready,
   Error,
   // Name the setup dialog uses for the same state.
   Supported = Ready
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
   Error,
   // Names the setup dialog uses for the same states.
   Blocked = BlockedByPolicy,
   CredentialRequired = CredentialMissing
}

public enum LlmReadinessState
{
   NotRun,
   Pending,
   Passed,
   Failed,
   NotApplicable,
   // Names the setup dialog uses for the same states.
   Running = Pending,
   Skipped = NotApplicable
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
   Manual,
   // Names the setup dialog uses for the same reasons.
   Open = Initial,
   ManualRefresh = Manual
}
