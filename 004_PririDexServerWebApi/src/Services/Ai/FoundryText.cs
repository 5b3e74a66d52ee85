/*
 * Strips <think>…</think> blocks from model output and trims it; null or empty input gives an
 * empty string.
 */
using System.Text.RegularExpressions;

namespace PririDex.Server.WebApi.Services.Ai;

public static class FoundryText
{
    /// <summary>
    /// The lazy match removes each block separately, even across line breaks; an unclosed
    /// &lt;think&gt; is left in place.
    /// </summary>
    private static readonly Regex ThinkBlock = new(
        @"<think>.*?</think>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Clean(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        return ThinkBlock.Replace(content, string.Empty).Trim();
    }
}
