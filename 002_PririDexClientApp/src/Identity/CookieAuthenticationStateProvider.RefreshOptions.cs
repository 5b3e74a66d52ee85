/*
 * Reloads the signed-in user's display options. RefreshOptions first asks the server whether the
 * token's password has expired, then requests the options. After every awaited call it compares
 * the caller's authentication generation, so a sign-out or newer sign-in makes it return null
 * instead of a stale result. An options reply that OptionsRequestScope accepts is used directly;
 * otherwise it falls back to the caller's options, then locally stored options, then a new model,
 * and the profile-card flag is applied to whichever one is returned.
 */
using System;
using System.Text.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using PririDex.Common.Identity;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.Common.Serialization;
using PririDex.Common.Logging;
using Exception = System.Exception;
using System.Net.Http;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.BaCop;
using PririDex.Common.Objects.Language;
using PririDex.Common.Infrastructure;
using PririDex.Common.Dialog;
using System.Text.Encodings.Web;
using System.Web;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        /// <summary>
        /// Callers must treat null as a discarded refresh, not as empty options; fallbackOptions,
        /// when given, wins over stored options on failure and keeps the tree icon size state
        /// untouched.
        /// </summary>
        private async Task<OptionModel> RefreshOptions(string token, long authenticationGeneration, bool includeCurrentOptionsInRequest = false, OptionModel fallbackOptions = null)
        {
            PostData<AuthenticationToken> authentication = new PostData<AuthenticationToken>(this);

            PasswordChangeRequest myPwRequest = new PasswordChangeRequest
            {
                Token = token,
            };

            JsonSerializerOptions serial = StandardSerializerOptions.GetOptions();

            AuthenticationToken authenticationToken = await authentication.PostDataObject("IsPasswordExpired", GetHttpClient(), myPwRequest, typeof(PasswordChangeRequest), serial);

            // Either request can overlap a sign-out or new sign-in; the generation check drops
            // results that belong to an older session.
            if (!IsAuthenticationCurrent(authenticationGeneration))
                return null;

            // Only ever sets the flag, so a false or missing ResetPassword leaves an earlier true
            // value in place.
            if (authenticationToken != null && authenticationToken.ResetPassword.HasValue && authenticationToken.ResetPassword.Value)
                PasswordNeedsReset = true;

            // Cleared before the current options may be attached to the request below.
            _options?.SetDefaults = null;

            PostData<OptionsResponse> options = new PostData<OptionsResponse>(this);

            OptionsRequest request = new OptionsRequest
            {
                Token = token,
                Options = OptionsRequestScope.CreatePersonalRequest(includeCurrentOptionsInRequest ? _options : null)
            };

            serial = CreateOptionsSerializerOptions();

            OptionsResponse response = await options.PostDataObject("Datamodel/GetOptions", GetHttpClient(), request, typeof(OptionsRequest), serial);

            if (!IsAuthenticationCurrent(authenticationGeneration))
                return null;

            // A null here, from a failed post or a reply the scope rejects, selects the fallback
            // path; debug mode is queried only for an accepted reply.
            OptionModel effectiveOptions = OptionsRequestScope.AcceptReply(response?.Request?.Options);
            bool hasAuthoritativeOptions = effectiveOptions != null;
            bool debugMode = false;

            if (hasAuthoritativeOptions)
            {
                debugMode = await IsDebugMode();
            }
            else
            {
                Exception optionsError = options.GetLastException();
                if (fallbackOptions != null)
                {
                    Log4NetLogger.Debug(
                        typeof(CookieAuthenticationStateProvider),
                        "Reloading effective display options failed; retaining the previously rendered values.",
                        optionsError);
                }

                // The error box is shown only for refreshes that did not send the current options
                // along.
                if (!includeCurrentOptionsInRequest && _messageBox != null)
                {
                    await _messageBox.ShowMessageBoxAsync(
                        "Die Standardoptionen konnten nicht geladen werden. Die bisher angezeigten Werte bleiben erhalten.",
                        MessageType.Error);
                }

                // Example: with no fallbackOptions and nothing stored under "Options", the user
                // gets a fresh OptionModel.
                effectiveOptions = fallbackOptions ??
                    await _localStorage.GetItemAsync<OptionModel>("Options") ??
                    new OptionModel();
            }

            bool showProfileCards = await ShowProfileCards();

            if (!IsAuthenticationCurrent(authenticationGeneration))
                return null;

            if (hasAuthoritativeOptions)
            {
                UpdateTreeIconSizeState(effectiveOptions);
                effectiveOptions.SetDefaults = null;
                effectiveOptions.DebugMode = debugMode;
            }
            else
            {
                OptionsRequestScope.SanitizeFallback(effectiveOptions);
                // With caller-supplied fallbacks the tree icon size state stays as already
                // rendered; otherwise it follows the sanitized values.
                if (fallbackOptions == null)
                    UpdateTreeIconSizeState(effectiveOptions);
            }

            effectiveOptions.ShowProfileCard = showProfileCards;
            return effectiveOptions;
        }
    }
}
