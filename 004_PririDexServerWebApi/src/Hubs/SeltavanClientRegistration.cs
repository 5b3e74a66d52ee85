/*
 * Immutable row describing one current client connection and its registration order.
 */
namespace PririDex.Server.WebApi.Hubs;

internal sealed record SeltavanClientRegistration(string Token, string ConnectionId, string ClientId, string ClientType, long Recency);
