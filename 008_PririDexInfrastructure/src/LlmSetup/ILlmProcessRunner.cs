/*
 * Declares running a process request to an LlmProcessResult, and starting an executable path
 * detached with a bool outcome.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmProcessRunner
{
   Task<LlmProcessResult> RunAsync( LlmProcessRequest request, CancellationToken cancellationToken = default );
   Task<bool> StartDetachedAsync( string executablePath, CancellationToken cancellationToken = default );
}
