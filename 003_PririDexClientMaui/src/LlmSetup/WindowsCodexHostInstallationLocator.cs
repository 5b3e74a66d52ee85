using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Finds the Codex host programs on this machine: codex.exe / codex.cmd in the folders of PATH and
/// the npm global folder of the roaming profile. An isolated setup profile looks only into its own
/// npm folder. Nothing is started.
/// </summary>
public sealed class WindowsCodexHostInstallationLocator(ILlmDesktopEnvironment environment) : ICodexHostInstallationLocator
{
    private const string ClientIdValue = "codex";
    private const string DisplayNameValue = "Codex";
    private static readonly string[] ExecutableNames = ["codex.exe", "codex.cmd"];
    private readonly ILlmDesktopEnvironment _environment = environment ?? throw new ArgumentNullException(nameof(environment));

    public Task<CodexHostInstallations> FindAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var folders = new List<string>();
        if (!_environment.IsProfileIsolated)
        {
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        folders.Add(Path.Combine(_environment.RoamingApplicationDataDirectory, "npm"));
        var installations = new List<LlmDiscoveredApplication>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in folders)
        {
            foreach (string name in ExecutableNames)
            {
                try
                {
                    string path = Path.GetFullPath(Path.Combine(Environment.ExpandEnvironmentVariables(folder.Trim('"')), name));
                    if (File.Exists(path) && seen.Add(path))
                    {
                        installations.Add(new LlmDiscoveredApplication(ClientIdValue, DisplayNameValue, path));
                    }
                }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    // A malformed PATH entry is skipped.
                }
            }
        }

        return Task.FromResult(new CodexHostInstallations(installations));
    }
}
