/*
 * Theme settings: a name plus optional colour and header-height strings.
 */
using System.Text.Json.Serialization;

namespace PririDex.Common.Settings;

public class Theme
{
    public string Name { get; set; }
    public string? ProfileCardGradientFrom { get; set; }
    public string? ProfileCardGradientTo { get; set; }
    public string? ProfileCardReadonlyColor { get; set; }
    public string? TextColor { get; set; }
    public string? FrameTextColor { get; set; }
    public string? MainHeaderHeight { get; set; }

    /// <summary>
    /// JsonIgnore keeps Path out of serialized output and deserialized input, so only code sets it.
    /// </summary>
    [JsonIgnore]
    public string Path { get; set; }
}
