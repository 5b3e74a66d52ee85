/*
 * Immutable records carrying a query's columns and links after they are resolved against class
 * metadata.
 */
using PririDex.Common.Objects.Seltavan;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.WebApi.Services.Llm
{
    /// <summary>
    /// Keeps the scope class and the declaring class as separate fields, alongside display text and
    /// path.
    /// </summary>
    public sealed record LlmResolvedColumn(
        string ScopeAlias,
        Class ScopeClass,
        Class DeclaringClass,
        ClassColumn Column,
        string Display,
        string Path);

    public sealed record LlmResolvedLink(string Alias, Class TargetClass, Class LinkClass, bool Optional, bool IncludeColumns);
}
