using Microsoft.Extensions.Logging;

namespace PririDex.Common.Logging;

/// <summary>
/// Configuration for the MemoryLoggerProvider
/// </summary>
public class MemoryLoggerConfiguration
{
    /// <summary>
    /// Starts disabled (None), so logging is off until a level is set.
    /// </summary>
    public MemoryLoggerConfiguration(string name)
    {
        Name = name;
        MemoryLogLevel = LogLevel.None;
    }
    
    /// <summary>
    /// Name of the Logger
    /// </summary>
    public string Name { get; init; }
    
    /// <summary>
    /// Set the Log Level for the Memory Logger 
    /// </summary>
    public LogLevel MemoryLogLevel { get; set; }
}
