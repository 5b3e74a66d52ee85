using System.Collections.Generic;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>
/// The distinct values that exist for each filterable column.
/// </summary>
public sealed record FilterVocabulary(
    IReadOnlyList<string> Customers,
    IReadOnlyList<string> Module,
    IReadOnlyList<string> Bereiche,
    IReadOnlyList<string> Status,
    IReadOnlyList<string> Bearbeiter);
