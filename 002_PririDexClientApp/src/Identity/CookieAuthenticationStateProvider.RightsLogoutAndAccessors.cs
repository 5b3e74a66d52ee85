/*
 * Keeps this provider's signed-in user, class rights, connection clients and local caches in step
 * with one login session. A user and its groups come from local storage when a cached entry for
 * the same token is complete, otherwise from the GetUsrInfo and GetGrpInfo endpoints. Class rights
 * follow the same cache-then-refresh path. A shared counter, _authenticationGeneration, is raised
 * by every logout, and async work that started under an older value drops its results. Logout
 * clears in-memory state, local storage markers, the Sentry scope and the realtime client, then
 * tells the server and navigates. The remaining members expose the HttpClients and settings, the
 * saved view selections, BaCop tasks, and stored views kept under a "CachedViews" index with one
 * "CachedView$" entry per view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Text.RegularExpressions;
using MudBlazor;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using global::System.Linq;
using PririDex.Common.Infrastructure;
using PririDex.Common.Http;
using PririDex.Infrastructure.Data;
using PririDex.Common.Grid;
using PririDex.SharedComponents.Grid;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Infrastructure;
using PririDex.Common.Enum;
using PririDex.Common.Requests;
using Sentry;
using PririDex.Common.Objects.Seltavan;
using Group = PririDex.Common.Objects.Seltavan.Group;
using PririDex.SharedComponents.HelpFunctions;
using PririDex.Common.Models.Identity;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using PririDex.SharedComponents.Loading;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        public double LoginLoadTime { get; set; }

        /// <summary>
        /// Returns the cached user as-is when the stored token matches and IsShiftUser is set;
        /// otherwise rebuilds the user from two server calls, falling back to the matching cached
        /// copy. It returns null when no record gives a positive Id and no matching cache exists.
        /// Every read, network and parse failure is swallowed.
        /// </summary>
        private async Task<User> UserAndGroups(string token)
        {
            var localStorage = GetLocalStorage();

            User usrInfo = null;
            User cachedUsrInfo = null;
            if (localStorage != null)
            {
                // A storage read or deserialisation error counts as having no cached user.
                try
                {
                    usrInfo = await localStorage.GetItemAsync<User>("UserInfo");
                }
                catch
                {
                    usrInfo = null;
                }
            }
            // An entry is only complete once IsShiftUser has a value; an incomplete entry for the
            // same token is still reloaded from the server.
            if ((usrInfo != null) && (usrInfo.Token == token))
            {
                if (usrInfo.IsShiftUser.HasValue)
                    return usrInfo;
            }
            // The matching entry is kept as a fallback in case the server lookups below yield no
            // user.
            if ((usrInfo != null) && (usrInfo.Token == token))
                cachedUsrInfo = usrInfo;

            string sUri = _httpBasicClient.BaseAddress?.ToString() + "GetUsrInfo";
            sUri += "?token=" + token;

            // The user is built from scratch, so nothing from the cached entry carries over when
            // the server answers.
            usrInfo = new User();

            try
            {
                var response = await _httpBasicClient.GetAsync(sUri);

                if (response.IsSuccessStatusCode)
                {
                    var stringResult = await response.Content.ReadAsStringAsync();

                    List<ObjectData> odl = null;
                    try
                    {
                        // If parsing fails, odl stays null and the user fields below are skipped,
                        // not thrown.
                        odl = Converter.DeserializeSingeObjectData(stringResult);
                    }
                    catch
                    {
                    }
                    // Only the first row of the first object is read as the user record.
                    if (odl is { Count: > 0} && odl[0].Data.Count > 0)
                    {
                        if (odl[0].Data[0] is IDictionary<string, object> dict)
                        {
                            if (dict.ContainsKey("OBJECT_ID"))
                                usrInfo.Id = int.Parse(dict["OBJECT_ID"].ToString());
                            if (dict.ContainsKey("LOGIN"))
                                usrInfo.Login = dict["LOGIN"].ToString();
                            if (dict.TryGetValue("USER_EMAIL", out var userEmailValue))
                                usrInfo.Email = userEmailValue?.ToString();
                            if (dict.ContainsKey("LOGIN"))
                                usrInfo.Login = dict["LOGIN"].ToString();
                            if (dict.TryGetValue("CN_LOOKUP_SEL", out var isMandant))
                            {
                                // MandantLogin changes only when the value is present; "1" gives
                                // true and any other text gives false.
                                if (isMandant != null)
                                    usrInfo.MandantLogin = isMandant.ToString() == "1";
                            }
                            // A missing key gives false rather than null. Once a record is parsed,
                            // IsShiftUser always has a value, so the next call with the same token
                            // returns the cached entry without a network call.
                            usrInfo.IsShiftUser = dict.TryGetValue("GO_SCHICHTUSER", out var isShiftUser) && isShiftUser?.ToString() == "1";
                        }
                    }
                }
            }
            catch
            {
            }

            // The group request runs even when the user request failed, but its result is dropped
            // if the fallback below applies.
            sUri = _httpBasicClient.BaseAddress?.ToString() + "GetGrpInfo";
            sUri += "?token=" + token;
            try
            {
                var response = await _httpBasicClient.GetAsync(sUri);
                if (response.IsSuccessStatusCode)
                {
                    var stringResult = await response.Content.ReadAsStringAsync();
                    List<ObjectData> odl = null;
                    try
                    {
                        odl = Converter.DeserializeSingeObjectData(stringResult);
                    }
                    catch
                    {
                    }
                    if (odl is { Count: > 0} && odl[0].Data.Count > 0)
                    {
                        // Every row of the first object is a candidate group.
                        for (int i = 0; i < odl[0].Data.Count; i++)
                        {
                            if (odl[0].Data[i] is IDictionary<string, object> dict)
                            {
                                var group = new Group();

                                if (dict.ContainsKey("OBJECT_ID"))
                                    group.Id = int.Parse(dict["OBJECT_ID"].ToString());
                                if (dict.ContainsKey("GROUP_NAME"))
                                    group.Name = dict["GROUP_NAME"].ToString();
                                if (dict.TryGetValue("CN_IST_MANDANT", out var istMandant))
                                {
                                    if (istMandant != null)
                                        group.IstMandant = istMandant.ToString() == "1";
                                }
                                // Rows without a positive OBJECT_ID are skipped; the list is
                                // created only on the first valid group.
                                if (group.Id > 0)
                                {
                                    (usrInfo.Groups ??= new List<Group>()).Add(group);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // With no valid user record, the matching cached entry (or null) replaces the freshly
            // built user and discards the groups just loaded.
            if (usrInfo.Id <= 0)
                usrInfo = cachedUsrInfo;
            // The token is stamped on the stored entry, and it is this token that the cache check
            // at the top compares against.
            if ((usrInfo != null) && (localStorage != null))
            {
                usrInfo.Token = token;
                await localStorage.SetItemAsync("UserInfo", usrInfo);
            }
            return usrInfo;
        }

        /// <summary>
        /// Applies cached rights at once, then refreshes from the server when online. The caller
        /// waits for the refresh only when there was no cache, so a first login has rights before
        /// it continues.
        /// </summary>
        private async Task EnsureClassRightsAsync(
            string token,
            long authenticationGeneration,
            LoginAttempt telemetry = null)
        {
            using var classRightsPhase = telemetry?.Phase("login.class_rights");
            var cached = await LoadCachedClassRightsAsync(token);
            // A logout or new login during the cache read raised the generation, so this stale
            // pass stops before touching rights.
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                return;

            if (cached != null)
            {
                await RunStartupDataActionAsync(
                    authenticationGeneration,
                    () =>
                    {
                        ApplyClassRights(cached);
                        return Task.CompletedTask;
                    });
            }

            // A background refresh may fail silently; the cached catalogue remains usable.
            if (IsOnline == true)
            {
                // With a cache, the refresh is started and not awaited; its failures are swallowed
                // inside the core method.
                if (cached == null)
                {
                    await RefreshClassRightsAsync(token, authenticationGeneration);
                }
                else
                {
                    _ = RefreshClassRightsAsync(token, authenticationGeneration);
                }
            }
        }

        /// <summary>
        /// Returns a stored catalogue only if it was saved for the same token; a missing entry, a
        /// token mismatch or a storage error all give null.
        /// </summary>
        private async Task<ClassRightsResponse> LoadCachedClassRightsAsync(string token)
        {
            try
            {
                var localStorage = GetLocalStorage();
                if (localStorage != null)
                {
                    var cached = await localStorage.GetItemAsync<ClassRightsResponse>("ClassRights");
                    if (cached != null && cached.Token == token)
                        return cached;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns the response into a class-id to RightType map and hands it, the admin flag and the
        /// class locks to the class manager. Null Rights still applies an empty map.
        /// </summary>
        private void ApplyClassRights(ClassRightsResponse response)
        {
            if (_classManager == null)
                return;

            // A ClassId listed twice keeps the later entry's rights.
            var effectiveRights = new Dictionary<int, RightType>();
            if (response.Rights != null)
            {
                foreach (var item in response.Rights)
                    effectiveRights[item.ClassId] = (RightType)item.Rights;
            }

            _classManager.SetClassRights(effectiveRights, response.IsAdmin);
            _classManager.SetClassLocks(response.ClassLocks);
        }

        /// <summary>
        /// Coalesces refreshes: callers with the same generation share the running task. A new one
        /// starts only when none exists, the last one finished, or the generation differs. Example:
        /// two calls under generation 5 while one is running get the same task, and a call under 6
        /// starts a fresh one.
        /// </summary>
        private Task RefreshClassRightsAsync(string token, long authenticationGeneration)
        {
            lock (_classRightsRefreshSync)
            {
                // The lock keeps the check and the replacement of the task and its generation
                // together, so two callers cannot both start a request.
                if (_classRightsRefreshTask == null ||
                    _classRightsRefreshTask.IsCompleted ||
                    _classRightsRefreshGeneration != authenticationGeneration)
                {
                    _classRightsRefreshGeneration = authenticationGeneration;
                    _classRightsRefreshTask = RefreshClassRightsCoreAsync(token, authenticationGeneration);
                }

                return _classRightsRefreshTask;
            }
        }

        /// <summary>
        /// Fetches rights, applies them, stores them for the token and notifies listeners; any
        /// exception, including a failed request, ends it silently.
        /// </summary>
        private async Task RefreshClassRightsCoreAsync(string token, long authenticationGeneration)
        {
            try
            {
                // Stops early when a logout happened between scheduling and running.
                if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                {
                    return;
                }

                string sUri = _httpBasicClient.BaseAddress?.ToString() + "GetClassRights";
                sUri += "?token=" + token + "&liveGroups=true";
                var response = await _httpBasicClient.GetAsync(sUri);
                if (!response.IsSuccessStatusCode)
                    return;

                var rr = await response.Content.ReadFromJsonAsync<ClassRightsResponse>();
                if (rr == null)
                    return;

                await RunStartupDataActionAsync(
                    authenticationGeneration,
                    async () =>
                    {
                        ApplyClassRights(rr);

                        // Groups on the current user are replaced only when the response carries
                        // at least one group; an empty list leaves them alone.
                        if (rr.Groups is { Count: > 0 } && _currentUser != null)
                            _currentUser.Groups = rr.Groups;
                        try
                        {
                            var localStorage = GetLocalStorage();
                            if (localStorage != null)
                            {
                                // The token is stamped so LoadCachedClassRightsAsync accepts this
                                // entry only for the same session.
                                rr.Token = token;
                                await localStorage.SetItemAsync("ClassRights", rr);
                            }
                        }
                        catch
                        {
                        }
                    });

                // Notify the layout so left-nav reflects effective rights; rights refresh must not
                // displace the user when App.razor is still showing the startup error fallback.
                if (authenticationGeneration == Interlocked.Read(ref _authenticationGeneration) &&
                    OnClassRightsUpdated != null)
                {
                    await OnClassRightsUpdated.Invoke(this, true);
                }

            }
            catch
            {
                // Silent failure - might be offline or request cancelled.
            }
        }

        public bool PasswordNeedsReset { get; private set; }

        public string PendingLicenseRefusal { get; private set; }

        public void ClearPendingLicenseRefusal()
        {
            PendingLicenseRefusal = null;
        }

        public string PendingStartupConnectionFailure { get; private set; }

        public void ClearPendingStartupConnectionFailure()
        {
            PendingStartupConnectionFailure = null;
        }

        public Task LogoutAsync()
        {
            return LogoutAsync(redirect: true);
        }

        /// <summary>
        /// Logs out locally without redirect, then waits for the server LogoutJwt call for at most
        /// serverTimeout. Errors and the timeout are swallowed, so shutdown is never blocked by
        /// them.
        /// </summary>
        public async Task LogoutForShutdownAsync(TimeSpan serverTimeout)
        {
            try
            {
                // The token is read first because the local logout below empties _token.
                var token = GetTokenId();
                await LogoutAsync(redirect: false);

                // When the timeout passes, the post is cancelled and the exception ends in the
                // catch below.
                using var cancellation = new CancellationTokenSource(serverTimeout);
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                var uri = (_httpBasicClient.BaseAddress?.ToString() ?? string.Empty) +
                          "LogoutJwt?token=" + Uri.EscapeDataString(token);
                using var response = await _httpBasicClient.PostAsync(uri, content, cancellation.Token);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public logout keeps JwtToken in storage and only sets the JwtTokenLoggedOut marker.
        /// </summary>
        public Task LogoutAsync(bool redirect)
        {
            return LogoutAsync(redirect, clearLocalStorage: false);
        }

        /// <summary>
        /// Core logout. It blocks restores, raises the generation, clears in-memory session state
        /// and storage, and resets Sentry and the realtime client. With redirect, it also posts
        /// LogoutJwt, then notifies listeners and navigates.
        /// </summary>
        private async Task LogoutAsync(bool redirect, bool clearLocalStorage)
        {
            var token = GetTokenId();

            // Publish the new generation before local startup invalidation. The restore gate then
            // rejects a currently returned raw header even if Blazor scheduled it after its own
            // synchronous checks and startup invalidation finished before this continuation ran.
            Volatile.Write(ref _authenticationRestoreBlocked, 1);
            // Raising the counter makes class-rights work, refreshes and realtime-client setup
            // that hold the older value drop out.
            var logoutGeneration = Interlocked.Increment(ref _authenticationGeneration);
            LoginTelemetry.Cancel();
            _token = string.Empty;
            // Only a redirecting logout sets _loggedOut; the shutdown path leaves IsLoggedOut
            // false.
            if (redirect)
                _loggedOut = true;
            _authenticated = false;
            _currentUser = null;
            _currentUserEmail = null;
            _options = null;
            PasswordNeedsReset = false;
            PendingLicenseRefusal = null;
            ClearPendingStartupConnectionFailure();
            _lastValidatedToken = null;
            _databaseParameter = null;
            _useSVGIcons = -1;
            // Without clearLocalStorage, the stored token is kept and only flagged; with it, the
            // token is blanked and the flag removed.
            if (!clearLocalStorage)
            {
                await _localStorage.SetItemAsync("JwtTokenLoggedOut", "1");
            }
            else
            {
                await _localStorage.SetItemAsync("JwtToken", string.Empty);
                await _localStorage.RemoveItem("JwtTokenLoggedOut");
            }
            // The restore block is lifted once the storage markers are written, so it covers only
            // the span from the generation bump to here.
            Volatile.Write(ref _authenticationRestoreBlocked, 0);
            // These removals share _startupStorageGate with other startup storage access; release
            // in finally keeps the gate usable after a failing removal.
            await _startupStorageGate.WaitAsync();
            try
            {
                await _localStorage.RemoveItem("DbParameter");
                await _localStorage.RemoveItem("Options");
            }
            finally
            {
                _startupStorageGate.Release();
            }
            ConfigurationHelper.AppName = ConfigurationHelper.DefaultAppName;

            // Clear Sentry user context on logout
            SentrySdk.ConfigureScope(scope =>
            {
                // An empty SentryUser and the removed tags keep later events from carrying the
                // logged-out session's identity.
                scope.User = new SentryUser();
                scope.UnsetTag("seltavan.token_hash");
                scope.UnsetTag("seltavan.base_address");
                scope.UnsetTag("seltavan.component");
            });

            // The gate serialises this UnInit with other users of the shared client, so a
            // concurrent initialise cannot interleave with it.
            await _seltavanClientGate.WaitAsync();
            try
            {
                // Logout may race a slow login exchange. Only the exchange that still owns the
                // generation may initialise the shared chat/BOM client after this UnInit.
                if (logoutGeneration == Interlocked.Read(ref _authenticationGeneration) &&
                    await _seltavanClient.GetIsInitialized())
                {
                    await _seltavanClient.UnInit();
                }
            }
            finally
            {
                _seltavanClientGate.Release();
            }
            // Every authentication mode owns a server session and AppLogs row.  The JWT cookie is
            // HttpOnly, so it cannot be revoked from WebAssembly script.
            if (redirect)
            {
                // The URI uses the Auth client's base address but is posted with the basic client;
                // the token captured before clearing is escaped. The post is not awaited here.
                var sUri = _httpClient.BaseAddress?.ToString() + "LogoutJwt?token=" + Uri.EscapeDataString(token);
                BackgroundRequest.Post(
                    _httpBasicClient,
                    sUri,
                    new StringContent("{}", Encoding.UTF8, "application/json"),
                    operation: "LogoutJwt");
            }
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
            if (redirect)
            {
                // Navigate to logout page so the router re-evaluates its conditions.
                var currentUri = _navigationManager.ToAbsoluteUri(_navigationManager.Uri);
                // forceLoad false keeps this a client-side navigation; "logout" is appended to the
                // path Navigator.GetPathUrl gives for the current absolute URI.
                _navigationManager.NavigateTo(Navigator.GetPathUrl(currentUri) + "logout", forceLoad: false);
            }
        }

        public bool IsLoggedOut()
        {
            return _loggedOut;
        }

        /// <summary>
        /// Runs the state evaluation for its effect on _authenticated and returns that flag instead
        /// of the state.
        /// </summary>
        public async Task<bool> CheckAuthenticatedAsync()
        {
            await GetAuthenticationStateAsync();
            return _authenticated;
        }

        public string GetTokenId()
        {
            return _token;
        }

        /// <summary>
        /// Marks the session authenticated and lifts the restore block without any server check of
        /// the token.
        /// </summary>
        public void SetTokenId(string token)
        {
            _token = token;
            _authenticated = true;
            Volatile.Write(ref _authenticationRestoreBlocked, 0);
        }

        public HttpClient GetHttpClient()
        {
            return _httpBasicClient;
        }

        public HttpClient GetIconHttpClient()
        {
            // Until UpdateHttpClient has run, icon requests go through the basic client.
            return _httpIconClient ?? _httpBasicClient;
        }

        public Task UpdateHttpClient(Uri url)
        {
            return UpdateHttpClient(url, true);
        }

        /// <summary>
        /// Replaces the Auth, NonAuth and Icons clients with new factory clients on the given
        /// address. Code already holding the old instances keeps the old address.
        /// </summary>
        public async Task UpdateHttpClient(Uri url, bool updateRealtimeClient)
        {
            // Set API address globally for SvgIconHelper
            PririDex.Common.Models.Identity.ConfigurationHelper.ApiAddress = url.AbsoluteUri;

            // Capture the previous authority before replacing the HttpClients.  Tight-URL icon
            // loading uses a static HttpClient, so a release->other tenant transition must drop
            // its pooled connections even when the server host/port is unchanged.
            var previousAddress = _httpClient.BaseAddress;

            // previousAddress was taken above, before _httpClient is replaced here, so the
            // authority comparison below sees the old address.
            _httpClient = _httpClientFactory.CreateClient("Auth");
            _httpClient.BaseAddress = url;

            _httpBasicClient = _httpClientFactory.CreateClient("NonAuth");
            _httpBasicClient.BaseAddress = url;

            _httpIconClient = _httpClientFactory.CreateClient("Icons");
            _httpIconClient.BaseAddress = url;

            if (HasAuthorityChanged(previousAddress, url))
            {
                Http3State.NotifyHostChanged();
            }

            // The app-init request rewrites tenant addresses during BOM/chat bootstrap.  For a
            // token-owning login we update the REST and realtime clients together from this single
            // address; repeating their path construction makes the two vocabularies independent.
            if (!updateRealtimeClient)
            {
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(_token))
                {
                    _seltavanClient.UpdateUrl($"{url.AbsoluteUri}samtechub");
                    _bom.UpdateClient(_seltavanClient);
                }
                else
                {
                    _seltavanClient.UpdateBaseUrl($"{url.AbsoluteUri}samtechub");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when both addresses are absolute and the host differs ignoring case or the
        /// port differs. A null first address, as on the first call, gives false.
        /// </summary>
        private static bool HasAuthorityChanged(Uri previousAddress, Uri nextAddress)
        {
            return previousAddress is { IsAbsoluteUri: true }
                && nextAddress.IsAbsoluteUri
                && (!string.Equals(previousAddress.Host, nextAddress.Host, StringComparison.OrdinalIgnoreCase)
                    || previousAddress.Port != nextAddress.Port);
        }

        public bool IsAuthenticated()
        {
            return _authenticated;
        }

        /// <summary>
        /// Reads the setting once per session and caches 1 or 0 in _useSVGIcons, where -1 means
        /// unresolved and is restored by logout. Without parameters or without the setting, it
        /// stays -1, returns false and is retried on the next call.
        /// </summary>
        public bool UseSvgIcons()
        {
            const string Group = "IXVONIXClient";
            const string Section = "WEB";
            const string Key = "UseSvgIcons";

            var dbp = GetDatabaseParameter();

            if ((_useSVGIcons < 0) && (dbp != null)) 
            {
                var sp = dbp.GetSetting(Group, Section, Key, true);
                if (sp != null)
                {
                    // Example: "True" becomes "TRUE" and yields 1; "yes" or null becomes "FALSE"
                    // and yields 0.
                    var value = sp.Value?.ToUpper() == "TRUE" ? "TRUE" : "FALSE";
                    _useSVGIcons = value.StartsWith("T") ? 1 : 0;
                }
            }
            return _useSVGIcons is 1;
        }

        /// <summary>
        /// The getter starts a status update without awaiting it, so the check may read the
        /// previous status. An offline status returns false; otherwise the stored value is
        /// returned, which can be null.
        /// </summary>
        public bool? IsOnline
        {
            get
            {
                _connectionStatus.UpdateStatusAsync();
                if (!_connectionStatus.IsOnline)
                    return _connectionStatus.IsOnline;
                return _isOnline;
            }
            set => _isOnline = value;
        }

        /// <summary>
        /// Unlike IsOnline, this awaits the status update and ignores the stored _isOnline value.
        /// </summary>
        public async Task<bool> UpdateConnectionStatus()
        {
            await _connectionStatus.UpdateStatusAsync();

            return _connectionStatus.IsOnline;
        }

        public void MandantNotRequired()
        {
            IsMandantRequired = false;
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        }

        /// <summary>
        /// Evaluates the state once, publishes it as a completed task and returns it boxed as
        /// object.
        /// </summary>
        public async Task<object> NotifyStateChanged()
        {
            var state = await GetAuthenticationStateAsync();
            NotifyAuthenticationStateChanged(Task.FromResult(state));
            return state;
        }

        public IMemoryInfo GetMemoryInfo()
        {
            return _memoryInfo;
        }

        public object MutationObserver { get; set; }

        /// <summary>
        /// Without a registered wait window the setter only stores the flag; SetWaitWindow must run
        /// first for the window to show.
        /// </summary>
        public bool ShowWaitingIndicator
        {
            get => _showWaitingIndicator;
            set
            {
                _showWaitingIndicator = value;
                if (_waitWindow != null)
                {
                    if (_showWaitingIndicator)
                        _waitWindow.ShowWindow();
                    else
                        _waitWindow.CancelShowWindow();
                }
            }
        }

        public ClassManager GetClassManager()
        {
            return _classManager;
        }

        public LookupClassManager GetLookupClassManager()
        {
            return _lookupClassManager;
        }

        public DatabaseParameter GetDatabaseParameter()
        {
            return _databaseParameter;
        }

        /// <summary>
        /// Returns the same object as GetDatabaseParameter.
        /// </summary>
        public DatabaseParameter GetPropertySettings()
        {
            return _databaseParameter;
        }

        /// <summary>
        /// Saved view selections of this session, by view (all identity fields).
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViewSelectionSnapshot> _viewSelections = new();

        /// <summary>
        /// The key is the JSON of the whole identity, so two views share a selection only when
        /// every serialised field is equal.
        /// </summary>
        private static string GetViewSelectionKey(PririDex.Common.DisplaySettings.ViewDialogViewIdentity view)
            => JsonSerializer.Serialize(view);

        public bool TryGetViewSelection(PririDex.Common.DisplaySettings.ViewDialogViewIdentity view, out ViewSelectionSnapshot selection)
            => _viewSelections.TryGetValue(GetViewSelectionKey(view), out selection!);

        /// <summary>
        /// Keeps the selection for the view and saves it on the server; a refused or failed save
        /// is logged, the selection stays kept for this session.
        /// </summary>
        public async Task UpsertViewSelectionAsync(SaveViewSelectionRequest selection)
        {
            // The in-memory copy is written before the request, so it survives a refused or failed
            // save. The request object is changed in place to carry the session token.
            _viewSelections[GetViewSelectionKey(selection.View)] = selection.Selection;
            selection.Token = _token;
            try
            {
                using var response = await GetHttpClient().PostAsJsonAsync("ViewSelection/Save", selection, PririDex.Common.Serialization.StandardSerializerOptions.GetOptions());
                if (!response.IsSuccessStatusCode)
                {
                    // Only HttpRequestException is caught; other exceptions, such as a cancelled
                    // request, reach the caller after the selection is already kept.
                    PririDex.Common.Logging.Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider), "Saving the view selection was refused: " + (int)response.StatusCode);
                }
            }
            catch (HttpRequestException)
            {
                PririDex.Common.Logging.Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider), "Saving the view selection failed.");
            }
        }

        /// <summary>
        /// Removes the selection from this session only; nothing is sent to the server.
        /// </summary>
        public Task RemoveViewSelectionAsync(PririDex.Common.DisplaySettings.ViewDialogViewIdentity view)
        {
            _viewSelections.TryRemove(GetViewSelectionKey(view), out _);
            return Task.CompletedTask;
        }

        public BaCopMapInstance GetBaCopMapping()
        {
            return _baCopMappingInstance;
        }

        public User GetUser()
        {
            return _currentUser;
        }

        public Guid GetSessionId()
        {
            return _sessionId;
        }

        /// <summary>
        /// Cancels every registered task, ignoring per-task cancel errors, then empties the list.
        /// </summary>
        public void CancelTasks()
        {
            foreach (var task in _tasks)
            {
                try
                {
                    task.Cancel();
                }
                catch
                {
                }
            }
            _tasks.Clear();
        }

        /// <summary>
        /// Drops tasks whose EndTime is set, adds the new task unless one with the same TaskId is
        /// present, and always turns the waiting indicator on, even for a duplicate.
        /// </summary>
        public void AddTask(BaCopTask t)
        {
            _tasks.RemoveAll(task => {
                return task.EndTime != DateTime.MinValue;
            });
            bool add = true;

            foreach (var task in _tasks)
            {
                if (task.TaskId == t.TaskId)
                {
                    add = false;
                    break;
                }
            }
            if (add)
                _tasks.Add(t);
            ShowWaitingIndicator = true;
        }

        public async Task SetShowWaitingIndicator(bool show)
        {
            ShowWaitingIndicator = show;
            await ChangeViewCountAsync(-2);
        }

        public void RemoveLocalStorageItem(long storageKey)
        {
            _localStorage.RemoveItem(storageKey);
        }

        public ISyncLocalStorageService GetLocalStorage()
        {
            return _localStorage;
        }

        public async Task ExecuteCommandAsync(ExecuteScriptArgs command)
        {
            if (OnExecuteCommand != null)
                await OnExecuteCommand(this, command);
        }

        public object GetLastSender()
        {
            return _lastSender?.Target ?? null;
        }

        public void SetWaitWindow(IWaitWindow window)
        {
            _waitWindow = window;
        }

        /// <summary>
        /// Deletes each "CachedView$" entry named in the "CachedViews" index, then the index
        /// itself; no index means nothing is removed.
        /// </summary>
        public async Task ClearStoredViews()
        {
            var lcService = GetLocalStorage();
            var cachedViews = await lcService.GetItemAsync<List<string>>("CachedViews");
            if (cachedViews == null) 
                return;
            foreach (var view in cachedViews.ToList())
            {
                await lcService.RemoveItem("CachedView$" + view);
            }
            await lcService.RemoveItem("CachedViews");
        }

        public async Task LoadStoredView(string key)
        {
            var lcService = GetLocalStorage();

            // Entries without DtsInfo are ignored; a missing ViewName is passed on as an empty
            // string.
            var cv = await lcService.GetItemAsync<StoredViewCacheEntry>("CachedView$" + key);
            if (cv != null && cv.DtsInfo is not null)
            {
                await AddViewToCache(
                    cv.ViewName ?? string.Empty,
                    cv.DtsInfo,
                    cv.ViewSettingsResponse,
                    cv.DataResult);
            }
        }

        /// <summary>
        /// Views are restored one at a time in index order; an exception in one stops the rest.
        /// </summary>
        public async Task LoadStoredViews()
        {
            var lcService = GetLocalStorage();
            
            var cachedViews = await lcService.GetItemAsync<List<string>>("CachedViews");

            if (cachedViews != null)
            {
                foreach (var view in cachedViews)
                {
                    await LoadStoredView(view);
                }
            }
        }

        /// <summary>
        /// Persists a view under "CachedView$" plus its name and records the name in the
        /// "CachedViews" index. Views without DtsInfo or a name are skipped. Example: storing
        /// "Orders" twice leaves one index entry and overwrites its data.
        /// </summary>
        public async Task StoreView(ViewCacheEntry vc)
        {
            if (vc == null) return;
            if (vc.DtsInfo == null) return;
            if (string.IsNullOrEmpty(vc.ViewName)) return;

            // DataResult is kept only when it is an Infrastructure.Data.Data; any other type is
            // stored as null.
            StoredViewCacheEntry svc = new StoredViewCacheEntry
            {
                ViewName = vc.ViewName,
                DataResult = vc.DataResult as Infrastructure.Data.Data,
                DtsInfo = vc.DtsInfo,
                ViewSettingsResponse = vc.ViewSettingsResponse,
                CachedAtUtc = vc.CachedAtUtc
            };

            var lcService = GetLocalStorage();
            
            var cachedViews = await lcService.GetItemAsync<List<string>>("CachedViews");


            if (cachedViews == null)
                cachedViews = new List<string>();

            // The index is rewritten only for a new name, so re-storing a view costs a single
            // storage write.
            if (!cachedViews.Contains(vc.ViewName))
            {
                cachedViews.Add(vc.ViewName);
                await lcService.SetItemAsync("CachedViews", cachedViews);
            }
            string dataKey = "CachedView$" + vc.ViewName;

            await lcService.SetItemAsync(dataKey, svc);
        }

        /// <summary>
        /// Loads objects for every view currently in the in-memory cache; a failure in one view is
        /// ignored and the next is tried.
        /// </summary>
        private async Task GetCachedViewObjects()
        {
            try
            {
                // The names are copied to a list first so the loop does not iterate the live cache
                // while views are loaded.
                var cachedViews = GetCachedViewNames().ToList();

                foreach (var atr in cachedViews)
                {
                    if (TryGetViewFromCache(atr, out var cache) && cache != null)
                    {
                        try
                        {
                            await GetCachedViewObjects(cache);
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // Silently ignore view cache retrieval errors
            }
        }
    }
}
