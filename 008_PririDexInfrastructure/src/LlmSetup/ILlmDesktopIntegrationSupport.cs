/*
 * Declares a single read-only IsSupported flag for implementations to report.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmDesktopIntegrationSupport
{
   bool IsSupported { get; }
}
