/*
 * Four parameter layers, numbered 0 through 3 from System to User.
 */
namespace PririDex.Common.Objects.Seltavan
{
    public enum ParameterLayer
    {
        System = 0,
        AdminUser = 1,
        ViewSettingsUser = 2,
        User = 3
    }
}
