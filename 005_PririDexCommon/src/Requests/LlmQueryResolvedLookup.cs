namespace PririDex.Common.Requests;

/// <summary>Resolved lookup targeted by matching.</summary>
/// <param name="Path">User-facing lookup Path or internal lookup id fallback.</param>
public sealed record LlmQueryResolvedLookup(string Path, int Id, string Text);
