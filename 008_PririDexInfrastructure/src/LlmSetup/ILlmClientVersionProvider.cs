/*
 * Declares a read-only CurrentVersion string for implementations to expose.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmClientVersionProvider
{
   string CurrentVersion { get; }
}
