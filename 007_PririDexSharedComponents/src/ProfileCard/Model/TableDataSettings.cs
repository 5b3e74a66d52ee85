/*
 * Parses a semicolon-separated shape string into inline table editor settings, using defaults for
 * any parts that are missing.
 */
namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// Reads table controls that opt into the inline editor via shape settings.
/// Expected shape store format: DataClass;DataTableName;1;thousandths
/// </summary>
public class TableDataSettings
{
    public string ClassName { get; init; } = string.Empty;
    public string TableName { get; init; } = string.Empty;
    public bool DspLocked { get; init; }
    public string? Tausender { get; init; }
    /// <summary>
    /// The match is exact and case-sensitive; any other class name marks the settings as invalid.
    /// </summary>
    public bool IsValid => ClassName == "Tabellendaten";

    public static TableDataSettings Parse(string? shape)
    {
        // A null shape becomes an empty string, which splits into one empty part, so ClassName is
        // empty and the settings are invalid. Example: "Tabellendaten;Orders;1;" gives TableName
        // Orders, DspLocked true and Tausender null.
        var parts = (shape ?? string.Empty).Split(';');
        return new TableDataSettings
        {
            ClassName = parts.Length > 0 ? parts[0].Trim() : string.Empty,
            TableName = parts.Length > 1 ? parts[1].Trim() : string.Empty,
            DspLocked = parts.Length > 2 && parts[2].Trim() == "1",
            Tausender = parts.Length > 3 && parts[3].Trim().Length > 0
                ? parts[3].Trim()
                : null
        };
    }
}
