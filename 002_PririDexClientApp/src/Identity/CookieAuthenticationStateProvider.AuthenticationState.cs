/*
 * Works out the Blazor authentication state for the client by restoring a saved JWT from local
 * storage, or reusing the token already held in memory. Before a token is accepted it may be
 * dropped for logout, impersonation or a pending database choice, and otherwise it is checked with
 * the server and against the app version. After that the real-time client is connected and the
 * startup data is loaded: options, data model, language, lookups, database settings and user
 * rights. Every await is followed by a check of the shared `_authenticationGeneration` counter, so
 * a logout or re-login in between makes the stale run return unauthenticated without writing
 * state. Two semaphores serialise client initialisation and startup storage writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using PririDex.Common.BaCop;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.Language;
using LanguageResources = PririDex.Common.Objects.Language.LanguageResources;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Jwt;
using PririDex.SharedComponents.Loading;
using Sentry;
using SharedHelpFunctions = PririDex.SharedComponents.HelpFunctions.HelpFunctions;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement

    {
        /// <summary>
        /// Always returns an `AuthenticationState` typed as object. The first call restores from
        /// storage; once `_authenticated` is set, later calls only rebuild claims from `_token`.
        /// </summary>
        public async Task<object> GetAuthenticationStateAsync(bool requireMandant)
        {
            // Snapshot of the generation. Each later comparison against a fresh `Interlocked.Read`
            // detects a logout or new login that happened while this call was awaiting.
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
            // While restore is blocked, nothing is read from storage and the caller stays
            // anonymous.
            if (Volatile.Read(ref _authenticationRestoreBlocked) != 0)
            {
                return new AuthenticationState(Unauthenticated);
            }

            // A pending mandant requirement also short-circuits to anonymous before any storage or
            // network work.
            if (IsMandantRequired == true)
            {
                return new AuthenticationState(Unauthenticated);
            }

            // Cached options are loaded once. The null check is repeated after the await so that a
            // value another call set meanwhile is not overwritten, and a stale generation is not
            // allowed to write.
            if (_options == null)
            {
                try
                {
                    var storedOptions = await _localStorage.GetItemAsync<OptionModel>("Options");
                    if (authenticationGeneration == Interlocked.Read(ref _authenticationGeneration) && _options == null)
                    {
                        _options = OptionsRequestScope.SanitizeFallback(storedOptions);
                    }
                }
                catch
                {
                    // _options is optional; never block startup on it.
                }
            }

            // Read before the branch because both the impersonation override and the token
            // resolver below depend on it.
            string loggedOut = await _localStorage.GetItemAsync<string>("JwtTokenLoggedOut");

            // Not yet authenticated: try to restore a session from the stored token.
            if (!_authenticated)
            {
                string jwtToken = await _localStorage.GetItemAsync<string>("JwtToken");

                // When both impersonation user and password are configured, the run is treated as
                // logged out, so the stored token is ignored.
                if (!string.IsNullOrEmpty(ConfigurationHelper.ImpersonateUser) && !string.IsNullOrEmpty(ConfigurationHelper.ImpersonatePassword))
                {
                    loggedOut = "1";
                }

                if (loggedOut == "1")
                {
                    jwtToken = null;
                }

                // The final candidate comes from the resolver, given the stored token (possibly
                // nulled), the in-memory `_token` and the logged-out flag.
                jwtToken = AuthenticationStateTokenResolver.Select(jwtToken, _token, loggedOut);

                // Database discovery runs only when selection is required, a base path exists and
                // no selection list is loaded yet. Either outcome changes one of these conditions,
                // so it is not repeated on the next call.
                if (ConfigurationHelper.RequireDbSelection == true && !string.IsNullOrEmpty(ConfigurationHelper.BasePath) && ConfigurationHelper.DbSelection == null)
                {
                    // A fresh options instance gets the converters for the three enum types
                    // carried in the database response.
                    var serializerOptions2 = StandardSerializerOptions.GetOptions();
                    serializerOptions2.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
                    serializerOptions2.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
                    serializerOptions2.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());
                    // The request carries an empty token and the current local time, formatted
                    // day-first down to seconds, as its options string.
                    var req = new DatabaseRequest() { Token = string.Empty, Options = DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss") };
                    var client = _httpClientFactory.CreateClient("NonAuth");
                    client.BaseAddress = new Uri(ConfigurationHelper.BasePath);
                    var postData = new PostData<DatabaseResponse>(this);
                    DatabaseResponse response = null;

                    // In offline mode, while `IsOnline` is false, the cached response is used and
                    // the server is not called.
                    if (OfflineModeHelper.OfflineModeAvailable)
                    {
                        if (IsOnline == false)
                        {
                            response = await GetLocalStorage().GetItemAsync<DatabaseResponse>("Offline_DatabaseResponse");
                        }
                    }

                    if (response == null)
                    {
                        // On a server answer the response is cached for offline use. On no answer
                        // in offline mode the cached copy is used as a fallback.
                        response =
                            await postData.PostDataObject("Datamodel/GetDatabases", client, req, typeof(DatabaseRequest), serializerOptions2);

                        if (OfflineModeHelper.OfflineModeAvailable && response != null)
                        {
                            await GetLocalStorage().SetItemAsync("Offline_DatabaseResponse", response);
                        }

                        if (OfflineModeHelper.OfflineModeAvailable && response == null)
                        {
                            response = await GetLocalStorage().GetItemAsync<DatabaseResponse>("Offline_DatabaseResponse");
                        }
                    }

                    // The client came from the factory and had its base address set here, so it is
                    // disposed once the call is done.
                    client.Dispose();

                    // When the server offers at least one database, the user must choose first.
                    // The token is dropped, and storage is cleared except in offline mode, where
                    // its caches must survive. The response is then stored again, after any clear.
                    if (response != null && response.Databases != null && response.Databases.Count > 0)
                    {
                        jwtToken = null;
                        if (!OfflineModeHelper.OfflineModeAvailable)
                        {
                            await _localStorage.ClearAsync();
                        }

                        ConfigurationHelper.DbSelection = response.Databases;
                        await GetLocalStorage().SetItemAsync("Offline_DatabaseResponse", response);
                    }
                    else
                    {
                        // No databases offered: selection is switched off, so later calls skip
                        // discovery entirely.
                        ConfigurationHelper.RequireDbSelection = false;
                    }
                }

                // Same discovery for the case where a token is present, with a version check
                // added. When no databases come back, the token is kept only if the app version is
                // current.
                if (!string.IsNullOrEmpty(jwtToken) && ConfigurationHelper.RequireDbSelection == true && !string.IsNullOrEmpty(ConfigurationHelper.BasePath) && ConfigurationHelper.DbSelection == null)
                {
                    var serializerOptions2 = StandardSerializerOptions.GetOptions();
                    serializerOptions2.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
                    serializerOptions2.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
                    serializerOptions2.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());
                    var req = new DatabaseRequest() { Token = string.Empty, Options = DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss") };
                    var client = _httpClientFactory.CreateClient("NonAuth");
                    client.BaseAddress = new Uri(ConfigurationHelper.BasePath);
                    var isCurrentVersion = await SharedHelpFunctions.CheckCurrentVersionAsync(client);
                    var postData = new PostData<DatabaseResponse>(this);
                    DatabaseResponse response = null;

                    if (OfflineModeHelper.OfflineModeAvailable)
                    {
                        if (IsOnline == false)
                        {
                            response = await GetLocalStorage().GetItemAsync<DatabaseResponse>("Offline_DatabaseResponse");
                        }
                    }

                    if (response == null)
                    {
                        response =
                            await postData.PostDataObject("Datamodel/GetDatabases", client, req, typeof(DatabaseRequest), serializerOptions2);

                        if (OfflineModeHelper.OfflineModeAvailable && response != null)
                        {
                            await GetLocalStorage().SetItemAsync("Offline_DatabaseResponse", response);
                        }

                        if (OfflineModeHelper.OfflineModeAvailable && response == null)
                        {
                            response = await GetLocalStorage().GetItemAsync<DatabaseResponse>("Offline_DatabaseResponse");
                        }
                    }

                    client.Dispose();

                    // Databases available: the token is dropped and the list is published for the
                    // selection UI. Storage is not cleared on this path.
                    if (response != null && response.Databases != null && response.Databases.Count > 0)
                    {
                        jwtToken = null;
                        ConfigurationHelper.DbSelection = response.Databases;
                    }
                    else
                    {
                        if (!isCurrentVersion)
                        {
                            jwtToken = null;
                        }

                        ConfigurationHelper.RequireDbSelection = false;
                    }
                }
                else if (ConfigurationHelper.RequireDbSelection == true && !string.IsNullOrEmpty(ConfigurationHelper.BasePath))
                {
                    jwtToken = null;
                }

                // A surviving token is first validated with the server. The login telemetry
                // attempt for this generation is resumed so the outcome can be recorded.
                if (!string.IsNullOrEmpty(jwtToken))
                {
                    var attempt = LoginTelemetry.Resume(authenticationGeneration);
                    TokenValidationResult validation = await ValidateCachedTokenAsync(jwtToken, attempt);
                    // Validation awaited the network, so a changed generation means this result
                    // belongs to an abandoned login.
                    if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                    {
                        return new AuthenticationState(Unauthenticated);
                    }

                    // A transient failure keeps the stored token, so a later call can retry, but
                    // it reports the server as unavailable for the startup UI.
                    if (validation.Kind == TokenValidation.Transient)
                    {
                        PendingStartupConnectionFailure = ServerUnavailableMessage;
                        attempt.Complete("failed");
                        return new AuthenticationState(Unauthenticated);
                    }

                    // A licence refusal removes the stored token, so the next start does not retry
                    // it, and records the refusal text for display.
                    if (validation.Kind == TokenValidation.LicenseRefused)
                    {
                        await _localStorage.RemoveItem("JwtToken");
                        // The trimmed body minus its first four characters becomes the refusal
                        // message. A body shorter than four characters after trimming would throw
                        // here.
                        PendingLicenseRefusal = validation.Body.Trim()[4..];
                        attempt.Complete("license_refused");
                        return new AuthenticationState(Unauthenticated);
                    }

                    // A rejected token is discarded and the call falls through to the anonymous
                    // result at the end.
                    if (validation.Kind == TokenValidation.Rejected)
                    {
                        jwtToken = null;
                        attempt.Complete("failed");
                    }
                }

                // Only a token that also passes `TokenHelper.CheckTokenTime` continues to a full
                // session start.
                if (!string.IsNullOrEmpty(jwtToken) && TokenHelper.CheckTokenTime(jwtToken))
                {
                    // An outdated app version logs out, without the flag value true, instead of
                    // starting a session on an old client.
                    if (!await SharedHelpFunctions.CheckCurrentVersionAsync(GetHttpClient()))
                    {
                        await LogoutAsync(false);

                        return new AuthenticationState(Unauthenticated);
                    }

                    if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                    {
                        return new AuthenticationState(Unauthenticated);
                    }

                    // From here the token is committed to memory as the active session token.
                    _token = jwtToken;
                    _loggedOut = false;

                    // A SHA-256 hash of the token tags logs and Sentry events, so the session can
                    // be correlated without writing the raw token.
                    string tokenHash = PririDex.Common.Helpers.HelpFunctions.CalculateSha256Hash(_token);
                    IdentificationHandler.TokenHash = tokenHash;
                    Log4NetLogger.Debug(typeof(CookieAuthenticationStateProvider), "TokenHash: " + tokenHash);

                    // `BasePath` is preferred for the base-address tag, with `ApiAddress` used
                    // only when `BasePath` normalises to null. The tag is omitted when both do.
                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.SetTag("seltavan.token_hash", tokenHash);
                        var baseTag = PririDex.Common.Observability.ClientCoreSentryContract.NormalizeBaseAddress(ConfigurationHelper.BasePath)
                            ?? PririDex.Common.Observability.ClientCoreSentryContract.NormalizeBaseAddress(ConfigurationHelper.ApiAddress);
                        if (baseTag != null) scope.SetTag("seltavan.base_address", baseTag);
                        scope.SetTag("seltavan.component", "maui");
                    });

                    if (_splash != null)
                    {
                        _splash.SplashText = "Überprüfe Anmeldung...";
                    }

                    // Connecting the real-time client can fail or go stale; either way the session
                    // start is abandoned as anonymous.
                    if (!await InitializeSeltavanClientAsync(jwtToken, authenticationGeneration, false))
                    {
                        return new AuthenticationState(Unauthenticated);
                    }

                    // In debug mode the whole startup data load is skipped and the code goes
                    // straight to building claims.
                    if (!await IsDebugMode())
                    {
                        if (_splash != null)
                        {
                            _splash.SplashText = _splash.ProgressVisible ? "Initialisiere ..." : "Einstellungen lesen...";
                        }

                        // `ForGeneration` may return null. The null-conditional call then yields
                        // null, which `using` accepts, so the phase timing is simply not recorded.
                        var startupData = LoginTelemetry.ForGeneration(authenticationGeneration);
                        using (startupData?.Phase("login.startup_data"))
                        {
                            // When startup reports that only local data is available, the server
                            // refresh of options, data model, settings and rights is skipped.
                            var onlyLocalData = await InitializeStartUpAsync(jwtToken);
                            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                            {
                                return new AuthenticationState(Unauthenticated);
                            }

                            if (!onlyLocalData)
                            {
                                // Options are assigned only after the generation check, so a stale
                                // run cannot replace the current user's options.
                                var options = await RefreshOptions(jwtToken, authenticationGeneration);
                                if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                                {
                                    return new AuthenticationState(Unauthenticated);
                                }

                                _options = options;

                                if (_splash != null)
                                {
                                    _splash.SplashText = "Lese Datenmodel...";
                                }

                                // `ContinueWith` stops the tracker whether the data-model load
                                // completes or faults. Awaiting the continuation does not rethrow
                                // a fault of the load itself.
                                var tDatamodel = BacopHelper.AddTask(this, _seltavanClient, "Lese Datenmodel", "X");
                                await StartUpReadClassManager(jwtToken, false).ContinueWith(_ => { tDatamodel.Stop(); });

                                if (_splash != null)
                                {
                                    _splash.SplashText = "Lese Datenbank Einstellungen...";
                                }

                                // This tracker covers both the database settings and the
                                // user-rights reads. It is stopped after both.
                                var tDbSettings = BacopHelper.AddTask(this, _seltavanClient, "Lese Datenbank Einstellungen", "X");

                                await StartUpReadDatabaseSettings(jwtToken, false);

                                if (_splash != null)
                                {
                                    _splash.SplashText = "Lese Berechtigungen...";
                                }

                                await StartUpReadUserRights(jwtToken, false);
                                if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                                {
                                    return new AuthenticationState(Unauthenticated);
                                }

                                if (_splash != null)
                                {
                                    _splash.SplashText = "Lese Profilkarten...";
                                }

                                tDbSettings.Stop();
                            }
                        }
                    }

                    // Final stale check before the provider flips to authenticated.
                    if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                    {
                        return new AuthenticationState(Unauthenticated);
                    }

                    // Claims are parsed from the token. When parsing yields null, `_authenticated`
                    // is still set and this call returns anonymous, but later calls take the
                    // in-memory branch instead of restoring again.
                    List<Claim> claims = TokenHelper.ReadToken(jwtToken);
                    if (claims != null)
                    {
                        _authenticated = true;

                        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, nameof(CookieAuthenticationStateProvider))));
                    }

                    _authenticated = true;
                }
            }
            else
            {
                // Already authenticated: only the in-memory token is parsed, with no storage or
                // network access.
                if (!string.IsNullOrEmpty(_token))
                {
                    List<Claim> claims2 = TokenHelper.ReadToken(_token);
                    // The block flag is checked again here, together with the generation, so a
                    // logout that raced this call wins.
                    if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration) || Volatile.Read(ref _authenticationRestoreBlocked) != 0)
                    {
                        return new AuthenticationState(Unauthenticated);
                    }

                    if (claims2 != null)
                    {
                        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims2, nameof(CookieAuthenticationStateProvider))));
                    }
                }
            }

            return new AuthenticationState(Unauthenticated);
        }

        /// <summary>
        /// Only when online: pings the server with the token and a local timestamp. On any response
        /// it asks the real-time client for its client list, and on a null response it does nothing
        /// more.
        /// </summary>
        private async Task PingToServer(string jwtToken)
        {
            if (IsOnline == true)
            {
                var postData = new PostData<PingResponse>(this);
                var client = _httpClientFactory.CreateClient("NonAuth");
                var serializerOptions = StandardSerializerOptions.GetOptions();
                var req = new PingRequest() { Token = jwtToken, Payload = DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss") };
                var response =
                    await postData.PostDataObject("Datamodel/Ping", client, req, typeof(PingRequest), serializerOptions);
                if (response != null)
                {
                    await _seltavanClient.GetClients(jwtToken);
                }
            }
        }

        /// <summary>
        /// Loads class manager, language data and lookup items in that order, reusing each field
        /// already set. `??=` keeps a value stored by a concurrent caller, and a generation change
        /// stops the sequence before anything is written.
        /// </summary>
        public async Task StartUpReadClassManager(string jwtToken, bool onlyLocalData)
        {
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);

            var classManager = _classManager ?? await GetClassManager(jwtToken, onlyLocalData, authenticationGeneration: authenticationGeneration);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
            {
                return;
            }

            var languageData = _languageData ?? await GetLanguageData(jwtToken, onlyLocalData, authenticationGeneration: authenticationGeneration);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
            {
                return;
            }

            var lookupClassManager = _lookupClassManager ?? await GetLookupItems(jwtToken, onlyLocalData, authenticationGeneration: authenticationGeneration);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
            {
                return;
            }

            _classManager ??= classManager;
            _languageData ??= languageData;
            _lookupClassManager ??= lookupClassManager;

            // Once language data exists and a token is present, the shared language resources get
            // this provider as token source, but only if they have none yet.
            if (_languageData != null && !string.IsNullOrWhiteSpace(jwtToken))
            {
                var languageResources = LanguageResources.GetInstance();
                if (languageResources != null && !languageResources.HasToken())
                {
                    languageResources.SetToken(this);
                }
            }
        }

        /// <summary>
        /// Connects the real-time client under `_seltavanClientGate`, so concurrent logins
        /// initialise it once. If the generation changes during init or ping, a connection that was
        /// opened is closed again and false is returned.
        /// </summary>
        private async Task<bool> InitializeSeltavanClientAsync(string jwtToken, long authenticationGeneration, bool renewSessionId)
        {
            await _seltavanClientGate.WaitAsync();
            try
            {
                if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                {
                    return false;
                }

                if (!await _seltavanClient.GetIsInitialized())
                {
                    // A new session id is generated only on request and only when a fresh
                    // connection is made; otherwise the current id is reused.
                    if (renewSessionId)
                    {
                        _sessionId = Guid.NewGuid();
                    }

                    using (LoginTelemetry.ForGeneration(authenticationGeneration)?.Phase("login.signalr_connect"))
                    {
                        await _seltavanClient.Init(jwtToken, "WebClient", GetSessionId().ToString());
                        if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                        {
                            if (await _seltavanClient.GetIsInitialized())
                            {
                                await _seltavanClient.UnInit();
                            }

                            return false;
                        }

                        await PingToServer(jwtToken);
                        if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                        {
                            if (await _seltavanClient.GetIsInitialized())
                            {
                                await _seltavanClient.UnInit();
                            }

                            return false;
                        }
                    }
                }

                // When the remember-login mode is unknown, a background refresh is started.
                // `CompareExchange` from 0 to 1 lets only one refresh run at a time.
                if (!ConfigurationHelper.RememberLoginModeLoaded ||
                    !ConfigurationHelper.RememberLoginMode.HasValue)
                {
                    if (Interlocked.CompareExchange(ref _rememberLoginModeRefreshStarted, 1, 0) == 0)
                    {
                        // Fire-and-forget, so connection setup is not delayed by the configuration
                        // request.
                        _ = RefreshRememberLoginModeAsync();
                    }
                }

                return true;
            }
            finally
            {
                _seltavanClientGate.Release();
            }
        }

        /// <summary>
        /// Fetches the login configuration and stores its remember-login default. On a null result
        /// or an exception the mode is set to null if it was never loaded, and the started flag is
        /// reset to 0 so a later init can retry. After success the flag stays 1, so the refresh
        /// does not run again.
        /// </summary>
        private async Task RefreshRememberLoginModeAsync()
        {
            var retryAfterFailure = false;
            try
            {
                var configuration = await SharedHelpFunctions.GetLoginConfigurationAsync(GetHttpClient());
                if (configuration == null)
                {
                    retryAfterFailure = true;
                    if (!ConfigurationHelper.RememberLoginModeLoaded)
                    {
                        ConfigurationHelper.SetRememberLoginMode(null);
                    }

                    return;
                }

                ConfigurationHelper.SetRememberLoginMode(configuration.RememberLoginDefault);
            }
            catch
            {
                retryAfterFailure = true;
                try
                {
                    if (!ConfigurationHelper.RememberLoginModeLoaded)
                    {
                        ConfigurationHelper.SetRememberLoginMode(null);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                if (retryAfterFailure)
                {
                    Interlocked.Exchange(ref _rememberLoginModeRefreshStarted, 0);
                }
            }
        }

        /// <summary>
        /// Runs a startup storage action under the same gate as `SaveDatabaseParameter`, so the
        /// writes do not interleave. The action is skipped when the generation has moved on.
        /// </summary>
        private async Task RunStartupDataActionAsync(long authenticationGeneration, Func<Task> action)
        {
            await _startupStorageGate.WaitAsync();
            try
            {
                if (authenticationGeneration == Interlocked.Read(ref _authenticationGeneration))
                {
                    await action();
                }
            }
            finally
            {
                _startupStorageGate.Release();
            }
        }

        /// <summary>
        /// Loads database parameters and the BaCop mapping, reusing cached instances. Title and
        /// icon settings are applied even when parameters were already cached, and the mapping is
        /// stored only for the current generation.
        /// </summary>
        public async Task StartUpReadDatabaseSettings(string jwtToken, bool onlyLocalData)
        {
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);

            var databaseParameter = _databaseParameter ?? await GetDatabaseParameter(jwtToken, onlyLocalData, authenticationGeneration, false, true);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
            {
                return;
            }

            if (_databaseParameter == null)
            {
                _databaseParameter = databaseParameter;
            }

            ApplyDatabaseTitle();
            UseSvgIcons();

            var baCopMappingInstance = _baCopMappingInstance ?? await GetBaCopMappingAsync(jwtToken, onlyLocalData, authenticationGeneration);
            if (authenticationGeneration == Interlocked.Read(ref _authenticationGeneration) && _baCopMappingInstance == null)
            {
                _baCopMappingInstance = baCopMappingInstance;
            }
        }

        private void ApplyDatabaseTitle()
        {
            // Reads the application title setting from the database parameters. Null parameters or
            // a missing setting give null.
            var title = _databaseParameter?.GetSetting("IXVONIXClient", "Application", "Titel")?.Value;

            // Blank titles and the literal marker "(LEER)", matched without regard to case, leave
            // the configured app name unchanged.
            if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, "(LEER)", StringComparison.OrdinalIgnoreCase))
            {
                ConfigurationHelper.AppName = title;
            }
        }

        /// <summary>
        /// Reuses or fetches the current user and keeps the email in its own field. The class
        /// rights step runs only while the generation is unchanged.
        /// </summary>
        public async Task StartUpReadUserRights(string jwtToken, bool onlyLocalData)
        {
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
            var currentUser = _currentUser ?? await UserAndGroups(jwtToken);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
            {
                return;
            }

            if (_currentUser == null)
            {
                _currentUser = currentUser;
            }

            _currentUserEmail = _currentUser?.Email;
            await EnsureClassRightsAsync(jwtToken, authenticationGeneration, LoginTelemetry.ForGeneration(authenticationGeneration));
        }

        /// <summary>
        /// Returns the token only if fetching it and checking it both succeed; otherwise it returns
        /// an empty string, never null.
        /// </summary>
        private async Task<string> GetToken()
        {
            var authToken = await GetAuthToken();
            if (string.IsNullOrEmpty(authToken))
            {
                authToken = string.Empty;
            }
            else
            {
                authToken = await CheckToken(authToken);
            }

            return authToken;
        }

        /// <summary>
        /// Any exception, non-success status or null body yields an empty string. A body without a
        /// token also maps to empty.
        /// </summary>
        private async Task<string> GetAuthToken()
        {
            var token = string.Empty;

            HttpResponseMessage request = null;
            try
            {
                request = await _httpClient.GetAsync(_httpClient.BaseAddress?.ToString() + "Authenticate/GetAuthenticationToken");
            }
            catch (Exception)
            {
                return token;
            }

            if (request.IsSuccessStatusCode)
            {
                var result = await request.Content.ReadFromJsonAsync<AuthenticationToken>();
                if (result == null)
                {
                    return string.Empty;
                }
                token = result.Token ?? string.Empty;
            }
            else
            {
                return string.Empty;
            }

            return token;
        }

        /// <summary>
        /// Posts the token in camel-case JSON to the basic client. It is accepted only when the
        /// server echoes back exactly the same token; transport errors, non-success status or a
        /// mismatch give an empty string.
        /// </summary>
        private async Task<string> CheckToken(string token)
        {
            var checkToken = new AuthenticationToken();
            checkToken.Token = token;
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
            var content = new StringContent(JsonSerializer.Serialize(checkToken, options), Encoding.UTF8, "application/json");

            HttpResponseMessage request = null;
            try
            {
                request = await _httpBasicClient.PostAsync(_httpBasicClient.BaseAddress?.ToString() + "Authenticate/CheckAuthenticate", content);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            if (request.IsSuccessStatusCode)
            {
                var check = await request.Content.ReadFromJsonAsync<AuthenticationToken>();
                if (check == null || check.Token != token)
                {
                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }

            return token;
        }

        /// <summary>
        /// Persists a snapshot of the current parameters under the startup gate, and only for the
        /// generation in which the snapshot was taken.
        /// </summary>
        public async Task SaveDatabaseParameter()
        {
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
            var databaseParameter = _databaseParameter;
            if (databaseParameter != null)
            {
                try
                {
                    await _startupStorageGate.WaitAsync();
                    try
                    {
                        if (authenticationGeneration == Interlocked.Read(ref _authenticationGeneration))
                        {
                            // The key is first overwritten with the placeholder "X" and then with
                            // the object. Both writes happen inside the same gate and generation
                            // check.
                            await _localStorage.SetItemAsync("DbParameter", "X");
                            await _localStorage.SetItemAsync("DbParameter", databaseParameter);
                        }
                    }
                    finally
                    {
                        _startupStorageGate.Release();
                    }
                }
                catch
                {
                    // Keep the authenticated application alive when the browser refuses an offline cache write.
                }
            }
        }

        public async Task ReloadDatabaseParameterAsync()
        {
            await TryReloadDatabaseParameterAsync();
        }

        /// <summary>
        /// Forces a server reload of the parameters with the current token. It reports false
        /// without a token, on a null result, or when the generation changed, and in those cases
        /// the cached parameters are left as they were.
        /// </summary>
        private async Task<bool> TryReloadDatabaseParameterAsync()
        {
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
            var jwtToken = _token;
            if (string.IsNullOrEmpty(jwtToken))
            {
                return false;
            }

            var databaseParameter = await GetDatabaseParameter(jwtToken, false, authenticationGeneration, true, true);
            if (databaseParameter != null && authenticationGeneration == Interlocked.Read(ref _authenticationGeneration))
            {
                _databaseParameter = databaseParameter;
                return true;
            }

            return false;
        }
    }
}
