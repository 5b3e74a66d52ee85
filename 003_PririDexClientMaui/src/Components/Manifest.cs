/*
 * Mirrors a manifest.json document for System.Text.Json: JsonPropertyName fixes each JSON key, and
 * every property is nullable, so a missing key leaves null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PririDex.ClientMaui.Components
{
    public class Manifest
    {
        [JsonPropertyName("background_color")]
        public string? BackgroundColor { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("theme_color")]
        public string? ThemeColor { get; set; }

        [JsonPropertyName("seltavanSettings")]
        public List<SeltavanSetting>? SeltavanSettings { get; set; }
    }
}
