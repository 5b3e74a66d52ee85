/*
 * Wraps one argument in double quotes following the Windows backslash rules, so the parser reads
 * back the exact text. A null argument becomes an empty pair of quotes.
 */
using System.Linq;
using System.Text;

namespace PririDex.Common.Helpers
{
    public static class WindowsCommandLine
    {
        public static string Quote(string? argument)
        {
            if (argument == null)
            {
                argument = string.Empty;
            }

            var sb = new StringBuilder(argument.Length + 2);
            sb.Append('"');

            var backslashCount = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashCount++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes that come before a quote are doubled, and one more backslash
                    // escapes the quote: a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashCount * 2 + 1);
                    sb.Append(c);
                    backslashCount = 0;
                    continue;
                }

                sb.Append('\\', backslashCount);
                sb.Append(c);
                backslashCount = 0;
            }

            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashCount * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
