using System.Text;
using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Replaces a client configuration file as a whole: the new text is written beside the target,
/// read back and checked by the caller's validator, the previous file is kept as a backup, and only
/// then the new file takes the target's name. <see cref="RestoreAsync"/> puts the backup back (or
/// removes a file that did not exist before).
/// </summary>
public sealed class WindowsLlmAtomicFileService : ILlmAtomicFileService
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public async Task<LlmAtomicFileResult> ReplaceTextAsync(string targetPath, string content, Func<string, bool> validator,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(validator);

        string target = Path.GetFullPath(targetPath);
        string directory = Path.GetDirectoryName(target) ?? throw new ArgumentException("The target has no folder.", nameof(targetPath));
        string temporary = Path.Combine(directory, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        string? backup = null;
        try
        {
            Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(temporary, content, Utf8NoBom, cancellationToken);
            string written = await File.ReadAllTextAsync(temporary, Utf8NoBom, cancellationToken);
            if (!validator(written))
            {
                return new LlmAtomicFileResult(false, target, null, "The new content did not pass validation; the file was not changed.");
            }

            if (File.Exists(target))
            {
                backup = target + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
                File.Replace(temporary, target, backup, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporary, target);
            }

            return new LlmAtomicFileResult(true, target, backup, "The file was replaced.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new LlmAtomicFileResult(false, target, null, "The file could not be replaced: " + exception.Message);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    public Task<bool> RestoreAsync(LlmAtomicFileResult replacement, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        cancellationToken.ThrowIfCancellationRequested();
        if (!replacement.Success)
        {
            return Task.FromResult(false);
        }

        try
        {
            if (replacement.BackupPath is null)
            {
                File.Delete(replacement.TargetPath);
            }
            else
            {
                File.Copy(replacement.BackupPath, replacement.TargetPath, overwrite: true);
            }

            return Task.FromResult(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }
}
