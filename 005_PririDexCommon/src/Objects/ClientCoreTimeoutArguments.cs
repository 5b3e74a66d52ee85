/*
 * Finds the "/TIMEOUT" flag in command-line arguments and checks its two values. TryFind returns
 * the raw strings after the flag, and TryValidate turns them into minutes.
 */
namespace PririDex.Common.Objects;

public static class ClientCoreTimeoutArguments {
   public const string CommandLineFlag = "/TIMEOUT";

   public static bool TryFind(IReadOnlyList<string> arguments, out string? timeoutValue, out string? intervalValue) {
      if (arguments is null) {
         throw new ArgumentNullException(nameof(arguments));
      }

      for (var index = 0; index < arguments.Count; index++) {
         // Matching trims each argument and ignores case, and only the first occurrence of the
         // flag is used.
         if (!string.Equals(arguments[index]?.Trim(), CommandLineFlag, StringComparison.OrdinalIgnoreCase)) {
            continue;
         }

         // The flag still counts as found when values are missing; the absent ones come back null,
         // which TryValidate then rejects.
         timeoutValue = index + 1 < arguments.Count ? arguments[index + 1] : null;
         intervalValue = index + 2 < arguments.Count ? arguments[index + 2] : null;
         return true;
      }

      timeoutValue = null;
      intervalValue = null;
      return false;
   }

   public static bool TryValidate(string? timeoutValue, string? intervalValue, out int timeoutMinutes, out int intervalMinutes) {
      // NumberStyles.None rejects signs and whitespace; "60" and "5" pass, but "5" and "5" fail
      // because the timeout must exceed the interval.
      if (int.TryParse(timeoutValue, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out timeoutMinutes)
          && int.TryParse(intervalValue, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out intervalMinutes)
          && intervalMinutes > 0
          && timeoutMinutes > intervalMinutes) {
         return true;
      }

      timeoutMinutes = 0;
      intervalMinutes = 0;
      return false;
   }
}
