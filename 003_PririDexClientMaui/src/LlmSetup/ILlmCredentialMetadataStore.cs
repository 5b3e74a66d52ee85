namespace PririDex.ClientMaui;

/// <summary>
/// What the client knows about the API key it deployed for one server and user: the server's key
/// id (to revoke it), the credential target the secret is stored under, and its expiry. The secret
/// itself is never part of it.
/// </summary>
public sealed record LlmCredentialMetadata(
    Uri ServerUrl,
    int UserId,
    int KeyId,
    string CredentialTarget,
    DateTimeOffset ExpiresUtc,
    Guid InstallationId);

/// <summary>
/// Local store of <see cref="LlmCredentialMetadata"/>, one entry per server and user.
/// </summary>
public interface ILlmCredentialMetadataStore
{
    /// <summary>
    /// The entry for the server and user, or null when none exists. Throws
    /// <see cref="InvalidDataException"/> when the stored entry cannot be read.
    /// </summary>
    Task<LlmCredentialMetadata?> ReadAsync(Uri serverUrl, int userId, CancellationToken cancellationToken = default);

    Task WriteAsync(LlmCredentialMetadata metadata, CancellationToken cancellationToken = default);

    /// <summary>True when an entry was removed, false when none existed.</summary>
    Task<bool> DeleteAsync(Uri serverUrl, int userId, CancellationToken cancellationToken = default);
}
