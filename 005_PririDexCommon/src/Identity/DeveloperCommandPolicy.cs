/*
 * Allows developer commands for users AdminUserPolicy.IsAdmin accepts, or for anyone while
 * ConfigurationHelper.IsDevMode is true.
 */
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Identity;

public static class DeveloperCommandPolicy
{
    public static bool CanUse(User user)
    {
        return AdminUserPolicy.IsAdmin(user) || ConfigurationHelper.IsDevMode;
    }
}
