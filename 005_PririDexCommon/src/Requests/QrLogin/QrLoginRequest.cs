using System.ComponentModel.DataAnnotations;

namespace PririDex.Common.Requests.QrLogin
{
    /// <summary>
    /// Request for the current signed-in user's QR-login users.
    /// </summary>
    /// <param name="Token">User session token issued by PririDex.Auth.</param>
    public sealed record QrLoginUsersRequest(
        [Required, StringLength(128)]
        string Token)
    {
        /// <summary>
        /// The record's generated ToString would print the session token, so this override keeps it
        /// out of logs.
        /// </summary>
        public override string ToString() => "QrLoginUsersRequest { Token = [redacted] }";
    }

    /// <summary>
    /// Safe identity fields returned for the QR-login user picker.
    /// </summary>
    public sealed record QrLoginUserInfo(
        string Login,
        string DisplayName);
}
