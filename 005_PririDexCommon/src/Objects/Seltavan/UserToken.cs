/*
 * Pairs an optional user id with a login name.
 */
namespace PririDex.Common.Objects.Seltavan;

public class UserToken
{
    public int? Id { get; set; }
    public string? Login { get; set; }
}
