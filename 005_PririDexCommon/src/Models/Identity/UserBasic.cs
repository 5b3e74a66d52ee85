/*
 * Email and password pair, both defaulting to empty strings.
 */
namespace PririDex.Common.Models.Identity;

public class UserBasic
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
