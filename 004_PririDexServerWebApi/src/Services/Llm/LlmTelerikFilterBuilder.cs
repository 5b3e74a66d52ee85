using System.Collections.Generic;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services.Llm
{
    /// <summary>
    /// Resolved condition tree with physical column names, operators and encoded values.
    /// </summary>
    public sealed record LlmResolvedCondition(
        bool IsGroup,
        bool IsAny,
        IReadOnlyList<LlmResolvedCondition> Children,
        LlmResolvedColumn Column,
        int Operator,
        string EncodedValue,
        bool CaseSensitive,
        object TypedValue = null!);

    /// <summary>
    /// Resolved sort by physical column name + direction.
    /// </summary>
    public sealed record LlmResolvedSort(LlmResolvedColumn Column, bool Descending);

    /// <summary>
    /// Resolved (Path, Id, Text) triple mapping a display value back to its primary key.
    /// </summary>
    public sealed record LlmResolvedLookupResolution(string Path, int Id, string Text);

    /// <summary>
    /// Resolved class/objectId pair from an object-link column.
    /// </summary>
    public sealed record LlmResolvedObjectLink(Class Class, int ObjectId);
}
