using PririDex.Common.Requests.Llm;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmAuthService
{
    /// <summary>
    /// Validates the live application session without consuming API-key
    /// quota.
    /// </summary>
    LlmSessionContext ValidateSession(string sessionToken);

    /// <summary>
    /// Canonical caller view over <see cref="ValidateSession"/>.
    /// </summary>
    LlmCallerContext ValidateSessionCaller(string sessionToken);

    /// <summary>
    /// Issues a new plaintext API key. The plaintext exists only on the returned
    /// dto and is never retained. The session is validated, but the API-key quota
    /// is bypassed: the key is minted via the live session credential, which is an
    /// explicit bootstrap and recovery mechanism.
    /// <paramref name="lifetimeDays"/> null uses the server default.
    /// </summary>
    Task<LlmMintedApiKey> MintAsync(
        string sessionToken,
        string? label,
        int? lifetimeDays,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Canonical caller view of the API-key validators.
    /// </summary>
    Task<LlmCallerContext> ValidateAsync(
        string token,
        CancellationToken cancellationToken = default);
}
