namespace PririDex.Common.Settings;

/// <summary>The "Logging" section of the settings file: the minimum level per category.</summary>
public class Logging
{
    public Dictionary<string, string> LogLevel { get; set; } = new();
}
