/*
 * Declares an asynchronous client contract for a server-connected message channel: setup with a
 * token and client identity, connection checks and reconnect, server-pushed messages and
 * heartbeats, request/response calls, and callbacks registered by method name. Every member
 * returns a Task.
 */
using PririDex.Common.Identity;

namespace PririDex.Common.Infrastructure
{
    public interface ISeltavanClientClient
    {
        Task ReceiveMessageFromServer(SeltavanClientHeader header, string data);
        Task<string> InvokedMessageFromServer(SeltavanClientHeader header, string data);
        Task ReceiveHeartBeatFromServer();
        Task Init(string token, string clientType, string clientId);
        Task UnInit();
        Task<bool> GetIsInitialized();
        Task CloseAsync();
        Task CheckConnectionAsync();
        Task<bool> ReconnectAsync();
        Task<List<SeltavanClientInfo>> GetClients(string token);
        Task<SeltavanClientInfo> GetSeltavanClient();
        Task<SeltavanClientInfo> GetWebClient();
        Task<SeltavanClientInfo> GetServer();
        Task<SeltavanClientInfo> GetCurrentClient();
        /// <summary>
        /// This overload takes an explicit maximum wait. The overload below has no timeout
        /// parameter.
        /// </summary>
        Task<string> CallMethodAsync(SeltavanClientHeader header, string data, TimeSpan maxTimeout);
        Task<string> CallMethodAsync(SeltavanClientHeader header, string data);
        Task UnRegisterCallBackMethod(string method);
        /// <summary>
        /// Callbacks take two strings and return a string task. This overload names both the method
        /// and the callback, while the one above names only the method.
        /// </summary>
        Task UnRegisterCallBackMethod(string method, Func<string, string, Task<string>> callBack);
        Task RegisterCallBackMethod(string method, Func<string, string, Task<string>> callBack);
        Task UpdateUrl(string url);
        Task UpdateBaseUrl(string url);

        Task SetAccountManagement(IAccountManagement accountManagement);
        Task InvokeMethod(string sMethod, string data);
        Task TrackListen(string key);
        Task UntrackListen(string key);
    }
}
