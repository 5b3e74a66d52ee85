/*
 * Handles the sign-in paths of the authentication state provider that do not use a password:
 * QR-code login, requesting and redeeming a password-reset code, and checking a cached token
 * against the server. Both login paths post to the server through the basic client and read an
 * AuthenticationToken whose user is taken from the token itself. On success they store the token
 * in _token and local storage and take a new authentication generation. They then call
 * InitializeSeltavanClientAsync, and only after it succeeds do they clear the restore block and
 * notify listeners. Failures come back as a FormResult with one message, which ReportLoginResult
 * passes to the current login telemetry attempt.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Sentry;
using PririDex.Common.Constants;
using PririDex.Common.Http;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Common.Requests.PasswordReset;
using PririDex.Common.Requests.QrLogin;
using PririDex.Common.Serialization;
using PririDex.ClientApp.Identity;
using PririDex.Infrastructure.Jwt;
using PririDex.SharedComponents;
using Loading = PririDex.SharedComponents.Loading;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        /// <summary>
        /// Redeems a one-time QR code for a token and, in the same steps as the password-reset
        /// login, signs the user in; owner may be null, in which case every telemetry call is
        /// skipped.
        /// </summary>
        private async Task<FormResult> LoginWithQrCodeCoreAsync(Loading.LoginAttempt? owner, string code)
        {
            // A blank code is rejected before any request is sent, so no network call happens for
            // empty input.
            if (string.IsNullOrWhiteSpace(code))
            {
                return new FormResult { Succeeded = false, ErrorList = ["Ungültiger oder abgelaufener QR Code."] };
            }

            try
            {
                using (var authenticatePhase = owner?.Phase("login.authenticate"))
                using (var response = await _httpBasicClient!.PostAsJsonAsync($"{_httpClient!.BaseAddress}QrLogin/Redeem", new QrLoginRedeemRequest(code), StandardSerializerOptions.GetOptions()))
                {
                    // Ends the authenticate phase as soon as the response arrives, so reading and
                    // storing the token is not timed as authentication; the using statement calls
                    // Dispose again at block exit.
                    authenticatePhase?.Dispose();
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error text comes from the response body, or from the fixed QR
                        // failure text when the body is empty or unreadable.
                        return new FormResult { Succeeded = false, ErrorList = [await ReadQrLoginErrorAsync(response)] };
                    }

                    var resultToken = await response.Content.ReadFromJsonAsync<AuthenticationToken>();
                    // The user is read only when the token is non-blank, so TokenHelper is never
                    // handed an empty token.
                    var user = string.IsNullOrWhiteSpace(resultToken?.Token) ? null : TokenHelper.ReadUserFromToken(resultToken!.Token);
                    var token = resultToken?.Token;

                    // A missing token and a token that yields no user name are treated alike as an
                    // invalid token.
                    if (token == null || token.Length <= 0 || string.IsNullOrWhiteSpace(user))
                    {
                        return new FormResult { Succeeded = false, ErrorList = ["Ungültiges Token."] };
                    }

                    _token = token;
                    // Each login takes a new generation number. InitializeSeltavanClientAsync gets
                    // the same number, and a false result is reported as a superseded login.
                    var authenticationGeneration = Interlocked.Increment(ref _authenticationGeneration);
                    owner?.BindGeneration(authenticationGeneration);
                    // The new token is written to storage only after the old token, the logged-out
                    // marker and any saved password have been cleared.
                    await _localStorage.SetItemAsync("RememberLogin", "1");
                    await _localStorage.SetItemAsync("JwtToken", "X");
                    await _localStorage.RemoveItem("JwtToken");
                    await _localStorage.RemoveItem("JwtTokenLoggedOut");
                    await _localStorage.SetItemAsync("lastUser", user);
                    await _localStorage.RemoveItem("lastPassword");
                    await _localStorage.SetItemAsync("JwtToken", token);

                    // A missing ResetPassword flag counts as false.
                    PasswordNeedsReset = resultToken!.ResetPassword ?? false;

                    // By this point _token and local storage already hold the new token; a false
                    // result only changes the reported outcome to the superseded-login message.
                    if (!await InitializeSeltavanClientAsync(_token, authenticationGeneration, true))
                    {
                        return new FormResult { Succeeded = false, ErrorList = [LoginSupersededMessage] };
                    }

                    // Restoring authentication from storage is unblocked again only once the
                    // client initialized for this generation.
                    Volatile.Write(ref _authenticationRestoreBlocked, 0);
                    NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
                    // A successful login discards any pending license refusal and startup
                    // connection failure, so the UI no longer shows them.
                    PendingLicenseRefusal = null;
                    ClearPendingStartupConnectionFailure();
                    return new FormResult { Succeeded = true };
                }
            }
            catch (Exception exc)
            {
                // Do not log the code, request or response body.
                if (HttpFailureClassifier.Classify(exc) == HttpFailureKind.TransportFailure)
                {
                    // Transport failures map to the server-unavailable message; every other
                    // exception gets the generic QR failure text.
                    Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider), "[QrLogin] Transport failure during QR login: " + exc);
                    return new FormResult { Succeeded = false, ErrorList = [ServerUnavailableMessage] };
                }

                Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider), "[QrLogin] QR login failed without exposing the one-time code: " + exc);
                return new FormResult { Succeeded = false, ErrorList = ["Die QR-Code-Anmeldung ist fehlgeschlagen."] };
            }
        }


        /// <summary>
        /// Forwards only failed results to the attempt's Complete with a failure category;
        /// successes are passed through untouched, and the same result object is always returned.
        /// </summary>
        private static FormResult ReportLoginResult(Loading.LoginAttempt? owner, FormResult result)
        {
            try
            {
                if (!result.Succeeded)
                {
                    owner?.Complete(ClassifyLoginFailure(result.ErrorList));
                }
            }
            catch
            {
                // Telemetry is non-gating and must not change the existing login result.
            }

            return result;
        }

        /// <summary>
        /// Only the first error is classified; a null or empty list passes null, along with the
        /// known failure texts LoginTelemetry.ClassifyFailure can match it against.
        /// </summary>
        private static string ClassifyLoginFailure(string[]? errors)
        {
            return Loading.LoginTelemetry.ClassifyFailure(
                errors is { Length: > 0 } ? errors[0] : null,
                LoginSupersededMessage,
                OutdatedAppVersionMessage,
                ServerUnavailableMessage,
                PasswordResetUnavailableMessage,
                "Invalid token.",
                "Ungültiges Token.",
                "Die QR-Code-Anmeldung ist fehlgeschlagen.");
        }

        private static async Task<string> ReadQrLoginErrorAsync(HttpResponseMessage response)
        {
            return await ReadControllerTextAsync(response, "Die QR-Code-Anmeldung ist fehlgeschlagen.");
        }

        /// <summary>
        /// Reads a controller's error message. A JSON string body such as "\"Code expired\"" yields
        /// Code expired, and a JSON null yields the fallback. A body that is not JSON, or JSON that
        /// is not a string, throws JsonException. It is then returned trimmed only when the content
        /// type is text/plain, and otherwise replaced by the fallback. An empty or whitespace body
        /// returns the fallback at once.
        /// </summary>
        private static async Task<string> ReadControllerTextAsync(HttpResponseMessage response, string fallback)
        {
            var body = await response.Content.ReadAsStringAsync(CancellationToken.None);
            if (string.IsNullOrWhiteSpace(body))
            {
                return fallback;
            }

            try
            {
                return JsonSerializer.Deserialize<string>(body) ?? fallback;
            }
            catch (JsonException)
            {
                return string.Equals(response.Content.Headers.ContentType?.MediaType, "text/plain", StringComparison.OrdinalIgnoreCase)
                    ? body.Trim()
                    : fallback;
            }
        }

        /// <summary>
        /// Asks the server to send a reset code; a null email is sent as an empty string.
        /// </summary>
        public async Task<PasswordResetCodeRequestResult> RequestPasswordResetCodeAsync(string email)
        {
            try
            {
                using var response = await _httpBasicClient!.PostAsJsonAsync($"{_httpClient!.BaseAddress}PasswordReset/Request", new PasswordResetRequest(email ?? string.Empty), StandardSerializerOptions.GetOptions());

                if (response.IsSuccessStatusCode)
                {
                    return new PasswordResetCodeRequestResult(PasswordResetCodeRequestStatus.Accepted);
                }

                // For 429 the wait comes from the body: a missing value becomes 60 seconds, and
                // zero or a negative value is raised to 1. A body that fails to parse throws and
                // ends as Unavailable in the catch.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var rateLimited = await response.Content.ReadFromJsonAsync<PasswordResetRateLimitedResponse>();
                    return new PasswordResetCodeRequestResult(PasswordResetCodeRequestStatus.RateLimited, Math.Max(1, rateLimited?.RetryAfterSeconds ?? 60));
                }

                // Any other non-success status, and any exception, is reported as Unavailable
                // without further detail.
                return new PasswordResetCodeRequestResult(PasswordResetCodeRequestStatus.Unavailable);
            }
            catch (Exception exc)
            {
                // Only the exception type name is logged, so the email and the response never
                // reach the log.
                Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider), "[PasswordReset] Code request failed: " + exc.GetType().Name);
                return new PasswordResetCodeRequestResult(PasswordResetCodeRequestStatus.Unavailable);
            }
        }

        /// <summary>
        /// Takes the current telemetry attempt once, so the core login and the failure report use
        /// the same attempt.
        /// </summary>
        public async Task<FormResult> LoginWithPasswordResetAsync(string email, string code, bool rememberLogin)
        {
            var owner = Loading.LoginTelemetry.Current;
            var result = await LoginWithPasswordResetCoreAsync(owner, email, code, rememberLogin);
            return ReportLoginResult(owner, result);
        }

        private async Task<FormResult> LoginWithPasswordResetCoreAsync(Loading.LoginAttempt? owner, string email, string code, bool rememberLogin)
        {
            try
            {
                // The remember-login choice is stored before the request, so it stays updated even
                // when redemption fails.
                var persistencePolicy = LoginPersistencePolicy.From(rememberLogin);
                await _localStorage.SetItemAsync("RememberLogin", persistencePolicy.RememberLoginValue);

                using (var authenticatePhase = owner?.Phase("login.authenticate"))
                using (var response = await _httpBasicClient!.PostAsJsonAsync($"{_httpClient!.BaseAddress}PasswordReset/Redeem", new PasswordResetRedeemRequest(email ?? string.Empty, code ?? string.Empty), StandardSerializerOptions.GetOptions()))
                {
                    authenticatePhase?.Dispose();

                    if (!response.IsSuccessStatusCode)
                    {
                        // A 503 always gets the unavailable message; other failures use the
                        // server's text and fall back to the invalid-code message.
                        var message = response.StatusCode == HttpStatusCode.ServiceUnavailable
                            ? PasswordResetUnavailableMessage
                            : await ReadControllerTextAsync(response, PasswordResetInvalidCodeMessage);
                        return new FormResult { Succeeded = false, ErrorList = [message] };
                    }

                    var resultToken = await response.Content.ReadFromJsonAsync<AuthenticationToken>();
                    var user = string.IsNullOrWhiteSpace(resultToken?.Token) ? null : TokenHelper.ReadUserFromToken(resultToken!.Token);
                    var token = resultToken?.Token;

                    if (token == null || token.Length <= 0 || string.IsNullOrWhiteSpace(user))
                    {
                        return new FormResult { Succeeded = false, ErrorList = [PasswordResetInvalidCodeMessage] };
                    }

                    PasswordNeedsReset = resultToken!.ResetPassword ?? false;
                    _token = token;
                    var authenticationGeneration = Interlocked.Increment(ref _authenticationGeneration);
                    owner?.BindGeneration(authenticationGeneration);

                    await _localStorage.RemoveItem("lastPassword");
                    await _localStorage.RemoveItem("JwtToken");
                    await _localStorage.RemoveItem("JwtTokenLoggedOut");
                    // Whether the user name and the token survive in local storage depends on the
                    // persistence policy. When they are not kept, the token lives only in _token
                    // for this session, and the old stored token has already been removed above.
                    if (persistencePolicy.RetainLastUser)
                    {
                        await _localStorage.SetItemAsync("lastUser", user);
                    }

                    if (persistencePolicy.PersistToken)
                    {
                        await _localStorage.SetItemAsync("JwtToken", token);
                    }

                    if (!await InitializeSeltavanClientAsync(_token, authenticationGeneration, true))
                    {
                        return new FormResult { Succeeded = false, ErrorList = [LoginSupersededMessage] };
                    }

                    Volatile.Write(ref _authenticationRestoreBlocked, 0);
                    NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
                    PendingLicenseRefusal = null;
                    ClearPendingStartupConnectionFailure();
                    return new FormResult { Succeeded = true };
                }
            }
            catch (Exception exc)
            {
                // Transport failures are reported as unavailable; anything else, including a token
                // body that cannot be parsed, is reported as an invalid code.
                Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider), "[PasswordReset] Code redemption failed: " + exc.GetType().Name);
                return new FormResult
                {
                    Succeeded = false,
                    ErrorList = [HttpFailureClassifier.Classify(exc) == HttpFailureKind.TransportFailure
                        ? PasswordResetUnavailableMessage
                        : PasswordResetInvalidCodeMessage]
                };
            }
        }

        /// <summary>
        /// Checks a stored token with the server and sorts the outcome into Success, Transient,
        /// LicenseRefused or Rejected.
        /// </summary>
        private async Task<TokenValidationResult> ValidateCachedTokenAsync(string token, Loading.LoginAttempt? attempt)
        {
            // _lastValidatedToken is set only after an HTTP success below, so transient or
            // rejected outcomes are never cached.
            if (token == _lastValidatedToken)
            {
                // Token unchanged since the last successful validation — trust the
                // cached result and skip the HTTP round trip.
                return new TokenValidationResult(TokenValidation.Success, string.Empty);
            }

            // The timeout source bounds the request; the catch filter below treats a cancellation
            // as a timeout only when this source fired, though both catches return Transient.
            using var validationCancellation = new CancellationTokenSource(CachedTokenValidationTimeout);
            HttpResponseMessage? msg;
            string? body;
            try
            {
                // The token is escaped into the query string and the POST carries no body.
                var url = _httpBasicClient!.BaseAddress?.ToString() + "GetAuthenticationJwt?token=";
                url += Uri.EscapeDataString(token);
                using (attempt?.Phase("login.authenticate"))
                {
                    msg = await _httpBasicClient.PostAsync(url, null, validationCancellation.Token);
                }
            }
            catch (OperationCanceledException ex) when (validationCancellation.IsCancellationRequested)
            {
                Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider),
                    $"[StartupAuth] Cached-token validation timed out after {CachedTokenValidationTimeout.TotalSeconds:0} seconds; " +
                    $"exceptionType={ex.GetType().FullName}; message={ex.Message}");
                // Timeouts and exceptions give a Transient result with a null message, unlike a
                // successful one, which has an empty string.
                return new TokenValidationResult(TokenValidation.Transient, null);
            }
            catch (Exception exc)
            {
                Log4NetLogger.Warn(typeof(CookieAuthenticationStateProvider),
                    "[StartupAuth] Cached-token validation failed; exceptionType=" + exc.GetType().FullName +
                    "; message=" + exc.Message);
                return new TokenValidationResult(TokenValidation.Transient, null);
            }

            if (msg.IsSuccessStatusCode)
            {
                _lastValidatedToken = token;
                return new TokenValidationResult(TokenValidation.Success, string.Empty);
            }

            body = string.Empty;
            // If the body cannot be read it stays empty, and with a non-success status the result
            // then falls through to Rejected.
            try { body = await msg.Content.ReadAsStringAsync(CancellationToken.None); }
            catch { }

            // A body reporting that the server is still starting counts as Transient whatever the
            // status code.
            if (body.Contains("Server startet noch."))
            {
                return new TokenValidationResult(TokenValidation.Transient, body);
            }

            // A 400 whose trimmed body starts with MSG:, in any letter case, is a license refusal;
            // every other failure is Rejected.
            if (msg.StatusCode == HttpStatusCode.BadRequest && body.Trim().ToUpper().StartsWith("MSG:"))
            {
                return new TokenValidationResult(TokenValidation.LicenseRefused, body);
            }

            return new TokenValidationResult(TokenValidation.Rejected, body);
        }

        /// <summary>
        /// Calls the overload with false; a null result, or one that is not an AuthenticationState,
        /// becomes an unauthenticated state.
        /// </summary>
        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
             => await GetAuthenticationStateAsync(false) as AuthenticationState
                ?? new AuthenticationState(Unauthenticated);
    }
}
