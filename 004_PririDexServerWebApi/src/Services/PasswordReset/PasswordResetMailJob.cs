namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// One queued delivery of a reset code.
/// The address rides along so the delivery attempt and its logs never hit the user store again;
/// the code stays in the store, consumed or replaced on its own terms.
/// </summary>
/// <param name="NormalizedEmail">Normalized, for containment keys and logs only.</param>
public sealed record PasswordResetMailJob(
    string NormalizedEmail,
    Guid RequestId,
    DateTimeOffset EnqueuedUtc)
{
    /// <summary>Jobs end up in logs: the address never does.</summary>
    public override string ToString() =>
        $"{nameof(PasswordResetMailJob)} {{ NormalizedEmail = [redacted], RequestId = {RequestId}, EnqueuedUtc = {EnqueuedUtc:O} }}";
}
