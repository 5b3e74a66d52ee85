namespace PririDex.Infrastructure.LlmSetup
{

/// <summary>
/// Represents a record containing server setup status information.
/// </summary>
public sealed record LlmServerSetupStatus(
    LlmServerSetupState State,
    int? ApiKeyLifetimeDays,
    string ReasonCode,
    string Message);


/// <summary>
/// Represents a record containing setup status information.
/// </summary>
public sealed record LlmSetupState(
    bool Supported,
    Uri ServerUrl,
    int? UserId,
    LlmServerSetupStatus Server,
    LlmCredentialDeploymentStatus Credential,
    LlmMcpExecutableStatus Executable,
    IReadOnlyList<LlmClientRegistrationStatus> Clients,
    LlmSetupRefreshReason RefreshReason,
    DateTimeOffset RefreshedUtc);


/// <summary>
/// Represents a record containing LLM setup Result information.
/// </summary>
public sealed record LlmCredentialDeploymentResult(
    bool Success,
    bool ServerCleanupRequired,
    LlmCredentialDeploymentStatus Status,
    string Message);


/// <summary>
/// Represents a record containing LLM setup Result information.
/// </summary>
public sealed record LlmCredentialRemovalResult(
    bool Success,
    bool LocalCredentialRemoved,
    bool ServerKeyMayRemainActive,
    LlmCredentialDeploymentStatus Status,
    string Message);

}
