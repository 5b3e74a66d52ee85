using System.ComponentModel.DataAnnotations;

namespace PririDex.Common.Requests.PasswordReset
{
    /// <summary>
    /// Request to start a password reset for an email address.
    /// </summary>
    /// <param name="Email">Email address associated with the user account.</param>
    public sealed record PasswordResetRequest(
        [Required, StringLength(256), EmailAddress]
        string Email)
    {
        /// <summary>
        /// The address stays out of the printed form so logs never record which account asked for a
        /// reset.
        /// </summary>
        public override string ToString() => "PasswordResetRequest { Email = [redacted] }";
    }

    /// <summary>
    /// Request to set a new password using an emailed reset code.
    /// </summary>
    /// <param name="Email">Email address associated with the user account.</param>
    /// <param name="Code">One-time email reset code.</param>
    public sealed record PasswordResetRedeemRequest(
        [Required, StringLength(256), EmailAddress]
        string Email,

        [Required, StringLength(32)]
        string Code)
    {
        /// <summary>
        /// The emailed code works as a password for one use, so it is hidden along with the
        /// address.
        /// </summary>
        public override string ToString() => "PasswordResetRedeemRequest { Email = [redacted], Code = [redacted] }";
    }

    /// <summary>
    /// Response returned after a password reset request.
    /// </summary>
    /// <param name="Message">User-facing status message.</param>
    public sealed record PasswordResetRequestResponse(
        string Message);

    /// <summary>
    /// Response returned when a reset request is rate-limited.
    /// </summary>
    /// <param name="RetryAfterSeconds">Seconds to wait before trying again.</param>
    public sealed record PasswordResetRateLimitedResponse(
        int RetryAfterSeconds);

    /// <summary>
    /// Result returned by the reset service for a reset request.
    /// </summary>
    /// <remarks>
    /// Control-flow result surfaced as a value rather than an exception.
    /// </remarks>
    /// <param name="Status">Reset request outcome.</param>
    /// <param name="RetryAfterSeconds">Seconds to wait when rate-limited.</param>
    public sealed record PasswordResetCodeRequestResult(
        PasswordResetCodeRequestStatus Status,
        int RetryAfterSeconds = 0);
}
