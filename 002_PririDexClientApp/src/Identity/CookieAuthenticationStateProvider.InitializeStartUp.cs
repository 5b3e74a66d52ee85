/*
 * Prepares and runs the startup data load after sign-in. Cached items (data model, lookup items,
 * database parameter, mapping instance, user info and language data) are read from local storage,
 * and their versions or hashes go onto one StartUpRequest. The request is sent to
 * "Datamodel/GetStartUpData" and the response is written to a new file under the image cache path.
 * When all six caches exist, the download runs in the background and the cached objects are
 * applied at once through SetStartUpData. Otherwise the download is awaited and
 * ContinueLoadStartUpDataAsync loads from the file. The result is false when there is no local
 * path, when offline, or when the download step throws.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Sentry;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Serialization;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Loading;
using Telerik.Blazor;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        public async Task<bool> InitializeStartUpAsync(string token)
        {
            // The generation is read atomically before any await, so the whole call stays tied to
            // the login generation current at entry; it is passed to telemetry and to both loading
            // paths.
            long authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
            // The payload file is built on this path at the download step, so without it there is
            // nowhere to write.
            if (string.IsNullOrEmpty(_imgCacheService.GetLocalPath()))
            {
                return false;
            }
            if (IsOnline == false) return false;

            // Every part is requested except images; the blocks below attach cached versions and
            // may turn parts off.
            StartUpRequest startupRequest = new StartUpRequest
            {
                Token = token,
                GetDataModel = true,
                GetLookupItems = true,
                GetAllImages = false,
                CheckPasswordExpired = true,
                GetOptions = true,
                GetDatabaseParameter = true,
                GetBaCopMapping = true,
                GetUserInfo = true,
                GetLanguageData = true,
            };

            // These options serialize the request in both download paths; the enum converters are
            // added to them when options are requested.
            var settings = StandardSerializerOptions.GetOptions();

            ClassManager? classManager = null;
            FetchData<ClassManager>? fetchClsManager = null;
            bool isNewClassManager = false;
            LookupClassManager? lookupClassManager = null;
            FetchData<LookupClassManager>? fetchLookupItems = null;
            DatabaseParameter? databaseParameter = null;
            BaCopMapInstance? baCopMappingInstance = null;
            User? usrInfo = null;
            LanguageData? lngData = null;

            bool hasDataModelCache = false;
            bool hasLookupCache = false;
            bool hasDbParameterCache = false;
            bool hasBaCopCache = false;
            bool hasUserInfo = false;
            bool hasLngData = false;

            if (startupRequest.GetDataModel == true)
            {
                var cm = new ClassManagerConverter();
                fetchClsManager = new FetchData<ClassManager>("MainClassManager", cm);
                var cachedDataModel = await fetchClsManager.FetchDataObjectWithOutGet(GetLocalStorage());
                // The cached version is carried on the request even when the cached data is
                // unusable, until the MenuItems check below clears it.
                if (!string.IsNullOrEmpty(cachedDataModel.Version))
                {
                    startupRequest.GetDataModelVersion = cachedDataModel.Version;
                }
                if (cachedDataModel.Data != null)
                {
                    classManager = cachedDataModel.Data;
                    // hasDataModelCache also decides the telemetry label, so a cached model alone
                    // gives "partial" rather than "cold".
                    hasDataModelCache = classManager != null;
                }
                if (classManager != null)
                {
                    classManager.SetStorageService(GetLocalStorage());
                    // A cached model without a "MenuItems" class is rejected: the cache flag is
                    // cleared, the version is dropped and the stored entry is removed. This forces
                    // the awaited download path, although classManager itself is still passed on.
                    if (await classManager.GetClassByClassNameAsync("MenuItems") == null)
                    {
                        hasDataModelCache = false;
                        startupRequest.GetDataModelVersion = null;
                        startupRequest.GetDataModel = true;
                        await GetLocalStorage().RemoveItem("MainClassManager");
                    }
                }
            }

            if (startupRequest.GetLookupItems == true)
            {
                // Lookup items are read under the "GetLookupItems" key with no converter, unlike
                // the data model.
                fetchLookupItems = new FetchData<LookupClassManager>("GetLookupItems", null);
                var cachedLoolupItems = await fetchLookupItems.FetchDataObjectWithOutGet(GetLocalStorage());
                if (!string.IsNullOrEmpty(cachedLoolupItems.Version))
                {
                    startupRequest.GetLookupItemsVersion = cachedLoolupItems.Version;
                }
                if (cachedLoolupItems.Data != null)
                {
                    lookupClassManager = cachedLoolupItems.Data;
                    hasLookupCache = lookupClassManager != null;
                }
            }

            if (startupRequest.GetAllImages == true)
            {
                string hashImages = await _imgCacheService.GetImageHashAsync();
                startupRequest.GetAllImagesHash = hashImages;
            }
            if (startupRequest.CheckPasswordExpired == true)
            {
                PasswordChangeRequest passordChange = new PasswordChangeRequest
                {
                    Token = token
                };
                startupRequest.PasswordExpiredRequest = passordChange;
            }
            if (startupRequest.GetOptions == true)
            {
                var opts = new OptionsRequest
                {
                    Token = token,
                    Options = OptionsRequestScope.CreatePersonalRequest(_options)
                };
                // The three enum converters let option values arrive as either numbers or strings.
                settings.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
                settings.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
                settings.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());
                startupRequest.GetOptionsRequest = opts;
            }

            //Lookup DatabaseParameter
            if (startupRequest.GetDatabaseParameter == true)
            {
                DatabaseParameter? dbParame = await _localStorage.GetItemAsync<DatabaseParameter>("DbParameter");
                databaseParameter = dbParame;
                // "X" is sent when nothing is cached; a cached parameter replaces it with its
                // settings hash.
                startupRequest.GetDatabaseParameterVersion = "X";
                if (databaseParameter != null)
                {
                    startupRequest.GetDatabaseParameterVersion = databaseParameter.GetSettingsHash();
                    hasDbParameterCache = true;
                }
            }

            if (startupRequest.GetBaCopMapping == true)
            {
                BaCopMapInstance? baCopMInt = await _localStorage.GetItemAsync<BaCopMapInstance>("BaCopMapInstance");
                baCopMappingInstance = baCopMInt;
                // Same pattern as the database parameter, using the mapping instance hash.
                startupRequest.GetBaCopMappingVersion = "X";
                if (baCopMappingInstance != null)
                {
                    startupRequest.GetBaCopMappingVersion = baCopMappingInstance.GetHash();
                    hasBaCopCache = true;
                }
            }
            if (startupRequest.GetUserInfo == true)
            {
                var cachedData = await _localStorage.GetItemAsync<User>("UserInfo");
                usrInfo = cachedData;
                // User info is dropped from the request only when the cached user has the same
                // token and IsShiftUser is set. A cached user with another token is still passed
                // on, but hasUserInfo stays false, which alone rules out the background path.
                if (usrInfo != null && usrInfo.Token == token && usrInfo!.IsShiftUser != null)
                {
                    startupRequest.GetUserInfo = false;
                    hasUserInfo = true;
                }
            }
            if (startupRequest.GetLanguageData == true)
            {
                var cachedData = await _localStorage.GetItemAsync<LanguageData>("TranslationTData");
                lngData = cachedData;
                // Only the data decides the cache flag; the version comes from a separate key and
                // falls back to "X" when missing.
                hasLngData = lngData != null;
                startupRequest.GetLanguageDataVersion = await _localStorage.GetItemAsync<string>("TranslationTVersion") ??
                                                        "X";
            }

            // A new GUID name is used on every call, so payload files of separate calls never
            // share a name.
            string sFile = Path.Combine(_imgCacheService.GetLocalPath(), Guid.NewGuid() + ".bin");
            const string url = "Datamodel/GetStartUpData";
            var progressHandler = new Progress<(long Done, long? Total, double? Percent)>(p =>
            {
            });
            // All six flags must hold. Example: everything cached except language data gives
            // hasCaches false and the label "partial", so the download is awaited.
            var hasCaches = hasDataModelCache && hasLookupCache && hasDbParameterCache &&
                            hasBaCopCache && hasUserInfo && hasLngData;
            LoginAttempt? loginAttempt = LoginTelemetry.ForGeneration(authenticationGeneration);
            loginAttempt?.SetClientCache(hasCaches ? "warm" : hasDataModelCache ? "partial" : "cold");

            try
            {
                // Background path: the download is started but not awaited, so its failures never
                // reach the catch below. Only an exception thrown before the call returns a task
                // does.
                if (hasCaches)
                {
                    LoginAttempt? backgroundRefresh = null;
                    IDisposable? backgroundDownload = null;
                    if (_splash is not null)
                    {
                        // Progress is hidden because the user is not kept waiting on this
                        // download.
                        _splash.ProgressVisible = false;
                    }
                    backgroundRefresh = loginAttempt?.BeginBackgroundRefresh();
                    backgroundDownload = backgroundRefresh?.Phase("login.startup_data.download");
                    Task downloadTask = DownloadWithProgressAsync(GetHttpClient(),
                        url,
                        sFile,
                        startupRequest,
                        settings,
                        progressHandler,
                        CancellationToken.None);
                    // The continuation ends the download phase and completes the background
                    // refresh as ok or failed, based on whether the task succeeded.
                    _ = downloadTask.ContinueWith(task =>
                    {
                        backgroundDownload?.Dispose();
                        backgroundRefresh?.Complete(task.IsCompletedSuccessfully ? LoginTelemetry.OutcomeOk : LoginTelemetry.OutcomeFailed);
                        return Task.CompletedTask;
                    });
                }
                else
                {
                    // The using block ends the telemetry phase even when the download throws; the
                    // exception then reaches the catch and the method returns false.
                    using (var download = loginAttempt?.Phase("login.startup_data.download"))
                    {
                        await DownloadWithProgressAsync(GetHttpClient(),
                            url,
                            sFile,
                            startupRequest,
                            settings,
                            progressHandler,
                            CancellationToken.None);
                    }
                    // Recorded only on the awaited path, where the file is known to be complete.
                    loginAttempt?.SetPayloadFile(sFile);
                }
            }
            catch
            {
                return false;
            }

            if (hasCaches)
            {
                // Cached objects are applied at once, while the background download may still be
                // running; the payload file is not passed here.
                await SetStartUpData(token,
                    classManager,
                    isNewClassManager,
                    lookupClassManager,
                    databaseParameter,
                    baCopMappingInstance,
                    usrInfo,
                    lngData,
                    authenticationGeneration,
                    loginAttempt);
            }
            else
            {
                // The awaited path passes the payload file, the request and both fetch helpers,
                // with whatever cached objects were found, so loading can continue from the
                // downloaded data.
                await ContinueLoadStartUpDataAsync(sFile,
                    token,
                    startupRequest,
                    classManager,
                    fetchClsManager,
                    isNewClassManager,
                    lookupClassManager,
                    fetchLookupItems,
                    databaseParameter,
                    baCopMappingInstance,
                    usrInfo,
                    lngData,
                    authenticationGeneration,
                    loginAttempt);
            }
            // On the background path, true only means the cached data was applied, not that the
            // refresh download succeeded.
            return true;
        }
    }
}
