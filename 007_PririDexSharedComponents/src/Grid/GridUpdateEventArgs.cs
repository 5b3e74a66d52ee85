using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Carries metadata about which objects caused a grid rebind to happen.
/// The payload has the shape
/// {"objectKeys": ["key1", "key2"], "changeType": ["Added", "Updated"]}.
/// The default instance (and a malformed payload) forces a full refresh.
/// </summary>
public class GridUpdateEventArgs
{
    public IReadOnlyList<string> ObjectKeys { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ChangeTypes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to true so the default instance forces a full refresh.
    /// </summary>
    public bool RequiresFullRefresh { get; init; } = true;

    public static GridUpdateEventArgs FromPayload(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return new GridUpdateEventArgs();
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var objectKeys = ReadStrings(root, "objectKeys");
            var changeTypes = ReadStrings(root, "changeType");

            // A plain update of known keys can be refreshed row by row. Any
            // metadata that leaves this closed vocabulary preserves the full
            // refresh fallback.
            var requiresFullRefresh = changeTypes.Count == 0 || !changeTypes.TrueForAll(IsPlainUpdate);

            return new GridUpdateEventArgs
            {
                ObjectKeys = objectKeys,
                ChangeTypes = changeTypes,
                RequiresFullRefresh = requiresFullRefresh
            };
        }
        catch
        {
            return new GridUpdateEventArgs();
        }
    }

    private static bool IsPlainUpdate(string changeType) =>
        string.Equals(changeType, "Updated", StringComparison.OrdinalIgnoreCase) ||
        changeType == "4";

    private static List<string> ReadStrings(JsonElement root, string propertyName)
    {
        var result = new List<string>();
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(propertyName, out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var element in array.EnumerateArray())
        {
            // Non-string entries such as numbers are kept as their raw JSON text; null and empty
            // entries are dropped.
            var text = element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                result.Add(text);
            }
        }

        return result;
    }
}
