/*
 * Converts lookup items into LLM lookup values and drops items without an ObjectId. Items are
 * ordered by ValueOrder, with unordered items last, then by display text ignoring case, then by
 * id.
 */
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmLookupValueMapper
{
    internal static IReadOnlyList<LlmLookupValue> Map(IEnumerable<LookupItem> items)
        => items
            .Where(item => item.ObjectId is not null)
            .OrderBy(item => item.ValueOrder ?? int.MaxValue)
            .ThenBy(GetText, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ObjectId)
            .Select(item => new LlmLookupValue(item.ObjectId!.Value, GetText(item)))
            .ToArray();

    /// <summary>
    /// The display text falls back from Description to Key to the id's text, skipping each one that
    /// is null or whitespace.
    /// </summary>
    private static string GetText(LookupItem item) => string.IsNullOrWhiteSpace(item.Description) ? (string.IsNullOrWhiteSpace(item.Key) ? (item.ObjectId?.ToString() ?? string.Empty) : item.Key) : item.Description;
}
