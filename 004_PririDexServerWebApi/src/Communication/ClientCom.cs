/*
 * Connects web API requests to a background ClientCore process. Login methods check credentials
 * through DatabaseCom and record each token in static process-wide tables. HandleXMLDocument sends
 * an XML request live over a SignalR client when SignalR is enabled. When no live client answers,
 * it retries while a fresh startup file exists, then tries to claim a pre-started standby core,
 * and finally starts ClientCore cold with a reconnect login before sending the request again.
 * Otherwise it starts ClientCore directly and exchanges request and result as <guid>.xml and
 * <guid>_Result.xml files under the configured AppPath. CreateMenuHash folds menu, toolbar and
 * rights rows from the database into one string and hashes it, so any change to those rows changes
 * the hash.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Sentry;
using PririDex.Common;
using PririDex.Common.Constants;
using PririDex.Common.Objects;
using PririDex.Common.Helpers;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Observability;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Hubs;
using PririDex.Infrastructure.SignalRClient;
using PririDex.Server.WebApi.Objects;
using log4net;
namespace PririDex.Server.WebApi.Communication;
using Authentication = PririDex.Common.Objects.Authentication;
public class ClientCom
{
    /// <summary>
    /// Builds the process start for the background ClientCore with the given
    /// arguments. The license bypass flag, an optional standby capability and
    /// the Sentry settings are passed through the environment.
    /// </summary>
    public static ProcessStartInfo CreateClientCoreStartInfo(IConfiguration configuration, string applicationPath, string arguments, string? sentryTrace = null, string? standbyCapability = null)
    {
        // Null arguments throw ArgumentNullException before any configuration is read, so
        // Process.Start never receives a null path or command line.
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(applicationPath);
        ArgumentNullException.ThrowIfNull(arguments);

        // When the policy enables the bypass, the flag is appended to the command line. For
        // example, arguments /XML "a.xml" become /XML "a.xml" /BYPASSMAUILICENSECHECK; when the
        // policy is off, the arguments are kept as given.
        bool bypassMauiLicense = MauiLicenseBypassPolicy.IsEnabled(
            configuration.GetValue<string>("SeltavanConfiguration:BypassMauiLicenseCheck"));
        string effectiveArguments = bypassMauiLicense
            ? arguments + " /BYPASSMAUILICENSECHECK"
            : arguments;

        // UseShellExecute must be false for the Environment entries set below to reach the child,
        // because .NET refuses to start a shell-executed process that has environment variables
        // set.
        ProcessStartInfo startInfo = new(applicationPath, effectiveArguments)
        {
            UseShellExecute = false,
        };
        // Off Windows the managed helper cannot be executed directly; dotnet runs it.
        if (!OperatingSystem.IsWindows())
        {
            // The application path becomes the first argument of dotnet. It is quoted so that a
            // path with spaces stays one argument, and the effective arguments, including any
            // bypass flag, follow unchanged.
            startInfo.FileName = "dotnet";
            startInfo.Arguments = WindowsCommandLine.Quote(applicationPath) + " " + effectiveArguments;
        }

        // The bypass flag is also passed as an environment variable, which
        // keeps inheriting to all child processes of ClientCore.
        startInfo.Environment["SELTAVAN_MAUI_LICENSE_BYPASS"] = bypassMauiLicense.ToString();

        // The child process never inherits a standby capability from the server
        // environment; it only gets one when it is passed explicitly.
        startInfo.Environment.Remove("SELTAVAN_STANDBY_CAPABILITY");
        // A null or empty capability leaves the variable absent, because any inherited value was
        // removed on the line above.
        if (!string.IsNullOrEmpty(standbyCapability))
        {
            startInfo.Environment["SELTAVAN_STANDBY_CAPABILITY"] = standbyCapability;
        }

        // Cross-process continuation: the child's root span shares the
        // server's trace. An inherited value is removed first.
        startInfo.Environment.Remove("SELTAVAN_CLIENTCORE_SENTRY");

        // A null result, meaning Sentry is off or the DSN is unusable, leaves the variable
        // removed, so the child starts with no Sentry settings at all.
        ClientCoreSentrySettings? clientCoreSentrySettings = BuildClientCoreSentrySettings(configuration, sentryTrace);
        if (clientCoreSentrySettings is not null)
        {
            startInfo.Environment["SELTAVAN_CLIENTCORE_SENTRY"] = ClientCoreSentryContract.Encode(clientCoreSentrySettings);
        }

        return startInfo;
    }

    /// <summary>
    /// Returns null unless the UseSentry switch is enabled and Sentry:Dsn is an absolute http or
    /// https URI; otherwise it copies the Sentry configuration plus the current trace context into
    /// settings for the child.
    /// </summary>
    private static ClientCoreSentrySettings? BuildClientCoreSentrySettings(IConfiguration configuration, string? sentryTrace)
    {
        if (!ClientCoreSentryContract.IsEnabled(configuration["UseSentry"]))
        {
            return null;
        }

        string? dsn = configuration["Sentry:Dsn"];
        if (!Uri.TryCreate(dsn, UriKind.Absolute, out Uri? parsedDsn) ||
            ((parsedDsn.Scheme != Uri.UriSchemeHttp) && (parsedDsn.Scheme != Uri.UriSchemeHttps)))
        {
            return null;
        }

        // An unparsable sample rate becomes null instead of failing. The two boolean flags are
        // true only when they parse as true. A blank minimum log level falls back to Warning.
        return new ClientCoreSentrySettings
        {
            Dsn = dsn,
            Environment = configuration["Sentry:Environment"],
            Release = ServerSentryRelease.Current,
            TracesSampleRate = double.TryParse(
                configuration["Sentry:TracesSampleRate"],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double tracesSampleRate) ? tracesSampleRate : null,
            SendDefaultPii = bool.TryParse(configuration["Sentry:SendDefaultPii"], out bool sendDefaultPii) && sendDefaultPii,
            ClientCoreMinimumLogLevel = string.IsNullOrWhiteSpace(configuration["Sentry:ClientCoreMinimumLogLevel"])
                ? "Warning"
                : configuration["Sentry:ClientCoreMinimumLogLevel"]!,
            Debug = bool.TryParse(configuration["Sentry:Debug"], out bool debug) && debug,
            // Caller-supplied trace context outranks the ambient request
            // context as the ClientCore root span's parent.
            SentryTrace = sentryTrace ?? SentrySdk.GetTraceHeader()?.ToString(),
            Baggage = SentrySdk.GetBaggage()?.ToString(),
        };
    }

    /// <summary>
    /// Password login: delegates to the shared path with passwordless set to false and the default
    /// token lifetime.
    /// </summary>
    public static AuthenticationToken GetAuthentication(IConfiguration iConfig, Authentication a, IHubContext<IXVONIXClientHub> hubContext)
    {
        return GetAuthentication(iConfig, a, hubContext, false, null);
    }

    /// <summary>
    /// A blank login throws before the database is touched. The shared path receives an
    /// Authentication that carries only the user name, and an optional lifetime that is passed on
    /// to the passwordless database check.
    /// </summary>
    public static AuthenticationToken GetAuthenticationPasswordless(IConfiguration iConfig, string login, IHubContext<IXVONIXClientHub> hubContext, TimeSpan? tokenLifetime = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(login);
        return GetAuthentication(iConfig, new Authentication { Username = login }, hubContext, true, tokenLifetime);
    }

    /// <summary>
    /// Shared login path. DatabaseCom checks the user and fills the user ID, token and reset flag
    /// through ref. On success the token is registered with AddToken and returned with its
    /// TokenData; on failure an Exception carrying the database layer's last user message is
    /// thrown.
    /// </summary>
    private static AuthenticationToken GetAuthentication(IConfiguration iConfig, Authentication a, IHubContext<IXVONIXClientHub> hubContext, bool passwordless, TimeSpan? tokenLifetime)
    {
        AuthenticationToken authenticationToken = new AuthenticationToken();
        authenticationToken.ResetPassword = false;
        string text = a.Username ?? string.Empty;
        string text2 = a.Password ?? string.Empty;
        string lastUserMessage = string.Empty;
        int UserId = 0;
        // The token starts as a new GUID but is passed by ref to the database check. The value
        // held after the check is the one stored by AddToken and returned to the caller.
        string Token = Guid.NewGuid().ToString();
        bool useLicense = true;
        try
        {
            string? value = iConfig.GetValue<string>("SeltavanConfiguration:UseLicense");
            // After trimming and upper-casing, any value starting with F, such as "false" or " F",
            // turns license use off. A missing value, or an exception while reading it, leaves
            // license use on.
            if (value != null && value.Trim().ToUpper().StartsWith("F"))
            {
                useLicense = false;
            }
        }
        catch
        {
        }

        string? signalRMode;
        try
        {
            signalRMode = iConfig.GetValue<string>("SeltavanConfiguration:SignalR");
        }
        catch (Exception) 
        {
            signalRMode = null;
        }

        if (!useLicense)
        {
            // The Mandant is cleared on the caller's Authentication object itself, and that same
            // object is what AddToken later stores under the token.
            a.Mandant = string.Empty;
        }
        string? TokenData = iConfig.GetValue<string>("SeltavanConfiguration:MainConfig");
        bool resetPassword = false;
        // The chosen check fills text, UserId, Token, lastUserMessage and resetPassword through
        // ref. Only the password variant receives text2, the password.
        bool flag = (passwordless
            ? DatabaseCom.CheckUserNamePasswordless(iConfig, ref text, ref UserId, ref Token, ref lastUserMessage, a, ref resetPassword, tokenLifetime)
            : DatabaseCom.CheckUserNameAndPassword(iConfig, ref text, ref UserId, text2, ref Token, ref lastUserMessage, a, ref resetPassword));
        if (flag)
        {
            authenticationToken.Token = Token;
            authenticationToken.ResetPassword = resetPassword;
            if (signalRMode != null)
            {
                signalRMode.Trim().ToUpper().StartsWith("T");
            }
            try
            {
                // ViewNames is appended after a pipe. For example, MainConfig "A" and ViewNames
                // "B" give "A|B". A missing ViewNames concatenates as an empty string and gives
                // "A|".
                TokenData = TokenData + "|" + iConfig.GetValue<string>("SeltavanConfiguration:ViewNames");
            }
            catch
            {
            }
            authenticationToken.TokenData = TokenData;
            // The token is registered under its final value, after any replacement by the database
            // check, so later CheckToken and GetToken calls find it.
            AddToken(UserId, authenticationToken.Token, a);
        }
        else
        {
            // A failed check never returns a token; the message shown to the user is carried in
            // the exception text.
            throw new Exception(lastUserMessage);
        }
        return authenticationToken;
    }

    public static string? GetSignalRConnection(string token)
    {
        // TryGetValue leaves clientId null when no connection is registered for the token, so
        // callers receive null rather than an exception.
        _signalRConnectionIdsByToken.TryGetValue(token, out string? clientId);
        return clientId;
    }

    public static void RegisterSignalRConnection(string clientId, string token)
    {
        // Removing before adding makes the newest connection ID win. TryAdd on its own would keep
        // an existing entry and drop the new ID.
        _ = _signalRConnectionIdsByToken.TryRemove(token, out _);
        _ = _signalRConnectionIdsByToken.TryAdd(token, clientId);
    }

    public static TcpXMLClientHandler? RegisterClientHandler(int port, string token, string username, string password)
    {
        // A port of zero or below returns null without touching any of the token tables.
        if (port <= 0)
        {
            return null;
        }
        TcpXMLClientHandler tcpXMLClientHandler = new TcpXMLClientHandler(port);
        // One lock on _clientTokens.SyncRoot guards the updates to all three tables here, so a
        // token's handler, semaphore and credentials are replaced together.
        lock (_clientTokens.SyncRoot)
        {
            // An existing handler and lock for the same token are disposed and replaced, so each token
            // has at most one handler and one semaphore.
            if (_clientTokens.ContainsKey(token))
            {
                TcpXMLClientHandler tcpXMLClientHandler2 = (TcpXMLClientHandler)_clientTokens[token];
                _clientTokens.Remove(token);
				tcpXMLClientHandler2?.Dispose();
            }
            if (_clientTokenLocks.ContainsKey(token))
            {
				SemaphoreSlim? s = (SemaphoreSlim)_clientTokenLocks[token];
				try
				{
					s?.Release();
                    s?.Dispose(); 
				}
				catch
				{
				}
				// The old semaphore entry is removed even when Release or Dispose threw, because
				// those errors are swallowed just above.
				_clientTokenLocks.Remove(token);
			}
			// With an initial and maximum count of one, only one holder at a time can enter the
			// semaphore for a token.
			_clientTokenLocks.Add(token, new SemaphoreSlim(1, 1));
            _clientTokens.Add(token, tcpXMLClientHandler);
            // The credentials are kept as a two-element array, username first and password second,
            // and replace any earlier entry for the same token.
            string[] value = new string[2] { username, password };
            if (_clientReconnectTokens.ContainsKey(token))
            {
                _clientReconnectTokens.Remove(token);
            }
            _clientReconnectTokens.Add(token, value);
        }
        return tcpXMLClientHandler;
    }

    public static bool SendMessageToClient(IConfiguration configuration, string token, string message, ref string resultXml)
    {
        return false;
    }

    public static string GetTokenByIdentity(string identity)
    {
        // An unknown identity, or a stored null, yields an empty string instead of null.
        string result = string.Empty;
        if (_TokensByIdentity.ContainsKey(identity))
        {
            result = _TokensByIdentity[identity]?.ToString() ?? string.Empty;
        }
        return result;
    }

    public static void AddTokenToIdentity(string token, string identity)
    {
        // Insert or overwrite under the table's lock, so each identity maps to the most recently
        // added token.
        lock (_TokensByIdentity.SyncRoot)
        {
            if (_TokensByIdentity.ContainsKey(identity))
            {
                _TokensByIdentity[identity] = token;
            }
            else
            {
                _TokensByIdentity.Add(identity, token);
            }
        }
    }

    public static void AddToken(int usrId, string token, Authentication a)
    {
        // Both maps are updated under the same lock, so a token's Authentication and its numeric
        // user ID are always written together.
        lock (_Tokens.SyncRoot)
        {
            if (_Tokens.ContainsKey(token))
            {
                _Tokens[token] = a;
            }
            else
            {
                _Tokens.Add(token, a);
            }

            //Fuer DB-Audit-Stamps (CheckToken) brauchen wir konkret den
            //USERS.OBJECT_ID (nicht den Login-String). Wir halten das Mapping
            //auf dem Server-Prozess; bei Token-Rueckwechsel wird der Eintrag
            //ueberschrieben.
            if (_userIdByToken.ContainsKey(token))
            {
                _userIdByToken[token] = usrId;
            }
            else
            {
                _userIdByToken.Add(token, usrId);
            }
        }
    }

    public static Authentication? GetToken(string token)
    {
        // An unknown token returns null; callers must handle a missing session.
        Authentication? result = null;

        if (_Tokens.ContainsKey(token))
        {
            result = (Authentication)_Tokens[token];
        }

        return result;
    }

    public static bool CheckToken(IConfiguration config, string token, ref string error)
    {
        string userName = string.Empty;
        // Convenience overload for callers that do not need the user name; the name is read into a
        // local and discarded.
        return CheckToken(config, token, ref error, ref userName);
    }

    public static bool CheckToken(IConfiguration config, string token, ref string error, ref string userName)
    {
        int userId = 0;
        // Convenience overload that discards the numeric user ID.
        return CheckToken(config, token, ref error, ref userName, ref userId);
    }

    public static bool CheckToken(IConfiguration config, string token, ref string error, ref string userName, ref int userId)
    {
        // The result is true only for a non-blank token other than "APIKEY" that TokenHelper
        // accepts. Only a blank or rejected token sets the error text.
        bool result = false;
        if (!string.IsNullOrWhiteSpace(token))
        {
            // "APIKEY" sets the log user to IXVONIX but returns false. Callers see a failed check
            // with no error text.
            if (token == "APIKEY")
            {
                userName = "IXVONIX";
                ThreadContext.Properties["dbuser"] = userName;
                EnrichSentryScopeForApiKey();
            }
            else if (TokenHelper.CheckToken(token, config))
            {
                result = true;
                userName = TokenHelper.ReadUserFromToken(token) ?? "";
                ThreadContext.Properties["dbuser"] = userName;
                //User-ID parallel setzen, damit CheckToken-Caller
                //einen numerischen Wert bekommen.
                userId = TokenHelper.ReadUserIdFromToken(token);
                EnrichSentryScopeForJwt(config, token, userName, userId);
            }
            else
            {
                error = "Ungültiges Token.";
            }
        }
        else
        {
            error = "Ungültiges Token.";
        }
        // These log4net thread properties are set on every path, including failed checks, so that
        // log lines written afterwards on this thread carry the session value.
        ThreadContext.Properties["pid"] = "NONE";
        ThreadContext.Properties["session"] = token;
        return result;
    }

    private static void EnrichSentryScopeForJwt(IConfiguration config, string token, string userName, int userId)
    {
        // Telemetry errors are swallowed so that enriching the Sentry scope can never turn a valid
        // token into a failed check.
        try
        {
            string? normalizedBaseAddress = ClientCoreSentryContract.NormalizeBaseAddress(PririDex.Server.WebApi.Services.WebLinkBase.Resolve(config));
            SentrySdk.ConfigureScope(scope => ApplyJwtSentryIdentity(scope, token, userName, userId, normalizedBaseAddress));
        }
        catch (Exception)
        {
        }
    }

    internal static void ApplyJwtSentryIdentity(Scope scope, string token, string userName, int userId, string? normalizedBaseAddress)
    {
        // The Sentry user ID is set only for a positive ID. For example, a userId of 0 leaves Id
        // null, so only the user name identifies the user.
        scope.User = new SentryUser
        {
            Username = userName,
            Id = userId > 0 ? userId.ToString(CultureInfo.InvariantCulture) : null,
        };
        // The tag holds a hash of the token produced by ClientCoreSentryContract, not the raw
        // token, and the base-address tag is added only when normalization returned a value.
        scope.SetTag("seltavan.token_hash", ClientCoreSentryContract.HashToken(token));
        if (normalizedBaseAddress is not null)
        {
            scope.SetTag("seltavan.base_address", normalizedBaseAddress);
        }

        scope.SetTag("seltavan.component", "server");
    }

    private static void EnrichSentryScopeForApiKey()
    {
        try
        {
            SentrySdk.ConfigureScope(ApplyApiKeySentryIdentity);
        }
        catch (Exception)
        {
        }
    }

    internal static void ApplyApiKeySentryIdentity(Scope scope)
    {
        scope.SetTag("seltavan.component", "server");
    }

    private static string HandleXMLData(ILog? logger, IConfiguration configuration, string token, string xmlData, int maxTimeOutInMinutes = 90, int maxTimeOutInSeconds = -1)
    {
        // The client is created for this single request. The finally block below always closes it,
        // and unregisters the callback when the callback was registered.
        SeltavanClientClient seltavanClient = new SeltavanClientClient(configuration, token, "Server");
        string callBack = Guid.NewGuid().ToString();
        bool callbackRegistered = false;
        try
        {
            // The async call blocks this thread until the list of connected clients arrives; an
            // empty list returns the no-client marker at once.
            List<SeltavanClientInfo> clients = seltavanClient.GetClients(token).GetAwaiter().GetResult();
            if (clients.Count == 0)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.Error("No Client found");
                }
                return "</NOCLIENT>";
            }
            else
            {
                string cliendId = string.Empty;
                for (int i = 0; i < clients.Count; i++)
                {
                    string? clientType = clients[i].ClientType;
                    string? clientId = clients[i].ClientId;
                    // The first client whose type equals BOWASCLIENT, compared case-insensitively,
                    // with a non-blank ID is chosen; any later matches are ignored.
                    if (!string.IsNullOrWhiteSpace(clientType) && !string.IsNullOrWhiteSpace(clientId) && clientType.ToUpper() == "BOWASCLIENT")
                    {
                        cliendId = clientId;
                        break;
                    }
                }
                if (string.IsNullOrWhiteSpace(cliendId))
                {
                    if (logger != null && logger.IsErrorEnabled)
                    {
                        logger.Error("No Client found");
                    }
                    return "</NOCLIENT>";
                }

                string sResultData = string.Empty;
                // A live legacy client may acknowledge the delivered
                // envelope with the failure marker instead of a result. That is
                // surfaced as a typed failure instead of waiting out the whole
                // timeout and reporting "no client or no data".
                bool handlerFailed = false;
                // The callback writes sResultData or handlerFailed from the client's thread, and
                // the polling loop below reads them. A whitespace-only reply is treated as no
                // reply yet.
                seltavanClient.RegisterCallBackMethod(callBack, (string x, string y) =>
                {
                    if (ClientCallbackFailure.IsFailureReply(y))
                    {
                        handlerFailed = true;
                    }
                    else
                    {
                        sResultData = y;
                    }
                    return Task.FromResult(string.Empty);
                }).GetAwaiter().GetResult();
                callbackRegistered = true;
                SeltavanClientHeader seltavanClientHeader = new SeltavanClientHeader();
                seltavanClientHeader.Recipient = cliendId;
                seltavanClientHeader.Sender = seltavanClient.ClientId;
                seltavanClientHeader.Method = "HandleXml";
                seltavanClientHeader.CallBack = callBack;
                seltavanClientHeader.SentryTrace = SentrySdk.GetTraceHeader()?.ToString();
                seltavanClientHeader.Baggage = SentrySdk.GetBaggage()?.ToString();
                Guid guid = Guid.NewGuid();
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.Debug("HandleXml Id In: " + guid);
                    logger.Debug("HandleXml Header: " + PasswordChangeLogRedactor.RedactEnvelope(ConfigureLog4Net.ConvertJsonObjectToString(seltavanClientHeader)));
                    logger.Debug("HandleXml Data: " + PasswordChangeLogRedactor.RedactEnvelope(xmlData));
                }
                // The message is sent only after the callback is registered, so a reply that
                // arrives at once still finds its handler.
                seltavanClient.SendMessageToClient(seltavanClientHeader, xmlData).GetAwaiter().GetResult();
                DateTime startTime = DateTime.Now;
                TimeSpan ts = DateTime.Now.Subtract(startTime);
                // A positive seconds limit takes precedence. For example, maxTimeOutInSeconds 30
                // polls for about 30 s, while the default of -1 polls for up to
                // maxTimeOutInMinutes, which is 90 minutes by default.
                if (maxTimeOutInSeconds > 0)
                {
                    // Each pass sleeps 100 ms. The loop ends on the first non-blank reply, on the
                    // failure marker, or when the elapsed time exceeds the limit.
                    while (string.IsNullOrWhiteSpace(sResultData) && !handlerFailed && ts.TotalSeconds <= maxTimeOutInSeconds)
                    {
                        Thread.Sleep(100);
                        ts = DateTime.Now.Subtract(startTime);
                    }
                }
                else
                {
                    while (string.IsNullOrWhiteSpace(sResultData) && !handlerFailed && ts.TotalMinutes <= maxTimeOutInMinutes)
                    {
                        Thread.Sleep(100);
                        ts = DateTime.Now.Subtract(startTime);
                    }
                }
                // A failure reply is checked before the empty result, so it raises
                // HandlerFailedException rather than being reported as a missing client.
                if (handlerFailed)
                {
                    string requestName = GetRequestName(xmlData);
                    if (logger != null && logger.IsErrorEnabled)
                    {
                        logger.Error($"HandleXml failed on the legacy client for request '{requestName}'; the ClientCore log has the exception");
                    }
                    if (logger != null && logger.IsDebugEnabled)
                    {
                        logger.Debug("HandleXml Id Out: " + guid);
                    }
                    throw new HandlerFailedException($"The legacy client failed to handle the '{requestName}' request.");
                }
                if (string.IsNullOrWhiteSpace(sResultData))
                {
                    if (logger != null && logger.IsErrorEnabled)
                    {
                        logger.Error("No Client data found");
                    }
                    if (logger != null && logger.IsDebugEnabled)
                    {
                        logger.Debug("HandleXml Id Out: " + guid);
                    }
                    return "</NOCLIENT>";
                }

                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.Debug("HandleXml Id Out: " + guid);
                    logger.Debug("HandleXml Header: " + PasswordChangeLogRedactor.RedactEnvelope(ConfigureLog4Net.ConvertJsonObjectToString(seltavanClientHeader)));
                    logger.Debug("HandleXml Result: " + PasswordChangeLogRedactor.RedactEnvelope(sResultData));
                }
                return sResultData;
            }
        }
        finally
        {
            // The nested finally closes the client even when unregistering the callback throws.
            try
            {
                if (callbackRegistered)
                {
                    seltavanClient.UnRegisterCallBackMethod(callBack).GetAwaiter().GetResult();
                }
            }
            finally
            {
                seltavanClient.Close();
            }
        }
    }

    internal static string HandleViewDialogDocumentOnce(
        IConfiguration configuration,
        string token,
        string xmlData,
        int timeoutSeconds = 30)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Values outside 1 to 90 seconds throw ArgumentOutOfRangeException; for example, 0 or 91
        // are rejected before any token check.
        if (timeoutSeconds is < 1 or > 90)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutSeconds), "The view-dialog bridge timeout must be between 1 and 90 seconds.");
        }

        // "APIKEY" is compared case-insensitively here, whereas CheckToken matches it exactly.
        // Blank input returns the no-client marker without contacting any client.
        if (string.IsNullOrWhiteSpace(token)
            || string.Equals(token, "APIKEY", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(xmlData))
        {
            return "</NOCLIENT>";
        }

        string authenticationError = string.Empty;
        string userName = string.Empty;
        // All three conditions must hold: the check succeeds, no error text is set, and a user
        // name was read from the token.
        if (!CheckToken(configuration, token, ref authenticationError, ref userName)
            || !string.IsNullOrWhiteSpace(authenticationError)
            || string.IsNullOrWhiteSpace(userName))
        {
            return "</NOCLIENT>";
        }

        try
        {
            // Deliberately no logger and no retry/start path: this endpoint
            // never starts a second ClientCore.
            return HandleXMLData(null, configuration, token, xmlData, maxTimeOutInMinutes: 0, maxTimeOutInSeconds: timeoutSeconds);
        }
        catch (Exception exception)
        {
            // Every dispatch failure, including HandlerFailedException, reaches the caller as one
            // InvalidOperationException with the original as its inner exception.
            throw new InvalidOperationException("View-dialog bridge dispatch failed.", exception);
        }
    }

    private static string ToQueryString(NameValueCollection nvc)
    {
        // Each value of a key becomes its own pair. For example, a = "x y" and b = {"1","2"} give
        // "?a=x+y&b=1&b=2", since UrlEncode writes a space as +. An empty collection gives "?".
        string[] pairs = nvc.AllKeys
            .SelectMany(key => nvc.GetValues(key) ?? Array.Empty<string>(), (key, value) => string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value)))
            .ToArray();
        return "?" + string.Join("&", pairs);
    }

    public static string HandleXMLDocument(ILog? logger, IConfiguration configuration, string sXml, string token, string addArgs, IHubContext<IXVONIXClientHub> hub, ref string error)
    {
        // This overload does not use the hub argument, and it passes an empty startUpToken.
        return HandleXMLDocument(logger, configuration, sXml, token, addArgs, string.Empty, ref error);
    }

    public static string HandleXMLDocument(ILog? logger, IConfiguration configuration, string sXml, string token, string addArgs, string startUpToken, ref string error)
    {
        // The SignalR mode is read from configuration and decides whether the main overload tries
        // the live path.
        string? useSignalR = configuration.GetValue<string>("SeltavanConfiguration:SignalR");
        return HandleXMLDocument(logger, configuration, sXml, token, addArgs, startUpToken, useSignalR, ref error);
    }

    private static bool HasStartUp(string token, string path)
    {
        bool result = false;
        // The file name embeds the SHA-256 hash of the token, so each session has its own startUp
        // file without the token appearing in the path.
        string fileName = "startUp" + PririDex.Server.WebApi.Services.HelpFunctions.CalculateSha256Hash(token) + ".xml";
        string value = Path.Combine(Path.GetFullPath(path) ?? string.Empty, fileName);
        if (File.Exists(value))
        {
            result = true;
            XmlDocument val = new XmlDocument();
            val.Load(value);
            XmlNode? val2 = val.SelectSingleNode("Startup/StartTime");
            // An existing file counts as started unless its StartTime parses in the given format
            // and is more than 30 seconds old. A missing or unparsable StartTime still returns
            // true.
            if (val2 != null && val2.InnerText != null && DateTime.TryParseExact(val2.InnerText, "yyyyMMddHHmmssffff", null, DateTimeStyles.None, out var result2) && (DateTime.Now - result2).TotalSeconds > 30.0)
            {
                return false;
            }
        }
        return result;
    }

    /// <summary>
    /// The command name is the local name of the root
    /// element of the request document, e.g. "Login" for
    /// &lt;Login DisplayName="..." /&gt;. Used to make handler failures
    /// identifiable in the Server log; never for validation decisions.
    /// </summary>
    internal static string GetRequestName(string xml)
    {
        // For example, "<?xml version=\"1.0\"?><Login/>" yields "Login". Any other leading text,
        // or a null input, yields "(unknown)".
        Match match = Regex.Match(xml ?? string.Empty, @"^\s*(<\?xml[^>]*\?>\s*)?<(?<name>[A-Za-z_][\w.\-:]*)");
        return match.Success ? match.Groups["name"].Value : "(unknown)";
    }

    /// <summary>
    /// A SendMail request body can embed the message HTML, so only its length
    /// is logged; every other request keeps the RedactEnvelope redaction.
    /// </summary>
    internal static string DescribeXmlForLog(string? sXml)
    {
        // SendMail must be followed by whitespace, > or /, so a root such as SendMailX is not
        // matched and goes through RedactEnvelope instead.
        if (sXml is not null && Regex.IsMatch(sXml, @"^\s*(<\?xml[^>]*\?>\s*)?<SendMail[\s>/]"))
        {
            return "[SendMail redacted, length " + sXml.Length.ToString(CultureInfo.InvariantCulture) + "]";
        }

        return PasswordChangeLogRedactor.RedactEnvelope(sXml);
    }

    /// <summary>
    /// One live dispatch plus retries while the result is NOCLIENT and the
    /// process still announces its StartUp file; otherwise the original
    /// (possibly empty) result is returned unchanged.
    /// </summary>
    internal static string DispatchLiveWithStartupRetry(
        ILog? logger,
        string token,
        Func<string> dispatch,
        Func<bool> hasStartUp,
        Action<TimeSpan> sleep)
    {
        string result = string.Empty;
        try
        {
            // An exception from the first dispatch, including HandlerFailedException, is only
            // logged. The result stays empty, so the retry loop below does not run.
            result = dispatch();
        }
        catch (Exception ex)
        {
            if (logger != null && logger.IsErrorEnabled)
            {
                logger.Error("HandleXMLDocument error: " + ex.Message, ex);
            }
        }

        // "APIKEY" requests never retry. Other tokens retry only while the result is the no-client
        // marker and hasStartUp reports a current startup file.
        while (result == "</NOCLIENT>" && token != "APIKEY")
        {
            if (!hasStartUp())
            {
                break;
            }

            // Random.Next(1, 5) excludes its upper bound, so each wait is 1 to 4 whole seconds.
            // Sleep is injected so the loop can run without real delays.
            int wait = new Random().Next(1, 5);
            sleep(TimeSpan.FromSeconds(wait));
            try
            {
                result = dispatch();
            }
            catch (HandlerFailedException handlerFailed)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.Error("HandleXMLDocument error: " + handlerFailed.Message, handlerFailed);
                }

                // A handler failure during a retry ends the loop with an empty result. Other
                // exceptions keep the previous marker, so the loop goes on while the startup file
                // lasts.
                return string.Empty;
            }
            catch (Exception ex)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.Error("HandleXMLDocument error: " + ex.Message, ex);
                }
            }
        }

        return result;
    }

    internal static bool TryPasswordLoginOnStandby(
        ILog? logger,
        IConfiguration configuration,
        string requestXml,
        string? userName,
        string? password,
        string sessionToken,
        out string xml)
    {
        // When the password claim is switched off, this returns false with empty xml, and no
        // standby core is contacted.
        if (!PririDex.Server.WebApi.Services.StandbyClaimPolicy.IsPasswordClaimEnabled(configuration["SeltavanConfiguration:StandbyPasswordClaim"]))
        {
            xml = string.Empty;
            return false;
        }

        string sPath = configuration.GetValue<string>("SeltavanConfiguration:AppPath") ?? string.Empty;
        // Only NotAvailable maps to false. TransportFailure also returns true, with xml possibly
        // empty, so the login fails instead of starting a cold core.
        return TryStandbyLogin(
            logger,
            configuration,
            Guid.NewGuid(),
            "Password",
            userName,
            password,
            sessionToken,
            requestXml,
            sPath,
            30,
            out xml) != PririDex.Server.WebApi.Services.StandbyClaimOutcome.NotAvailable;
    }

    /// <summary>
    /// Offers the login to an already started ClientCore that the standby
    /// coordinator reserves before the request reaches it.
    /// </summary>
    private static PririDex.Server.WebApi.Services.StandbyClaimOutcome TryStandbyLogin(
        ILog? logger,
        IConfiguration configuration,
        Guid id,
        string mode,
        string? userName,
        string? password,
        string sessionToken,
        string requestXml,
        string? appPath,
        int resultTimeoutSeconds,
        out string xml)
    {
        // The result is NotAvailable when the standby pool is disabled or no app path is set; in
        // both cases nothing is reserved and no files are touched.
        xml = string.Empty;
        if (!PririDex.Server.WebApi.Services.StandbyClaimPolicy.IsEnabled(
                configuration["SeltavanConfiguration:CacheAppClientCount"],
                false))
        {
            return PririDex.Server.WebApi.Services.StandbyClaimOutcome.NotAvailable;
        }

        if (string.IsNullOrEmpty(appPath))
        {
            return PririDex.Server.WebApi.Services.StandbyClaimOutcome.NotAvailable;
        }

        PririDex.Server.WebApi.Services.StandbyClaimCoordinator coordinator =
            PririDex.Server.WebApi.Services.StandbyClaimCoordinator.Shared;
        // The cleanup action deletes the claim's four files under appPath. It is handed to the
        // coordinator and is also used in the finally block.
        Action<PririDex.Server.WebApi.Services.StandbyReservation> removeClaimFiles = reserved => RemoveClaimFiles(appPath, reserved.ClaimId);
        PririDex.Server.WebApi.Services.StandbyReservation? reservation = null;
        // releaseSeat means the outcome was not accepted or the claim was explicitly abandoned.
        // release means the result was read. With neither set, the finally block abandons the
        // reservation.
        bool releaseSeat = false;
        bool release = false;
        try
        {
            // The coordinator calls the lambda with a reserved standby. Recording the reservation
            // first lets the finally block settle it even when sending the claim or TryClaim
            // itself throws.
            PririDex.Server.WebApi.Services.StandbyClaimResult claim = coordinator.TryClaim(
                reserved =>
                {
                    reservation = reserved;
                    ISpan? claimSpan = ClientCoreServerTelemetry.StartSpan("clientcore.standby_claim", "standby");
                    long claimStarted = Stopwatch.GetTimestamp();
                    try
                    {
                        StandbyClaimRequest claimRequest = new()
                        {
                            Capability = reserved.Capability,
                            ClaimId = reserved.ClaimId,
                            Mode = mode,
                            UserName = userName,
                            Password = password,
                            Token = sessionToken,
                            Path = appPath,
                            File = $"{reserved.ClaimId}.xml",
                            RequestXml = requestXml,
                        };
                        // The claim span's trace header is sent along so the standby core's work
                        // continues this trace. The span is finished and the elapsed milliseconds
                        // are logged even when sending throws.
                        return SendStandbyClaim(
                            configuration,
                            reserved,
                            claimRequest,
                            ClientCoreServerTelemetry.TraceHeader(claimSpan),
                            claimStarted);
                    }
                    finally
                    {
                        ClientCoreServerTelemetry.Finish(claimSpan);
                        logger?.Debug($"HandleXMLDocument Id {id} clientcore.standby_claim: {Stopwatch.GetElapsedTime(claimStarted).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)} ms");
                    }
                },
                removeClaimFiles);
            if (claim.Outcome != PririDex.Server.WebApi.Services.StandbyClaimOutcome.Accepted)
            {
                releaseSeat = true;
            }

            if (claim.Outcome == PririDex.Server.WebApi.Services.StandbyClaimOutcome.NotAvailable)
            {
                if (claim.Reservation is not null)
                {
                    logger?.Warn($"Standby claim {claim.Reservation.ClaimId} was not used; starting a cold ClientCore.");
                }

                return PririDex.Server.WebApi.Services.StandbyClaimOutcome.NotAvailable;
            }

            // A missing reservation is treated the same way as a transport failure, so the code
            // below can rely on claim.Reservation being set.
            if (claim.Outcome == PririDex.Server.WebApi.Services.StandbyClaimOutcome.TransportFailure || claim.Reservation is null)
            {
                logger?.Error($"Standby claim {claim.Reservation?.ClaimId} got no reply and its process or seat could not be settled; the login fails instead of starting a second core.");
                return PririDex.Server.WebApi.Services.StandbyClaimOutcome.TransportFailure;
            }

            string claimId = claim.Reservation.ClaimId;
            // The claimed core writes its answer to <claimId>_Result.xml under appPath.
            // WaitForResult returns whether that file was complete within resultTimeoutSeconds.
            string resultPath = Path.Combine(appPath, claimId + "_Result.xml");
            ISpan? resultSpan = ClientCoreServerTelemetry.StartSpan("clientcore.result_wait", "standby");
            long resultStarted = Stopwatch.GetTimestamp();
            bool complete = ClientCoreResultWait.WaitForResult(
                resultPath,
                TimeSpan.FromSeconds(resultTimeoutSeconds));
            ClientCoreServerTelemetry.Finish(resultSpan);
            logger?.Debug($"HandleXMLDocument Id {id} clientcore.result_wait: {Stopwatch.GetElapsedTime(resultStarted).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)} ms");
            try
            {
                // Even a complete result is ignored when the coordinator has abandoned the claim
                // meanwhile; that case falls through to Abandon.
                if (complete && !coordinator.IsAbandoned(claimId))
                {
                    using (StreamReader reader = new(resultPath)) { xml = reader.ReadToEnd(); }
                    release = true;
                    return PririDex.Server.WebApi.Services.StandbyClaimOutcome.Accepted;
                }
            }
            catch (Exception) { xml = string.Empty; }

            releaseSeat = true;
            coordinator.Abandon(claim.Reservation, removeClaimFiles);
            return PririDex.Server.WebApi.Services.StandbyClaimOutcome.TransportFailure;
        }
        finally
        {
            // On success only the claim files are removed. Otherwise, when the seat was not
            // already settled, the reservation is abandoned so the coordinator gets it back.
            if (release)
            {
                if (reservation is not null) { removeClaimFiles(reservation); }
            }
            else if (reservation is not null && !releaseSeat)
            {
                coordinator.Abandon(reservation, removeClaimFiles);
            }
        }
    }

    internal static void RemoveClaimFiles(string appPath, string claimId)
    {
        // Each deletion is attempted on its own and errors are ignored, so a missing file does not
        // stop the rest from being removed.
        TryDeleteFile(Path.Combine(appPath, claimId + ".xml"));
        TryDeleteFile(Path.Combine(appPath, claimId + "_Result.xml"));
        TryDeleteFile(Path.Combine(appPath, claimId + "_Result.xml.tmp"));
        TryDeleteFile(Path.Combine(appPath, claimId + ".seat"));
    }

    private static PririDex.Server.WebApi.Services.StandbyReply SendStandbyClaim(
        IConfiguration configuration,
        PririDex.Server.WebApi.Services.StandbyReservation reservation,
        StandbyClaimRequest request,
        string? sentryTrace,
        long startedAt)
    {
        // A fresh client with automatic reconnect turned off sends exactly one claim. The server
        // credential header is set before Init connects.
        SeltavanClientClient client = new(configuration);
        client.ConnectionHeaders["X-Seltavan-Server-Credential"] = PririDex.Server.WebApi.Services.StandbyClaimCoordinator.Shared.ServerCredential;
        client.AutomaticReconnect = false;
        string callback = Guid.NewGuid().ToString();
        bool registered = false;
        bool sendSucceeded = false;
        try
        {
            using CancellationTokenSource bound = new(PririDex.Server.WebApi.Services.StandbyClaimCoordinator.AcceptanceBound);
            // Init and the send share one cancellation bound of AcceptanceBound. If the client is
            // not initialized afterwards, the claim is reported as NotSent.
            client.Init("GOSDREI", "Server", client.ClientId, bound.Token).GetAwaiter().GetResult();
            if (!client.IsInitialized)
            {
                return new PririDex.Server.WebApi.Services.StandbyReply(PririDex.Server.WebApi.Services.StandbyReplyKind.NotSent);
            }
            // RunContinuationsAsynchronously keeps the waiter's continuation off the callback
            // thread that sets the result. TrySetResult ignores any second reply.
            TaskCompletionSource<string> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
            client.RegisterCallBackMethod(callback, (_, data) =>
            {
                reply.TrySetResult(data);
                return Task.FromResult(string.Empty);
            }).GetAwaiter().GetResult();
            registered = true;
            SeltavanClientHeader header = new()
            {
                Recipient = reservation.ClientId,
                Sender = client.ClientId,
                Method = "StandbyClaim",
                CallBack = callback,
                SentryTrace = sentryTrace,
                Baggage = SentrySdk.GetBaggage()?.ToString(),
            };
            // The flag is set before the send call, so an exception thrown during or after the
            // send is reported as Uncertain rather than NotSent.
            sendSucceeded = true;
            client.SendMessageToClientOrThrow(header, StandbyClaimProtocol.BuildClaim(request), bound.Token).GetAwaiter().GetResult();
            // The reply wait gets only what is left of the acceptance bound. For example, with a
            // 10 s bound and 3 s already spent since the claim began, it waits 7 s.
            TimeSpan remaining = PririDex.Server.WebApi.Services.StandbyClaimCoordinator.AcceptanceBound - Stopwatch.GetElapsedTime(startedAt);
            return PririDex.Server.WebApi.Services.StandbyClaimCoordinator.AwaitReply(reply.Task, remaining, request.ClaimId);
        }
        catch
        {
            return new PririDex.Server.WebApi.Services.StandbyReply(sendSucceeded
                ? PririDex.Server.WebApi.Services.StandbyReplyKind.Uncertain
                : PririDex.Server.WebApi.Services.StandbyReplyKind.NotSent);
        }
        finally
        {
            try
            {
                if (registered)
                {
                    client.UnRegisterCallBackMethod(callback).GetAwaiter().GetResult();
                }
            }
            finally
            {
                // The client is closed in the background even on failure, so a slow transport
                // close does not extend the claim beyond its bound.
                CloseWithoutWaiting(client);
            }
        }
    }

    /// <summary>
    /// Closes the client in the background so a transport close does not delay
    /// the caller; the task still stops its automatic reconnect loop and
    /// releases the SignalR connection.
    /// </summary>
    private static void CloseWithoutWaiting(SeltavanClientClient client)
    {
        // The close runs as a detached task bounded by AcceptanceBound, and its exceptions are
        // swallowed because nothing awaits the task.
        _ = Task.Run(async () =>
        {
            try
            {
                using CancellationTokenSource bound = new(
                    PririDex.Server.WebApi.Services.StandbyClaimCoordinator.AcceptanceBound);
                await client.CloseAndDisposeAsync(bound.Token);
            }
            catch
            {
            }
        });
    }

    internal static void LogParseFailure(ILog? logger, string context, string? payload, Exception exception)
    {
        // Returns before any formatting when no logger is given or error logging is off.
        if (logger == null || !logger.IsErrorEnabled)
        {
            return;
        }

        // The payload may carry credentials, so always spool through the redactor.
        logger.Error(context + PasswordChangeLogRedactor.RedactEnvelope(payload));

        // The parser's own exception message can quote the envelope it parsed
        // verbatim, so it is only logged when it comes back unchanged from the
        // redactor. Otherwise only the type name is logged.
        string message = exception.ToString();
        // The exception text is logged in full only when redacting it leaves it unchanged.
        if (string.Equals(PasswordChangeLogRedactor.RedactEnvelope(message), message, StringComparison.Ordinal))
        {
            logger.Error("HandleXMLDocument error: " + exception.Message, exception);
        }
        else
        {
            logger.Error("HandleXMLDocument error: " + exception.GetType().Name + " (message withheld, it quotes a credential-bearing envelope)");
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Deletion errors are ignored. File.Delete does not throw for a missing file, so
            // callers can call it whether or not the file exists.
            File.Delete(path);
        }
        catch
        {
        }
    }

    public static string HandleXMLDocument(ILog? logger, IConfiguration configuration, string sXml, string token, string addArgs, string startUpToken, string? useSignalR, ref string error, int maxTimeOutInSeconds = 30)
    {
        string result = string.Empty;
        // The error is reset first, so text left by an earlier call, such as the IsPassword value
        // read below, does not carry into this request.
        error = string.Empty;
        string text = string.Empty;
        // The result of the check is not used directly. The user name decides whether the live
        // path is taken, and the error text decides whether the file path may run.
        CheckToken(configuration, token, ref error, ref text);
        Guid guid = Guid.NewGuid();
        // This GUID names the request file <guid>.xml and its result file <guid>_Result.xml, so
        // concurrent requests do not share files.
        string text2 = Guid.NewGuid().ToString();
        if (logger != null && logger.IsDebugEnabled)
        {
            logger.Debug("HandleXMLDocument In: " + guid);
            string text3 = "HandleXMLDocument: ";
            text3 += "TokenHash: " + PririDex.Server.WebApi.Services.HelpFunctions.CalculateSha256Hash(token) + ", ";
            text3 += "User: " + text + ", ";
            if (string.IsNullOrEmpty(useSignalR))
            {
                text3 += "useSignalR: (null), ";
            }
            else
            {
                text3 = text3 + "useSignalR: " + useSignalR + ", ";
            }
            text3 += "XML: " + DescribeXmlForLog(sXml);
            logger.Debug(text3);
        }
        string? configValue = configuration.GetValue<string>("SeltavanConfiguration:AppPath");
        string text4 = Path.Combine(configValue ?? "", text2 + "_Result.xml");
        // The live path needs a request, a token, a user name from the token and a SignalR value
        // starting with T. "APIKEY" qualifies, because CheckToken sets its user name.
        if (!string.IsNullOrWhiteSpace(sXml) && !string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(text) && !string.IsNullOrEmpty(useSignalR) && useSignalR.ToUpper().StartsWith("T"))
        {
            // Wire-invocation seam: only the FIRST dispatch is reported as a
            // possible client hit, so a later retry can never mislabel a cold
            // fleet as reused.
            bool firstDispatch = true;
            result = DispatchLiveWithStartupRetry(
                logger,
                token,
                () =>
                {
                    // Each attempt dispatches the request with the default 90-minute limit.
                    string live = HandleXMLData(logger, configuration, token, sXml);
                    if (firstDispatch && live != "</NOCLIENT>")
                    {
                        ClientCoreServerTelemetry.MarkReused();
                    }
                    firstDispatch = false;
                    return live;
                },
                () => HasStartUp(token, configValue ?? string.Empty),
                Thread.Sleep);
            // The cold-start recovery below runs only for a session token when no live client
            // answered, even after the startup retries.
            if (result == "</NOCLIENT>" && token != "APIKEY")
            {
                // An ENDAPP request for a session without a client returns an empty string and
                // starts nothing.
                if (sXml.StartsWith("<ENDAPP>"))
                {
                    return "";
                }
                // The reconnect document carries the escaped user name, token, app path and
                // request file name for the ClientCore started below.
                string text5 = string.Empty;
                text5 += "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
                text5 += "<Authenticate>" + Environment.NewLine;
                text5 += "<UserName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(text) + "</UserName>" + Environment.NewLine;
                text5 += "<Token>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(token) + "</Token>" + Environment.NewLine;
                if (!string.IsNullOrEmpty(configValue))
                {
                    text5 += "<Path>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(configValue) + "</Path>" + Environment.NewLine;
                }
                text5 += "<File>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(text2 + ".xml") + "</File>" + Environment.NewLine;
                text5 += "</Authenticate>" + Environment.NewLine;
                string text6 = string.Empty;
                // The standby core gets only the escaped user name; the token is passed separately
                // as sessionToken.
                string loginOperands = "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine +
                "<Authenticate>" + Environment.NewLine +
                "<UserName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(text) + "</UserName>" + Environment.NewLine +
                "</Authenticate>" + Environment.NewLine;
                if (TryStandbyLogin(
                        logger,
                        configuration,
                        guid,
                        "Reconnect",
                        text,
                        string.Empty,
                        token,
                        loginOperands,
                        configValue,
                        maxTimeOutInSeconds,
                        out string standbyLoginXml) == PririDex.Server.WebApi.Services.StandbyClaimOutcome.NotAvailable)
                {
                    // The recursive call uses an empty token and passes the session token as
                    // startUpToken. With no token it skips the live path, and the non-blank
                    // addArgs let it ignore the token error and spawn ClientCore.
                    text6 = HandleXMLDocument(logger, configuration, text5, string.Empty, " /User=" + WindowsCommandLine.Quote(text) + " /NOPASSWORD ", token, ref error);
                }
                else
                {
                    // The standby reply serves both as the authentication answer parsed below and
                    // as the provisional result, returned when the reply does not lead to a second
                    // dispatch.
                    text6 = standbyLoginXml;
                    result = standbyLoginXml;
                }
                try
                {
                    XmlDocument val = new XmlDocument();
                    val.LoadXml(text6);
                    // The IsPassword text becomes the error. A value starting with T, such as
                    // "True", triggers a second live dispatch of the original request.
                    XmlNode? val2 = val.SelectSingleNode("Authenticate/IsPassword");
                    if (val2 != null)
                    {
                        error = val2.InnerText;
                    }
                }
                catch (Exception ex)
                {
                    LogParseFailure(logger, "HandleXMLDocument error xml: ", text6, ex);
                    // After a parse failure the error text does not start with T, so no second
                    // dispatch happens and the current result is returned.
                    error = "Fehler beim Authentifizieren.";
                }
                if (!string.IsNullOrWhiteSpace(error) && error.Trim().ToUpper().StartsWith("T"))
                {
                    // The second dispatch forces SignalR to "TRUE" and allows 30 s for a result
                    // file. It clears error at entry.
                    result = HandleXMLDocument(logger, configuration, sXml, token, addArgs, string.Empty, "TRUE", ref error, 30);
                }
            }
            else if (result == "</NOCLIENT>" && token == "APIKEY")
            {
                // When no live client answers an "APIKEY" request, the request is sent again with
                // SignalR off and " /DUMMY" arguments, which goes through the file exchange.
                result = HandleXMLDocument(logger, configuration, sXml, token, " /DUMMY", "", "FALSE", ref error, 30);
            }
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.Debug("HandleXMLDocument Out: " + guid);
            }
            return result;
        }
        // Without extra arguments, a token error ends the request here with an empty result,
        // before any file is written or process is started.
        if (string.IsNullOrWhiteSpace(addArgs) && !string.IsNullOrWhiteSpace(error))
        {
            if (logger != null && logger.IsErrorEnabled)
            {
                logger.Error("HandleXMLDocument Out: " + guid + ", " + error);
            }
            return string.Empty;
        }
        string serviceExe = PririDexServiceCore.GetServiceExe(configuration);
        string path = Path.Combine(configValue ?? string.Empty, text2 + ".xml");
        // The request file is written only for a non-blank request; otherwise ClientCore gets a
        // /XML path to a file that does not exist.
        if (!string.IsNullOrWhiteSpace(sXml))
        {
            StreamWriter streamWriter = new StreamWriter(path);
            streamWriter.Write(sXml);
            streamWriter.Close();
            streamWriter.Dispose();
        }
        // The command line starts with /XML and the quoted request path. Without addArgs, /User=
        // is added with the quoted user name, or IXVONIX when no user name was read.
        string text7 = "/XML \"" + path + "\"" + addArgs;
        if (string.IsNullOrWhiteSpace(addArgs))
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                text7 = text7 + " /User=" + WindowsCommandLine.Quote(text) + " ";
            }
            else
            {
                text7 += " /User=\"IXVONIX\" ";
            }
        }
        // The check for /NoPassword is ordinal and case-sensitive, so only that exact spelling in
        // addArgs keeps the SignalR and timeout arguments off.
        if (!string.IsNullOrEmpty(useSignalR) && useSignalR.ToUpper().StartsWith("T") && addArgs.IndexOf("/NoPassword", StringComparison.Ordinal) < 0)
        {
            string hubLink = string.Empty;
            string? text8 = configuration.GetValue<string>("SeltavanConfiguration:SignalRHub");
            if (!string.IsNullOrWhiteSpace(text8))
            {
                hubLink += text8;
            }
            // ClientCore receives the startUpToken and the configured hub link, each quoted, after
            // /SignalR.
            text7 = text7 + " /SignalR \"" + startUpToken + "\" \"" + hubLink + "\"";
            text8 = configuration.GetValue<string>("SeltavanConfiguration:AppTimeOutInMinutes");
            if (!string.IsNullOrWhiteSpace(text8))
            {
                text7 = text7 + " /TimeOut \"" + text8 + "\"";
                text8 = configuration.GetValue<string>("SeltavanConfiguration:AppTimeOutIntervallInMinutes");
                // When only AppTimeOutInMinutes is set, the interval defaults to "1". When neither
                // is set, the arguments become /TimeOut "20" "5".
                text7 = ((!string.IsNullOrWhiteSpace(text8)) ? (text7 + " \"" + text8 + "\"") : (text7 + " \"1\""));
            }
            else
            {
                text7 += " /TimeOut \"20\" \"5\"";
            }
        }
        string? text10 = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString");
        if (!string.IsNullOrWhiteSpace(text10))
        {
            // The connection string is passed as Base64 of its UTF-8 bytes, so its quotes and
            // semicolons cannot split or change the command line.
            text10 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text10));
            text7 = text7 + " /DB \"" + text10 + "\"";
        }
        if (text7.IndexOf("/User=", StringComparison.Ordinal) > -1)
        {
            // Intentionally empty legacy branch: no extra argument is
            // synthesized when /User is present.
            text7.IndexOf("/LOG", StringComparison.Ordinal);
        }
        text7 += PririDex.Server.WebApi.Services.WebLinkBase.CreateClientCoreArgument(configuration);
        ISpan? spawnSpan = ClientCoreServerTelemetry.StartSpan("clientcore.spawn", "xml");
        long spawnStarted = Stopwatch.GetTimestamp();
        // The spawn span's trace header is passed to CreateClientCoreStartInfo, so the child
        // process continues the same Sentry trace.
        Process? process = Process.Start(CreateClientCoreStartInfo(configuration, serviceExe, text7, ClientCoreServerTelemetry.TraceHeader(spawnSpan)));
        ClientCoreServerTelemetry.Finish(spawnSpan);
        if (logger != null && logger.IsDebugEnabled)
        {
            logger.Debug("HandleXMLDocument Id " + guid + " clientcore.spawn: " + Stopwatch.GetElapsedTime(spawnStarted).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms");
        }
        ISpan? resultWaitSpan = ClientCoreServerTelemetry.StartSpan("clientcore.result_wait", "xml");
        long resultWaitStarted = Stopwatch.GetTimestamp();
        if (process != null)
        {
            // With no token, the method waits only 100 ms for the process to exit; with a token,
            // it waits up to 120000 ms, which is two minutes.
            if (string.IsNullOrWhiteSpace(token))
            {
                process.WaitForExit(100);
            }
            else
            {
                process.WaitForExit(120000);
            }
        }
        if (!string.IsNullOrWhiteSpace(sXml))
        {
            // The wait for the result file follows the process wait and lasts up to
            // maxTimeOutInSeconds. It runs only when a request file was written.
            ClientCoreResultWait.WaitForResult(text4, TimeSpan.FromSeconds(maxTimeOutInSeconds));
        }
        ClientCoreServerTelemetry.Finish(resultWaitSpan);
        if (logger != null && logger.IsDebugEnabled)
        {
            logger.Debug("HandleXMLDocument Id " + guid + " clientcore.result_wait: " + Stopwatch.GetElapsedTime(resultWaitStarted).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms");
        }
        if (File.Exists(path))
        {
            try
            {
                // The request file is deleted whether or not a result arrived.
                File.Delete(path);
            }
            catch
            {
            }
        }
        // A missing result file leaves result empty. An existing one is read in full and then
        // deleted so it is not read again.
        if (File.Exists(text4))
        {
            StreamReader streamReader = new StreamReader(text4);
            result = streamReader.ReadToEnd();
            streamReader.Close();
            streamReader.Dispose();
            if (File.Exists(text4))
            {
                try
                {
                    File.Delete(text4);
                }
                catch
                {
                }
            }
        }
        if (logger != null && logger.IsDebugEnabled)
        {
            logger.Debug("HandleXMLDocument Out: " + guid + ", " + result.Length);
        }
        return result;
    }

    public static string CreateMenuHash(PririDex.Server.WebApi.Services.StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, string userName = "")
    {
        // The fallback value is a hash of today's date in yyMMdd form followed by "V1". It stays
        // in use if the database part fails, so the fallback hash changes once per day.
        string text = PririDex.Common.Objects.HelpFunctions.GetHashString(DateTime.Now.ToString("yyMMdd") + "V1");
        PririDex.Common.Objects.Seltavan.Class classByClassName = seltavanResources.ClassManager.GetClassByClassName("Menudefinition");
        if (classByClassName != null)
        {
            System.Data.IDbConnection? connection = null;
            try
            {
                string text2 = string.Empty;
                // ADMIN_MOD_DATE is selected only when the class has that column, and each row
                // appends it only when the row carries it.
                if (classByClassName.HasColumn("ADMIN_MOD_DATE"))
                {
                    text2 = ",\"ADMIN_MOD_DATE\"";
                }
                string sql = "SELECT \"OBJECT_ID\", \"CREATION_DATE\", \"MODIFICATION_DATE\" " + text2 + "  FROM " + ConnectionManager.QuoteIdentifier(classByClassName.TableName) + " ORDER BY \"OBJECT_ID\"";
                string connectionString = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
                connection = ConnectionManager.CreateConnection(connectionString);
                try
                {
                    PririDex.Common.Enum.Provider provider = ConnectionManager.GetProvider();
                    ArrayList arrayList = ConnectionManager.ReadCollection(connection, provider, sql);
                    StringBuilder stringBuilder = new StringBuilder();
                    for (int i = 0; i < arrayList.Count; i++)
                    {
                        Hashtable hashtable = (Hashtable)arrayList[i];
                        // Each menu row adds its OBJECT_ID followed by its dates as 12-digit
                        // yyMMddHHmmss stamps. For example, ID 12 with both dates adds "12" and
                        // two stamps, in OBJECT_ID order.
                        stringBuilder.Append(Convert.ToInt32(hashtable["OBJECT_ID"]).ToString());
                        if (hashtable.ContainsKey("CREATION_DATE"))
                        {
                            stringBuilder.Append(Convert.ToDateTime(hashtable["CREATION_DATE"]).ToString("yyMMddHHmmss"));
                        }
                        if (hashtable.ContainsKey("MODIFICATION_DATE"))
                        {
                            stringBuilder.Append(Convert.ToDateTime(hashtable["MODIFICATION_DATE"]).ToString("yyMMddHHmmss"));
                        }
                        if (hashtable.ContainsKey("ADMIN_MOD_DATE"))
                        {
                            stringBuilder.Append(Convert.ToDateTime(hashtable["ADMIN_MOD_DATE"]).ToString("yyMMddHHmmss"));
                        }
                    }
                    // The tree class is optional. Any error while reading it is swallowed, so it
                    // contributes only the rows appended before the error.
                    classByClassName = seltavanResources.ClassManager.GetClassByClassName("Menudefinition Tree");
                    if (classByClassName != null)
                    {
                        try
                        {
                            text2 = string.Empty;
                            if (classByClassName.HasColumn("ADMIN_MOD_DATE"))
                            {
                                text2 = ",\"ADMIN_MOD_DATE\"";
                            }
                            sql = "SELECT \"OBJECT_ID\", \"CREATION_DATE\", \"MODIFICATION_DATE\", \"GO_ORDER\" " + text2 + "  FROM " + ConnectionManager.QuoteIdentifier(classByClassName.TableName) + " ORDER BY \"OBJECT_ID\"";
                            arrayList = ConnectionManager.ReadCollection(connection, provider, sql);
                            for (int j = 0; j < arrayList.Count; j++)
                            {
                                Hashtable hashtable2 = (Hashtable)arrayList[j];
                                stringBuilder.Append(Convert.ToInt32(hashtable2["OBJECT_ID"]).ToString());
                                if (hashtable2.ContainsKey("CREATION_DATE"))
                                {
                                    stringBuilder.Append(Convert.ToDateTime(hashtable2["CREATION_DATE"]).ToString("yyMMddHHmmss"));
                                }
                                if (hashtable2.ContainsKey("MODIFICATION_DATE"))
                                {
                                    stringBuilder.Append(Convert.ToDateTime(hashtable2["MODIFICATION_DATE"]).ToString("yyMMddHHmmss"));
                                }
                                if (hashtable2.ContainsKey("ADMIN_MOD_DATE"))
                                {
                                    stringBuilder.Append(Convert.ToDateTime(hashtable2["ADMIN_MOD_DATE"]).ToString("yyMMddHHmmss"));
                                }
                                if (hashtable2.ContainsKey("GO_ORDER"))
                                {
                                    stringBuilder.Append("," + hashtable2["GO_ORDER"].ToString());
                                }
                            }
                            // The row count is appended, so removing rows changes the hash even
                            // when the remaining rows concatenate to a similar string.
                            stringBuilder.Append("," + arrayList.Count.ToString());
                        }
                        catch
                        {
                        }
                    }
                    // Toolbar settings for all users are folded in, in a fixed sort order, so a
                    // changed button, group or index changes the hash.
                    sql = "select U.\"LOGIN\", S.* FROM \"GO_CENTER_TOOLBAR_SETTINGS\" S, \"USERS\" U WHERE S.\"USER_ID\" = U.\"OBJECT_ID\" ORDER BY S.\"USER_ID\", S.\"GROUP\", S.\"INDEX\", S.\"MENU_OBJECT\"";
                    try
                    {
                        arrayList = ConnectionManager.ReadCollection(connection, provider, sql);
                        for (int k = 0; k < arrayList.Count; k++)
                        {
                            Hashtable hashtable3 = (Hashtable)arrayList[k];
                            if (hashtable3.ContainsKey("LOGIN"))
                            {
                                stringBuilder.Append(hashtable3["LOGIN"].ToString());
                            }
                            if (hashtable3.ContainsKey("MENU_OBJECT"))
                            {
                                stringBuilder.Append("," + hashtable3["MENU_OBJECT"].ToString());
                            }
                            if (hashtable3.ContainsKey("GROUP"))
                            {
                                stringBuilder.Append("," + hashtable3["GROUP"].ToString());
                            }
                            if (hashtable3.ContainsKey("INDEX"))
                            {
                                stringBuilder.Append("," + hashtable3["INDEX"].ToString());
                            }
                        }
                        stringBuilder.Append("," + arrayList.Count.ToString());
                    }
                    catch
                    {
                    }
                    // Rights rows and, for a non-empty user name, the user's group IDs are folded
                    // in last.
                    AppendMenuRightsToHash(connection, provider, seltavanResources.ClassManager, userName, stringBuilder);
                    // The database-derived hash replaces the date-based fallback only when every
                    // step up to here succeeds; an exception keeps the fallback.
                    text = PririDex.Common.Objects.HelpFunctions.GetHashString(stringBuilder.ToString());
                }
                catch
                {
                }
                finally
                {
                    // The connection is closed and disposed in the finally block whether or not
                    // the reads succeeded.
                    if (connection != null)
                    {
                        connection.Close();
                    }
                    connection?.Dispose();
                    connection = null;
                }
            }
            catch
            {
                if (connection != null)
                {
                    connection.Close();
                }
                connection?.Dispose();
                connection = null;
            }
        }
        // The final hash combines the version constant, the menu hash and the user name, separated
        // by semicolons, so it differs per user and per version.
        return PririDex.Common.Objects.HelpFunctions.GetHashString(PririDex.Common.Constants.Version.Value + ";" + text + ";" + userName);
    }

    /// <summary>
    /// Folds the menu rights rows and, for a given user, the user's group
    /// memberships into the menu hash, so changing a right changes the hash.
    /// </summary>
    private static void AppendMenuRightsToHash(System.Data.IDbConnection con, PririDex.Common.Enum.Provider provider, ClassManager classManager, string userName, StringBuilder sb)
    {
        Class class2 = classManager.GetClassByClassName("Menudefinition");
        Class class3 = classManager.GetClassByClassName("Authorization Groups");
        // Without a Menudefinition class nothing is appended. The groups class is optional.
        if (class2 == null)
        {
            return;
        }
        if (class3 != null)
        {
            AppendRightsLinkToHash(con, provider, classManager, class3, class2, sb);
            // Only columns present in the groups table are selected, so a missing IS_AWADMIN or
            // GO_RECYCLED column shortens the row instead of failing the query.
            string[] array = (from c in new string[3] { "OBJECT_ID", "IS_AWADMIN", "GO_RECYCLED" }
                              where class3.HasColumn(c)
                              select c).ToArray();
            string sql = "SELECT " + string.Join(", ", array.Select(ConnectionManager.QuoteIdentifier)) + " FROM " + ConnectionManager.QuoteIdentifier(class3.TableName) + " ORDER BY \"OBJECT_ID\"";
            AppendRowsToHash(con, provider, sql, null, array, sb);
        }
        AppendRightsLinkToHash(con, provider, classManager, class2, class2, sb);
        if (!string.IsNullOrEmpty(userName))
        {
            // The login is bound as a parameter rather than placed in the SQL text.
            ArrayList parameter = new ArrayList
            {
                ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), System.Data.DbType.String, userName.Length, System.Data.ParameterDirection.Input, "LOGIN", userName)
            };
            string sql2 = "SELECT G.\"GRP_OBJECT_ID\" FROM \"USER_GROUP\" G, \"USERS\" U WHERE G.\"USR_OBJECT_ID\" = U.\"OBJECT_ID\" AND U.\"LOGIN\" = " + ConnectionManager.ParameterName(1) + " ORDER BY G.\"GRP_OBJECT_ID\"";
            AppendRowsToHash(con, provider, sql2, parameter, new string[1] { "GRP_OBJECT_ID" }, sb);
        }
    }

    private static void AppendRightsLinkToHash(System.Data.IDbConnection con, PririDex.Common.Enum.Provider provider, ClassManager classManager, Class first, Class second, StringBuilder sb)
    {
        // The method finds the first hierarchical link between the two classes, in either
        // direction, whose link class exists and has a CN_ALLOWED column. If none is found, it
        // appends nothing.
        Class? class2 = (from c in first.LinkCombinations
                         where c.ClassType == ClassType.Hierarchical && ((c.ParentClassId == first.Id && c.ChildClassId == second.Id) || (c.ParentClassId == second.Id && c.ChildClassId == first.Id))
                         select classManager.GetClass(c.LinkClassId)).FirstOrDefault((Class? c) => c != null && c.HasColumn("CN_ALLOWED"));
        if (class2 != null)
        {
            // Only the link columns that exist are selected and appended, in this fixed order.
            string[] array = (from c in new string[4] { "OBJECT_ID1", "OBJECT_ID2", "CN_ALLOWED", "GO_RECYCLED" }
                              where class2.HasColumn(c)
                              select c).ToArray();
            string sql = "SELECT " + string.Join(", ", array.Select(ConnectionManager.QuoteIdentifier)) + " FROM " + ConnectionManager.QuoteIdentifier(class2.TableName) + " ORDER BY \"OBJECT_ID\"";
            AppendRowsToHash(con, provider, sql, null, array, sb);
        }
    }

    /// <summary>
    /// Folds one permission table into the login hash. A missing or unreadable
    /// table contributes nothing instead of failing the whole hash.
    /// </summary>
    private static void AppendRowsToHash(System.Data.IDbConnection con, PririDex.Common.Enum.Provider provider, string sql, ArrayList? parameter, string[] columns, StringBuilder sb)
    {
        ArrayList error = new ArrayList();
        ArrayList warning = new ArrayList();
        Exception? failure = null;
        ArrayList rows = ConnectionManager.ReadCollection(con, provider, sql, parameter ?? new ArrayList(), ref error, ref warning, ref failure);
        // A failed query logs a warning and appends nothing at all, not even the row count.
        if (failure != null)
        {
            log4net.LogManager.GetLogger(typeof(ClientCom)).Warn("Menu hash: rights query skipped: " + failure.Message);
            return;
        }
        // Each row appends a comma before each column value, including null values which add
        // nothing after the comma, and ends with a semicolon. The row count follows after #; for
        // example, two rows of (1,2) give ",1,2;,3,4;#2".
        foreach (Hashtable row in rows)
        {
            foreach (string column in columns)
            {
                sb.Append(',').Append(row[column]?.ToString());
            }
            sb.Append(';');
        }
        sb.Append('#').Append(rows.Count);
    }

    /// <summary>
    /// Maps each token to its TcpXMLClientHandler. RegisterClientHandler disposes and replaces an
    /// existing handler under this table's lock.
    /// </summary>
    private static Hashtable _clientTokens = new Hashtable();

	/// <summary>
	/// Maps each token to a SemaphoreSlim of count one. It is written only under
	/// _clientTokens.SyncRoot.
	/// </summary>
	private static Hashtable _clientTokenLocks = new Hashtable();

	/// <summary>
	/// Maps each token to a two-element array holding the username and password.
	/// </summary>
	private static Hashtable _clientReconnectTokens = new Hashtable();

	/// <summary>
	/// Maps each token to its Authentication. AddToken writes it under its own SyncRoot, together
	/// with _userIdByToken.
	/// </summary>
	private static Hashtable _Tokens = new Hashtable();

	/// <summary>
	/// Maps each identity to its latest token. Unknown identities read as an empty string.
	/// </summary>
	private static Hashtable _TokensByIdentity = new Hashtable();

    //Pro Session das USERS.OBJECT_ID halten.
    private static Dictionary<string, int> _userIdByToken = new Dictionary<string, int>();

	/// <summary>
	/// Maps each token to its SignalR connection ID. RegisterSignalRConnection keeps only the
	/// latest ID per token.
	/// </summary>
	private static ConcurrentDictionary<string, string> _signalRConnectionIdsByToken = new ConcurrentDictionary<string, string>();

    /// <summary>
    /// Thrown when the client answers a request with the failure
    /// marker instead of a result document.
    /// </summary>
    internal sealed class HandlerFailedException : InvalidOperationException
    {
        /// <summary>
        /// HandleXMLData throws it when the client replies with the failure marker.
        /// DispatchLiveWithStartupRetry stops retrying on it, and HandleViewDialogDocumentOnce
        /// wraps it.
        /// </summary>
        public HandlerFailedException(string message) : base(message)
        {
        }
    }
}
