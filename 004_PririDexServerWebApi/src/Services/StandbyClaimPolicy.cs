/*
 * Turns configuration strings into on/off switches for standby claiming and password claiming.
 */
namespace PririDex.Server.WebApi.Services;

internal static class StandbyClaimPolicy
{
    internal const int DefaultPoolSize = 3;

    internal static bool IsEnabled(string? configuredCount, bool debugBuild)
    {
        if (debugBuild)
            return false;

        // A null or unparseable count falls back to DefaultPoolSize (3), so only an explicit zero
        // or negative count turns claiming off.
        return (int.TryParse(configuredCount,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var interactiveSessions) ? interactiveSessions : DefaultPoolSize)
            > 0;
    }

    internal static bool IsPasswordClaimEnabled(string? configuredValue)
    {
        return bool.TryParse(configuredValue, out var enabled) && enabled;
    }
}
