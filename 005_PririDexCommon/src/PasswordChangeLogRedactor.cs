using System;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PririDex.Common;

/// <summary>
/// Redacts credential material and bulky grid-export payloads out of server-bridge trace text before
/// it is logged.
/// </summary>
public static class PasswordChangeLogRedactor
{
    /// <summary>
    /// Method-name prefix of grid-export frames; their payloads are reduced to a length + row-count
    /// summary instead of being logged verbatim.
    /// </summary>
    private const string GridExportMethodPrefix = "GetGridExportData";

    /// <summary>Returned verbatim when an envelope is too large to normalise within budget.</summary>
    internal const string TooLargeToInspect = "[suppressed: too large to inspect]";

    /// <summary>Largest envelope prefix that gets normalised before sniffing.</summary>
    private const int NormalizeLimit = 262144;

    /// <summary>
    /// Produces the redacted text for a bridged message: the fixed redaction marker for password /
    /// standby-claim methods, a metadata summary for grid-export methods, or the redacted envelope
    /// for everyone else.
    /// </summary>
    public static string Redact(string? method, string? data)
    {
        // Grid-export frames are checked first, so they are summarised even when they would also
        // match the password rules.
        if (method != null && method.StartsWith(GridExportMethodPrefix, StringComparison.Ordinal))
        {
            return SummarizeGridExport(data);
        }

        // Method names are matched ordinally and case-sensitively; a differently cased name falls
        // through to envelope scanning.
        if (string.Equals(method, "ShowPasswordChangeWindow", StringComparison.Ordinal) ||
            string.Equals(method, "ClosePasswordChangeWindow", StringComparison.Ordinal) ||
            string.Equals(method, "ShowSapLoginWindow", StringComparison.Ordinal) ||
            string.Equals(method, "CloseSapLoginWindow", StringComparison.Ordinal) ||
            string.Equals(method, "StandbyClaim", StringComparison.Ordinal) ||
            (method != null && method.StartsWith("PasswordChangeWindowResult", StringComparison.Ordinal)) ||
            (method != null && method.StartsWith("SapLoginWindowResult", StringComparison.Ordinal)))
        {
            return "[redacted]";
        }

        return RedactEnvelope(data);
    }

    /// <summary>
    /// Redacts a raw envelope: anything that looks credential-bearing (also after escape decoding of
    /// its first <see cref="NormalizeLimit"/> characters) collapses to
    /// <c>[redacted credential-bearing envelope, length=N]</c>. An envelope longer than the limit that
    /// still holds an escape sequence beyond it is suppressed as <see cref="TooLargeToInspect"/>;
    /// anything else passes through unchanged. A regex timeout suppresses the payload as well.
    /// </summary>
    public static string RedactEnvelope(string? text)
    {
        if (text == null || text.Length == 0)
        {
            return string.Empty;
        }

        int normalizedLength;
        try
        {
            normalizedLength = text.Length < NormalizeLimit ? text.Length : NormalizeLimit;
            // The raw text is scanned in full, but the decoded form only for the first
            // NormalizeLimit characters, and only when an escape trigger appears there, to bound
            // the decoding cost.
            bool credential = CredentialMarker.IsMatch(text) ||
                (text.IndexOfAny(EscapeTriggers, 0, normalizedLength) >= 0 &&
                 CredentialMarker.IsMatch(Normalize(normalizedLength == text.Length ? text : text[..normalizedLength])));
            if (credential)
                return $"[redacted credential-bearing envelope, length={text.Length.ToString(CultureInfo.InvariantCulture)}]";

            // An escape beyond the limit could hide a credential that was never decoded, so such
            // text is suppressed instead of passed through.
            return normalizedLength < text.Length && text.IndexOfAny(EscapeTriggers, normalizedLength) >= 0
                ? TooLargeToInspect
                : text;
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout drops the whole payload and keeps only its length.
            return $"[redacted, length={text.Length.ToString(CultureInfo.InvariantCulture)}]";
        }
    }

