/*
 * Immutable record bundling a resolved query: source class, columns, links, filter, object links,
 * sort, limit and flags.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services.Llm
{
    /// <summary>
    /// Where is nullable, Warnings reuses the LlmQueryError type, and RecordState falls back to
    /// "default" when not given.
    /// </summary>
    public sealed record LlmValidatedQuery(
        Class SourceClass,
        IReadOnlyList<LlmResolvedColumn> Columns,
        IReadOnlyList<LlmResolvedLink> Links,
        LlmResolvedCondition? Where,
        IReadOnlyList<LlmResolvedObjectLink> LinkedToObjects,
        IReadOnlyList<LlmResolvedSort> Sort,
        int Limit,
        bool Distinct,
        bool OnlyNewestVersion,
        bool OnlyValid,
        IReadOnlyList<LlmQueryError> Warnings,
        IReadOnlyList<LlmResolvedLookupResolution> LookupResolutions,
        string RecordState = "default");
}
