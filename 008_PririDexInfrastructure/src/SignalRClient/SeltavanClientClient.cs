/*
 * Wraps a SignalR HubConnection so this process can exchange messages with the other clients of
 * the same session through a hub. Outgoing messages go to the hub's "SendMessageToClient" method.
 * Incoming "ReceiveMessageFromServer" messages are routed by ThreadStartAsync to a one-shot
 * callback, a registered handler or ReceiveMessageFromServerCallBack. CallMethodAsync builds
 * request and reply on top of this: it registers a handler under a fresh GUID, sends that GUID as
 * header.CallBack, and polls until the peer calls the GUID back as a method. Init must run before
 * anything is sent; after a connection loss, the built-in retry policy and then
 * TryFreshReconnectAsync rebuild the connection, and OnReconnectedAsync replays tracked listens.
 */
using log4net;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using PririDex.Common.BaCop;
using PririDex.Common.Http;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.Data;
using PasswordChangeLogRedactor = PririDex.Common.PasswordChangeLogRedactor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace PririDex.Infrastructure.SignalRClient;

public class SeltavanClientClient : ISeltavanClientClient
{
    private static readonly ILog Log = LogManager.GetLogger("SignalR");

    /// <summary>
    /// Replaced by Init and by each fresh reconnect attempt, and set to null by UnInit and
    /// CloseAndDisposeAsync, so methods that check its state read it into a local first.
    /// </summary>
    private HubConnection _connection;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Static, so it is shared by every instance in the process. Init fills it only while it is
    /// empty, which means the first instance to initialize picks the hub URL for all later ones
    /// until UpdateUrl or UpdateBaseUrl changes it.
    /// </summary>
    private static string _Url = string.Empty;
    /// <summary>
    /// Set only by CloseAndDisposeAsync; once true, ReconnectAsync and TryFreshReconnectAsync
    /// return false, and a connection that finishes starting during teardown is disposed.
    /// </summary>
    private bool _retired;
    /// <summary>
    /// Tells a deliberate or final close apart from a transport drop in Connection_Closed, and is
    /// checked by the reconnect loop around each delay; Init clears it only after a successful
    /// start.
    /// </summary>
    private bool _closed;
    private bool _isRunningCall;

    /// <summary>
    /// Receives incoming messages whose Method matches neither a one-shot callback nor a registered
    /// handler, including late replies to a CallMethodAsync that has already timed out.
    /// </summary>
    public Action<SeltavanClientHeader, string> ReceiveMessageFromServerCallBack;

    public event EventHandler HeartBeat;

    public string ClientId { get; set; }

    /// <summary>
    /// All three checks are needed: after Close or CloseAsync sets _closed, this reports false even
    /// while the underlying connection still says Connected.
    /// </summary>
    public bool IsConnected => _connection is not null && !_closed && _connection.State == HubConnectionState.Connected;
    public bool IsInitialized { get; private set; }

    public DateTime LastHeartBeat => _lastHeartBeat;

    /// <summary>Headers sent with the initial connection. Must be populated BEFORE Init().</summary>
    public IDictionary<string, string> ConnectionHeaders { get; } = new Dictionary<string, string>();

    /// <summary>
    /// When true, the SignalR client self-heals on connection loss: it first uses the WithAutomaticReconnect
    /// retry policy (2s/3s/5s), and when that completely gives up it keeps retrying with a FRESH connection
    /// (new HttpClient handshake) and re-establishes tracked listens. Default true.
    /// </summary>
    public bool AutomaticReconnect { get; set; } = true;

    /// <summary>Delay seam for the fresh-reconnect loop; overridable in tests to avoid real 5s waits.</summary>
    internal Func<TimeSpan, Task> ReconnectDelay { get; set; } = interval => Task.Delay(interval);
    /// <summary>
    /// Keyed by method name; holds both long-lived named handlers and the temporary GUID keys that
    /// CallMethodAsync registers for a single reply.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<string, string, Task<string>>> _callBackMethodsWithReturn = new ConcurrentDictionary<string, Func<string, string, Task<string>>>();
    /// <summary>
    /// One-shot callbacks keyed by the GUID that SendMessageToClient puts in header.CallBack;
    /// ThreadStartAsync removes each entry before running it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<string, string>> _callBacks = new ConcurrentDictionary<string, Action<string, string>>();
    /// <summary>
    /// Starts at construction time and is updated only by ReceiveHeartBeatFromServer.
    /// </summary>
    private DateTime _lastHeartBeat = DateTime.Now;
    private string _token = string.Empty;

    /// <summary>
    /// Filled only when debug logging is on; each entry is keyed by the callback id and holds the
    /// call's start time, so the reply can log the elapsed time.
    /// </summary>
    private ConcurrentDictionary<string, Stopwatch> _stopwatches = new ConcurrentDictionary<string, Stopwatch>();
    private ConcurrentDictionary<string, SeltavanClientHeader> _oldHeaders = new ConcurrentDictionary<string, SeltavanClientHeader>();

