/*
 * Carries a nullable token, token data and reset-password flag as settable properties.
 */
namespace PririDex.Common.Objects
{
    public class AuthenticationToken 
    {
        public string? Token { get; set; }

        public string? TokenData { get; set; }

        public bool? ResetPassword { get; set; }
    }
}
