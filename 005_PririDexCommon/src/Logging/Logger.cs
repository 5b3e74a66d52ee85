/*
 * Pairs a logger name with its assigned log level; the name defaults to empty.
 */
namespace PririDex.Common.Logging;

public class Logger
{
    public Level Level { get; set; }
    
    public string Name { get; set; } = string.Empty;
}
