/*
 * Snapshot of the logging setup: the configured loggers, the levels available to choose from, and
 * server and local time strings.
 */
namespace PririDex.Common.Logging;

public class Configuration
{
    public List<Logger> Loggers { get; set; }

    public List<Level> AvailableLevels { get; set; }

    public string ServerTime { get; set; }

    public string LocalTime { get; set; }

    public Level GetLogLevel(string name)
    {
        Level result = null;
        
        // Linear search with an exact, case-sensitive name match; it returns the first match, or
        // null when nothing matches or the list is null.
        for (var i = 0; AvailableLevels is not null && i < AvailableLevels.Count; i++)
        {
            if (AvailableLevels[i].Name != name) continue;
            
            result = AvailableLevels[i];
            break;
        }

        return result;
    }
}
