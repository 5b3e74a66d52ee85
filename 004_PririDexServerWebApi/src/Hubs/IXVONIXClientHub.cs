/*
 * SignalR hub that relays XML between the server and clients identified by a token. A client
 * connecting with clientId and tokenId query values is mapped from its connection to that token
 * and registered with ClientCom. Server code calls the static helpers through IHubContext to push
 * messages to those connections. HandleXMLData sends XML to a token's connections and waits until
 * a matching reply arrives through HandleXMLDataResult or 30 seconds pass. The three static
 * dictionaries hold this state for every hub instance, since SignalR creates a hub object per
 * call.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Hubs;

public class IXVONIXClientHub : Hub
{
    private static readonly ConcurrentDictionary<string, string> Connections = new(); //Connection to Token
    private static readonly ConcurrentDictionary<string, string> Responses = new(); //ResponseId to Xml
    /// <summary>
    /// Records which token each outstanding request was sent to, so that a reply is accepted only
    /// from a connection holding that token.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PendingResponses = new(); //ResponseId to Token

    public override async Task OnConnectedAsync()
    {
        var httpContext = Context.GetHttpContext();
        if (httpContext != null && httpContext.Request.Query.ContainsKey("clientId") && httpContext.Request.Query.ContainsKey("tokenId"))
        {
            string tokenId = httpContext.Request.Query["tokenId"].ToString();
            string clientId = httpContext.Request.Query["clientId"].ToString();
            string connectionId = Context.ConnectionId;
            // A connection id that is already present is neither stored nor registered again.
            if (!Connections.ContainsKey(connectionId))
            {
                Connections.TryAdd(connectionId, tokenId);
                ClientCom.RegisterSignalRConnection(clientId, tokenId);
            }
        }

        await base.OnConnectedAsync();
    }

    public static async Task SendTokenToClientAsync(IHubContext<IXVONIXClientHub> hub, string tokenId)
    {
        string? signalRConnection = ClientCom.GetSignalRConnection(tokenId);
        if (signalRConnection != null)
        {
            // Picks one connection whose token matches; with several, which one comes first is not
            // defined by the dictionary.
            string connectionId = Connections.FirstOrDefault(x => x.Value == tokenId).Key;
            await hub.Clients.Clients(connectionId).SendAsync("RequestIxvonixClient", tokenId, signalRConnection);
        }
    }

    public static async Task SendHeartBeat(IHubContext<IXVONIXClientHub> hub)
    {
        if (Connections.Count > 0)
        {
            try
            {
                // Any send failure is swallowed, so a heartbeat never throws to its caller.
                await hub.Clients.All.SendAsync("HeartBeat", Guid.NewGuid().ToString());
            }
            catch
            {
            }
        }
    }

    public static async Task StopHeartBeat(IHubContext<IXVONIXClientHub> hub)
    {
        if (Connections.Count > 0)
        {
            try
            {
                // Tokens are collected first, then each token's connections receive the
                // end-of-application XML with an empty response id.
                List<string> tokens = new List<string>();
                foreach (string connectionId in Connections.Keys)
                {
                    if (Connections.TryGetValue(connectionId, out var token))
                    {
                        tokens.Add(token);
                    }
                }
                foreach (string token in tokens)
                {
                    await hub.Clients.Clients(Connections.Where(x => x.Value == token).Select(x => x.Key).ToList()).SendAsync("HandleXMLData", token, string.Empty, "<ENDAPP></ENDAPP>");
                }
            }
            catch
            {
            }
        }
    }

    public static async Task<string> HandleXMLData(IHubContext<IXVONIXClientHub> hub, string tokenId, string xmlData)
    {
        if (ClientCom.GetSignalRConnection(tokenId) != null)
        {
            string responseId = Guid.NewGuid().ToString();
            DateTime startTime = DateTime.Now;
            PendingResponses.TryAdd(responseId, tokenId);
            var connectionIds = Connections.Where(x => x.Value == tokenId).Select(x => x.Key).ToList();
            await hub.Clients.Clients(connectionIds).SendAsync("HandleXMLData", tokenId, responseId, xmlData);
            // Polls every 100 ms. For example, a reply stored after 250 ms is seen on the third
            // check. After 30 seconds the loop stops and an empty string is returned.
            while (!Responses.ContainsKey(responseId))
            {
                await Task.Delay(100);
                if ((DateTime.Now - startTime).TotalSeconds > 30)
                {
                    break;
                }
            }
            // Once the id is no longer pending, HandleXMLDataResult rejects any late reply for it.
            PendingResponses.TryRemove(responseId, out _);
            if (Responses.ContainsKey(responseId))
            {
                string response = Responses[responseId];
                Responses.TryRemove(responseId, out _);
                return response;
            }
        }

        return string.Empty;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        string connectionId = Context.ConnectionId;
        // Only the connection-to-token entry is removed here.
        Connections.TryRemove(connectionId, out _);
        await base.OnDisconnectedAsync(exception);
    }

    public Task SendMessage(string user, string message)
    {
        return Task.CompletedTask;
    }

    public Task HandleXMLDataResult(string responseId, string xmlData)
    {
        // Stores the reply only if none is stored yet, the id is still pending, and the caller's
        // token equals the token the request went to. The first valid reply wins and other replies
        // are ignored.
        if (!Responses.ContainsKey(responseId)
            && PendingResponses.TryGetValue(responseId, out var expectedToken)
            && Connections.TryGetValue(Context.ConnectionId, out var callerToken)
            && callerToken == expectedToken)
        {
            Responses.TryAdd(responseId, xmlData);
        }
        return Task.CompletedTask;
    }
}
