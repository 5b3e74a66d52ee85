/*
 * One stored log entry: its time, level, event id, text and an exception mirror.
 */
using Microsoft.Extensions.Logging;

namespace PririDex.Common.Logging;

public class MemoryLoggerItem
{
    public DateTime? LogTime { get; set; }
    
    public LogLevel? LogLevel { get; set; }

    public EventId? EventId { get; set; }

    public string LogText { get; set; }

    public Exception Exception { get; set; }
}