    private readonly SocketsHttpHandler? _sharedHandler;

    private string _clientType = string.Empty;

    /// <summary>
    /// BaCop task raised while the connection is lost; the reconnecting and closed paths create it
    /// only if none exists, and reconnect, Init, UnInit and teardown stop it.
    /// </summary>
    private BaCopTask _networkTask;

    /// <summary>
    /// One permit, so only one fresh reconnect loop runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _reconnectLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Used as a concurrent set of listen keys; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _activeListens = new ConcurrentDictionary<string, byte>();

    public SeltavanClientClient(IConfiguration configuration, SocketsHttpHandler? sharedHandler = null)
    {
        _configuration = configuration;
        _sharedHandler = sharedHandler;
        // Temporary id; Init overwrites it with the id it is given.
        ClientId = Guid.NewGuid().ToString();
    }
    public SeltavanClientClient(IConfiguration configuration, string token, string clientType)
    {
        _configuration = configuration;
        ClientId = Guid.NewGuid().ToString();
        // Blocks the constructor until Init finishes. Init logs start failures instead of
        // throwing, so the object can come back with IsInitialized still false.
        Init(token, clientType, ClientId).Wait();
    }
    public async Task UnInit()
    {
        if (_networkTask is not null)
        {
            _networkTask.Stop();
            _networkTask = null;
        }
        if (_connection is not null)
        {
            // Set before StopAsync so the Closed event raised by the stop is treated as final and
            // does not start a fresh reconnect.
            _closed = true;
            await _connection.StopAsync();
            await _connection.DisposeAsync();

            _connection = null;
        }
        IsInitialized = false;
    }

    public async Task<bool> GetIsInitialized()
    {
        return IsInitialized;
    }
    public Task Init(string token, string clientType, string clientId)
    {
        return Init(token, clientType, clientId, CancellationToken.None);
    }

    public async Task Init(string token, string clientType, string clientId, CancellationToken cancellationToken)
    {
        // Stored so that fresh reconnects rebuild the connection with the same identity and token.
        ClientId = clientId;
        _token = token;
        _clientType = clientType;

        if (_networkTask is not null)
        {
            _networkTask.Stop();
            _networkTask = null;
        }
        if (string.IsNullOrEmpty(_Url))
        {
            if (_configuration is null)
            {
                // Used only when there is no configuration; with a configuration, a missing key
                // gives an empty URL.
                _Url = "http://localhost:5230/WebApi/samtechub";
            }
            else
            {
                _Url = _configuration.GetValue<string>("SeltavanConfiguration:SignalRHub") ?? string.Empty;
            }
        }
        // The handlers are attached in BuildHubConnection before StartAsync, so no early message
        // from the hub is missed.
        _connection = BuildHubConnection();
        try
        {
            // On failure IsInitialized and _closed keep their previous values, so callers must
            // check IsInitialized or IsConnected.
            await _connection.StartAsync(cancellationToken);
            IsInitialized = true;
            _closed = false;
        }
        catch (Exception ex)
        {
            // GetBaseException returns the innermost exception, such as the socket error under an
            // HTTP failure. Both messages are redacted because either can contain the URL that
            // carries the token.
            var root = ex.GetBaseException();
            Log.Warn($"SignalR connection start failed: {ex.GetType().Name}: {RedactToken(ex.Message)} (root cause {root.GetType().Name}: {RedactToken(root.Message)})");
        }

    }

    // _token travels in the URL's tokenId query value, so a failed connect logs the raw
    // message with only the token scrubbed (value + its escaped form).
    private string RedactToken(string text)
    {
        // With no token there is nothing to scrub, and string.Replace would throw on an empty
        // search value.
        if (string.IsNullOrEmpty(_token))
        {
            return text;
        }
        return text.Replace(_token, "[token]", StringComparison.Ordinal)
                   .Replace(Uri.EscapeDataString(_token), "[token]", StringComparison.Ordinal);
    }

