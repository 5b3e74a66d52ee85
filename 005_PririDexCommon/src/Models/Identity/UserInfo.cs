/*
 * Email, confirmation flag and string claims map; email and map start non-null.
 */
namespace PririDex.Common.Models.Identity;

public class UserInfo
{
    public string Email { get; set; } = string.Empty;
    public bool IsEmailConfirmed { get; set; }
    public Dictionary<string, string> Claims { get; set; } = [];
}
