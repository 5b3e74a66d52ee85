namespace PririDex.Common.Requests;

/// <summary>Resolved software state values.</summary>
public sealed record LlmQueryResolvedRecordState(
    string Mode,
    bool OnlyNewestVersion,
    bool OnlyValid);
