namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Worked JSON example for a read query.</summary>
public sealed record LlmQueryExample(
    string Name,
    string Description,
    string Json);
