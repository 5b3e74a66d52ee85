/*
 * Declares pushes to connected clients: one-way messages and invokes returning a string reply,
 * both addressed by a header, plus heartbeats and a token-scoped client list.
 */
using PririDex.Common.Infrastructure;

namespace PririDex.Server.WebApi.Hubs;

public interface ISeltavanClientServer
{
    Task SendMessageToClient(SeltavanClientHeader header, string data);
    Task<string> InvokeMessageToClient(SeltavanClientHeader header, string data);
    Task SendHeartBeatToClients();
    Task<List<SeltavanClientInfo>> GetClients(string token);
}
