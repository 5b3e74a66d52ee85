/*
 * Defines immutable request and result records passed between LLM setup steps: MCP readiness
 * probing, application discovery, external process runs and atomic file writes. Several records
 * override ToString so that logged values show flags and counts while hiding arguments,
 * environment values, process output, candidate executable paths and identity fields.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmMcpReadinessProbeResult(
    bool InitializationSucceeded,
    bool ToolDiscoverySucceeded,
    bool WhoAmISucceeded,
    int ToolCount,
    int? UserId,
    DateTimeOffset? ExpiresUtc,
    string Message)
{
    /// <summary>
    /// UserId and ExpiresUtc are collapsed into one redacted Identity field, and Message is left
    /// out.
    /// </summary>
    public override string ToString() =>
        $"{nameof(LlmMcpReadinessProbeResult)} {{ InitializationSucceeded = {InitializationSucceeded}, ToolDiscoverySucceeded = {ToolDiscoverySucceeded}, " +
        $"WhoAmISucceeded = {WhoAmISucceeded}, ToolCount = {ToolCount}, " +
        $"Identity = [redacted] }}";
}

public sealed record LlmApplicationDiscoveryRequest(
    string ClientId,
    string DisplayName,
    IReadOnlyList<string> ExecutablePaths)
{
    /// <summary>
    /// Only the candidate count is printed, so an empty list shows CandidateCount = 0.
    /// </summary>
    public override string ToString() =>
        $"{nameof(LlmApplicationDiscoveryRequest)} {{ ClientId = {ClientId}, " +
        $"CandidateCount = {ExecutablePaths.Count}, ExecutablePaths = [redacted] }}";
}

public sealed record LlmDiscoveredApplication(
    string ClientId,
    string DisplayName,
    string ExecutablePath);

public sealed record LlmProcessRequest(
    string ExecutablePath,
    IReadOnlyList<string> Arguments,
    TimeSpan Timeout,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? EnvironmentVariables = null)
{
    /// <summary>
    /// ExecutablePath and Timeout appear verbatim, and a null EnvironmentVariables dictionary is
    /// reported as a count of 0.
    /// </summary>
    public override string ToString() =>
        $"{nameof(LlmProcessRequest)} {{ ExecutablePath = {ExecutablePath}, " +
        $"ArgumentCount = {Arguments.Count}, Arguments = [redacted], " +
        $"EnvironmentVariableCount = {EnvironmentVariables?.Count ?? 0}, " +
        $"EnvironmentVariables = [redacted], Timeout = {Timeout} }}";
}

public sealed record LlmProcessResult(
    bool Started,
    bool TimedOut,
    int? ExitCode,
    string StandardOutput,
    string StandardError,
    string Message)
{
    /// <summary>
    /// A null ExitCode renders as empty text, and Message is omitted.
    /// </summary>
    public override string ToString() =>
        $"{nameof(LlmProcessResult)} {{ Started = {Started}, TimedOut = {TimedOut}, " +
        $"ExitCode = {ExitCode}, StandardOutput = [redacted], StandardError = [redacted] }}";
}

/// <summary>
/// Uses the default record ToString, so TargetPath and BackupPath appear in full when logged.
/// </summary>
public sealed record LlmAtomicFileResult(
    bool Success,
    string TargetPath,
    string? BackupPath,
    string Message);
