/*
 * Registers SignalR clients that connect with a token, client ID and client type, and routes
 * header-addressed XML messages between them by client ID. Six static dictionaries, shared by all
 * hub instances, map each connection to its token, client ID and registration sequence, each token
 * to its connections, and each client ID to its current connection and type. A client ID that
 * reconnects is repointed to its newest connection. Registration runs under one lock and consults
 * the shared StandbyClaimCoordinator, which can refuse connections, drop replies and route standby
 * claims. The LLM bridge registry tracks new connections, gets first claim on incoming messages,
 * and has its pending work cancelled on disconnect.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Services;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.WebApi.Hubs;





/// <summary>
/// Server-to-client calls go through the typed ISeltavanClientClient proxy, and the public hub
/// methods are the ones that clients can invoke.
/// </summary>
public class SeltavanClientHub : Hub<ISeltavanClientClient>, ISeltavanClientServer
{

    private static readonly ConcurrentDictionary<string, string> ConnectionsToToken = new(); //Connection to Token
    private static readonly ConcurrentDictionary<string, List<string>> TokenToConnections = new(); //Token to Connections
    private static readonly ConcurrentDictionary<string, string> ConnectionsToClientId = new(); //Connection to ClientId
    private static readonly ConcurrentDictionary<string, string> ClientIdToConnections = new(); //ClientId to-current Connection
    private static readonly ConcurrentDictionary<string, string> ClientIdToClientType = new(); //ClientId to-current ClientType
    /// <summary>
    /// Holds the RegistrationSequence value from each connection's last registration; a larger
    /// value means a later registration.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ConnectionRecency = new();
    /// <summary>
    /// Serializes Register so that its checks and updates across the dictionaries and the standby
    /// coordinator happen as one step per connection.
    /// </summary>
    private static readonly object RegistrationLock = new();
    private readonly ILlmBridgeCorrelationRegistry _llmBridgeCorrelationRegistry;
    /// <summary>
    /// Incremented atomically and starts at 0, so the first registration gets 1.
    /// </summary>
    private static long RegistrationSequence;

    public SeltavanClientHub(ILlmBridgeCorrelationRegistry llmBridgeCorrelationRegistry)
    {
        _llmBridgeCorrelationRegistry = llmBridgeCorrelationRegistry;
    }

    public override async Task OnConnectedAsync()
    {
        var httpContext = Context.GetHttpContext();
        if (httpContext != null)
        {
            // A connection lacking any of the three query values skips registration but stays
            // connected, untracked.
            if (httpContext.Request.Query.ContainsKey("clientId") && httpContext.Request.Query.ContainsKey("tokenId") && httpContext.Request.Query.ContainsKey("clientType"))
            {
                string tokenId = httpContext.Request.Query["tokenId"].ToString();
                string clientId = httpContext.Request.Query["clientId"].ToString();
                string clientType = httpContext.Request.Query["clientType"].ToString();
                string connectionId = Context.ConnectionId;
                string capability = httpContext.Request.Headers["X-Seltavan-Standby-Capability"].ToString();
                string serverCredential = httpContext.Request.Headers["X-Seltavan-Server-Credential"].ToString();
                bool accepted;
                lock (RegistrationLock)
                {
                    accepted = Register(tokenId, clientId, clientType, connectionId, capability, serverCredential);
                }
                // A refused connection is aborted and returns before the base call, and before the
                // LLM bridge registry can track it.
                if (!accepted)
                {
                    Context.Abort();
                    return;
                }
                _llmBridgeCorrelationRegistry.TrackConnection(connectionId);
            }
        }

        await base.OnConnectedAsync();
    }

    /// <summary>
    /// Returns false to refuse the connection. The server credential is offered to the coordinator
    /// first, whatever the outcome. A client ID already bound in the coordinator is then refused,
    /// unless the token equals the literal checked here and TryBind succeeds; TryBind is attempted
    /// only for that token.
    /// </summary>
    private static bool Register(string tokenId, string clientId, string clientType, string connectionId, string capability, string serverCredential)
    {
        StandbyClaimCoordinator.Shared.TryRegisterServerConnection(serverCredential, connectionId);
        if (!(string.Equals(tokenId, "GOSDREI", StringComparison.Ordinal) && StandbyClaimCoordinator.Shared.TryBind(capability, connectionId, clientId)) && StandbyClaimCoordinator.Shared.IsBoundClientId(clientId))
        {
            return false;
        }


        // A connection's token is recorded only once. The per-token list is locked because List is
        // not thread-safe, and it is also copied in GetClients and edited on disconnect.
        if (!ConnectionsToToken.ContainsKey(connectionId))
        {
            ConnectionsToToken.TryAdd(connectionId, tokenId);
            var connectionsForToken = TokenToConnections.GetOrAdd(tokenId, _ => new List<string>());
            lock (connectionsForToken)
            {
                if (!connectionsForToken.Contains(connectionId))
                {
                    connectionsForToken.Add(connectionId);
                }
            }
        }

        if (ConnectionsToClientId.ContainsKey(connectionId))
        {
            ConnectionsToClientId[connectionId] = clientId;
        }
        else
        {
            ConnectionsToClientId.TryAdd(connectionId, clientId);
        }

        // The latest registration wins: an existing client ID is repointed to this connection and
        // its type is replaced. OnDisconnectedAsync relies on this to recognise a superseded
        // connection.
        if (ClientIdToConnections.ContainsKey(clientId))
        {
            ClientIdToClientType[clientId] = clientType;
            ClientIdToConnections[clientId] = connectionId;
        }
        else
        {
            ClientIdToClientType.TryAdd(clientId, clientType);
            ClientIdToConnections.TryAdd(clientId, connectionId);
        }

        ConnectionRecency[connectionId] = Interlocked.Increment(ref RegistrationSequence);
        return true;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        string connectionId = Context.ConnectionId;
        // Pending LLM bridge work and standby bindings for this connection are released before the
        // maps are cleaned up.
        _llmBridgeCorrelationRegistry.CancelForConnection(connectionId);
        StandbyClaimCoordinator.Shared.Unbind(connectionId);
        try
        {
            ConnectionsToToken.TryGetValue(connectionId, out var token);
            ConnectionsToClientId.TryGetValue(connectionId, out var clientId);
            bool clientIdMappingSuperseded = false;
            if (clientId != null &&
                ClientIdToConnections.TryGetValue(clientId, out var mappedConnection))
            {
                // The key-and-value TryRemove deletes the client ID entry only if it still maps to
                // this connection, so a reconnect that registered in between is not undone.
                if (mappedConnection == connectionId)
                {
                    ClientIdToConnections.TryRemove(new KeyValuePair<string, string>(clientId, connectionId));
                }
                else
                {
                    // A superseded connection means the client has already reconnected elsewhere,
                    // so its peers are not told that it disconnected.
                    clientIdMappingSuperseded = true;
                }
            }
            ConnectionsToClientId.TryRemove(connectionId, out _);
            ConnectionRecency.TryRemove(connectionId, out _);

            if (!string.IsNullOrEmpty(token))
            {
                ConnectionsToToken.TryRemove(connectionId, out _);

                if (TokenToConnections.TryGetValue(token, out var list) && list != null)
                {
                    lock (list)
                    {
                        list.Remove(connectionId);
                        // An empty list is removed under its own lock, so a token with no
                        // connections disappears from the map.
                        if (list.Count == 0)
                        {
                            TokenToConnections.TryRemove(token, out _);
                        }
                    }
                }
            }

            if (!clientIdMappingSuperseded && !string.IsNullOrEmpty(token))
            {
                // Each remaining client of the same token gets an OnDisconnected message carrying
                // the XML-escaped token. A failure for one recipient is ignored so the others are
                // still notified.
                var clientsB = await GetClients(token);
                foreach (SeltavanClientInfo clientInfoB in clientsB)
                {
                    try
                    {
                        SeltavanClientHeader seltavanClientHeader = new SeltavanClientHeader
                        {
                            Sender = "Server",
                            Method = "OnDisconnected",
                            Token = token,
                            Recipient = clientInfoB.ClientId
                        };

                        await SendMessageToClient(seltavanClientHeader, $"<DISCONNECTED>{PririDex.Common.Objects.HelpFunctions.XmlEscape(token)}</DISCONNECTED>");
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        await base.OnDisconnectedAsync(exception);
    }

    public async Task SendMessageToClient(SeltavanClientHeader header, string data)
    {
        // A message that answers a pending LLM bridge call from this connection is consumed there
        // and is not forwarded.
        if (_llmBridgeCorrelationRegistry.TryComplete(Context.ConnectionId, header, data))
            return;

        string? recipientId = header.Recipient;
        string? resolvedRecipientConnection = null;
        if (recipientId != null)
        {
            ClientIdToConnections.TryGetValue(recipientId, out resolvedRecipientConnection);
        }
        var standby = StandbyClaimCoordinator.Shared;
        // The standby coordinator may drop a reply, based on the method, the sending connection
        // and the resolved target connection.
        if (!standby.AcceptReply(header.Method, Context.ConnectionId, resolvedRecipientConnection))
            return;

        if (recipientId != null && resolvedRecipientConnection != null)
        {
            // StandbyClaim messages are forwarded only when the coordinator accepts the claim
            // route; other messages to a known recipient go straight through. Messages for an
            // unknown recipient are dropped without an error.
            if (string.Equals(header.Method, "StandbyClaim", StringComparison.Ordinal) &&
                !standby.TryRouteClaim(recipientId, resolvedRecipientConnection, header.CallBack, Context.ConnectionId))
                return;
            await Clients.Client(resolvedRecipientConnection).ReceiveMessageFromServer(header, data);
        }
    }

    /// <summary>
    /// Calls the recipient client and awaits its string result. It returns an empty string when the
    /// recipient is null, unknown, or bound in the standby coordinator.
    /// </summary>
    public async Task<string> InvokeMessageToClient(SeltavanClientHeader header, string data)
    {
        string xml = string.Empty;
        string? recipientId = header.Recipient;
        if (recipientId != null && StandbyClaimCoordinator.Shared.IsBoundClientId(recipientId))
            return xml;
        if (recipientId != null && ClientIdToConnections.ContainsKey(recipientId))
        {
            ClientIdToConnections.TryGetValue(recipientId, out var connectionId);
            if (connectionId != null)
            {
                xml = await Clients.Client(connectionId).InvokedMessageFromServer(header, data);
            }
        }

        return xml;
    }

    public async Task SendHeartBeatToClients()
    {
        List<SeltavanClientHeader> headers = new List<SeltavanClientHeader>();
        // Headers are built from a snapshot of client IDs first, then sent one by one through
        // SendMessageToClient, so heartbeats pass the same bridge and standby checks.
        foreach (string clientId in ClientIdToConnections.Keys)
        {
            SeltavanClientHeader header = new SeltavanClientHeader
            {
                Sender = "Server",
                Recipient = clientId,
                Method = "HeartBeat"
            };
            headers.Add(header);
        }
        foreach (SeltavanClientHeader header in headers)
        {
            await SendMessageToClient(header, "<HEARTBEAT></HEARTBEAT>");
        }
    }

    /// <summary>
    /// Lists the client ID and type for each connection of the token, working from a copy of the
    /// connection list taken under its lock. Connections whose client ID or type is missing are
    /// skipped, and an unknown token yields an empty list.
    /// </summary>
    public Task<List<SeltavanClientInfo>> GetClients(string token)
    {
        TokenToConnections.TryGetValue(token, out var connectionIds);

        if (connectionIds != null)
        {
            List<string> connectionIdsCopy;
            lock (connectionIds)
            {
                connectionIdsCopy = new List<string>(connectionIds);
            }
            List<SeltavanClientInfo> clientInfos = new List<SeltavanClientInfo>();
            try
            {
                foreach (var connId in connectionIdsCopy)
                {
                    if (!string.IsNullOrEmpty(connId))
                    {
                        ConnectionsToClientId.TryGetValue(connId, out var clientId);
                        if (clientId != null && ClientIdToClientType.TryGetValue(clientId, out var clientType) && clientType != null)
                        {
                            SeltavanClientInfo info = new SeltavanClientInfo
                            {
                                ClientId = clientId,
                                ClientType = clientType
                            };
                            clientInfos.Add(info);
                        }
                    }
                }
            }
            catch
            {
            }

            return Task.FromResult(clientInfos);
        }
        else
        {
            return Task.FromResult(new List<SeltavanClientInfo>());
        }
    }

    /// <summary>
    /// Returns one entry for each connection that is still the current connection of its client ID
    /// and has a type and recency recorded; superseded connections are left out. The dictionaries
    /// are read without the registration lock.
    /// </summary>
    internal static IReadOnlyList<SeltavanClientRegistration> GetRegisteredClientsSnapshot()
    {
        List<SeltavanClientRegistration> registrations = new();
        foreach (var entry in ConnectionsToToken)
        {
            var (connectionId, token) = entry;
            if (ConnectionsToClientId.TryGetValue(connectionId, out var clientId) &&
                ClientIdToConnections.TryGetValue(clientId, out var currentConnection) &&
                string.Equals(currentConnection, connectionId, StringComparison.Ordinal) &&
                ClientIdToClientType.TryGetValue(clientId, out var clientType) &&
                ConnectionRecency.TryGetValue(connectionId, out var recency))
            {
                registrations.Add(new SeltavanClientRegistration(
                    token,
                    connectionId,
                    clientId,
                    clientType,
                    recency));
            }
        }
        return registrations;
    }
}
