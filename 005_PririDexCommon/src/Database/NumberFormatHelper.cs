using System.Globalization;
using System.Text.Json;

namespace PririDex.Common.Database;

/// <summary>
/// Formats NUMBER cell values for the grid and sums using the column number format
/// (numeric mask such as "0.00", "0.00%" or "{0:n2}"). Values may arrive as <see cref="JsonElement"/>.
/// </summary>
public static class NumberFormatHelper
{
    // Control types that never get a number mask.
    private const int LookupControlType = 24;
    /// <summary>
    /// Control type 13 is rejected together with the lookup type, so neither ever reaches
    /// ToDisplayFormat.
    /// </summary>
    private const int ExcludedControlType = 13;

    private const string HyperlinkMarker = "TEL";

    /// <summary>True when the column mask is a rendering pattern worth applying in the grid.</summary>
    public static bool IsGridNumberFormat(string numberFormat, int controlType)
    {
        // Blank masks and the two excluded control types always give false, whatever the mask text
        // holds.
        if (string.IsNullOrWhiteSpace(numberFormat) || controlType == ExcludedControlType || controlType == LookupControlType)
            return false;

        var fmt = numberFormat.Trim();
        // A mask equal to the marker, in any letter case, is not a number pattern even though it
        // is non-blank.
        if (fmt.Equals(HyperlinkMarker, StringComparison.OrdinalIgnoreCase))
            return false;

        // A mask counts only if it holds a placeholder brace or a digit pattern character; "TEXT"
        // or "X" fails here.
        return fmt.Contains('{') || fmt.AsSpan().IndexOfAny('0', '#') >= 0;
    }

    /// <summary>
    /// Converts a number mask into a .NET composite format string usable by
    /// <see cref="string.Format(IFormatProvider, string, object)"/>.
    /// Pattern-only masks (e.g. "0.00") are wrapped in a <c>{0:…}</c> placeholder; a trailing '%' stays outside it.
    /// Returns <see cref="string.Empty"/> when the result is not a valid format.
    /// </summary>
    public static string ToDisplayFormat(string? numberFormat)
    {
        var fmt = numberFormat?.Trim() ?? string.Empty;
        if (fmt.Length == 0)
            return string.Empty;

        // Masks that already hold a brace are taken as full composite formats and are not wrapped
        // again.
        string cmark;
        if (fmt.Contains('{') || fmt.Contains('}'))
            cmark = fmt;
        else if (fmt.EndsWith('%'))
            cmark = "{0:" + fmt[..^1] + "}%";
        else
            cmark = "{0:" + fmt + "}";

        try
        {
            // Trial format with a sample value; a malformed composite such as "{0:0.00" throws
            // here instead of on every cell later.
            _ = string.Format(CultureInfo.InvariantCulture, cmark, 1.5d);
            return cmark;
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Renders a raw cell value with <paramref name="displayFormat"/>. JSON values are unwrapped first;
    /// null/DBNull/blank values give an empty string, and any value that cannot be rendered (unparseable text,
    /// or a format the built-in formatter rejects) falls back to the value's own string representation.
    /// </summary>
    public static string FormatCell(object? value, string? displayFormat, bool dotDecimal)
    {
        // JSON cells are unwrapped first, so a JSON number arrives as a double and a JSON string
        // as text.
        var raw = value is JsonElement json ? Unwrap(json) : value;

        // Null, DBNull and whitespace-only text all render empty, before any format is looked at.
        if (raw is null or DBNull || raw is string blank && string.IsNullOrWhiteSpace(blank))
            return string.Empty;

        var display = raw.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(displayFormat))
            return display;

        double number;
        switch (raw)
        {
            case double:
            case float:
            case decimal:
            case long:
            case int:
            case short:
            case byte:
                number = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                break;
            // Text is formatted only when the whole string is a plain number under the column's
            // decimal convention.
            case string text when NumericTextSortValue.TryParse(text, dotDecimal, out number):
                break;
            case string:
                // Non-numeric text, such as a date or a value with a unit, is shown unchanged.
                return (string)raw;
            default:
                return display;
        }

        // A format rejected at render time falls back to the value's own text rather than
        // throwing.
        return TryFormat(number, displayFormat) ?? display;
    }

    /// <summary>
    /// Renders a column sum with <paramref name="displayFormat"/>; falls back to "n2" in the current culture
    /// when no format is given or the format is rejected.
    /// </summary>
    public static string FormatSum(double sum, string? displayFormat)
    {
        var formatted = string.IsNullOrEmpty(displayFormat) ? null : TryFormat(sum, displayFormat);
        // The fallback uses the current culture, so 1234.5 shows as "1,234.50" in en-US or
        // "1.234,50" in de-DE.
        return formatted ?? sum.ToString("n2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Keys split on ';' with blanks dropped and trimmed; lookups ignore letter case, and null
    /// gives an empty set.
    /// </summary>
    public static HashSet<string> ParseDotDecimalKeys(string? setting) =>
        new((setting ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Null when the format is not a pattern <see cref="string.Format(IFormatProvider, string, object[])"/> understands.</summary>
    private static string? TryFormat(double number, string displayFormat)
    {
        try
        {
            // Rendering uses the current culture, while ToDisplayFormat validates with the
            // invariant one.
            return string.Format(CultureInfo.CurrentCulture, displayFormat, number);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            return null;
        }
    }

    private static object? Unwrap(JsonElement json)
    {
        return json.ValueKind switch
        {
            JsonValueKind.Number => json.TryGetDouble(out var d) ? d : json.GetRawText(),
            JsonValueKind.String => json.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => json.GetRawText(),
        };
    }
}
