/*
 * Declares a readiness run over a setup state and the selected client ids, with optional per-item
 * progress reporting.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmSetupReadinessService
{
   Task<LlmReadinessReport> RunAsync( LlmSetupState state, IReadOnlyCollection<string> selectedClientIds, IProgress<LlmReadinessItem>? progress = null,
      CancellationToken cancellationToken = default );
}
