namespace PririDex.Common.Requests.PasswordReset
{
    /// <summary>
    /// Represents the result of requesting or creating a password-reset code.
    /// </summary>
    public enum PasswordResetCodeRequestStatus
    {
        /// <summary>
        /// The request was accepted and a message was queued for the user's login code address.
        /// </summary>
        Accepted,

        /// <summary>
        /// The request was rejected because the login code is expired or recently exceeded its retry limit.
        /// </summary>
        RateLimited,

        /// <summary>
        /// The request could not be processed safely at this time.
        /// </summary>
        Unavailable
    }
}
