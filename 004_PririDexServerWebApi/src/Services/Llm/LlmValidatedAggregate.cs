/*
 * Bundles the checked and resolved parts of an aggregate query together with the original request.
 */
using PririDex.Common.Objects.Seltavan;
using System.Collections.Generic;

namespace PririDex.Server.WebApi.Services.Llm
{
    /// <summary>
    /// Resolved conditions, links and columns sit beside the unchanged Request.
    /// </summary>
    public sealed record LlmValidatedAggregate(
        Class SourceClass,
        LlmResolvedCondition Where,
        IReadOnlyList<LlmResolvedLink> Links,
        IReadOnlyList<LlmResolvedObjectLink> LinkedToObjects,
        string RecordState,
        bool OnlyNewestVersion,
        bool OnlyValid,
        IReadOnlyList<LlmResolvedColumn> ReferencedColumns,
        IReadOnlyList<LlmResolvedCondition> BucketConditions,
        LlmAggregateRequest Request);
}
