/*
 * Declares an async backup of a target path that returns an LlmAtomicFileResult.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ICodexConfigurationBackupService
{
   Task<LlmAtomicFileResult> CreateAsync( string targetPath, CancellationToken cancellationToken = default );
}
