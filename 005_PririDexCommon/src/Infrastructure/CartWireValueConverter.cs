/*
 * Turns cart cell values into culture-independent strings for messages. DateTime gets the
 * round-trip "O" format, double and float the round-trip "R" format, and decimal its invariant
 * text. String input for these four types is parsed first with the source culture, then with the
 * invariant culture, and then with a single comma read as the decimal point. FormatInvariantValue
 * handles arbitrary row values and sends only those four types through FormatLegacyValue with the
 * invariant culture. The two-argument overload uses the current culture as the source.
 */
using System;
using System.Globalization;

namespace PririDex.Common.Infrastructure;

/// <summary>Converts cart values between legacy source formatting and stable message formatting.</summary>
public static class CartWireValueConverter
{
    /// <summary>Formats a non-null value using the legacy culture contract for its column type.</summary>
    public static string FormatLegacyValue(object value, Type columnType)
        => FormatLegacyValue(value, columnType, CultureInfo.CurrentCulture);

    /// <summary>Formats an arbitrary non-null row value without applying type-specific numeric parsing.</summary>
    public static string FormatInvariantValue(object value)
    {
        // Null and DBNull both become an empty string, so on the wire a missing value looks the
        // same as empty text.
        if (value == null || value == DBNull.Value)
            return string.Empty;

        // Byte arrays become Base64, DateTimeOffset keeps its offset in "O" form, TimeSpan uses
        // the constant "c" form and Guid the hyphenated "D" form.
        if (value is byte[] bytes)
            return Convert.ToBase64String(bytes);
        if (value is DateTimeOffset dateTimeOffset)
            return dateTimeOffset.ToString("O", CultureInfo.InvariantCulture);
        if (value is TimeSpan timeSpan)
            return timeSpan.ToString("c", CultureInfo.InvariantCulture);
        if (value is Guid guid)
            return guid.ToString("D");

        // A string value matches none of these types, so text that looks like a number comes back
        // unchanged from the last line.
        var valueType = value.GetType();
        if (valueType == typeof(DateTime) || valueType == typeof(double) || valueType == typeof(float) || valueType == typeof(decimal))
            return FormatLegacyValue(value, valueType, CultureInfo.InvariantCulture);

        // Integers and other formattable values use their default format with the invariant
        // culture, so 1234 becomes "1234" without group separators.
        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;

        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Formats a non-null value using the supplied legacy culture contract.
    /// </summary>
    public static string FormatLegacyValue(object value, Type columnType, CultureInfo sourceCulture)
    {
        // The culture is checked before the value, so a null culture throws even for a null value.
        if (sourceCulture == null)
            throw new ArgumentNullException(nameof(sourceCulture));

        if (value == null || value == DBNull.Value)
            return string.Empty;

        if (columnType == typeof(DateTime))
        {
            if (value is string text)
            {
                // The exact round-trip parse runs first, and RoundtripKind keeps the parsed Kind
                // so the "O" output writes it back; only then is the source culture tried, with
                // surrounding whitespace allowed.
                if (!DateTime.TryParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var invariantValue) &&
                    !DateTime.TryParse(text, sourceCulture, DateTimeStyles.AllowWhiteSpaces, out invariantValue))
                {
                    throw new FormatException("The legacy cart value is not a valid DateTime.");
                }

                return invariantValue.ToString("O", CultureInfo.InvariantCulture);
            }

            // Values that are not strings go through Convert.ChangeType, which throws when the
            // value cannot become a DateTime.
            return ((DateTime)Convert.ChangeType(value, typeof(DateTime), CultureInfo.InvariantCulture))
                .ToString("O", CultureInfo.InvariantCulture);
        }

        if (columnType == typeof(double))
        {
            if (value is string text)
            {
                // NumberStyles.Float allows no thousands separators, so with an en-US source "1,5"
                // fails in both cultures; the normalized "1.5" then parses to 1.5 and is returned
                // as "1.5".
                if (!double.TryParse(
                        text,
                        NumberStyles.Float,
                        sourceCulture,
                        out var numericValue) &&
                    !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numericValue) &&
                    (!TryNormalizeLegacyDecimalSeparator(text, out var normalizedText) ||
                    !double.TryParse(
                        normalizedText,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out numericValue)))
                {
                    throw new FormatException("The legacy cart value is not a valid double.");
                }

                // "R" writes a text that parses back to the same double, so 0.1 is sent as "0.1".
                return numericValue.ToString("R", CultureInfo.InvariantCulture);
            }

            return ((double)Convert.ChangeType(value, typeof(double), CultureInfo.InvariantCulture))
                .ToString("R", CultureInfo.InvariantCulture);
        }

        // Float follows the same three-step chain as double.
        if (columnType == typeof(float))
        {
            if (value is string text)
            {
                if (!float.TryParse(
                        text,
                        NumberStyles.Float,
                        sourceCulture,
                        out var numericValue) &&
                    !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numericValue) &&
                    (!TryNormalizeLegacyDecimalSeparator(text, out var normalizedText) ||
                    !float.TryParse(
                        normalizedText,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out numericValue)))
                {
                    throw new FormatException("The legacy cart value is not a valid float.");
                }

                return numericValue.ToString("R", CultureInfo.InvariantCulture);
            }

            return ((float)Convert.ChangeType(value, typeof(float), CultureInfo.InvariantCulture))
                .ToString("R", CultureInfo.InvariantCulture);
        }

        if (columnType == typeof(decimal))
        {
            if (value is string text)
            {
                if (!decimal.TryParse(
                        text,
                        NumberStyles.Float,
                        sourceCulture,
                        out var numericValue) &&
                    !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numericValue) &&
                    (!TryNormalizeLegacyDecimalSeparator(text, out var normalizedText) ||
                    !decimal.TryParse(
                        normalizedText,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out numericValue)))
                {
                    throw new FormatException("The legacy cart value is not a valid decimal.");
                }

                // Decimal text keeps its scale, so "2,50" that parses as 2.50 is sent as "2.50",
                // not "2.5".
                return numericValue.ToString(CultureInfo.InvariantCulture);
            }

            return ((decimal)Convert.ChangeType(value, typeof(decimal), CultureInfo.InvariantCulture))
                .ToString(CultureInfo.InvariantCulture);
        }

        // Other column types are converted to that type with the invariant culture, which throws
        // if the conversion fails; a null column type formats the value as it is.
        var typed = columnType == null ? value : Convert.ChangeType(value, columnType, CultureInfo.InvariantCulture);
        return Convert.ToString(typed, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Accepts only text with exactly one comma and no dot: "12,75" becomes "12.75", while
    /// "1,234,5" and "1.234,5" return false and leave the parse failed.
    /// </summary>
    private static bool TryNormalizeLegacyDecimalSeparator(string text, out string normalizedText)
    {
        normalizedText = string.Empty;

        var first = text.IndexOf(',');
        if (first < 0 || first != text.LastIndexOf(',') || text.IndexOf('.') >= 0)
            return false;

        normalizedText = text.Replace(',', '.');
        return true;
    }
}
