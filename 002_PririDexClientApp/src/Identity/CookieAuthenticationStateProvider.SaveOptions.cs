/*
 * Saves the user's display options to the server and loads a login's startup data into the
 * provider's fields. An authentication generation counter guards both paths, so results from a
 * login that has since been replaced are dropped. SaveOptionsAsync posts the options. On failure
 * it rolls back a tree icon size, and on success it either reloads the options from the server or
 * records the effective tree icon size. SetStartUpData stores the class manager under a semaphore,
 * then resolves options, the user, class rights and language data, checking the generation again
 * after each await.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using Sentry;
using PririDex.Common.Requests;
using PririDex.Common.Objects.Language;
using LanguageResources = PririDex.Common.Objects.Language.LanguageResources;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Models.Identity;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Dialog;
using PririDex.Common.Logging;
using PririDex.Common.BaCop;
using System;
using PririDex.Common.Identity;
using System.Threading.Tasks;
using PririDex.Infrastructure.Data;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        private enum TokenValidation
        {
            Success,
            LicenseRefused,
            Rejected,
            Transient
        }

        /// <summary>
        /// Returns true only when the save succeeded and the generation is still current. It
        /// returns false for null options, a stale generation, a failed response or a failed
        /// refresh.
        /// </summary>
        private async Task<bool> SaveOptionsAsync(
            string token,
            long authenticationGeneration
        )
        {
            if (_options == null)
                return false;

            var treeIconSizeUsesSharedFallback = false;
            var restoreLastEffectiveTreeIconSize = false;
            // A Small size counts as possibly transient when the flag marks the size as personal
            // and the last effective size differs. For example, with last effective Large and
            // current Small, restore becomes true.
            if (
                _options.TreeIconSize == Common.Objects.Grid.IconSizeEnum.Small &&
                !_treeIconSizeUsesSharedFallback &&
                _lastEffectiveTreeIconSize.HasValue &&
                _lastEffectiveTreeIconSize != Common.Objects.Grid.IconSizeEnum.Small
            )
            {
                restoreLastEffectiveTreeIconSize = true;
            }

            // A defaults reset lets the server choose the size, so there is nothing local to roll
            // back to.
            if (_options.SetDefaults == true)
            {
                treeIconSizeUsesSharedFallback = true;
                restoreLastEffectiveTreeIconSize = false;
            }
            var postData = new PostData<OptionsResponse>(this);

            var request = new OptionsRequest()
            {
                Token = token,
                Options = OptionsRequestScope.CreatePersonalRequest(_options)
            };

            // Adds converters for the tab settings, tab text style and icon size enums to the
            // standard serializer options before posting.
            var jsonSerializerOptions = Common.Serialization.StandardSerializerOptions.GetOptions();
            jsonSerializerOptions.Converters.Add(
                new Common.Serialization.IntOrStringEnumConverter<Common.Objects.LinkList.TabSettingsEnum>()
            );
            jsonSerializerOptions.Converters.Add(
                new Common.Serialization.IntOrStringEnumConverter<Common.Objects.LinkList.TabTextStyleEnum>()
            );
            jsonSerializerOptions.Converters.Add(
                new Common.Serialization.IntOrStringEnumConverter<Common.Objects.Grid.IconSizeEnum>()
            );

            var response = await postData.PostDataObject(
                "Datamodel/SetOptions",
                GetHttpClient(),
                request,
                typeof(OptionsRequest),
                jsonSerializerOptions
            );

            // If a newer login began during the post, the result is discarded and _options is left
            // as it is.
            if (!IsAuthenticationCurrent(authenticationGeneration))
                return false;

            // Only a null response or an explicit Succeeded of false counts as failure. A response
            // without Options passes as success.
            if (response == null || response.Request?.Options?.Succeeded == false)
            {
                // Puts back the last effective size so that a failed save does not leave the
                // transient Small in place.
                if (restoreLastEffectiveTreeIconSize && _lastEffectiveTreeIconSize.HasValue)
                    _options.TreeIconSize = _lastEffectiveTreeIconSize.Value;

                // Clears SetDefaults so the reset is not requested again on the next save.
                _options.SetDefaults = null;

                Log4NetLogger.Debug(
                    typeof(CookieAuthenticationStateProvider),
                    "Saving display options failed; retaining the previously effective TreeView state.",
                    postData.GetLastException()
                );

                if (_messageBox != null)
                {
                    await _messageBox.ShowMessageBoxAsync(
                        "Die Optionen konnten nicht gespeichert werden. Bitte versuchen Sie es erneut.",
                        MessageType.Error,
                        MessageBoxButtons.Ok
                    );
                }
                return false;
            }

            // Copies the flags from the server's reply onto the local options before any refresh
            // replaces them.
            OptionsRequestScope.ApplyCapabilityFlags(_options, response.Request?.Options);

            if (treeIconSizeUsesSharedFallback || restoreLastEffectiveTreeIconSize)
            {
                // The third argument is false for a defaults reset and true for the restore case.
                // The refreshed object replaces _options as a whole.
                var refreshedOptions = await RefreshOptions(
                    token,
                    authenticationGeneration,
                    !treeIconSizeUsesSharedFallback,
                    _options
                );
                if (refreshedOptions == null || !IsAuthenticationCurrent(authenticationGeneration))
                    return false;

                _options = refreshedOptions;
            }
            else if (!_treeIconSizeUsesSharedFallback ||
                     _options.TreeIconSize != Common.Objects.Grid.IconSizeEnum.Small)
            {
                // Records the current size as effective, except when the shared fallback is still
                // in use and the size is Small.
                _treeIconSizeUsesSharedFallback = false;
                _lastEffectiveTreeIconSize = _options.TreeIconSize;
            }

            return true;
        }

        /// <summary>
        /// After each await the generation is compared with _authenticationGeneration. The method
        /// returns silently on a mismatch, so a superseded login never overwrites the shared
        /// fields.
        /// </summary>
        public async Task SetStartUpData(
            string token,
            ClassManager? classManager,
            bool isNewClassManager,
            LookupClassManager? lookupClassManager,
            DatabaseParameter? databaseParameter,
            BaCopMapInstance? baCopMappingInstance,
            User? usrInfo,
            LanguageData? lngData,
            long authenticationGeneration,
            SharedComponents.Loading.LoginAttempt? telemetry
        )
        {
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                return;

            if (_splash != null)
            {
                // While the progress bar is visible the splash shows a generic message. Otherwise
                // it says whether the data model or the settings are loading.
                _splash.SplashText = _splash.ProgressVisible ?
                    "Initialisiere ..." :
                    (isNewClassManager ?
                        "Datenmodel wird geladen ..." :
                        "Einstellungen werden geladen ...");
            }

            await ChangeViewCountAsync("", -6);

            if (classManager != null)
            {
                classManager.SetStorageService(GetLocalStorage());
                if (isNewClassManager)
                {
                    // The gate serializes class manager storage across overlapping startups. The
                    // generation is checked again inside because the wait may outlast a new login.
                    await _startupStorageGate.WaitAsync();
                    try
                    {
                        if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                            return;

                        using var storagePhase = telemetry?.Phase("login.startup_data.store");
                        await classManager.StoreClassManager();
                        // Ends the storage phase before the MenuItems lookup, so that lookup is
                        // not counted in it.
                        storagePhase?.Dispose();
                        await classManager.GetClassByClassNameAsync("MenuItems");
                    }
                    finally
                    {
                        // Releasing in finally keeps the gate free even on the early
                        // stale-generation return.
                        _startupStorageGate.Release();
                    }
                }

                if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                    return;

                _classManager = classManager;
                // Reports zero classes when AllClasses is null.
                telemetry?.SetClassCount(classManager.AllClasses?.Count ?? 0);
            }

            if (_splash != null)
                _splash.SplashText = _splash.ProgressVisible ?
                    "Initialisiere ..." :
                    "Einstellungen werden geladen ...";

            await ChangeViewCountAsync("", -6);

            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                return;

            if (lookupClassManager != null)
                _lookupClassManager = lookupClassManager;

            // Precedence is existing _options, then the sanitized "Options" entry in local
            // storage, then a new default. Local storage is read only when _options is null.
            var optionsToApply = _options ?? OptionsRequestScope.SanitizeFallback(
                await _localStorage.GetItemAsync<OptionModel>("Options")
            ) ?? new OptionModel();

            var useProfilecard = await ShowProfileCards();
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                return;

            // _options may have been set during the ShowProfileCards await. In that case
            // optionsToApply is dropped, but ShowProfileCard is still overwritten.
            if (_options == null)
            {
                _options = optionsToApply;
            }
            _options.ShowProfileCard = useProfilecard;

            // A null argument keeps the previous database parameter.
            _databaseParameter = databaseParameter ?? _databaseParameter;
            ApplyDatabaseTitle();
            UseSvgIcons();

            // The mapping instance is taken only when none is held yet.
            if (_baCopMappingInstance == null)
            {
                _baCopMappingInstance = baCopMappingInstance;
            }

            // The user is fetched from the server only when none was supplied.
            var user = usrInfo ?? await UserAndGroups(token);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                return;

            _currentUser = user;
            _currentUserEmail = user?.Email;

            await EnsureClassRightsAsync(token, authenticationGeneration, telemetry);
            if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
                return;

            // Runs after _currentUser and _currentUserEmail have been assigned.
            SentrySdk.ConfigureScope(ConfigureSentryScope);

            // Language data is taken only once. The token is handed to LanguageResources only when
            // it is non-blank and the instance does not already hold one.
            if (_languageData == null && lngData != null)
            {
                _languageData = lngData;
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (LanguageResources.GetInstance() != null && !LanguageResources.GetInstance()!.HasToken())
                    {
                        LanguageResources.GetInstance()?.SetToken(this);
                    }
                }
            }
        }
    }
}
