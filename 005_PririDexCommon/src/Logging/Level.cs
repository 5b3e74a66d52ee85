/*
 * Named log level with its numeric value; the name defaults to empty.
 */
namespace PririDex.Common.Logging;

public class Level
{
    public int Value { get; set; }
    
    public string Name { get; set; } = string.Empty;
}
