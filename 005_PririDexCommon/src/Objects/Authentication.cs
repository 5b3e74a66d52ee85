/*
 * Carries nullable username, password, mandant and user-claim strings as one settable data object.
 */
namespace PririDex.Common.Objects
{
    public class Authentication 
    {
        public string? Username { get; set; }

        public string? Password { get; set; }

        public string? Mandant { get; set; }

        public string? UserClaim { get; set; }
    }
}
