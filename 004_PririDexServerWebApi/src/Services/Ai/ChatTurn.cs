/*
 * Holds one turn as a role string paired with its content text.
 */
namespace PririDex.Server.WebApi.Services.Ai;

public sealed record ChatTurn(string Role, string Content);
