/*
 * Decides whether the license check may be skipped. The core process needs both the command-line
 * flag and a server policy value of true, so neither one alone turns the bypass on.
 */
namespace PririDex.Common.Objects
{
    public static class MauiLicenseBypassPolicy
    {
        public const string CommandLineFlag = "/BYPASSMAUILICENSECHECK";
        public const string EnvironmentVariableName = "SELTAVAN_MAUI_LICENSE_BYPASS";

        /// <summary>
        /// Only "true" counts, in any letter case; null or any other text gives false.
        /// </summary>
        public static bool IsEnabled(string? configuredValue)
        {
            return string.Equals(configuredValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasCommandLineFlag(IEnumerable<string> arguments)
        {
            if (arguments is null)
                throw new ArgumentNullException(nameof(arguments));

            // Matches the flag ignoring case, so /bypassmauilicensecheck also counts.
            return arguments.Any(argument => string.Equals(
                argument,
                CommandLineFlag,
                StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsEnabledForCoreProcess(
            IEnumerable<string> arguments,
            string? serverPolicyValue)
        {
            return HasCommandLineFlag(arguments) && IsEnabled(serverPolicyValue);
        }
    }
}
