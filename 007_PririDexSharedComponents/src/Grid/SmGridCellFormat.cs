/*
 * Turns grid cell values into display text. Dates use a pattern taken from a "{0:...}" style
 * string, with dd.MM.yyyy as the fallback, and other values use the given culture. Date lookup can
 * fall back to a sibling key that differs only in its middle segment.
 */
using PririDex.Common.Objects;
using System.Globalization;

namespace PririDex.SharedComponents.Grid;

internal static class SmGridCellFormat
{
    private const string DefaultDatePattern = "dd.MM.yyyy";

    internal static string GetDateCellFormat(string? dateTimeFormat)
    {
        var format = DefaultDatePattern;
        if (!string.IsNullOrEmpty(dateTimeFormat))
        {
            // "{0:dd.MM.yyyy HH:mm}" becomes "dd.MM.yyyy HH:mm"; "{0:}" ends up empty and falls
            // back to the default.
            format = dateTimeFormat.Replace("{0:", "").TrimEnd('}');
            if (string.IsNullOrWhiteSpace(format))
                format = DefaultDatePattern;
        }

        return format;
    }

    internal static bool TryGetDateCellValue(SeltavanItem item, string fieldName, out object? value)
    {
        if (item.TryGetValue(fieldName, out value) && value is DateTime)
            return true;

        value = null;
        // For "A_x_B" the prefix is "A_" and the suffix "_B", so a key "A_y_B" matches; the first
        // two segments must be non-empty.
        var firstUs = fieldName.IndexOf('_');
        if (firstUs > 0 && firstUs < fieldName.Length - 1)
        {
            var prefix = fieldName[..(firstUs + 1)];
            var rest = fieldName[(firstUs + 1)..];
            var secondUs = rest.IndexOf('_');
            if (secondUs > 0)
            {
                var suffix = rest[secondUs..];
                foreach (var key in item.Keys)
                {
                    if (string.IsNullOrEmpty(key) || key == fieldName || key.Length <= firstUs + 1)
                        continue;

                    if (!key.StartsWith(prefix))
                        continue;

                    var restKey = key[(firstUs + 1)..];
                    var secondUsKey = restKey.IndexOf('_');
                    if (secondUsKey <= 0 || restKey[secondUsKey..] != suffix)
                        continue;

                    // The search stops at the first matching key even when its value is not a
                    // DateTime, and the method then returns false.
                    item.TryGetValue(key, out value!);
                    break;
                }
            }
        }

        return value is DateTime;
    }

    internal static string FormatDateCell(SeltavanItem item, string fieldName, string? dateTimeFormat, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(fieldName) || !TryGetDateCellValue(item, fieldName, out var v) || v == null)
            return string.Empty;

        // An invalid custom pattern makes ToString throw FormatException, which yields an empty
        // cell.
        try
        {
            var dt = (DateTime)v;
            return dt.ToString(GetDateCellFormat(dateTimeFormat), culture);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    internal static string FormatPlainCell(SeltavanItem item, string fieldName, CultureInfo culture)
    {
        if (!item.TryGetValue(fieldName, out var v) || v == null || v is DBNull)
            return string.Empty;

        // IFormattable values use their default format in the given culture, so separators follow
        // that culture.
        if (v is IFormattable f)
            return f.ToString(null, culture);

        return v.ToString() ?? string.Empty;
    }
}
