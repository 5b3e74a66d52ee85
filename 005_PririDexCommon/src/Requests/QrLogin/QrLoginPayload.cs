/*
 * Builds and reads the text placed in QR-login codes: a fixed prefix, a base URL and a code,
 * joined by '|'. Format rejects empty parts and parts containing the separator, so its output
 * always splits back into exactly three parts that TryParse accepts.
 */
using System;

namespace PririDex.Common.Requests.QrLogin
{
    /// <summary>
    /// Structured text payload encoded in an MIROVIO QR-login code.
    /// </summary>
    public static class QrLoginPayload
    {
        public const string Prefix = "ECCOQR1";

        private const char Separator = '|';

        public static string Format(string baseUrl, string code)
        {
            ValidatePart(baseUrl, nameof(baseUrl));
            ValidatePart(code, nameof(code));
            return $"{Prefix}{Separator}{baseUrl}{Separator}{code}";
        }

        public static bool TryParse(string? text, out string baseUrl, out string code)
        {
            // Outputs are set to empty first, so every false return leaves empty strings.
            baseUrl = string.Empty;
            code = string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;

            var parts = text.Split(Separator);
            // The prefix match is ordinal and so case-sensitive; "ECCOQR1|u|c" parses, while
            // "ECCOQR1|u|c|x" gives four parts and fails.
            if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(parts[1]) || string.IsNullOrWhiteSpace(parts[2]))
            {
                return false;
            }

            baseUrl = parts[1];
            code = parts[2];
            return true;
        }

        public static bool IsLegacyFormat(string? text)
        {
            // True only when the two-character sequence "?=" occurs exactly twice, giving three
            // pieces.
            return !string.IsNullOrWhiteSpace(text) && text.Split("?=").Length == 3;
        }

        private static void ValidatePart(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("QR-login payload values cannot be empty.", parameterName);
            if (value.Contains(Separator))
                throw new ArgumentException($"QR-login payload values cannot contain '{Separator}'.", parameterName);
        }
    }
}
