using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// The Codex home folder (holding config.toml): CODEX_HOME when set, otherwise .codex in the user
/// profile. An isolated setup profile always uses its own .codex folder.
/// </summary>
public sealed class WindowsCodexHomeResolver(ILlmDesktopEnvironment environment) : ICodexHomeResolver
{
    private readonly ILlmDesktopEnvironment _environment = environment ?? throw new ArgumentNullException(nameof(environment));

    public string Resolve()
    {
        string? configured = _environment.IsProfileIsolated ? null : Environment.GetEnvironmentVariable("CODEX_HOME");
        return string.IsNullOrWhiteSpace(configured)
            ? Path.GetFullPath(Path.Combine(_environment.UserProfileDirectory, ".codex"))
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured.Trim()));
    }
}
