/*
 * Sends each setup call as a JSON POST to "llm/<action>", resolved against the session client's
 * base address. For WhoAmI the API key is sent instead of the session token, which is read from
 * account management again on every call. PostAsync turns transport problems into Timeout or
 * ServerUnreachable. It reads the response envelope even on error statuses and returns the
 * envelope's Response only for a success status with a readable body. On failure, MapFailure picks
 * the category mostly from the HTTP status, and the message prefers the server's ErrorMessage over
 * a generic text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PririDex.Common.Identity;
using PririDex.Common.Requests;
using PririDex.Common.Requests.Llm;
using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Calls the server's LLM setup routes (POST {api}/llm/...) with the signed-in session's token and
/// the session's HTTP client, and maps the response envelope and HTTP status to
/// <see cref="LlmSetupApiResult{T}"/>.
/// </summary>
public sealed class LlmSetupApiClient(IAccountManagement accountManagement) : ILlmSetupApiClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads; the same options serialise the
    /// request and read the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IAccountManagement _accountManagement = accountManagement ?? throw new ArgumentNullException(nameof(accountManagement));

    public Task<LlmSetupApiResult<LlmSetupStatusResponse>> GetSetupStatusAsync(CancellationToken cancellationToken = default)
        => PostAsync<LlmSetupStatusResponse>("GetSetupStatus", new LlmSessionTokenRequest(SessionToken), false, cancellationToken);

    public Task<LlmSetupApiResult<IReadOnlyList<LlmApiKeyInfo>>> ListApiKeysAsync(CancellationToken cancellationToken = default)
        => PostAsync<IReadOnlyList<LlmApiKeyInfo>>("ListApiKeys", new LlmSessionTokenRequest(SessionToken), false, cancellationToken);

    public Task<LlmSetupApiResult<LlmMintedApiKey>> CreateApiKeyAsync(string label, int? lifetimeDays, CancellationToken cancellationToken = default)
        => PostAsync<LlmMintedApiKey>("CreateApiKey", new LlmCreateApiKeyRequest(SessionToken, label, lifetimeDays), false, cancellationToken);

    public Task<LlmSetupApiResult<bool>> RevokeApiKeyAsync(int keyId, CancellationToken cancellationToken = default)
        => PostAsync<bool>("RevokeApiKey", new LlmRevokeApiKeyRequest(SessionToken, keyId), false, cancellationToken);

    /// <summary>Checks an API key rather than the session; a refused key is InvalidApiKey.</summary>
    public Task<LlmSetupApiResult<LlmWhoAmIResponse>> WhoAmIAsync(string apiKey, CancellationToken cancellationToken = default)
        => PostAsync<LlmWhoAmIResponse>("WhoAmI", new LlmApiTokenRequest(apiKey), true, cancellationToken);

    /// <summary>
    /// A missing token becomes an empty string, so the request is still sent and the server's
    /// answer decides the failure.
    /// </summary>
    private string SessionToken => _accountManagement.GetTokenId() ?? string.Empty;

    private async Task<LlmSetupApiResult<T>> PostAsync<T>(string action, object body, bool apiKeyCall, CancellationToken cancellationToken)
    {
        HttpClient client = _accountManagement.GetHttpClient();
        // The relative route cannot be resolved without a base address, so the call fails before
        // any request is sent.
        if (client.BaseAddress is null)
        {
            return Fail<T>(LlmSetupApiFailure.ServerUnreachable, "No server address is configured.");
        }

        HttpResponseMessage response;
        try
        {
            using JsonContent content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            response = await client.PostAsync(new Uri(client.BaseAddress, "llm/" + action), content, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Fail<T>(LlmSetupApiFailure.Timeout, "The server did not answer in time.");
        }
        catch (HttpRequestException exception)
        {
            return Fail<T>(LlmSetupApiFailure.ServerUnreachable, "The server could not be reached: " + exception.Message);
        }

        using (response)
        {
            SeltavanApiResponse<T>? envelope;
            try
            {
                // The envelope is read for error statuses too, since it can carry ErrorCode and
                // ErrorMessage; a body that is not valid JSON counts as no envelope.
                envelope = await response.Content.ReadFromJsonAsync<SeltavanApiResponse<T>>(JsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                envelope = null;
            }

            if (response.IsSuccessStatusCode)
            {
                // A success status still yields InvalidResponse when there is no envelope or its
                // Response is null.
                return envelope is not null && envelope.Response is not null
                    ? new LlmSetupApiResult<T>(envelope.Response, LlmSetupApiFailure.None, string.Empty)
                    : Fail<T>(LlmSetupApiFailure.InvalidResponse, "The server answer could not be read.");
            }

            // For example, HTTP 502 with no readable envelope gives "The server answered HTTP
            // 502." and, through MapFailure, ServerError.
            string message = envelope?.ErrorMessage ?? $"The server answered HTTP {(int)response.StatusCode}.";
            return Fail<T>(MapFailure(response.StatusCode, envelope?.ErrorCode, apiKeyCall), message);
        }
    }

    private static LlmSetupApiFailure MapFailure(HttpStatusCode status, string? errorCode, bool apiKeyCall)
    {
        // Arms are tried top-down. A 503 whose code is neither DISABLED nor UNAVAILABLE falls
        // through to ">= 500" as ServerError, and 504 is taken as Timeout before that arm.
        // Unlisted statuses below 500, such as 404, are Unexpected. A 401 depends on whether an
        // API key or the session was sent.
        return (int)status switch
        {
            401 => apiKeyCall ? LlmSetupApiFailure.InvalidApiKey : LlmSetupApiFailure.InvalidSession,
            400 => LlmSetupApiFailure.Validation,
            403 => LlmSetupApiFailure.KeyNotFoundOrForbidden,
            429 => LlmSetupApiFailure.RateLimited,
            503 when errorCode == "DISABLED" => LlmSetupApiFailure.FeatureDisabled,
            503 when errorCode == "UNAVAILABLE" => LlmSetupApiFailure.FeatureUnavailable,
            408 or 504 => LlmSetupApiFailure.Timeout,
            >= 500 => LlmSetupApiFailure.ServerError,
            _ => LlmSetupApiFailure.Unexpected,
        };
    }

    /// <summary>
    /// Value is default(T), which is null for reference types, so callers must test Success before
    /// using it.
    /// </summary>
    private static LlmSetupApiResult<T> Fail<T>(LlmSetupApiFailure failure, string message) => new(default, failure, message);
}
