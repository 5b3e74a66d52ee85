/*
 * Turns the optional client header into a coarse, bounded description of the calling client. The
 * accepted form is "adapter/<version>; host/<name>/<version>", and anything else collapses to
 * LlmClientInfo.Unknown. The host name is sorted into a fixed set of families, and both versions
 * are reduced to digits and dots, so no free text from the header is passed on.
 */
using System.Text;
using Microsoft.Extensions.Primitives;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmClientInfoParser
{
    internal const string HeaderName = "X-Seltavan-Llm-Client";
    internal const string UnknownFamily = "unknown";
    internal const string OtherFamily = "other";

    private const int MaximumHeaderLength = 512;
    private const int MaximumVersionLength = 32;

    internal static LlmClientInfo Parse(StringValues headerValues)
    {
        // Zero or several header values give Unknown rather than picking one of them.
        return headerValues.Count == 1 ? Parse(headerValues[0]) : LlmClientInfo.Unknown;
    }

    internal static LlmClientInfo Parse(string? headerValue)
    {
        // Headers longer than 512 characters are rejected before any splitting.
        if (string.IsNullOrWhiteSpace(headerValue) || headerValue.Length > MaximumHeaderLength)
            return LlmClientInfo.Unknown;

        // Trimming lets "adapter/1.2 ; host/Cursor/0.9" pass, but there must be exactly two
        // segments, adapter first.
        var parts = headerValue.Split(';', StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !parts[0].StartsWith("adapter/", StringComparison.Ordinal)
            || !parts[1].StartsWith("host/", StringComparison.Ordinal))
        {
            return LlmClientInfo.Unknown;
        }

        var adapterVersion = parts[0]["adapter/".Length..];
        var hostParts = parts[1]["host/".Length..].Split('/');
        // For "adapter/1.4.0; host/Claude Desktop/0.7.1" the result is ("claude", "0.7.1",
        // "1.4.0"). A host part with an extra slash, or a slash in the adapter version, gives
        // Unknown.
        if (adapterVersion.Contains('/') || hostParts.Length != 2 || string.IsNullOrWhiteSpace(hostParts[0]))
            return LlmClientInfo.Unknown;

        return new LlmClientInfo(
            NormalizeHostFamily(hostParts[0]),
            FilterVersion(hostParts[1]),
            FilterVersion(adapterVersion));
    }

    /// <summary>
    /// The first match wins in this order, so a name containing both "openai" and "chatgpt" maps to
    /// "codex". Unmatched names map to "other".
    /// </summary>
    private static string NormalizeHostFamily(string hostName)
    {
        if (hostName.Contains("claude", StringComparison.OrdinalIgnoreCase)) return "claude";
        if (hostName.Contains("codex", StringComparison.OrdinalIgnoreCase) || hostName.Contains("openai", StringComparison.OrdinalIgnoreCase)) return "codex";
        if (hostName.Contains("chatgpt", StringComparison.OrdinalIgnoreCase)) return "chatgpt";
        if (hostName.Contains("cursor", StringComparison.OrdinalIgnoreCase)) return "cursor";
        if (hostName.Contains("vscode", StringComparison.OrdinalIgnoreCase) || hostName.Contains("visual studio code", StringComparison.OrdinalIgnoreCase)) return "vscode";
        if (hostName.Contains("inspector", StringComparison.OrdinalIgnoreCase)) return "inspector";
        return OtherFamily;
    }

    /// <summary>
    /// Keeps only ASCII digits and dots, up to 32 of them: "v1.2-beta3" becomes "1.23", and an
    /// input with none becomes "unknown".
    /// </summary>
    private static string FilterVersion(string value)
    {
        var filtered = new StringBuilder(Math.Min(value.Length, MaximumVersionLength));
        foreach (var character in value)
        {
            if (char.IsAsciiDigit(character) || character == '.')
            {
                filtered.Append(character);
                if (filtered.Length == MaximumVersionLength) break;
            }
        }

        return filtered.Length > 0 ? filtered.ToString() : UnknownFamily;
    }
}

/// <summary>
/// Unknown uses the same "unknown" string in all three fields, which is also what a version without
/// digits becomes.
/// </summary>
internal sealed record LlmClientInfo(string ClientFamily, string ClientVersion, string AdapterVersion)
{
    internal static LlmClientInfo Unknown { get; } = new(
        LlmClientInfoParser.UnknownFamily,
        LlmClientInfoParser.UnknownFamily,
        LlmClientInfoParser.UnknownFamily);
}
