using PririDex.Common.Requests.Llm;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmApiKeyStore
{
    /// <summary>
    /// Stores only the token hash, never the plaintext; returns the new key id.
    /// </summary>
    Task<int> InsertAsync(
        int userId,
        string label,
        string tokenHash,
        DateTime createdUtc,
        DateTime expiresUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the key matching <paramref name="tokenHash"/> regardless of
    /// revocation or expiry state, or null when there are no matches. The caller evaluates the containing fields.
    /// </summary>
    Task<LlmApiKeyRecord?> FindByHashAsync(
        string tokenHash,
        CancellationToken cancellationToken);

    /// <summary>
    /// Lists the keys owned by this user.
    /// </summary>
    Task<IReadOnlyList<LlmApiKeyInfo>> ListByUserAsync(
        int userId,
        CancellationToken cancellationToken);

    /// <summary>Revokes only a key owned by <paramref name="callerUserId"/> and only when currently active.</summary>
    Task<bool> RevokeAsync(
        int keyId,
        int callerUserId,
        CancellationToken cancellationToken);

    /// <summary>Refreshes activity once the already-persisted timestamp reaches the supplied threshold.</summary>
    Task TouchLastUsedAsync(
        int keyId,
        DateTime usedUtc,
        DateTime updateWhenOlderThanUtc,
        CancellationToken cancellationToken);
}
