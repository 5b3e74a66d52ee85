namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Binds a client id to the hash of the token it presented.
/// </summary>
public sealed record SeltavanOriginBinding(string ClientId, string TokenHash);
