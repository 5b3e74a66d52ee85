using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.Common.Settings;

/// <summary>
/// Settings root; the "Seltavan" section is bound to SeltavanConfiguration by the attribute below,
/// both when reading and when writing.
/// </summary>
public class ServerConfiguration
{
    public Logging Logging { get; set; }
    [JsonPropertyName("Seltavan")]
    public SeltavanServerConfiguration SeltavanConfiguration { get; set; }
    public string AllowedHosts { get; set; }
    public string? BackendUrl { get; set; }
    public string? KeyStore { get; set; }

    /// <summary>
    /// Matching is case-insensitive, so "allowedhosts" also fills AllowedHosts. Returns null when
    /// the JSON text is the literal null, and throws JsonException on malformed input.
    /// </summary>
    public static ServerConfiguration? LoadFromJson(string json)
    {
        return JsonSerializer.Deserialize<ServerConfiguration>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
    }

    /// <summary>
    /// The property names are written as declared, so LoadFromJson can read the result back.
    /// </summary>
    public string SaveToJson()
    {
        return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The key must match a property name exactly, because GetProperty is case-sensitive. An
    /// unknown or read-only key is ignored without an error. Convert.ChangeType throws when the
    /// value cannot be converted, for example "abc" to int.
    /// </summary>
    public void UpdateSeltavanConfiguration(string key, string value)
    {
        var property = typeof(SeltavanServerConfiguration).GetProperty(key);

        if (property != null && property.CanWrite)
        {
            property.SetValue(SeltavanConfiguration, Convert.ChangeType(value, property.PropertyType));
        }
    }

    /// <summary>
    /// Same rules as UpdateSeltavanConfiguration, applied to the top-level properties.
    /// </summary>
    public void UpdateProperty(string key, string value)
    {
        var property = typeof(ServerConfiguration).GetProperty(key);

        if (property != null && property.CanWrite)
        {
            property.SetValue(this, Convert.ChangeType(value, property.PropertyType));
        }
    }
}
