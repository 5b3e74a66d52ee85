/*
 * Aggregate readiness outcome: overall success, per-check items, the selected client ids and the
 * completion time.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmReadinessReport(
    bool Success,
    IReadOnlyList<LlmReadinessItem> Items,
    IReadOnlyList<string> SelectedClientIds,
    DateTimeOffset CompletedUtc)
{
    /// <summary>
    /// Replaces the record's generated ToString so that only the flag and two counts are printed;
    /// item details, client ids and the time stay out of logs, and a null Items or
    /// SelectedClientIds throws here.
    /// </summary>
    public override string ToString()
        => $"{nameof(LlmReadinessReport)} {{ Success = {Success}, ItemCount = {Items.Count}, " +
           $"SelectedClientCount = {SelectedClientIds.Count}, Details = [redacted] }}";
}