    private HubConnection BuildHubConnection()
    {
        // For example, ClientId "abc", token "t1" and type "WebClient" produce
        // "?clientId=abc&tokenId=t1&clientType=WebClient", which is appended to _Url as it stands,
        // so _Url must not carry its own query string.
        var querystringParametersCol = new NameValueCollection();
        querystringParametersCol.Add("clientId", ClientId);
        querystringParametersCol.Add("tokenId", _token);
        querystringParametersCol.Add("clientType", _clientType);

        var builder = new HubConnectionBuilder()
       .WithUrl(_Url + ToQueryString(querystringParametersCol), options =>
       {
           // Each connection gets its own handler, with certificate validation taken from
           // ServerCertificatePolicy for the current configuration.
           options.HttpMessageHandlerFactory = _ =>
               new SocketsHttpHandler
               {
                   SslOptions =
                   {
                       RemoteCertificateValidationCallback = ServerCertificatePolicy.GetCallback(_configuration)
                   },
                   EnableMultipleHttp2Connections = true,
               };
           options.DefaultTransferFormat = TransferFormat.Binary;

           // Each connection built here copies ConnectionHeaders, so changes made later reach the
           // server only with the next connection that is built, for example by a fresh reconnect.
           foreach (var header in ConnectionHeaders)
           {
               options.Headers[header.Key] = header.Value;
           }
       });

        // Three retries, after 2, 3 and 5 seconds, so about 10 seconds of waits; when the last one
        // fails, SignalR raises Closed.
        if (AutomaticReconnect)
        {
            // When these retries give up, Connection_Closed hands over to TryFreshReconnectAsync.
            builder.WithAutomaticReconnect(new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5) });
        }

        // The connection counts as lost when nothing arrives from the server for two minutes.
        var connection = builder
            .WithServerTimeout(new TimeSpan(0, 2, 0))
            .Build();

        // The names must match the hub's client method names; CloseAndDisposeAsync removes them by
        // the same strings.
        connection.On<SeltavanClientHeader, string>("ReceiveMessageFromServer", ReceiveMessageFromServer);
        connection.On<SeltavanClientHeader, string, string>("InvokedMessageFromServer", InvokedMessageFromServer);

#pragma warning disable ASYNC0003
        // The heartbeat only records a timestamp; the HeartBeat event is raised only through
        // OnHeartBeat.
        connection.On("ReceiveHeartBeatFromServer", ReceiveHeartBeatFromServer);
#pragma warning restore ASYNC0003
#pragma warning disable ASYNC0006
        connection.Reconnecting += _connection_Reconnecting;
        connection.Reconnected += _connection_Reconnected;
