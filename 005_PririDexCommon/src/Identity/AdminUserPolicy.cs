/*
 * True when any of the user's group names, trimmed and compared ignoring case, equals AWAdmin or
 * Admin; nulls count as not admin.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Identity;

public static class AdminUserPolicy
{
    public static bool IsAdmin(User user)
    {
        return user?.Groups?.Any(group => string.Equals(group?.Name?.Trim(), "AWAdmin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(group?.Name?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase)) == true;
    }
}
