using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Copies the Codex configuration beside itself (config.toml.{UTC time}.bak) before setup changes
/// it. A configuration that does not exist yet needs no backup and counts as backed up.
/// </summary>
public sealed class WindowsCodexConfigurationBackupService : ICodexConfigurationBackupService
{
    public Task<LlmAtomicFileResult> CreateAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        cancellationToken.ThrowIfCancellationRequested();
        string target = Path.GetFullPath(targetPath);
        if (!File.Exists(target))
        {
            return Task.FromResult(new LlmAtomicFileResult(true, target, null, "No configuration exists yet; nothing to back up."));
        }

        string backup = target + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
        try
        {
            File.Copy(target, backup, overwrite: false);
            return Task.FromResult(new LlmAtomicFileResult(true, target, backup, "The configuration was backed up."));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new LlmAtomicFileResult(false, target, null, "The configuration could not be backed up: " + exception.Message));
        }
    }
}
