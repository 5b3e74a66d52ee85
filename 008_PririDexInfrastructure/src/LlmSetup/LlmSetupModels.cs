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

/// <summary>
/// State of the locally deployed API credential, with a message for the user and the key's
/// expiry when known.
/// </summary>
public sealed record LlmCredentialDeploymentStatus(
    LlmCredentialDeploymentState State,
    string Message,
    DateTimeOffset? ExpiresUtc = null);


/// <summary>
/// Whether the installed MCP adapter is present: its expected path and file version when known.
/// </summary>
public sealed record LlmMcpExecutableStatus(
    LlmMcpExecutableState State,
    string? ExecutablePath,
    string? Version,
    string Message);


/// <summary>
/// Outcome of a setup API call: the value on success, otherwise the failure category and message.
/// </summary>
public sealed record LlmSetupApiResult<T>(
    T? Value,
    LlmSetupApiFailure Failure,
    string Message)
{
    public bool Success => Failure == LlmSetupApiFailure.None;
}


/// <summary>
/// The Codex host installations found on this machine; empty when there are none.
/// </summary>
public sealed record CodexHostInstallations(
    IReadOnlyList<LlmDiscoveredApplication> Installations);

}
