using System.Globalization;

namespace PririDex.Common.Database;

/// <summary>
/// Parses grid cell text as a number for footer sums and ordering.
/// <para>
/// Uses the <b>de-DE</b> <see cref="System.Globalization.NumberFormatInfo"/>. Purely numeric display strings
/// only: digits, <c>,</c>, <c>.</c>, and an optional leading <c>-</c> at index 0.
/// </para>
/// </summary>
public static class NumericTextSortValue
{
    /// <summary>de-DE number format (<c>,</c> decimal, <c>.</c> thousands).</summary>
    private static readonly NumberFormatInfo LegacyNumberFormat = CultureInfo.GetCultureInfo("de-DE").NumberFormat;

    /// <summary>Parse into <see langword="double"/>; <c>0</c> when not a purely numeric display string.</summary>
    public static double Parse(object? value, bool dotDecimal)
    {
        // Unparseable input yields 0, so it adds nothing to a sum but sorts as zero.
        return TryParse(value, dotDecimal, out var n) ? n : 0;
    }

    /// <summary>
    /// True when <paramref name="value"/> is a purely numeric display string (no date suffixes, dimensions, or letters).
    /// </summary>
    public static bool TryParse(object? value, bool dotDecimal, out double result)
    {
        result = 0;
        var s = value?.ToString()?.Trim() ?? string.Empty;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // Only digits, ',' and '.' pass, plus '-' at index 0; any letter, space or '+' rejects
            // the whole string.
            var allowed = c is (>= '0' and <= '9') or ',' or '.' || (c == '-' && i == 0);
            if (!allowed)
                return false;
        }

        // With the dot-decimal flag, every '.' becomes ',' so "1.5" parses as 1.5 under de-DE;
        // "1,234.5" then turns into "1,234,5", which the de-DE parse may reject.
        if (dotDecimal)
            s = s.Replace('.', ',');

        // Under de-DE, "1.234,5" without the flag parses as 1234.5, with '.' read as the thousands
        // separator.
        if (!double.TryParse(s,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                LegacyNumberFormat, out var n))
            return false;

        result = n;
        return true;
    }
}
