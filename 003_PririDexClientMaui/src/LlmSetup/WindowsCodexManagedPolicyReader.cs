using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Reads the administrator's managed Codex configuration (managed_config.toml in the Codex home):
/// without one Codex is unconstrained; one that lists MCP servers allows the Seltavan entry only
/// when it names it, otherwise it blocks it. A file that cannot be read gives Unknown.
/// </summary>
public sealed class WindowsCodexManagedPolicyReader(ICodexHomeResolver homeResolver) : ICodexManagedPolicyReader
{
    private readonly ICodexHomeResolver _homeResolver = homeResolver ?? throw new ArgumentNullException(nameof(homeResolver));

    public async Task<CodexManagedPolicyState> GetStateAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        string path = Path.Combine(_homeResolver.Resolve(), "managed_config.toml");
        string[] lines;
        try
        {
            if (!File.Exists(path))
            {
                return CodexManagedPolicyState.Unconstrained;
            }

            lines = (await File.ReadAllLinesAsync(path, cancellationToken)).Select(line => line.Trim()).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return CodexManagedPolicyState.Unknown;
        }

        if (lines.Contains("[" + CodexHostLlmRegistrationAdapter.ServerTable + "]"))
        {
            return CodexManagedPolicyState.Allowed;
        }

        return lines.Any(line => line.StartsWith("[mcp_servers", StringComparison.Ordinal) || line.StartsWith("mcp_servers", StringComparison.Ordinal))
            ? CodexManagedPolicyState.Blocked
            : CodexManagedPolicyState.Unconstrained;
    }
}
