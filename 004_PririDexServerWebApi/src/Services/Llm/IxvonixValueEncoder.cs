using System.Globalization;
using System.Xml;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Encodes a checked condition value as the VALUE attribute of a query row. Texts are name-encoded
/// (the aggregate SQL builder decodes them with XmlConvert.DecodeName); * and ? are the grammar's
/// wildcards.
/// </summary>
internal static class IxvonixValueEncoder
{
    internal static string EncodeLookup(int id, string path) => id.ToString(CultureInfo.InvariantCulture);

    internal static string EncodeInteger(long value, string path) => value.ToString(CultureInfo.InvariantCulture);

    internal static string EncodeDecimal(decimal value, string path) => value.ToString(CultureInfo.InvariantCulture);

    internal static string EncodeBoolean(bool value, string path) => value ? "1" : "0";

    internal static string EncodeDate(DateTime value, string path) => value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// contains, startsWith and endsWith wrap the text in wildcards; like and notLike keep the
    /// caller's own wildcards. A * or ? inside a text that was meant literally still acts as a
    /// wildcard, which the caller is warned about.
    /// </summary>
    internal static string EncodeText(string text, string path, LlmWildcardMode mode, ICollection<LlmQueryError> warnings)
    {
        if (mode is LlmWildcardMode.Contains or LlmWildcardMode.StartsWith or LlmWildcardMode.EndsWith
            && text.IndexOfAny(['*', '?']) >= 0)
            warnings.Add(new LlmQueryError("W001", path, "'*' und '?' im Wert werden als Platzhalter ausgewertet.", "like mit eigenem Muster verwenden."));
        string pattern = mode switch
        {
            LlmWildcardMode.Contains => "*" + text + "*",
            LlmWildcardMode.StartsWith => text + "*",
            LlmWildcardMode.EndsWith => "*" + text,
            _ => text,
        };
        return XmlConvert.EncodeName(pattern);
    }
}
