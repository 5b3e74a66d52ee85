namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>Minimal persistence boundary for validated OTP issuance and expiry.</summary>
public interface IPasswordResetUserLookup
{
	/// <summary>Finds one login owner by an already-normalized email.</summary>
	Task<PasswordResetLookupResult> FindByEmailAsync(
		string normalizedEmail,
		CancellationToken cancellationToken);

	/// <summary>
	/// Expires the stored password of the given object.
	/// Returns affected rows.
	/// </summary>
	Task<int> ExpirePasswordAsync(
		int objectId,
		CancellationToken cancellationToken);
}
