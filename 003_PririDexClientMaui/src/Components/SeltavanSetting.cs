/*
 * Holds one entry of a manifest's seltavanSettings array. Flags arrive as strings, and each bool
 * property is true only for exactly "1", so "true", "0", null or a missing key all read as false.
 * The bool views carry JsonIgnore, so they are never read from or written to JSON.
 */
using System.Text.Json.Serialization;

namespace PririDex.ClientMaui.Components
{
    public class SeltavanSetting
    {
        [JsonPropertyName("apiUrl")]
        public string? ApiUrl { get; set; }

        [JsonPropertyName("signalRHub")]
        public string? SignalRHub { get; set; }

        [JsonPropertyName("subfolder")]
        public string? Subfolder { get; set; }

        [JsonPropertyName("useLogging")]
        public string? UseLoggingRaw { get; set; }

        [JsonIgnore]
        public bool UseLogging => UseLoggingRaw == "1";

        [JsonPropertyName("qrCodeLogin")]
        public string? QrCodeLoginRaw { get; set; }

        [JsonIgnore]
        public bool QrCodeLogin => QrCodeLoginRaw == "1";

        [JsonPropertyName("mobileOnly")]
        public string? MobileOnlyRaw { get; set; }

        [JsonIgnore]
        public bool MobileOnly => MobileOnlyRaw == "1";

        [JsonPropertyName("main-tab-fore-color")]
        public string? MainTabForeColor { get; set; }

    }
}
