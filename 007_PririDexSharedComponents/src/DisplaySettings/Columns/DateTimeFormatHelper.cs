/*
 * Converts a stored date/time column setting into a .NET date/time format pattern, or into that
 * pattern wrapped as a composite format item "{0:...}". ConvertDateTimeFormat returns empty for
 * null or empty input and otherwise delegates to ConvertDateTimeFormatToPattern. That method first
 * strips any existing "{0:...}" wrapper through Unwrap. It then maps a fixed set of setting names
 * to patterns or to marker strings, and passes any other setting through unchanged. All members
 * are static and share no state beyond one constant.
 */
using System;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
    public abstract class DateTimeFormatHelper
    {
        /// <summary>
        /// Pattern returned for the "Benutzerdefiniert", "Jahre" and "Monate" settings.
        /// </summary>
        private const string FallbackPattern = "dd.MM.yyyy";
        /// <summary>
        /// Builds a composite format string for string.Format, e.g. "Datum" gives "{0:dd.MM.yyyy}".
        /// Because the inner call unwraps first, an already wrapped "{0:HH:mm}" comes back as
        /// "{0:HH:mm}" rather than "{0:{0:HH:mm}}".
        /// </summary>
        public static string ConvertDateTimeFormat(string dateTimeSetting)
        {
            // Empty input yields an empty string, not "{0:}" and not the fallback pattern.
            if (string.IsNullOrEmpty(dateTimeSetting))
                return string.Empty;
            return "{0:" + ConvertDateTimeFormatToPattern(dateTimeSetting) + "}";
        }
        public static string ConvertDateTimeFormatToPattern(string dateTimeSetting)
        {

            string sPattern = string.Empty;

            // Repeated here because this method is public and callable directly, and Unwrap calls
            // StartsWith, which needs a non-null string.
            if (string.IsNullOrEmpty(dateTimeSetting))
                return string.Empty;

            // Unwrapping before the comparisons lets wrapped settings match the names below, e.g.
            // "{0:Datum}" becomes "Datum" and maps to "dd.MM.yyyy".
            dateTimeSetting = Unwrap(dateTimeSetting);

            if (dateTimeSetting == "Datum und Uhrzeit")
            {
                sPattern = "dd.MM.yyyy HH:mm:ss";
            }
            else if (dateTimeSetting == "Datum")
            {
                sPattern = "dd.MM.yyyy";
            }
            else if (dateTimeSetting == "Uhrzeit")
            {
                sPattern = "HH:mm";
            }
            else if (dateTimeSetting == "Benutzerdefiniert")
            {
                // This choice, "Jahre" and "Monate" yield the fallback pattern; each "Format:"
                // choice below yields the pattern its name spells out.
                sPattern = FallbackPattern;
            }
            else if (dateTimeSetting == "Jahre")
            {
                sPattern = FallbackPattern;
            }
            else if (dateTimeSetting == "Monate")
            {
                sPattern = FallbackPattern;
            }
            else if (dateTimeSetting == "Format:ddd dd.MM.yyyy HH:mm:ss")
            {
                // Cutting "Format:".Length, which is 7 characters, leaves only the pattern, e.g.
                // "ddd dd.MM.yyyy HH:mm:ss".
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:ddd dd.MM.yyyy HH:mm")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:ddd dd.MM.yy HH:mm:ss")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:ddd dd.MM.yy HH:mm")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dddd dd.MM.yyyy HH:mm:ss")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dddd dd.MM.yyyy HH:mm")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dd.MM.yyyy HH:mm:ss")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dd.MM.yyyy HH:mm")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dd.MM.yy HH:mm:ss")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dd.MM.yy HH:mm")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:ddd dd.MM.yyyy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dddd dd.MM.yyyy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dd.MM.yyyy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:ddd dd.MM.yy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dddd dd.MM.yy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dd.MM.yy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:yyyy")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:MMMM")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:MMM")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:dddd")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:ddd")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:HH:mm:ss")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:HH:mm")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Format:mm:ss")
            {
                sPattern = dateTimeSetting.Substring("Format:".Length);
            }
            else if (dateTimeSetting == "Kalenderwoche")
            {
                // This and the "dayfrom" and "dayto" results below are fixed marker strings rather
                // than patterns built from the setting text. ConvertDateTimeFormat wraps them like
                // any pattern, e.g. "{0:kw}".
                sPattern = "kw";
            }
            else if (dateTimeSetting == "Fälligkeit")
            {
                // Gives the same result the final else branch would give: the setting text itself.
                sPattern = dateTimeSetting;
            }
            else if (dateTimeSetting == "Tage seit")
            {
                sPattern = "dayfrom";
            }
            else if (dateTimeSetting == "Tage bis")
            {
                sPattern = "dayto";
            }
            else
            {
                // Any unlisted setting is returned as is, so a raw pattern such as "yyyy-MM-dd"
                // works as its own setting. An unlisted "Format:" setting such as "Format:yy"
                // keeps its prefix, because only the listed ones are stripped.
                sPattern = dateTimeSetting;
            }

            if(string.IsNullOrEmpty(sPattern))
                sPattern = FallbackPattern;

            return sPattern;
        }

        /// <summary>
        /// Removes a "{0:" prefix and "}" suffix using ordinal comparison. The length check leaves
        /// "{0:}" itself untouched, so an unwrapped result always has at least one character.
        /// </summary>
        private static string Unwrap(string dateTimeSetting)
        {
            if (dateTimeSetting.StartsWith("{0:", StringComparison.Ordinal)
                && dateTimeSetting.EndsWith("}", StringComparison.Ordinal)
                && dateTimeSetting.Length > 4)
            {
                // Drops the 3-character prefix and 1-character suffix, e.g. "{0:HH:mm}" (length 9)
                // gives Substring(3, 5) = "HH:mm".
                return dateTimeSetting.Substring(3, dateTimeSetting.Length - 4);
            }

            return dateTimeSetting;
        }
    }
}
