/*
 * Declares an async text replacement of a target path that takes a string validator callback, and
 * a restore that takes the replacement's result and returns a bool.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmAtomicFileService
{
   Task<LlmAtomicFileResult> ReplaceTextAsync( string targetPath, string content, Func<string, bool> validator, CancellationToken cancellationToken = default );
   Task<bool> RestoreAsync( LlmAtomicFileResult replacement, CancellationToken cancellationToken = default );
}
