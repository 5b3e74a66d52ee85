/*
 * Turns manifest.json text into a Manifest, matching keys case-insensitively; a JSON literal null
 * raises InvalidOperationException, while malformed JSON makes the deserializer throw
 * JsonException.
 */
using System.Text.Json;

namespace PririDex.ClientMaui.Components
{
    public static class ManifestReader
    {
        // Parses the settings from the content of a manifest.json file.
        public static Manifest ReadSettings(string json)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var manifest = JsonSerializer.Deserialize<Manifest>(json, options);
            return manifest ?? throw new System.InvalidOperationException("Invalid JSON");
        }
    }
}
