using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// The setup dialog's "Test": checks, in order, the server, the deployed key, the installed MCP
/// adapter, and for every chosen client its registration and a real MCP round trip through the
/// adapter (handshake, tool list, seltavan_whoami for the signed-in user). Each step is reported as
/// it starts and as it ends; after the first failure the remaining steps are skipped, so the user
/// follows the first failed step.
/// </summary>
public sealed class LlmSetupReadinessService(
    ILlmMcpReadinessProbe probe,
    ILlmCredentialMetadataStore metadataStore,
    TimeProvider timeProvider) : ILlmSetupReadinessService
{
    private readonly ILlmMcpReadinessProbe _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    private readonly ILlmCredentialMetadataStore _metadataStore = metadataStore ?? throw new ArgumentNullException(nameof(metadataStore));
    private readonly TimeProvider _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));

    public async Task<LlmReadinessReport> RunAsync(LlmSetupState state, IReadOnlyCollection<string> selectedClientIds,
        IProgress<LlmReadinessItem>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(selectedClientIds);
        string[] clientIds = selectedClientIds.Distinct(StringComparer.Ordinal).ToArray();
        var steps = new List<(string Id, string DisplayName, Func<Task<(bool Passed, string Message)>> Check)>
        {
            ("server", "Server", () => Task.FromResult(state.Server.State == LlmServerSetupState.Ready
                ? (true, "The server offers the LLM API.")
                : (false, state.Server.Message))),
            ("credential", "KI-Schlüssel", () => Task.FromResult(state.Credential.State == LlmCredentialDeploymentState.Valid
                ? (true, "The deployed key is valid.")
                : (false, state.Credential.Message))),
            ("executable", "MCP-Programm", () => Task.FromResult(state.Executable.State == LlmMcpExecutableState.Ready
                ? (true, "The MCP adapter is installed.")
                : (false, state.Executable.Message))),
            ("clients", "Desktop-Clients", () => Task.FromResult(clientIds.Length > 0
                ? (true, "Clients to test: " + clientIds.Length + ".")
                : (false, "No registered desktop client was chosen."))),
        };

        foreach (string clientId in clientIds)
        {
            LlmClientRegistrationStatus? client = state.Clients.FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.Ordinal));
            string name = client?.DisplayName ?? clientId;
            steps.Add(("registration-" + clientId, name + ": Registrierung", () => Task.FromResult(
                client?.State is LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired
                    ? (true, name + " is registered.")
                    : (false, client?.Message ?? "The client is unknown."))));
            steps.Add(("mcp-" + clientId, name + ": MCP-Verbindung", () => ProbeAsync(state, cancellationToken)));
        }

        var items = new List<LlmReadinessItem>();
        bool failed = false;
        foreach (var step in steps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (failed)
            {
                items.Add(Report(progress, new LlmReadinessItem(step.Id, step.DisplayName, LlmReadinessState.NotApplicable, "Skipped after an earlier failure.")));
                continue;
            }

            progress?.Report(new LlmReadinessItem(step.Id, step.DisplayName, LlmReadinessState.Pending, string.Empty));
            var (passed, message) = await step.Check();
            failed = !passed;
            items.Add(Report(progress, new LlmReadinessItem(step.Id, step.DisplayName, passed ? LlmReadinessState.Passed : LlmReadinessState.Failed, message)));
        }

        return new LlmReadinessReport(!failed, items, clientIds, _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Runs the adapter with the deployed key's credential target, the way a registered client
    /// starts it, and requires seltavan_whoami to answer for the user the setup is for.
    /// </summary>
    private async Task<(bool Passed, string Message)> ProbeAsync(LlmSetupState state, CancellationToken cancellationToken)
    {
        LlmCredentialMetadata? metadata = state.UserId is { } userId
            ? await _metadataStore.ReadAsync(state.ServerUrl, userId, cancellationToken)
            : null;
        if (metadata is null || string.IsNullOrWhiteSpace(state.Executable.ExecutablePath))
        {
            return (false, "No deployed key or MCP adapter to test with.");
        }

        LlmMcpReadinessProbeResult result = await _probe.RunAsync(
            new LlmClientRegistrationRequest(state.ServerUrl, metadata.CredentialTarget, state.Executable.ExecutablePath),
            cancellationToken);
        if (!result.InitializationSucceeded || !result.ToolDiscoverySucceeded || !result.WhoAmISucceeded)
        {
            return (false, result.Message);
        }

        return result.UserId == state.UserId
            ? (true, "The MCP adapter answers with " + result.ToolCount + " tools for the signed-in user.")
            : (false, "The MCP adapter answers for another user.");
    }

    private static LlmReadinessItem Report(IProgress<LlmReadinessItem>? progress, LlmReadinessItem item)
    {
        progress?.Report(item);
        return item;
    }
}
