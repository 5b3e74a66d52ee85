/*
 * Handles a password reset request for an email synchronously, and redeems an email and code pair
 * for an authentication token asynchronously.
 */
using PririDex.Common.Objects;

namespace PririDex.Server.WebApi.Services.PasswordReset;

public interface IPasswordResetService
{
	PasswordResetRequestOutcome Request(string email);

	Task<AuthenticationToken> RedeemAsync(
		string email,
		string code,
		CancellationToken cancellationToken);
}
