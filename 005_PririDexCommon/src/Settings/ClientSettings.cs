using System.Text.Json;

namespace PririDex.Common.Settings;

/// <summary>
/// Settings file of a client: the logging levels and the "SeltavanConfiguration" section with the
/// server addresses and the look the client reads.
/// </summary>
public class ClientSettings
{
    public Logging? Logging { get; set; }
    public SeltavanClientConfiguration? SeltavanConfiguration { get; set; }

    /// <summary>
    /// Matching is case-insensitive. Returns null when the JSON text is the literal null, and throws
    /// JsonException on malformed input.
    /// </summary>
    public static ClientSettings? LoadFromJson(string json)
    {
        return JsonSerializer.Deserialize<ClientSettings>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
    }
}

public class SeltavanClientConfiguration
{
    public string? Name { get; set; }
    public string? ApiAdress { get; set; }
    public string? BaseAdress { get; set; }
    public string? SignalRHub { get; set; }
    public string? ThemeColor { get; set; }
    public string? BackgroundColor { get; set; }
}
