using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PririDex.ClientMaui.Components
{
    /// <summary>
    /// Updates SeltavanConfiguration.ThemeColor in appsettings.json.
    /// </summary>
    public static class ThemeColorUpdater
    {
        /// <summary>
        /// Updates the ThemeColor value in the 'SeltavanConfiguration' section of the specified JSON file.
        /// </summary>
        /// <param name="jsonPath">The full path to the `appsettings.json` file.</param>
        /// <param name="themeColor">The new theme color Hex value (e.g., "#2196f3").</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static async Task UpdateThemeColorsAsync(string jsonPath, string themeColor)
        {
            // The check only gives a clear message; the file can still vanish before the read,
            // which then throws from ReadAllTextAsync.
            if (!File.Exists(jsonPath))
                throw new FileNotFoundException("Settings file not found: " + jsonPath);

            // Load file content
            var jsonContent = await File.ReadAllTextAsync(jsonPath);
            // AsObject throws when the top-level JSON is an array or a value, so only an object
            // root gets past this line; "null" parses to null and is caught below.
            var root = JsonNode.Parse(jsonContent)?.AsObject();

            if (root == null || !root.TryGetPropertyValue("SeltavanConfiguration", out var configNode))
                throw new InvalidOperationException("Invalid JSON structure: Missing 'SeltavanConfiguration'.");

            if (configNode is JsonObject seltavanConfig)
            {
                // Update the ThemeColor value
                seltavanConfig["ThemeColor"] = themeColor;

                // Write to file with formatting
                var options = new JsonSerializerOptions { WriteIndented = true };
                // The whole document is rewritten, so comments or trailing commas that
                // JsonNode.Parse rejects never reach this point, and the original formatting is
                // replaced by indented output.
                await File.WriteAllTextAsync(jsonPath, root.ToJsonString(options));
            }
            else
            {
                // A present but non-object section, such as a string or null, is rejected rather
                // than overwritten, so nothing is written.
                throw new InvalidOperationException("Invalid JSON structure: 'SeltavanConfiguration' is not an object.");
            }
        }

        // Serializer options for the configuration model
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Represents the root structure of the JSON configuration, containing the SeltavanConfiguration.
        /// </summary>
        private sealed class Root
        {
            /// <summary>
            /// Gets or sets the Seltavan configuration associated with the object.
            /// </summary>
            [JsonPropertyName("SeltavanConfiguration")]
            public SeltavanConfiguration SeltavanConfiguration { get; set; } = new();
        }

        /// <summary>
        /// Represents the configuration settings for Seltavan, including theme color options.
        /// </summary>
        private sealed class SeltavanConfiguration
        {

            /// <summary>
            /// Gets or sets the theme color value in Hex format (e.g., "#2196f3") for the application.
            /// </summary>
            [JsonPropertyName("ThemeColor")]
            public string ThemeColor { get; set; }
        }
    }
}
