/*
 * Turns the current command-line arguments into an argument string for a restarted instance.
 * BuildArguments scans the arguments once and records the known switches and the last value given
 * for each value option. It then writes them in a fixed order after /NOUPDATE, quoting the value
 * options through AppendQuotedArgument. Unrecognised arguments are dropped.
 */
using System.Text;

namespace PririDex.Common.Objects
{
    public static class RestartArgumentHelper
    {
        public static string BuildArguments(IEnumerable<string> commandLineArguments)
        {
            ArgumentNullException.ThrowIfNull(commandLineArguments);

            bool devMode = false;
            bool maximized = false;
            bool mobile = false;
            string? workFolderArguments = null;
            string? dataDirectoryArguments = null;
            string? configArguments = null;

            foreach (string rawArgument in commandLineArguments)
            {
                // Null entries become empty, and surrounding whitespace is removed before
                // matching. All matching ignores letter case.
                string argument = rawArgument?.Trim() ?? string.Empty;
                if (argument.Equals("/DEVMODE", StringComparison.OrdinalIgnoreCase))
                {
                    devMode = true;
                    continue;
                }
                if (argument.Equals("/MAXIMIZE", StringComparison.OrdinalIgnoreCase))
                {
                    maximized = true;
                    continue;
                }
                if (argument.Equals("/MOBILE", StringComparison.OrdinalIgnoreCase))
                {
                    mobile = true;
                    continue;
                }
                // When a value option repeats, a later one overwrites the earlier one, so only the
                // last survives.
                if (TryGetValueArgument(argument, "/WORKFOLDER=", out string? workFolderValue))
                {
                    workFolderArguments = workFolderValue;
                    continue;
                }
                if (TryGetValueArgument(argument, "/DATADIR=", out string? dataDirectoryValue))
                {
                    dataDirectoryArguments = dataDirectoryValue;
                    continue;
                }
                if (TryGetValueArgument(argument, "/CONFIG=", out string? configValue))
                {
                    configArguments = configValue;
                }
            }

            // /NOUPDATE always comes first. For example, /maximize /DATADIR=C:\data\ gives
            // /NOUPDATE /MAXIMIZE "/DATADIR=C:\data\\".
            StringBuilder arguments = new("/NOUPDATE");
            if (maximized)
                arguments.Append(" /MAXIMIZE");
            if (mobile)
                arguments.Append(" /MOBILE");

            // The work folder is passed on only in dev mode; without /DEVMODE it is dropped even
            // when given.
            if (devMode)
            {
                arguments.Append(" /DEVMODE");
                if (workFolderArguments != null)
                {
                    AppendQuotedArgument(arguments, "/WORKFOLDER=" + workFolderArguments);
                }
            }

            if (dataDirectoryArguments != null)
            {
                AppendQuotedArgument(arguments, "/DATADIR=" + dataDirectoryArguments);
            }

            if (configArguments != null)
            {
                AppendQuotedArgument(arguments, "/CONFIG=" + configArguments);
            }

            return arguments.ToString();
        }

        private static bool TryGetValueArgument(string argument, string prefix, out string? value)
        {
            if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Removes the prefix, then whitespace, then any double quotes at either end, so
                // /CONFIG="a b" yields a b.
                value = argument[prefix.Length..].Trim().Trim('"');
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Wraps the whole argument in double quotes and doubles any trailing backslashes. Under
        /// Windows command-line parsing, a run of backslashes before a closing quote would
        /// otherwise escape that quote.
        /// </summary>
        private static void AppendQuotedArgument(StringBuilder arguments, string argument)
        {
            int trailingBackslashes = 0;
            while (trailingBackslashes < argument.Length
                && argument[argument.Length - 1 - trailingBackslashes] == '\\')
            {
                trailingBackslashes++;
            }

            arguments
                .Append(" \"")
                .Append(argument)
                .Append(new string('\\', trailingBackslashes))
                .Append('"');
        }
    }
}