    /// <summary>
    /// Decodes escape sequences repeatedly, at most three rounds, stopping early once a round
    /// changes nothing.
    /// </summary>
    private static string Normalize(string text)
    {
        // Three rounds undo nesting up to three deep, for example "%2526" into "%26" into "&" and
        // on. Deeper nesting stays partly encoded.
        for (int i = 0; i < 3; i++)
        {
            string decoded = EscapeSequence.Replace(text, DecodeEscape);
            if (string.Equals(decoded, text, StringComparison.Ordinal))
                break;
            text = decoded;
        }

        return text;
    }

    private static string DecodeEscape(Match match)
    {
        if (match.Groups["n"].Success)
        {
            // The pattern allows only five names, so the default arm stands for "apos".
            return match.Groups["n"].Value switch
            {
                "lt" => "<",
                "gt" => ">",
                "amp" => "&",
                "quot" => "\"",
                _ => "'",
            };
        }

        int code = match.Groups["u"].Success
            ? Convert.ToInt32(match.Groups["u"].Value, 16)
            : match.Groups["x"].Success
                ? Convert.ToInt32(match.Groups["x"].Value, 16)
                : match.Groups["p"].Success
                    ? Convert.ToInt32(match.Groups["p"].Value, 16)
                    : match.Groups["eh"].Success
                        ? Convert.ToInt32(match.Groups["eh"].Value, 16)
                        : Convert.ToInt32(match.Groups["ed"].Value, 10);

        // Zero and code points from 0xD800 upward, including surrogates and anything beyond one
        // UTF-16 unit, are kept as they are written.
        if (code <= 0 || code >= 0xD800)
            return match.Value;

        return ((char)code).ToString();
    }

    private static string SummarizeGridExport(string? data)
    {
        string text = data ?? string.Empty;
        string length = text.Length.ToString(CultureInfo.InvariantCulture);

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return $"[grid export payload, length={length}]";
            }

            string summary = "[grid export payload";
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // Only the row count is kept; the cell values are never logged.
                if (string.Equals(property.Name, "rows", StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        summary += ", rows=" + property.Value.GetArrayLength().ToString(CultureInfo.InvariantCulture);
                    }
                }
                else if (IsSummaryProperty(property.Name))
                {
                    summary += ", " + property.Name + "=" + SummaryValue(property.Value);
                }
            }

            return summary + ", length=" + length + "]";
        }
        catch (Exception)
        {
            return $"[grid export payload, length={length}]";
        }
    }

    private static bool IsSummaryProperty(string name)
        => string.Equals(name, "callBackId", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "exportId", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "offset", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "count", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "total", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "status", StringComparison.OrdinalIgnoreCase);

    private static string SummaryValue(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.GetRawText();
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            string text = value.GetString() ?? string.Empty;
            // Strings are cut to 64 characters so an oversized id cannot fill the log.
            return text.Length <= 64 ? text : text[..64];
        }

        return value.ValueKind.ToString();
    }

    /// <summary>
    /// A credential-bearing fragment: an XML tag with a password or standby-claim name (optionally
    /// namespace-prefixed, opening or closing) or a JSON "Password" / "OldPassword" / "NewPassword" key.
    /// </summary>
    private static readonly Regex CredentialMarker = new Regex(
        @"<\s*/?\s*(?:[\p{L}_][\w.-]*:)?(?:Password|OPassword|NPassword|OldPassword|NewPassword|CheckOPassword|ChangePassword|StandbyClaim)(?=[\s>/&]|$)" +
        @"|""(?:Old|New)?Password\\*""\s*:",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private static readonly Regex EscapeSequence = new Regex(
        // \uXXXX, \xXX, %XX, hex and decimal character references, and named entities.
        @"\\u(?<u>[0-9a-fA-F]{4})|\\x(?<x>[0-9a-fA-F]{2})|%(?<p>[0-9a-fA-F]{2})|&#[xX](?<eh>[0-9a-fA-F]{1,6});|&#(?<ed>[0-9]{1,7});|&(?<n>lt|gt|amp|quot|apos);",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>Characters that can start an escape sequence.</summary>
    private static readonly char[] EscapeTriggers = { '\\', '%', '&' };
}