#pragma warning restore ASYNC0006

        connection.Closed += Connection_Closed;
        return connection;
    }

    public async Task UpdateUrl(string url)
    {
        // The BaCop task is removed through the helper before the connection is torn down. Because
        // _Url is static, the new URL applies to every instance, and the client always comes back
        // with the type "WebClient", whatever type it had before.
        BacopHelper.RemoveTask(_networkTask);
        _closed = true;
        await UnInit();
        _Url = url;
        await Init(_token, "WebClient", ClientId);
    }

    public async Task UpdateBaseUrl(string url)
    {
        // Only the static URL changes; it takes effect at the next Init or fresh reconnect.
        _Url = url;
    }
    private IAccountManagement _stateProvider;
    public Task SetAccountManagement(IAccountManagement accountManagement)
    {
        // The provider supplies the BaCop mapping; without it, connection loss raises no BaCop
        // task.
        _stateProvider = accountManagement;
        return Task.CompletedTask;
    }
    private async Task _connection_Reconnected(string? arg)
    {
        await OnReconnectedAsync(arg);
    }

    public event Func<string?, Task>? Reconnected;
    public event Func<Exception?, Task>? Reconnecting;
    public event Func<Exception?, Task>? Closed;

    private async Task _connection_Reconnecting(Exception? arg)
    {
        // A task is created only when the mapping has entries and no task exists yet, so repeated
        // Reconnecting events do not stack tasks.
        if (_networkTask is null && _stateProvider is not null && _stateProvider.GetBaCopMapping() is not null)
        {
            if (_stateProvider.GetBaCopMapping()?.Mappings is not null)
            {
                if (_stateProvider.GetBaCopMapping()?.Mappings?.Count > 0)
                {
                    _networkTask = BacopHelper.AddTask(_stateProvider, this, "WebSocket-Verbindung verloren", "0cc445e8a30043249f7073e184002590");
                }
            }
        }

        if (Reconnecting is not null)
        {
            await Reconnecting(arg);
        }
    }
    public async Task CloseAsync()
    {
        // Set before StopAsync so Connection_Closed raises Closed instead of starting a fresh
        // reconnect.
        _closed = true;
        if (_connection is not null)
        {
            await _connection.StopAsync();
        }
    }

    /// <summary>
    /// Connectivity probe: pings the session's client and raises Closed when it cannot be reached.
    /// </summary>
    public async Task CheckConnectionAsync()
    {
        bool hasConnection = true;
        try
        {
            // Returns null when not connected, when the GetClients call fails, or when several
            // IXVONIXClient entries exist.
            var clientInfo = await GetSeltavanClient();
            if (clientInfo is null)
            {
                hasConnection = false;
            }
            else
            {
                var pingHeader = new SeltavanClientHeader
                {
                    Recipient = clientInfo.ClientId,
                    Method = "Ping"
                };
                // Any exception, or no IXVONIXClient in the list, counts as lost connection; a
                // timed-out ping returns null without throwing and so does not.
                await CallMethodAsync(pingHeader, "PING");
            }
        }
        catch (Exception)
        {
            hasConnection = false;
        }
        if (!hasConnection)
        {
            // Only marks the client closed and notifies subscribers with a null exception; the
            // connection itself is not stopped.
            _closed = true;
            if (Closed != null)
            {
                await Closed(null);
            }
        }
    }

    public void Close()
    {
        _closed = true;
        // Blocks the calling thread until StopAsync finishes.
        _connection?.StopAsync().Wait();
    }

    /// <summary>
    /// Bounded-teardown hook: stop + dispose within <paramref name="cancellationToken"/>’s
    /// budget. Detaches reconnect handlers first so the Closed → reconnect path can’t fight the teardown.
    /// </summary>
    public async Task CloseAndDisposeAsync(CancellationToken cancellationToken)
    {
        // The flags are set before anything awaits, so a Closed event or a reconnect loop already
        // running sees _retired; clearing the field makes other methods see no connection.
        _closed = true;
        _retired = true;
        IsInitialized = false;
        var connection = _connection;
        _connection = null;
        if (_networkTask is not null)
        {
            _networkTask.Stop();
            _networkTask = null;
        }
        if (connection is null)
        {
            return;
        }
        connection.Reconnecting -= _connection_Reconnecting;
        connection.Reconnected -= _connection_Reconnected;
        connection.Closed -= Connection_Closed;
#pragma warning disable ASYNC0003
        // Removing the hub handlers keeps incoming messages from reaching this instance while it
        // is being stopped.
        connection.Remove("ReceiveMessageFromServer");
        connection.Remove("InvokedMessageFromServer");
        connection.Remove("ReceiveHeartBeatFromServer");
#pragma warning restore ASYNC0003
        try
        {
            try
            {
                // Stop failures are ignored, and disposal still runs in the finally block within
                // the same token's budget.
                await connection.StopAsync(cancellationToken);
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            await AwaitWithinAsync(connection.DisposeAsync().AsTask(), cancellationToken);
        }
    }

    // WaitAsync(cancellationToken) bounds the wait; on cancellation the work keeps running on the
    // thread pool and a later fault is observed instead of going unobserved.
    internal static async Task AwaitWithinAsync(Task work, CancellationToken cancellationToken)
    {
        try
        {
            await work.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Reading task.Exception marks a later fault as observed.
            _ = work.ContinueWith(static task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Example: a transport drop with AutomaticReconnect true and _closed false raises the BaCop
    /// task, tries a fresh reconnect for up to two minutes, and raises Closed only if that fails.
    /// </summary>
    private async Task Connection_Closed(Exception arg)
    {
        // A voluntary CloseAsync sets _closed; a transport drop with AutomaticReconnect does not,
        // so TryFreshReconnectAsync gets a chance to rebuild the connection.
        if (!AutomaticReconnect)
        {
            _closed = true;
        }
        if (_closed)
        {
            if (Closed != null)
            {
                await Closed(arg);
            }
            return;
        }

        if (_networkTask is null && _stateProvider is not null)
        {
            // Unlike the Reconnecting path, this creates the task without checking whether the
            // mapping has entries.
            _networkTask = BacopHelper.AddTask(_stateProvider, this, "WebSocket-Verbindung unterbrochen", "0cc445e8a30043249f7073e184002590");
        }

        // On success, OnReconnectedAsync replays listens and raises Reconnected; on failure, the
        // close becomes final.
        if (await TryFreshReconnectAsync())
        {
            await OnReconnectedAsync(null);
        }
        else
        {
            _closed = true;
            if (Closed != null)
            {
                await Closed(arg);
            }
        }
    }

    /// <summary>
    /// Drops the current (dead) connection and establishes a brand-new one to <see cref="_Url"/>,
    /// using the SAME client id + token so the server maps it to the same socket client. Retries
    /// every 5s for up to two minutes unless the client is deliberately closed, then replays
    /// tracked listens. Serialised — only one attempt at a time.
    /// </summary>
    public async Task<bool> ReconnectAsync()
    {
        if (_retired)
        {
            return false;
        }

        var currentConnection = _connection;
        if (currentConnection is not null && currentConnection.State == HubConnectionState.Connected)
        {
            return true;
        }

        // Without a token and client type from an earlier Init, no connection can be built.
        if (string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(_clientType))
        {
            return false;
        }

        // Cleared so that an earlier CloseAsync does not make the loop exit before its first
        // attempt.
        _closed = false;
        bool ok = await TryFreshReconnectAsync();
        if (ok)
        {
            await OnReconnectedAsync(null);
        }
        return ok;
    }
    private async Task<bool> TryFreshReconnectAsync()
    {
        if (_retired)
        {
            return false;
        }

        // Waits 130 seconds, longer than the 120-second loop, so a caller queued behind a running
        // attempt usually sees its outcome; on timeout it reports the current state.
        if (!await _reconnectLock.WaitAsync(TimeSpan.FromSeconds(130)))
        {
            return _connection is not null && _connection.State == HubConnectionState.Connected;
        }

        try
        {
            var cur = _connection;
            // Checked again after taking the lock, because another attempt may have just
            // succeeded.
            if (cur is not null && cur.State == HubConnectionState.Connected)
            {
                return true;
            }
            var sw = Stopwatch.StartNew();
            var attempt = 0;
            // Each attempt waits 5 seconds first, so at most about 24 attempts fit in 120 seconds.
            // StartAsync is not bounded by this window; elapsed time is checked only between
            // attempts.
            while (sw.Elapsed.TotalSeconds < 120)
            {
                if (_closed)
                {
                    return false;
                }
                attempt++;
                await ReconnectDelay(TimeSpan.FromSeconds(5));
                // Checked again because a close or teardown may have happened during the delay.
                if (_closed || _retired)
                {
                    return false;
                }
                try
                {
                    if (_connection is not null)
                    {
                        var disposedOld = _connection;
                        // The handlers are detached before disposal so the old connection's Closed
                        // event cannot re-enter Connection_Closed and start a nested reconnect
                        // that would wait on the lock held here.
                        disposedOld.Reconnecting -= _connection_Reconnecting;
                        disposedOld.Reconnected -= _connection_Reconnected;
                        disposedOld.Closed -= Connection_Closed;
                        try
                        {
                            await disposedOld.DisposeAsync();
                        }
                        catch
                        {
                            // Old shell is already broken if we're in the reconnect path —
                            // do not let a teardown failure prevent the fresh connect.
                        }
                        _connection = null;
                    }

                    // Same ClientId, token and client type, with the current _Url and
                    // ConnectionHeaders, so the server maps the new connection to the same client.
                    _connection = BuildHubConnection();
                    await _connection.StartAsync();
                    // Teardown started while StartAsync was running, so the new connection is
                    // dropped instead of kept.
                    if (_retired)
                    {
                        var retiredConnection = _connection;
                        _connection = null;
                        if (retiredConnection is not null)
                        {
                            try
                            {
                                await retiredConnection.DisposeAsync();
                            }
                            catch
                            {
                            }
                        }
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // The failure is only logged, and the loop goes on to the next attempt while
                    // time remains.
                    Log.Warn($"Fresh reconnect attempt {attempt} failed ({sw.Elapsed.TotalSeconds:F0}s elapsed): {RedactToken(ex.Message)}");
                }
            }
            return false;
        }
        finally
        {
            _reconnectLock.Release();
        }
    }
    private async Task OnReconnectedAsync(string? arg)
    {
        // The loss task is stopped first, then listens are replayed before Reconnected subscribers
        // run.
        if (_networkTask is not null)
        {
            _networkTask.Stop();
            _networkTask = null;
        }
        await ReplayActiveListensAsync();
        if (Reconnected != null)
        {
            await Reconnected(arg);
        }
    }
    public Task TrackListen(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            // Re-adding a key keeps a single entry.
            _activeListens[key] = 0;
        }
        return Task.CompletedTask;
    }
    public Task UntrackListen(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            _activeListens.TryRemove(key, out _);
        }
        return Task.CompletedTask;
    }
    private async Task ReplayActiveListensAsync()
    {
        // No server round trip when nothing is tracked.
        if (_activeListens.IsEmpty)
        {
            return;
        }
        SeltavanClientInfo? cInfo = null;
        // Listens are sent to the session's IXVONIXClient; when there is none or there are
        // duplicates, nothing is replayed.
        try { cInfo = await GetSeltavanClient(); }
        catch { /* server may still be warming up */ }
        if (cInfo is null)
        {
            return;
        }
        foreach (var createGuid in _activeListens.Keys)
        {
            var vHeader = new SeltavanClientHeader
            {
                Recipient = cInfo.ClientId,
                Method = "SetListenToBasicObject"
            };
            // Not awaited, so reconnect handling returns quickly even though each call can wait up
            // to 10 seconds for a reply; SafeCallMethodAsync logs failures.
            _ = SafeCallMethodAsync(vHeader, createGuid);
        }
    }
    private async Task SafeCallMethodAsync(SeltavanClientHeader header, string data)
    {
        try { await CallMethodAsync(header, data); }
        catch (Exception ex) { Log.Warn($"Listen replay failed (method '{header.Method}'): {ex.Message}"); }
    }

    public Task RegisterCallBackMethod(string method, Func<string, string, Task<string>> callBack)
    {
        // TryAdd fails for an existing name, so the old handler is removed and the new one added;
        // the last registration wins.
        if (!_callBackMethodsWithReturn.TryAdd(method, callBack))
        {
            _callBackMethodsWithReturn.TryRemove(method, out _);
            _callBackMethodsWithReturn.TryAdd(method, callBack);
        }
        return Task.CompletedTask;
    }
    public Task UnRegisterCallBackMethod(string method)
    {
        _callBackMethodsWithReturn.TryRemove(method, out _);
        return Task.CompletedTask;
    }

    public Task UnRegisterCallBackMethod(string method, Func<string, string, Task<string>> callBack)
    {
        // Removes the entry only if the stored delegate equals callBack, so a newer registration
        // under the same name stays.
        _callBackMethodsWithReturn.TryRemove(new KeyValuePair<string, Func<string, string, Task<string>>>(method, callBack));
        return Task.CompletedTask;
    }
    private string ToQueryString(NameValueCollection nvc)
    {
        // Keys and values are form-encoded, so for example the value "a b" becomes "a+b"; a key
        // whose GetValues is null is left out.
        var queryString = string.Join(
            "&",
            nvc.AllKeys.SelectMany(key => (nvc.GetValues(key) ?? Array.Empty<string>()).Select(value => string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value)))).ToArray());

        return "?" + queryString;
    }

    public async Task<List<SeltavanClientInfo>> GetClients(string token)
    {
        // Returns an empty list instead of throwing when there is no live connection or the invoke
        // fails.
        if (_connection is null) // when there is no client defined
        {
            return [];
        }

        if (_connection.State != HubConnectionState.Connected)
        {
            return [];
        }

        try
        {
            return await _connection.InvokeAsync<List<SeltavanClientInfo>>("GetClients", token);
        }
        catch (Exception ex)
        {
            Log.Warn("GetClients invoke failed: " + ex.Message);
            return [];
        }
    }
    public Task<SeltavanClientInfo?> GetSeltavanClient()
    {
        // The session's single IXVONIXClient, or null.
        return GetClientByType(_token, "IXVONIXClient");
    }
    public Task<SeltavanClientInfo?> GetWebClient()
    {
        return GetClientByType(_token, "WebClient");
    }
    public Task<SeltavanClientInfo?> GetServer()
    {
        return GetClientByType(_token, "Server");
    }
    /// <summary>
    /// The CURRENT client's own identity (id/type), without asking the server.
    /// </summary>
    public Task<SeltavanClientInfo?> GetCurrentClient()
    {
       // Built locally; ClientType is empty until Init has run.
       return Task.FromResult<SeltavanClientInfo?>(new SeltavanClientInfo { ClientId = ClientId, ClientType = _clientType });
    }

    private async Task<SeltavanClientInfo?> GetClientByType(string token, string clientType) 
    {
        SeltavanClientInfo? result = null;
        if (_connection is null) // when there is no client defined
        {
            return null;
        }

        if (_connection.State != HubConnectionState.Connected)
        {
            return null;
        }

        List<SeltavanClientInfo> lstClientIds;
        try
        {
            lstClientIds = await _connection.InvokeAsync<List<SeltavanClientInfo>>("GetClients", token);
        }
        catch (Exception ex)
        {
            Log.Warn("GetClients invoke failed: " + ex.Message);
            return null;
        }
        Int32 iCount = 0;
        // When several clients share a type, the last match is kept; a duplicate WebClient or
        // IXVONIXClient returns null and ends the IXVONIXClient apps.
        if (lstClientIds.Count > 0)
        {
            // Example: for type "IXVONIXClient" and the list [WebClient A, IXVONIXClient B,
            // IXVONIXClient C], result becomes C and iCount becomes 2, so the duplicate branch
            // below returns null and sends the end message to B and C.
            for (int i = 0; i < lstClientIds.Count; i++)
            {
                if (lstClientIds[i].ClientType == clientType)
                {
                    result = lstClientIds[i];
                    iCount++;
                }
            }
        }

        // A client type may only have ONE entry per session; duplicates are ended.
        if (iCount > 1)
        {
            if (clientType == "WebClient" || clientType == "IXVONIXClient")
            {
                result = null;
                // Passing false keeps this client's own connection open.
                await CloseSeltavanClients(token, clientType, false);
            }
        }
        return result;
    }

    private async Task CloseSeltavanClients(string token, string clientType, bool closeSocket = true)
    {
        var allClients = await GetClients(token);
        foreach (SeltavanClientInfo sClient in allClients)
        {
            // Only IXVONIXClient entries receive the end message, whatever clientType is passed in.
            if (sClient.ClientType == "IXVONIXClient")
            {
                SeltavanClientHeader vHeader = new SeltavanClientHeader
                {
                    Recipient = sClient.ClientId,
                    Method = "HandleXml"
                };
                // Each call waits up to 10 seconds for a reply, one after another, so two silent
                // clients take about 20 seconds.
                await CallMethodAsync(vHeader, "<ENDAPP>");
            }
        }

        if (closeSocket)
        {
            await CloseAsync();
        }
    }

    public async Task<String> CallMethodAsync(SeltavanClientHeader header, String data)
    {
        return await CallMethodAsync(header, data, new TimeSpan(0, 0, 10));
    }
    public async Task<String> CallMethodAsync(SeltavanClientHeader header, String data, TimeSpan maxTimeout)
    {
        // Setting Sender lets the peer address its reply back to this client.
        header.Sender = ClientId;

        string? sResultData = null;
        bool handlerFailed = false;
        var methodId = Guid.NewGuid().ToString();
        if(_isRunningCall)
        {
            _isRunningCall = false;
        }
        // The handler writes the captured locals. The peer replies with a message whose Method is
        // methodId, and ThreadStartAsync routes that message here through
        // _callBackMethodsWithReturn.
        await RegisterCallBackMethod(methodId, async (x, y) =>
        {
            // A failure reply ends the wait without being returned as result data.
            if (ClientCallbackFailure.IsFailureReply(y))
            {
                handlerFailed = true;
            }
            else
            {
                sResultData = y;
            }
            await Task.CompletedTask;
            return string.Empty;
        });
        header.CallBack = methodId;
        // SendMessageToClient returns quietly when not connected and logs send failures, so the
        // wait below then runs until the timeout and returns null.
        await SendMessageToClient(header, data);
        _isRunningCall = true;
        DateTime dtStart = DateTime.Now;
        // Polls every 100 ms. With the default 10 seconds, that is about 100 polls; the loop ends
        // on a reply, a failure reply or the timeout, and an empty-string reply counts as a reply.
        while (sResultData == null || DateTime.Now.Subtract(dtStart).TotalSeconds > maxTimeout.TotalSeconds)
        {
            TimeSpan diff = DateTime.Now.Subtract(dtStart);
            if (diff.TotalSeconds > maxTimeout.TotalSeconds)
            {
                break;
            }
            if(handlerFailed)
            {
                break;
            }
            await Task.Delay(100);
        }
        _isRunningCall = false;
        // After removal, a late reply matches no handler and falls through to
        // ReceiveMessageFromServerCallBack.
        await UnRegisterCallBackMethod(methodId);
        return sResultData;
    }

    public async Task SendMessageToClient(SeltavanClientHeader header, string data,Action<string, string>? callBack)
    {
        // Returns silently, unlike SendMessageToClientOrThrow.
        if (_connection is null) // when there is no client defined
        {
            return;
        }
        if(!IsConnected)
        {
            return;
        }
        if (string.IsNullOrEmpty(header.Token))
        {
            header.Token = _token;
        }
        // A fresh GUID replaces any CallBack already set, and the reply is routed to callBack
        // through _callBacks.
        if (callBack != null)
        {
            header.CallBack = Guid.NewGuid().ToString();
            _ = _callBacks.TryAdd(header.CallBack, callBack);
        }
        Stopwatch? ptSent = null;
        // Timing is recorded only with debug logging on and a callback id present, and only once
        // per id.
        if (Log.IsDebugEnabled && !string.IsNullOrWhiteSpace(header.CallBack))
        {
            if (!_stopwatches.ContainsKey(header.CallBack))
            {
                // Password-change payloads are redacted before logging.
                Log.Debug("Call Method '" + header.Method + "' : " + PasswordChangeLogRedactor.Redact(header.Method, data));
                Stopwatch ptCall = new Stopwatch();
                ptCall.Start();
                ptSent = new Stopwatch();
                ptSent.Start();
                _stopwatches.TryAdd(header.CallBack, ptCall);
                _oldHeaders.TryAdd(header.CallBack, header);
            }
        }
        try
        {
            // Exceptions from the throwing variant are caught and logged, so this overload never
            // surfaces send failures.
            await SendMessageToClientOrThrow(header, data, CancellationToken.None);
            if (ptSent is not null)
            {
                ptSent.Stop();
                if (Log.IsDebugEnabled && !string.IsNullOrWhiteSpace(header.CallBack))
                {
                    HelpFunctions.LogDebug(Log, "Call Method Sent '" + header.Method + "' : " + PasswordChangeLogRedactor.Redact(header.Method, data), ptSent);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"SendMessageToClient invoke failed (method '{header.Method}'): {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a message and surfaces failure to the caller: throws when the client is not
    /// connected or the send fails.
    /// </summary>
    public async Task SendMessageToClientOrThrow(SeltavanClientHeader header, string data, CancellationToken cancellationToken)
    {
        if (_connection is null || !IsConnected)
        {
            throw new InvalidOperationException("The SignalR client is not connected.");
        }

        if (string.IsNullOrEmpty(header.Token))
        {
            header.Token = _token;
        }

        // The hub receives the header with the token filled in; cancellation applies only to this
        // invoke.
        await _connection.InvokeAsync("SendMessageToClient", header, data, cancellationToken);
    }
    public async Task InvokeMethod(string sMethod, string data)
    {
        // Runs a registered handler locally with an empty sender; nothing goes over the network,
        // an unknown name does nothing, and the return value is discarded.
        if (_callBackMethodsWithReturn.TryGetValue(sMethod, out Func<string, string, Task<string>>? cbFunction))
        {
            await cbFunction(string.Empty, data);
        }
    }
    public async Task SendMessageToClient(SeltavanClientHeader header, string data)
    {
        await SendMessageToClient(header, data, null);
    }
    /// <summary>
    /// Routing order: one-shot callbacks by Method first, then registered handlers (called only
    /// when Sender is set), otherwise ReceiveMessageFromServerCallBack. Finally, if the incoming
    /// header has a CallBack, a reply carrying the handler's result, or an empty string when no
    /// handler ran, goes back to Sender.
    /// </summary>
    private async Task ThreadStartAsync(SeltavanClientHeader header, string data)
    {
        if (string.IsNullOrWhiteSpace(header.Method) == false && _callBacks.ContainsKey(header.Method))
        {
            Action<string, string> cbMethod = _callBacks[header.Method];
            // Removed before it runs, so a duplicate reply cannot invoke it a second time.
            _ = _callBacks.TryRemove(header.Method, out _);
            if (_stopwatches.ContainsKey(header.Method) && _oldHeaders.ContainsKey(header.Method))
            {
                _ = _stopwatches.TryRemove(header.Method, out Stopwatch ptCallBack);
                _ = _oldHeaders.TryRemove(header.Method, out SeltavanClientHeader? oHeader);
                ptCallBack?.Stop();
                if(Log.IsDebugEnabled && oHeader is not null && ptCallBack is not null)
                { 
                Log.Debug("End Method: " + PasswordChangeLogRedactor.Redact(header.Method, data));
                    HelpFunctions.LogDebug(Log, "End Method '" + oHeader.Method + "'", ptCallBack);
                }
            }
            try
            {
                if (header.Sender is not null)
                {
                    cbMethod(header.Sender, data);
                }
            }
            catch
            {
            }
            return;
        }
        string method = string.Empty;
        if (header.Method != null && _callBackMethodsWithReturn.TryGetValue(header.Method, out Func<string, string, Task<string>>? cbFunction))
        {
            if (header.Sender is not null)
            {
                if (_stopwatches.ContainsKey(header.Method) && _oldHeaders.ContainsKey(header.Method))
                {
                    _ = _stopwatches.TryRemove(header.Method, out Stopwatch ptCallBack);
                    _ = _oldHeaders.TryRemove(header.Method, out SeltavanClientHeader? oHeader);
                    ptCallBack?.Stop();
                    if(Log.IsDebugEnabled && oHeader is not null && ptCallBack is not null)
                    { 
                        Log.Debug("End Method: " + PasswordChangeLogRedactor.Redact(header.Method, data));
                        HelpFunctions.LogDebug(Log, "End Method '" + oHeader.Method + "'", ptCallBack);
                    }

                }
                // The handler's return value becomes the payload of the reply below.
                method = await cbFunction(header.Sender, data);
            }
        }
        else
        {
            if (ReceiveMessageFromServerCallBack is not null)
            {
                ReceiveMessageFromServerCallBack(header, data);
            }
        }
        if (!string.IsNullOrWhiteSpace(header.CallBack))
        {
            SeltavanClientHeader header2 = new SeltavanClientHeader();
            header2.Recipient = header.Sender;
            header2.Sender = ClientId;
            header2.Token = header.Token;

            header2.Method = header.CallBack;
            // The reply carries no CallBack, so the peer does not answer the answer and the
            // exchange ends here.
            header2.CallBack = string.Empty;
            {
                await SendMessageToClient(header2, method);
            }
        }
    }

    public Task ReceiveMessageFromServer(SeltavanClientHeader header, string data)
    {
        return ThreadStartAsync(header, data);
    }

    /// <summary>
    /// The hub awaits this result directly; it requires Method and Sender and, unlike
    /// ThreadStartAsync, ignores one-shot callbacks and the fallback callback.
    /// </summary>
    public async Task<string> InvokedMessageFromServer(SeltavanClientHeader header, string data)
    {
        if (!string.IsNullOrWhiteSpace(header.Method) &&
            !string.IsNullOrWhiteSpace(header.Sender) &&
            _callBackMethodsWithReturn.TryGetValue(header.Method, out Func<string, string, Task<string>>? cbFunction))
        {
            return await cbFunction(header.Sender, data);
        }

        return string.Empty;
    }

    public async Task ReceiveHeartBeatFromServer()
    {
        // Only updates the timestamp that LastHeartBeat exposes.
        _lastHeartBeat = DateTime.Now;
        await Task.CompletedTask;
    }

    protected virtual void OnHeartBeat()
    {
        // Raises HeartBeat for subscribers with empty event arguments.
        HeartBeat?.Invoke(this, EventArgs.Empty);
    }
}
